using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Flare;
using Xunit;

/// <summary>
/// This class shares the non-parallel "ui" collection because AppBranding.SetForTests changes
/// branding for the whole process.
/// </summary>
[Collection("ui")]
public class BrandingTests {
    /// <summary>
    /// Builds a solid PNG of the given size as a data URL, for the logo and app icon fields.
    /// </summary>
    static string Png(int width, int height) {
        using (var bitmap = new Bitmap(width, height)) using (var stream = new MemoryStream()) {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Coral);
            bitmap.Save(stream, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
        }
    }

    [Theory]
    [InlineData("windowsLaunchKey", "", true)]
    [InlineData("windowsLaunchKey", "none", true)]
    [InlineData("windowsLaunchKey", "f12", true)]
    [InlineData("windowsLaunchKey", "F13", false)]
    [InlineData("windowsLaunchKey", "F0", false)]
    [InlineData("windowsLaunchKey", "Ctrl+F", false)]
    [InlineData("supportLabel", "a label well over the forty character limit", false)]
    [InlineData("companyName", "Contoso\nLtd", false)]
    [InlineData("supportEmail", "help@contoso", false)]
    [InlineData("supportPhone", "+44 (20) 7946-0000", true)]
    [InlineData("supportPhone", "call us", false)]
    [InlineData("logoDataUrl", "data:image/jpeg;base64,AAAA", false)]
    [InlineData("appIconDataUrl", "128", false)]
    [InlineData("appIconDataUrl", "256", true)]
    public void ValidateAcceptsOnlyWellFormedBranding(string field, string value, bool valid) {
        var brand = new CompanyBranding();
        // For appIconDataUrl the row holds a pixel size, not a URL. It is swapped for a square PNG
        // of that size, so the 128 row is refused and the 256 row accepted.
        if (field == "appIconDataUrl") value = Png(int.Parse(value), int.Parse(value));
        typeof(CompanyBranding).GetProperty(field).SetValue(brand, value);
        // An accepted brand comes back as the same instance.
        if (valid) Assert.Same(brand, AppBranding.Validate(brand));
        else Assert.Throws<InvalidDataException>(() => AppBranding.Validate(brand));
    }

    [Fact]
    public void FooterEncodesTheBrandAndIsEmptyWithoutOne() {
        // The brand is process-wide, so it is reset to empty before and after, and before the
        // asserts so a failing assert leaves no brand behind.
        AppBranding.SetForTests(new CompanyBranding());
        Assert.Equal("", AppBranding.HtmlFooter());
        AppBranding.SetForTests(new CompanyBranding { companyName = "Smith & <Co>", supportEmail = "help@smith.example", supportPhone = "+44 20 7946 0000", logoDataUrl = Png(20, 10) });
        string footer = AppBranding.HtmlFooter();
        AppBranding.SetForTests(new CompanyBranding());
        Assert.StartsWith("<footer class=report-footer><img class=support-logo alt='Smith &amp; &lt;Co&gt;'", footer);
        Assert.Contains("<strong>Smith &amp; &lt;Co&gt;</strong>", footer);
        Assert.Contains("<a href='mailto:help@smith.example'>help@smith.example</a>", footer);
        // The tel: link drops the spaces: "+44 20 7946 0000" becomes "+442079460000".
        Assert.Contains("<a href='tel:+442079460000'>+44 20 7946 0000</a>", footer);
    }

    [Fact]
    public void IconBytesBuildsSevenPngFramesFromTheAppIconAndFallsBackToTheShippedIcon() {
        byte[] icon = AppBranding.IconBytes(new CompanyBranding { appIconDataUrl = Png(256, 256) });
        // ICO header of three little-endian 16-bit words: reserved 0, type 1, image count 7.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 7, 0 }, icon.Take(6).ToArray());
        // A width byte of 0 means 256 in an ICO directory entry.
        int[] sizes = { 16, 24, 32, 48, 64, 128, 0 };
        for (int i = 0; i < 7; i++) {
            // Directory entries are 16 bytes each after the 6-byte header, and the first byte is
            // the width. Entry 2 starts at 6 + 32 = 38.
            Assert.Equal(sizes[i], icon[6 + 16 * i]);
            // Bytes 8 to 11 of an entry hold the image length and bytes 12 to 15 its offset, so
            // the first entry's offset is read at 18.
            int offset = BitConverter.ToInt32(icon, 6 + 16 * i + 12), length = BitConverter.ToInt32(icon, 6 + 16 * i + 8);
            using (var image = Image.FromStream(new MemoryStream(icon, offset, length))) Assert.Equal(sizes[i] == 0 ? 256 : sizes[i], image.Width);
        }
        string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "flare.ico");
        // With no app icon the shipped icon file is returned byte for byte.
        Assert.Equal(File.ReadAllBytes(shipped), AppBranding.IconBytes(new CompanyBranding()));
    }

    static void ValidateChoices(params ContextOption[] values) {
        // Validate is private static. Reflection wraps what it throws in
        // TargetInvocationException, so the inner exception is rethrown for Assert.Throws to
        // match.
        try { typeof(TicketContextClient).GetMethod("Validate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { values }); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    [Fact]
    public void ContextChoicesMustBeAShortListOfDistinctNamedIds() {
        ValidateChoices(new ContextOption { id = 1, name = "Just me" }, new ContextOption { id = 2, name = "My team" });
        // Refused in turn: an empty list, a repeated id, id 0, a blank name, a 201-character name,
        // and 201 options.
        Assert.Throws<InvalidDataException>(() => ValidateChoices());
        Assert.Throws<InvalidDataException>(() => ValidateChoices(new ContextOption { id = 1, name = "a" }, new ContextOption { id = 1, name = "b" }));
        Assert.Throws<InvalidDataException>(() => ValidateChoices(new ContextOption { id = 0, name = "a" }));
        Assert.Throws<InvalidDataException>(() => ValidateChoices(new ContextOption { id = 3, name = " " }));
        Assert.Throws<InvalidDataException>(() => ValidateChoices(new ContextOption { id = 3, name = new string('x', 201) }));
        var many = new ContextOption[201];
        for (int i = 0; i < many.Length; i++) many[i] = new ContextOption { id = i + 1, name = "n" + i };
        Assert.Throws<InvalidDataException>(() => ValidateChoices(many));
        // Both choices are required before anything is sent.
        Assert.Equal("Select both impact and urgency.", Assert.Throws<InvalidDataException>(() => TicketContextClient.Update("id", "ada@example.com", 1, 0)).Message);
    }

    [Theory]
    [InlineData("2.0.0.0", true)]
    [InlineData("1.0.0.1", true)]
    [InlineData("1.0.0.0", false)]
    [InlineData("0.9.9.9", false)]
    [InlineData("9.0.0", false)]
    [InlineData("newest", false)]
    [InlineData(null, false)]
    public void NewerReleaseNeedsAFullVersionAboveThisOne(string version, bool newer) {
        // A null stands for no release info at all. "9.0.0" is refused although higher, because it
        // has only three parts.
        Assert.Equal(newer, MachineLifecycle.NewerRelease(version == null ? null : new Dictionary<string, object> { { "version", version } }));
    }

    [Fact]
    public void VerifyReleaseChecksSizeAndHash() {
        byte[] package = { 1, 2, 3, 4 };
        string sha;
        // The expected hash is lowercase hex with no separators.
        using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
        Assert.Equal(sha, MachineLifecycle.VerifyRelease(package, new Dictionary<string, object> { { "sha256", sha }, { "size", 4 } }));
        // The declared size must equal the package length exactly.
        Assert.Throws<InvalidDataException>(() => MachineLifecycle.VerifyRelease(package, new Dictionary<string, object> { { "sha256", sha }, { "size", 5 } }));
        // The hash is compared case-sensitively, so the uppercase form is refused.
        Assert.Throws<InvalidDataException>(() => MachineLifecycle.VerifyRelease(package, new Dictionary<string, object> { { "sha256", sha.ToUpperInvariant() }, { "size", 4 } }));
        Assert.Throws<InvalidDataException>(() => MachineLifecycle.VerifyRelease(new byte[] { 1, 2, 3, 5 }, new Dictionary<string, object> { { "sha256", sha }, { "size", 4 } }));
    }
}
