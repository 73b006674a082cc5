using System;
using System.IO;
using Flare;
using Xunit;

public class RequesterStoreTests {
    /// <summary>
    /// Each call gives a new, not-yet-created directory, so tests never share a store and each one
    /// starts from an empty account.
    /// </summary>
    static string Store() { return Path.Combine(Path.GetTempPath(), "flare-requesters-" + Guid.NewGuid().ToString("N"), "requesters.json"); }

    [Theory]
    [InlineData("ada@example.com", true)]
    [InlineData("  ada.l+it@sub.example.co.uk ", true)]
    [InlineData("ada@example", false)]
    [InlineData("ada example@x.com", false)]
    [InlineData("<ada>@example.com", false)]
    [InlineData("a@b@example.com", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void ValidEmailFollowsTheBrokerRule(string email, bool valid) {
        Assert.Equal(valid, RequesterStore.ValidEmail(email));
    }

    [Fact]
    public void ValidEmailRefusesAddressesLongerThan254() {
        // 242 + 12 = 254 characters is accepted; one more (255) is refused.
        Assert.True(RequesterStore.ValidEmail(new string('a', 242) + "@example.com"));
        Assert.False(RequesterStore.ValidEmail(new string('a', 243) + "@example.com"));
    }

    /// <summary>
    /// Only digits are counted: 6 and 16 are refused, 11 with +, spaces, parentheses and a hyphen
    /// pass, and any letter is refused.
    /// </summary>
    [Theory]
    [InlineData("+1 (555) 010-2030", true)]
    [InlineData(" 07700900123 ", true)]
    [InlineData("123456", false)]
    [InlineData("1234567890123456", false)]
    [InlineData("0770 090 012x", false)]
    [InlineData(null, false)]
    public void ValidMobileCountsDigitsAndAllowsOnlyPhoneCharacters(string mobile, bool valid) {
        Assert.Equal(valid, RequesterStore.ValidMobile(mobile));
    }

    [Fact]
    public void RemembersPeopleSelectsThemAndMarksASharedPc() {
        string path = Store();
        Assert.Null(RequesterStore.Load(path).email);
        Assert.Empty(RequesterStore.LoadAccount(path).users);
        // Surrounding spaces are trimmed, a blank name is allowed, and the id is 32 lowercase hex
        // characters.
        RequesterProfile ada = RequesterStore.Add("", " ada@example.com", path);
        Assert.Matches("^[0-9a-f]{32}$", ada.id);
        Assert.Single(RequesterStore.LoadAccount(path).users);
        RequesterProfile bob = RequesterStore.Add("Bob", "bob@example.com", path);
        // Adding someone also makes them the current requester.
        Assert.Equal("bob@example.com", RequesterStore.Load(path).email);
        Assert.Equal(2, RequesterStore.LoadAccount(path).users.Count);
        // The same address in another case is the same person; a blank name keeps the known one.
        RequesterStore.Add("Ada L", "ADA@example.com", path);
        Assert.Equal(ada.id, RequesterStore.Add("", "ada@example.com", path).id);
        Assert.Equal("Ada L", RequesterStore.Load(path).name);
        Assert.Equal(2, RequesterStore.LoadAccount(path).users.Count);
        Assert.True(RequesterStore.Select(bob.id, path));
        Assert.Equal("Bob", RequesterStore.Load(path).name);
        // An unknown id returns false and leaves the current selection unchanged.
        Assert.False(RequesterStore.Select("missing", path));
        Assert.Equal("Bob", RequesterStore.Load(path).name);
        // An invalid address returns null and writes nothing.
        Assert.Null(RequesterStore.Add("x", "not-an-email", path));
        Assert.Equal(2, RequesterStore.LoadAccount(path).users.Count);
    }

    [Fact]
    public void SaveMobileStoresValidNumbersForKnownPeopleOnly() {
        string path = Store();
        RequesterStore.Add("", "ada@example.com", path);
        // The email is matched case-insensitively, and the mobile number is stored trimmed.
        RequesterStore.SaveMobile("Ada@Example.com", " +44 7700 900123 ", path);
        Assert.Equal("+44 7700 900123", RequesterStore.Load(path).mobile);
        Assert.Throws<InvalidDataException>(() => RequesterStore.SaveMobile("ada@example.com", "12", path));
        Assert.Throws<InvalidDataException>(() => RequesterStore.SaveMobile("eve@example.com", "+44 7700 900123", path));
        Assert.Equal("+44 7700 900123", RequesterStore.Load(path).mobile);
        // An empty string clears a stored mobile rather than being refused.
        RequesterStore.SaveMobile("ada@example.com", "", path);
        Assert.Equal("", RequesterStore.Load(path).mobile);
    }

    [Fact]
    public void UnreadableStoreIsAnEmptyAccountAndIsReplacedOnTheNextAdd() {
        string path = Store();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{not json");
        Assert.Empty(RequesterStore.LoadAccount(path).users);
        // An entry with an invalid address is skipped, so Load falls through to the valid one.
        File.WriteAllText(path, "{\"users\":[{\"id\":\"1\",\"email\":\"bad\"},{\"id\":\"2\",\"email\":\"ok@example.com\"}]}");
        Assert.Equal("ok@example.com", RequesterStore.Load(path).email);
        Assert.NotNull(RequesterStore.Add("", "ada@example.com", path));
        // The invalid entry is not carried over when the store is rewritten, leaving the valid
        // person and Ada.
        Assert.Equal(2, RequesterStore.LoadAccount(path).users.Count);
    }
}
