using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Flare;
using Xunit;

/// <summary>Per-user state (Program.Root) in a private folder; probes stay on loopback.</summary>
static class DataTestHome {
    // UiTestHome sets the probe targets and the per-user folder for every test class.
    static DataTestHome() { Directory.CreateDirectory(UiTestHome.Data); }
    /// <summary>
    /// Empty on purpose: calling it runs the static constructor, which creates the per-user folder.
    /// </summary>
    internal static void Ready() { }
    /// <summary>
    /// Built once and shared by every caller for the rest of the run, so the collectors run only
    /// once.
    /// </summary>
    static DiagnosticReport sample;
    /// <summary>One snapshot built from the real collectors (each takes its unavailable branch here).</summary>
    internal static DiagnosticReport Report() {
        Ready();
        if (sample != null) return sample;
        var notes = new List<string>();
        // A memoryLoad of 95 drives the "Memory in use was 95%" attention note. The totals are 8
        // GiB (8L << 30) and 512 MiB available (1L << 29).
        var r = new DiagnosticReport {
            collected = DateTime.UtcNow.ToString("o"), machine = "PC-1", os = "Windows 11", lastBoot = DateTime.UtcNow.AddDays(-2).ToString("o"), processors = 4,
            cpuLoad = 12.5, memoryLoad = 95, memoryTotalBytes = 8L << 30, memoryAvailableBytes = 1L << 29, unavailable = notes, adapters = new List<AdapterResult>(),
            disks = new List<DiskResult> { new DiskResult { name = "C:\\", totalBytes = 100, freeBytes = 50 } },
            processes = new List<ProcessResult> { new ProcessResult { name = "winword", pid = 7, title = "Doc", cpu = 60, memoryBytes = 1 << 20, readBytesPerSecond = 5, writeBytesPerSecond = 1 } },
            recentInstallations = new List<InstallationResult> { new InstallationResult { installed = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), kind = "App", name = "Tool 1.0", source = "Programs and Features · date only" } },
            network = NetworkCollector.Collect(new List<AdapterResult>(), notes), peripherals = PeripheralCollector.Collect(), hardware = HardwareCollector.Collect(),
            services = ServiceCollector.Collect(), security = SecurityCollector.Collect(), context = ContextCollector.Collect("basic") };
        return sample = r;
    }
    /// <summary>
    /// Frames run oldest first, i - frames seconds before now. The third image byte holds the
    /// index, so tests can tell which frames survived.
    /// </summary>
    internal static SavedFlare Full(int frames = 2) {
        var list = Enumerable.Range(0, frames).Select(i => new ReplayFrame { time = DateTime.UtcNow.AddSeconds(i - frames).ToString("o"), image = new byte[] { 0xFF, 0xD8, (byte)i } }).ToList();
        var activity = new List<Activity> { new Activity { time = DateTime.UtcNow.ToString("o"), kind = "focus", app = "winword", title = "Report.docx" } };
        // The final true is written out as sharedDevice in request.json.
        return Evidence.Save("tray", "Ada", "Printer won't print", "It jams", "", activity, new byte[] { 0xFF, 0xD8, 1 }, list, DateTime.UtcNow.ToString("o"), Report(), "ada@example.com", "p1", true);
    }
    internal static Dictionary<string, object> Json(string folder, string name) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, name))); }
}

public class EvidenceTests {
    const string Pending = "<p class=status><strong>Saved on this PC</strong><br>Your Flare has not been sent to support yet.</p>";

    [Fact]
    public void SaveWritesTheFlareFolderTheRelayAndBrokerAccept() {
        SavedFlare flare = DataTestHome.Full();
        Assert.Matches("^[0-9a-f]{32}$", flare.id);
        Assert.Equal(Path.Combine(Program.Root, "Flares", flare.id), flare.folder);
        // Frames are numbered one-based with two digits; ordinal sort keeps the expected order.
        Assert.Equal(new[] { "frame-01.jpg", "frame-02.jpg", "report-data.json", "report.html", "request.json", "screenshot.jpg", "summary.html" },
            Directory.GetFiles(flare.folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        var request = DataTestHome.Json(flare.folder, "request.json");
        Assert.Equal(flare.id, request["id"]); Assert.Equal("ada@example.com", request["email"]);
        Assert.Equal("report-data.json", request["reportData"]); Assert.Equal("1", request["reportProtocol"]);
        // Three screenshots: the main screenshot plus the two frames.
        Assert.Equal(true, request["sharedDevice"]); Assert.Equal(3, request["screenshots"]);
        // request.json must not start with a UTF-8 byte order mark, whose first byte is 0xEF.
        Assert.NotEqual(0xEF, File.ReadAllBytes(Path.Combine(flare.folder, "request.json"))[0]);
        Assert.Contains(Pending, File.ReadAllText(Path.Combine(flare.folder, "summary.html")));
        string html = File.ReadAllText(Path.Combine(flare.folder, "report.html"));
        // The sections built here and by the collectors, the timeline link to the install row,
        // the attention overview from the memory flag, and the subject's context note from Enrich.
        foreach (string part in new[] { "id=overview", "id=changes", "id=problem", "id=diagnostics", "id=network", "id=screens", "id=actions",
                "href='#install-0'", "<tr id=install-0>", "id=attention", "Memory in use was 95%", "<table id=processes>", "Report.docx", "src='frame-02.jpg'", "<li>Windows context collector unavailable", "<li>Wi-Fi/VPN details unavailable" })
            Assert.Contains(part, html);
        // Sections holding only a collector's failure note are pruned; the note stays in the list above.
        Assert.DoesNotContain("<a href=#context>", html); Assert.DoesNotContain("id=hardware", html);
        var data = DataTestHome.Json(flare.folder, "report-data.json");
        Assert.Equal("PC-1", data["machine"]);
        using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(RelayClient.Archive(flare.folder))))
            Assert.Equal(7, zip.Entries.Count);
    }

    [Fact]
    public void SaveServiceWritesOnlyTheRequestWithoutReportData() {
        DataTestHome.Ready();
        // The email is trimmed (asserted below) and no report is passed, so no report-data.json is
        // written.
        SavedFlare flare = Evidence.SaveService("tray", "", "New laptop please", " bob@example.com ", null);
        Assert.True(flare.serviceRequest);
        Assert.Equal("bob@example.com", flare.requesterEmail);
        Assert.Equal(new[] { "report.html", "request.json", "summary.html" }, Directory.GetFiles(flare.folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        var request = DataTestHome.Json(flare.folder, "request.json");
        Assert.False(request.ContainsKey("reportData"));
        Assert.Equal(true, request["serviceRequest"]);
        string html = File.ReadAllText(Path.Combine(flare.folder, "report.html"));
        Assert.Contains("New laptop please", html);
        Assert.DoesNotContain("<a href=#network>", html); Assert.DoesNotContain("<a href=#diagnostics>", html);
        // Until a ticket exists, the subject uses the first eight id characters in upper case.
        Assert.StartsWith("Service request " + flare.id.Substring(0, 8).ToUpperInvariant(), flare.TicketReplySubject);
        Assert.Throws<InvalidDataException>(() => Evidence.SaveService("tray", "", "x", "not-an-email", null));
    }

    [Fact]
    public void SaveKeepsOnlyTheNewestFramesWithinTheFileLimit() {
        // Of 35 frames only the newest 30 are kept.
        SavedFlare flare = DataTestHome.Full(35);
        Assert.Equal(30, Directory.GetFiles(flare.folder, "frame-*.jpg").Length);
        // The oldest five are dropped: frame-01 holds the sixth picture.
        Assert.Equal(5, File.ReadAllBytes(Path.Combine(flare.folder, "frame-01.jpg"))[2]);
        // Leaves room for three more files in the folder within 40.
        Assert.True(Directory.GetFiles(flare.folder).Length + 3 <= 40);
    }

    [Fact]
    public void CleanupRemovesOnlyAConfirmedFlaresOwnFolder() {
        SavedFlare sent = Evidence.SaveService("tray", "", "a", "ada@example.com", null);
        SavedFlare unsent = Evidence.SaveService("tray", "", "b", "ada@example.com", null);
        // Shares sent's id, is confirmed and has a ticket, but points at another flare's folder;
        // that folder must survive.
        SavedFlare elsewhere = new SavedFlare { id = sent.id, folder = DataTestHome.Full(0).folder, deliveryConfirmed = true, haloTicketId = "9" };
        // A null flare is ignored without throwing.
        LocalFlare.CleanupAfterClose(null);
        LocalFlare.CleanupAfterClose(unsent);
        // Confirmed but with no ticket id, the folder still stays.
        unsent.deliveryConfirmed = true; LocalFlare.CleanupAfterClose(unsent);
        LocalFlare.CleanupAfterClose(elsewhere);
        sent.deliveryConfirmed = true; sent.haloTicketId = "42";
        // Only a confirmed flare with a ticket id loses its own folder.
        LocalFlare.CleanupAfterClose(sent);
        Assert.False(Directory.Exists(sent.folder));
        Assert.True(Directory.Exists(unsent.folder));
        Assert.True(Directory.Exists(elsewhere.folder));
    }

    [Theory]
    [InlineData("2024-03-01T10:00:00.1234567+02:00", "<time datetime='2024-03-01T08:00:00.123Z'>2024-03-01 10:00:00 UTC+02:00</time>")]
    [InlineData("", "Unavailable")]
    [InlineData(null, "Unavailable")]
    [InlineData("soon <b>", "soon &lt;b&gt;")]
    public void ReportTimeGivesATimeElementTheReportScriptLocalises(string value, string html) {
        // Valid times become UTC to milliseconds in the datetime attribute, with the original
        // offset shown: 10:00:00.1234567+02:00 gives 08:00:00.123Z. Empty or null gives
        // "Unavailable", and other text is HTML-encoded.
        Assert.Equal(html, ReportTime.Html(value));
    }
}
