using System;
using System.Collections.Generic;
using System.Linq;
using Flare;
using Xunit;

public class ReportTests {
    /// <summary>
    /// Fixed collection time, so every timestamp built from it is the same on each run.
    /// </summary>
    static readonly DateTimeOffset Now = new DateTimeOffset(2024, 5, 20, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Returns an ISO round-trip time this many days before Now; a negative value lands in the
    /// future, so At(-1) is one day after collection.
    /// </summary>
    static string At(double days) { return Now.AddDays(-days).ToString("o"); }
    /// <summary>
    /// Every list starts empty, so Findings and Html see only the records a test adds.
    /// </summary>
    static HardwareEvidence Hardware() {
        return new HardwareEvidence { drives = new List<DriveHealth>(), smart = new List<SmartHealth>(), diskStates = new List<DiskState>(), devices = new List<DeviceHealth>(),
            batteries = new List<BatteryHealth>(), thermals = new List<ThermalHealth>(), events = new List<HardwareEvent>(), notes = new List<string>() };
    }

    [Fact]
    public void TimelineKeepsTenDaysNewestFirstWithoutDuplicates() {
        // Mixes a date-only install two days old, an install eleven days old, a duplicated crash
        // row, a "Licensed" activation row, a service event half a day old and one a day in the
        // future.
        var r = new DiagnosticReport { collected = Now.ToString("o"), recentInstallations = new List<InstallationResult> {
                new InstallationResult { installed = "2024-05-18", kind = "App", name = "Old", source = "Programs and Features · date only" },
                new InstallationResult { installed = At(11), kind = "App", name = "Too old" } },
            context = new SupportContext { groups = new List<SupportGroup> {
                new SupportGroup { id = "crashes-apps", title = "Crashes", rows = new List<List<string>> { new List<string> { At(1), "Crash: a.exe", "Module b.dll" }, new List<string> { At(1), "Crash: a.exe", "Module b.dll" } } },
                new SupportGroup { id = "activation", title = "Activation", rows = new List<List<string>> { new List<string> { At(1), "Licensed" } } } } },
            services = new ServiceEvidence { events = new List<HardwareEvent> { new HardwareEvent { time = At(0.5), provider = "SCM", id = 7031 }, new HardwareEvent { time = At(-1), provider = "Future", id = 1 } } } };
        List<ChangeEntry> entries = ChangeTimeline.Entries(r);
        // Newest first: the duplicate crash collapses to one entry, the eleven-day install and the
        // future event fall outside the window, and the "Licensed" row adds nothing.
        Assert.Equal(new[] { "Service failure: SCM / 7031", "Crashes: Crash: a.exe · Module b.dll", "App: Old" }, entries.Select(e => e.title));
        Assert.Equal(new[] { "failure", "failure", "install" }, entries.Select(e => e.kind));
        Assert.True(entries[2].dateOnly);
        // The target points at the install by its index in recentInstallations.
        Assert.Equal("install-0", entries[2].target);
        Assert.Contains(" · date only", ChangeTimeline.Html(r));
        // With no parseable collection time there is nothing to measure the window from, so both
        // the entries and the HTML come out empty.
        r.collected = "not a time";
        Assert.Empty(ChangeTimeline.Entries(r));
        Assert.Equal("", ChangeTimeline.Html(r));
    }

    [Fact]
    public void TimelineShowsEightAndFoldsTheRestUpToFifty() {
        // Sixty installs a minute apart; "App 0" is the newest.
        var installs = Enumerable.Range(0, 60).Select(i => new InstallationResult { installed = Now.AddMinutes(-i).ToString("o"), kind = "App", name = "App " + i }).ToList();
        string html = ChangeTimeline.Html(new DiagnosticReport { collected = Now.ToString("o"), recentInstallations = installs });
        // Only the 50 newest are kept: 8 are shown and 50 - 8 = 42 are folded, so "App 50" and
        // older never appear.
        Assert.Contains("Start here · 50 recent records", html);
        Assert.Contains("Show 42 earlier records", html);
        Assert.DoesNotContain("App 50<", html);
    }

    [Fact]
    public void CleanPrunesEmptyPartsKeepsTheRequestAndListsFlags() {
        // The network section holds only a muted note, an empty heading, an empty paragraph and a
        // placeholder row, so Clean should drop it and its nav link.
        string html = ReportLayout.Begin("PC", Now.ToString("o")) +
            "<section id=network><h2>Network</h2><p class=muted>x</p><h3>Empty</h3><p class=empty>none</p><table><tbody><tr><td colspan=2>No rows</td></tr></tbody></table></section>" +
            ReportLayout.Problem("", "Subject", "", "") +
            "<section id=hardware><h2>Hardware</h2><h3>Disks</h3><table><tbody><tr class=warning><td>Disk 0 failing</td></tr></tbody></table><p class=flag>Hardware collection unavailable here.</p></section>" +
            ReportLayout.End();
        string clean = ReportSections.Clean(html);
        Assert.DoesNotContain("id=network", clean);
        Assert.DoesNotContain("<a href=#network>", clean);
        Assert.Contains("id=problem", clean);
        Assert.Contains("No problem description was included.", clean);
        Assert.Contains("<a href=#attention>Needs attention</a>", clean);
        // The warning row is counted under its heading in Needs attention, but the flag paragraph
        // about unavailable collection is not listed there.
        Assert.Contains("<strong>Disks</strong><span class='badge flag'>1 flagged record</span><small>Disk 0 failing</small>", clean);
        Assert.DoesNotContain("Hardware collection unavailable here.</small>", clean);
        // Markup that lacks the layout's structure passes through unchanged.
        Assert.Equal("<p>no main</p>", ReportSections.Clean("<p>no main</p>"));
    }

    [Fact]
    public void HardwareFindingsFlagOnlyCurrentProblems() {
        var r = Hardware();
        // An inactive instance is ignored even though it predicts failure.
        r.smart.Add(new SmartHealth { instance = "inactive", active = false, predictsFailure = true });
        r.smart.Add(new SmartHealth { instance = "disk0", active = true, predictsFailure = true });
        // Wear of exactly 100 already counts. Two write errors with zero read errors still raise
        // the I/O finding.
        r.drives.Add(new DriveHealth { name = "SSD", health = "Warning", wear = 100, readUncorrected = 0, writeUncorrected = 2 });
        r.drives.Add(new DriveHealth { name = "HDD", health = "Unknown" });
        r.devices.Add(new DeviceHealth { name = "Cam", present = true, code = 28 });
        // A device whose presence is unknown (null) is not reported, even with a problem code.
        r.devices.Add(new DeviceHealth { name = "Gone", present = null, code = 45 });
        Assert.Equal(new[] { "SMART predicts failure: disk0", "SSD: Windows storage health is Warning.", "SSD: lifetime uncorrected I/O errors reported; check timing and vendor diagnostics.",
            "SSD: reported wear reached 100% or more of estimated life used.", "Cam: Drivers not installed (code 28)." }, HardwareCollector.Findings(r));
        string html = HardwareCollector.Html(r);
        Assert.Contains("<h3 data-empty=true>Battery & thermal readings", html);
        Assert.Contains("<details data-empty=true class=data-section><summary>Storage reliability counters", html);
        // A real Collect() here is expected to end with the unavailable note, which Html shows as
        // a flag.
        string unavailable = HardwareCollector.Html(HardwareCollector.Collect());
        Assert.Contains("<p class=flag>Hardware health unavailable or exceeded the 20-second collection limit.</p>", unavailable);
    }

    [Fact]
    public void SecurityFindingsSkipPassiveDefenderAndInactiveProfiles() {
        var r = SecurityCollector.Collect();
        Assert.Contains("Security health collection unavailable or exceeded 12 seconds.", r.notes);
        Assert.Null(r.avHealth);
        Assert.Equal("", SecurityCollector.Html(r));
        // In passive mode, real-time off and a nine-day age raise nothing, and an inactive
        // disabled profile is not reported. Only the Security Center status remains.
        r.defender = new DefenderHealth { mode = "Passive", realtime = false, ageDays = 9 };
        r.firewalls.Add(new FirewallHealth { name = "Public", enabled = "False", active = false });
        r.firewallHealth = "Snoozed";
        Assert.Equal(new[] { "Security Center firewall health: Snoozed." }, SecurityCollector.Findings(r));
        r.defender = new DefenderHealth { mode = "Normal", realtime = false, service = true, antivirus = false, ageDays = 4, reboot = true };
        r.firewalls.Add(new FirewallHealth { name = "Domain", enabled = "False", active = true });
        // Normal mode plus an active disabled Domain profile gives six findings.
        Assert.Equal(6, SecurityCollector.Findings(r).Count);
        // Moving the age to 3 and making antivirus unknown together remove two findings; the
        // unknown value is shown as "Unavailable".
        r.defender.ageDays = 3; r.defender.antivirus = null;
        Assert.Equal(4, SecurityCollector.Findings(r).Count);
        Assert.Contains("Service / antivirus / real-time</td><td>On / Unavailable / Off", SecurityCollector.Html(r));
    }

    [Fact]
    public void ServiceSectionAppearsOnlyWithIssuesOrEvents() {
        // With no issues and no events the section renders as an empty string.
        var r = ServiceCollector.Collect();
        Assert.Contains("Service issue collection unavailable or exceeded 12 seconds.", r.notes);
        Assert.Equal("", ServiceCollector.Html(r));
        r.issues.Add(new ServiceIssue { name = "Spooler", display = "Print <Spooler>", state = "Stopped", start = "Auto", exitCode = 1067 });
        string html = ServiceCollector.Html(r);
        // The display name is HTML-encoded, and the service name follows it in a small tag.
        Assert.Contains("<tr class=warning><td>Print &lt;Spooler&gt;<small>Spooler</small>", html);
        Assert.DoesNotContain("Recent failures", html);
    }

    [Fact]
    public void PeripheralSectionFlagsQueuesAndAgedJobsAndSubjectDevices() {
        var r = PeripheralCollector.Collect();
        Assert.Contains("Peripheral inventory unavailable or exceeded the 20-second collection limit.", r.notes);
        r.services.Add(new PeripheralService { name = "Spooler", status = "Stopped" });
        // Job 5 has no age, so it gets no "queued for" line.
        r.printers.Add(new PrinterEvidence { name = "Office", statusCode = 3, errorCode = 8, jobs = new List<PrintJobEvidence> { new PrintJobEvidence { id = 4, ageMinutes = 10 }, new PrintJobEvidence { id = 5 } } });
        r.devices.Add(new DeviceEvidence { name = "Scanner X", deviceClass = "Image", present = true, problem = 0, status = "OK" });
        string html = PeripheralCollector.Html(r);
        Assert.Contains("<p class='flag'>Print spooler: Stopped</p>", html);
        Assert.Contains("<p class=flag>Office: Idle · Paper jam</p>", html);
        Assert.Contains("Office: job 4 queued for 10 minutes", html);
        Assert.DoesNotContain("job 5 queued", html);
        Assert.DoesNotContain("Scanner X", html);
        // A device without a problem appears only when the subject is about device problems.
        Assert.Contains("Scanner X", PeripheralCollector.Html(r, "Printer, scanner or device problem"));
    }

    [Fact]
    public void NetworkProbesTheConfiguredTargetAndFlagsOnlyPartialLoss() {
        DataTestHome.Ready();
        var notes = new List<string>();
        NetworkEvidence r = NetworkCollector.Collect(new List<AdapterResult>(), notes);
        // Latency and trace both use the single target configured by the test setup.
        Assert.Equal(new[] { "127.0.0.1" }, r.latency.Select(l => l.target));
        Assert.Equal("127.0.0.1", r.trace.target);
        Assert.Contains("Wi-Fi/VPN details unavailable or exceeded the 12-second collection limit.", notes);
        // Total loss leaves the row unflagged; only partial loss (30%) marks it as a warning.
        r.latency = new List<LatencyEvidence> { new LatencyEvidence { label = "none", sent = 10, received = 0, loss = 100 }, new LatencyEvidence { label = "some", sent = 10, received = 7, loss = 30 } };
        r.wifi = NetworkCollector.ParseWifi("Name : Wi-Fi\r\nSSID : Home\r\nBSSID : aa:bb:cc\r\nSignal : 42%\r\n");
        string html = NetworkCollector.Html(r, new List<AdapterResult> { new AdapterResult { name = "eth0", status = "Up", addresses = new List<string> { "10.0.0.2" }, gateways = new List<string>() } });
        Assert.Contains("<tr class=''><td>none", html);
        Assert.Contains("<tr class='warning'><td>some", html);
        // The Wi-Fi row parsed with a 42% signal is expected to carry the warning class.
        Assert.Contains("<tr class='warning'><td>Wi-Fi<small></small></td><td>Home<small>aa:bb:cc</small>", html);
        Assert.Contains("<td>eth0<small></small></td>", html);
    }

    [Theory]
    [InlineData("activation", "Notification", true)]
    [InlineData("activation", "Licensed", false)]
    [InlineData("https", "HTTP 503", true)]
    [InlineData("https", "HTTP 200", false)]
    [InlineData("printer-connectivity", "TCP timeout", true)]
    [InlineData("office-connectivity", "TCP connected", false)]
    [InlineData("crashes-apps", "anything", true)]
    [InlineData("clock", "anything", false)]
    public void ContextRowsNeedAttentionByGroupRule(string group, string value, bool flagged) {
        // NeedsAttention and the rendered warning class must agree; row ids follow
        // "context-{group}-{row index}".
        var g = new SupportGroup { id = group, title = "T", headers = new List<string> { "A", "B" }, rows = new List<List<string>> { new List<string> { "x", value } } };
        Assert.Equal(flagged, ContextCollector.NeedsAttention(g, g.rows[0]));
        string html = ContextCollector.Html(new SupportContext { collected = Now.ToString("o"), groups = new List<SupportGroup> { g } });
        Assert.Equal(flagged, html.Contains("<tr id=\"context-" + group + "-0\" class=warning>"));
    }

    [Fact]
    public void EnrichAddsTheSubjectsContextAndBusiestIo() {
        // The idle process has no I/O and is left out; only "copy" should produce a row.
        var r = new DiagnosticReport { unavailable = new List<string>(), context = new SupportContext { groups = new List<SupportGroup>(), notes = new List<string>() },
            processes = new List<ProcessResult> { new ProcessResult { name = "idle", pid = 1, readBytesPerSecond = 0 }, new ProcessResult { name = "copy", pid = 2, readBytesPerSecond = 10, writeBytesPerSecond = 90 } } };
        ContextCollector.Enrich(r, "Computer issues", "it is slow");
        // In a test run the Windows collector is expected to be unavailable, and that is recorded
        // as a note.
        Assert.Contains(r.unavailable, n => n.StartsWith("Windows context collector unavailable"));
        SupportGroup io = Assert.Single(r.context.groups);
        Assert.Equal(new[] { "copy", "2", "10", "90" }, Assert.Single(io.rows));
        // A second call with an unmatched subject adds no further note.
        ContextCollector.Enrich(r, "Other", "nothing matches");
        Assert.Single(r.unavailable);
    }
}
