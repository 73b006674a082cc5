using System;
using System.IO;
using Flare;
using Xunit;

/// <summary>
/// Per-user state (Program.Root) in a private folder, shared with the other test classes that set
/// the same variable only when it is unset; probes stay on loopback.
/// </summary>
static class UiTestHome {
    /// <summary>
    /// The folder XDG_DATA_HOME holds once the static constructor has run, whoever set it.
    /// </summary>
    internal static readonly string Data;
    static UiTestHome() {
        // Probe targets point at loopback so network collectors reach nothing outside the machine.
        Environment.SetEnvironmentVariable("FLARE_PROBE_TARGETS", "127.0.0.1");
        // Environment variables are process-wide. Whichever class runs first picks the folder, and
        // the others reuse it.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_DATA_HOME")))
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "flare-ui-tests-" + Guid.NewGuid().ToString("N")));
        Data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    }
    /// <summary>
    /// A fresh empty folder per call, so records from one test never show up in another.
    /// </summary>
    internal static string Folder() { string path = Path.Combine(Path.GetTempPath(), "flare-ui-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
}

public class FollowUpTests {
    const string Id = "0123456789abcdef0123456789abcdef";
    static SavedFlare Flare() { return new SavedFlare { id = Id, requesterEmail = "ada@example.com" }; }

    [Fact]
    public void PrefillGuardTakesOnlyValidNumbersBeforeTheUserEdits() {
        var guard = new MobilePrefillGuard(null);
        Assert.Equal("", guard.baseline);
        // "12" is too short to be a number and is not taken.
        Assert.False(guard.Prefill("12"));
        Assert.False(guard.Prefill(null));
        // Surrounding spaces are trimmed before the number becomes the baseline.
        Assert.True(guard.Prefill(" +44 7700 900123 "));
        Assert.Equal("+44 7700 900123", guard.baseline);
        // Changed compares trimmed text with the baseline, and clearing the box counts as a
        // change.
        Assert.False(guard.Changed("+44 7700 900123 "));
        Assert.True(guard.Changed(""));
        // Once the user has edited, later lookups no longer replace the baseline.
        guard.touched = true;
        Assert.False(guard.Prefill("+44 7700 900999"));
        Assert.Equal("+44 7700 900123", guard.baseline);
    }

    [Fact]
    public void OutboxMergesQueuedUpdatesAndKeepsThemWhenTheRelayIsUnreachable() {
        string folder = UiTestHome.Folder();
        OptionalUpdateOutbox.QueueCurrent(Flare(), "ada@example.com", 2, 3, "", folder);
        // The email matches ignoring case, so this merges into the same record. Zero impact and
        // urgency keep the earlier 2 and 3.
        OptionalUpdateOutbox.QueueCurrent(Flare(), "ADA@example.com", 0, 0, "+44 7700 900123", folder);
        Assert.Equal("+44 7700 900123", OptionalUpdateOutbox.PendingMobile(Flare(), "Ada@Example.com", folder));
        Assert.Null(OptionalUpdateOutbox.PendingMobile(Flare(), "bob@example.com", folder));
        // One record per flare, named by its id.
        string record = File.ReadAllText(Path.Combine(folder, Id + ".json"));
        Assert.Contains("\"impact\":2", record); Assert.Contains("\"urgency\":3", record);
        // No broker here: the drain fails and both parts stay queued for the next one.
        OptionalUpdateOutbox.DrainCurrent(folder);
        // A failed drain leaves the record unchanged byte for byte.
        Assert.Equal(record, File.ReadAllText(Path.Combine(folder, Id + ".json")));
        // A different person starts the record over.
        OptionalUpdateOutbox.QueueCurrent(Flare(), "bob@example.com", 0, 0, "+1 555 010 9999", folder);
        Assert.Null(OptionalUpdateOutbox.PendingMobile(Flare(), "ada@example.com", folder));
        Assert.DoesNotContain("\"impact\":2", File.ReadAllText(Path.Combine(folder, Id + ".json")));
    }

    /// <summary>
    /// Rows: bad id, bad email, bad mobile, and impact given without urgency.
    /// </summary>
    [Theory]
    [InlineData("not-an-id", "ada@example.com", 0, 0, "+44 7700 900123")]
    [InlineData(Id, "not an email", 0, 0, "+44 7700 900123")]
    [InlineData(Id, "ada@example.com", 0, 0, "call me")]
    [InlineData(Id, "ada@example.com", 2, 0, "")]
    public void OutboxRefusesWhatTheRelayCouldNotTake(string id, string email, int impact, int urgency, string mobile) {
        string folder = UiTestHome.Folder();
        Assert.Throws<InvalidDataException>(() => OptionalUpdateOutbox.QueueCurrent(new SavedFlare { id = id }, email, impact, urgency, mobile, folder));
        // A refused update writes nothing.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void OutboxIgnoresARecordWhoseNameAndIdDisagree() {
        string folder = UiTestHome.Folder();
        OptionalUpdateOutbox.QueueCurrent(Flare(), "ada@example.com", 0, 0, "+44 7700 900123", folder);
        string other = "fedcba9876543210fedcba9876543210";
        // Copied under another id's name, the record still names Id inside, so it is ignored.
        File.Copy(Path.Combine(folder, Id + ".json"), Path.Combine(folder, other + ".json"));
        Assert.Null(OptionalUpdateOutbox.PendingMobile(new SavedFlare { id = other }, "ada@example.com", folder));
    }
}
