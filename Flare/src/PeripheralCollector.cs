/*
 * Runs an embedded PowerShell script as a child process, deserializes its JSON output into
 * PeripheralEvidence, and renders that evidence as an HTML report section. Collect builds a result
 * with empty lists first, so any failure still returns an object that Html can walk, carrying one
 * note. Html escapes text through H and wraps rows with Table and EndTable. It flags printer
 * faults, aged jobs and device problem codes, and widens the device table when the subject's mode
 * is "printing". Html also sorts r.changes in place, so the evidence object changes after
 * rendering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare
{
    internal static class PeripheralCollector
    {
        /// <summary>
        /// Closes what Table opens; every table either ends with this or with an explicit close
        /// that also ends its details element.
        /// </summary>
        private const string EndTable = "</tbody></table></div>";

        internal static PeripheralEvidence Collect()
        {
            // All lists start non-null so the failure path can add a note and Html can loop
            // without null checks; relatedSoftware is left unset, which is why Html tests it for
            // null.
            PeripheralEvidence result = new PeripheralEvidence { services = new List<PeripheralService>(), printers = new List<PrinterEvidence>(), devices = new List<DeviceEvidence>(), changes = new List<DeviceChange>(), wia = new List<ScannerEvidence>(), twain = new List<TwainEvidence>(), events = new List<PeripheralEvent>(), notes = new List<string>() };
            try
            {
                string script;
                // A missing resource throws here and ends in the catch below, producing the same
                // note as a timeout.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flare.Peripherals.ps1")) { if (s == null) throw new InvalidOperationException(); using (StreamReader r = new StreamReader(s)) script = r.ReadToEnd(); }
                // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces,
                // so the script needs no quoting. The full path under the System folder avoids
                // relying on PATH lookup.
                using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // Both pipes are drained asynchronously before waiting; an unread redirected
                    // stderr could fill its buffer and stall the child until the timeout. The
                    // stderr text is discarded.
                    var stdout = p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
                    // 20000 ms is the 20-second limit named in the note. A failed Kill is ignored,
                    // and the TimeoutException sends control to the catch.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } throw new TimeoutException(); }
                    // A non-zero exit discards stdout and keeps the empty result.
                    if (p.ExitCode != 0) throw new InvalidOperationException();
                    // Result blocks until the stdout read finishes. The initial result is replaced
                    // only if deserialization succeeds.
                    result = new JavaScriptSerializer().Deserialize<PeripheralEvidence>(stdout.Result);
                }
            }
            catch
            {
                // Every failure gives this one message; the exception itself is not kept.
                result.notes.Add("Peripheral inventory unavailable or exceeded the 20-second collection limit.");
            }
            return result;
        }
        /// <summary>
        /// null becomes an empty string; text values pass through here before entering the HTML.
        /// </summary>
        private static string H(object value) { return WebUtility.HtmlEncode(value == null ? "" : value.ToString()); }
        /// <summary>
        /// heads is pipe-separated, so "Job ID|Status" yields two th cells. The returned markup
        /// leaves tbody open for the caller's rows.
        /// </summary>
        private static string Table(string heads) { var s = new StringBuilder("<div class=table-wrap><table><thead><tr>"); foreach (string h in heads.Split('|')) s.Append("<th>" + H(h) + "</th>"); return s.Append("</tr></thead><tbody>").ToString(); }
        /// <summary>
        /// label starts the sentence: Empty("No printer queues") gives "No printer queues returned.
        /// …".
        /// </summary>
        private static string Empty(string label) { return "<p class=empty>" + H(label) + " returned. Missing access or registrations may leave gaps.</p>"; }
        /// <summary>
        /// Codes outside 3–7 fall through; 1 gives "Unknown / code 1".
        /// </summary>
        internal static string PrinterStatus(int code) { switch (code) { case 3: return "Idle"; case 4: return "Printing"; case 5: return "Warming up"; case 6: return "Stopped printing"; case 7: return "Offline"; default: return "Unknown / code " + code; } }
        /// <summary>
        /// Code 2 means no error, which is why the findings list flags only errorCode &gt;= 3.
        /// </summary>
        internal static string PrinterError(int code) { switch (code) { case 2: return "No error reported"; case 3: return "Low paper"; case 4: return "No paper"; case 5: return "Low toner"; case 6: return "No toner"; case 7: return "Door open"; case 8: return "Paper jam"; case 9: return "Offline"; case 10: return "Service requested"; case 11: return "Output bin full"; default: return "Unknown / code " + code; } }
        /// <summary>
        /// A null age counts as 0, so it is never aged. The bound is inclusive: 10 minutes is aged
        /// and 9 is not.
        /// </summary>
        internal static bool Aged(PrintJobEvidence job) { return (job.ageMinutes ?? 0) >= 10; }
        internal static string Html(PeripheralEvidence r, string subject = null)
        {
            if (r == null) return "<section id=peripherals><h3>Printers, scanners & peripherals</h3><p class=empty>Peripheral evidence was not collected in this snapshot.</p></section>";
            // A device qualifies if it is not known absent (present true or null) and has a
            // problem code above 0 or status Error/Degraded. When the subject's mode is
            // "printing", any print, image, queue or card-reader class device, or one whose name
            // matches case-insensitively, also qualifies even if disconnected. For example, a
            // remembered printer with present false and problem 0 appears only in printing mode.
            List<DeviceEvidence> deviceIssues = r.devices.FindAll(delegate(DeviceEvidence d){ return (d.present != false && ((d.problem ?? 0) > 0 || d.status == "Error" || d.status == "Degraded")) || (ContextCollector.Mode(subject, "") == "printing" && (d.deviceClass == "Image" || d.deviceClass == "Printer" || d.deviceClass == "PrintQueue" || d.deviceClass == "SmartCardReader" || Regex.IsMatch(d.name ?? "", "(?i)scan|card reader|print"))); });
            var s = new StringBuilder("<section id=peripherals><h2>Printers, scanners & peripherals</h2><p class=muted>Collected " + ReportTime.Html(r.collected) + ". Windows-reported state and driver registrations; a healthy device entry does not prove printing or scanning works in an application.</p><div class=findings>");
            // Only a Spooler that is not Running is flagged; any other service name is labelled as
            // WIA.
            foreach (var service in r.services) s.Append("<p class='" + (service.name == "Spooler" && service.status != "Running" ? "flag" : "muted") + "'>" + H(service.name == "Spooler" ? "Print spooler" : "Windows Image Acquisition (WIA)") + ": " + H(service.status) + "</p>");
            foreach (var printer in r.printers)
            {
                // Flags work-offline, status 7 or an error code of at least 3; statusCode 3 with
                // errorCode 8 reads "Idle · Paper jam".
                if (printer.offline || printer.statusCode == 7 || printer.errorCode >= 3) s.Append("<p class=flag>" + H(printer.name) + ": " + (printer.offline ? "Work offline enabled · " : "") + H(PrinterStatus(printer.statusCode)) + " · " + H(PrinterError(printer.errorCode)) + "</p>");
                foreach (var job in printer.jobs) if (Aged(job)) s.Append("<p class=flag>" + H(printer.name) + ": job " + job.id + " queued for " + H(job.ageMinutes) + " minutes. Check queue status; age alone does not prove the job is stuck.</p>");
            }
            // Findings require present == true, while the device table below also lists devices
            // whose presence is unknown.
            foreach (var d in r.devices) if (d.present == true && (d.problem ?? 0) > 0) s.Append("<p class=flag>" + H(d.name) + ": Windows device problem code " + H(d.problem) + ".</p>");
            s.Append("</div><h3>Printer queues</h3><p class=muted>Default is for the collecting Windows user. Offline mode is a queue setting. Printer drivers may report incomplete or stale hardware state.</p>");
            if (r.printers.Count == 0) s.Append(Empty("No printer queues")); else
            {
                s.Append(Table("Printer|Reported state|Driver / version|Port / destination|Queue"));
                // The port number is appended only when positive, so 0 leaves the address bare.
                foreach (var p in r.printers) s.Append("<tr><td>" + H(p.name) + "<small>" + (p.@default ? "Default printer" : "") + (p.shared ? " · Shared" : "") + "</small></td><td>" + H(PrinterStatus(p.statusCode)) + "<small>" + H(PrinterError(p.errorCode)) + (p.offline ? " · Work offline enabled" : "") + "</small></td><td>" + H(p.driver) + "<small>" + H(p.driverVersion) + "</small></td><td>" + H(p.port) + "<small>" + H(p.address) + (p.portNumber > 0 ? ":" + p.portNumber : "") + "</small><small>" + H(p.server) + "</small></td><td>" + p.jobs.Count + " returned jobs<small>" + H(p.queueStatus) + " · up to 50 per queue</small></td></tr>");
                s.Append(EndTable);
                // A job section is emitted only for queues that returned jobs.
                foreach (var p in r.printers) if (p.jobs.Count > 0)
                {
                    s.Append("<details open class=data-section><summary>Queue jobs · " + H(p.name) + "</summary><p class=muted>Job metadata only; document titles, owners and spool content are excluded. Highlighted jobs are at least 10 minutes old.</p>" + Table("Job ID|Status|Submitted|Age|Pages printed / total|Bytes"));
                    foreach (var j in p.jobs) s.Append("<tr class='" + (Aged(j)?"warning":"") + "'><td>" + j.id + "</td><td>" + H(j.status) + "</td><td>" + ReportTime.Html(j.submitted) + "</td><td>" + H(j.ageMinutes) + " minutes</td><td>" + j.pagesPrinted + " / " + j.totalPages + "</td><td>" + j.bytes + "</td></tr>");
                    // This closes the details element too, so EndTable is not used here.
                    s.Append("</tbody></table></div></details>");
                }
            }
            s.Append("<h3>Scanner interfaces</h3><p class=muted>WIA registrations and TWAIN data-source files help identify compatibility gaps, including 32-bit versus 64-bit scanning apps. TWAIN folder labels describe location, not a verified binary architecture. Proprietary card scanners may appear only in the device table.</p>");
            if (r.wia.Count == 0) s.Append(Empty("No WIA scanner/camera registrations")); else { s.Append(Table("WIA device|Manufacturer|Description / port|Device type")); foreach (var w in r.wia) s.Append("<tr><td>" + H(w.name) + "</td><td>" + H(w.manufacturer) + "</td><td>" + H(w.description) + "<small>" + H(w.port) + "</small></td><td>" + w.type + "</td></tr>"); s.Append(EndTable); }
            if (r.twain.Count == 0) s.Append(Empty("No TWAIN data-source files")); else { s.Append(Table("TWAIN data source|Version|Folder / path")); foreach (var t in r.twain) s.Append("<tr><td>" + H(t.name) + "</td><td>" + H(t.version) + "</td><td>" + H(t.architecture) + "<small>" + H(t.path) + "</small></td></tr>"); s.Append(EndTable); }
            // relatedSoftware may be null because Collect never initializes it and the JSON may
            // omit it.
            if (r.relatedSoftware != null && r.relatedSoftware.Count > 0)
            {
                s.Append("<details class=data-section><summary>Related printer / scanner software</summary><p class=muted>Installed software matched by product/vendor name; these entries are context, not proof an app is connected to a device.</p>" + Table("Software|Version|Publisher"));
                foreach (var x in r.relatedSoftware) s.Append("<tr><td>" + H(x.name) + "</td><td>" + H(x.version) + "</td><td>" + H(x.publisher) + "</td></tr>");
                s.Append("</tbody></table></div></details>");
            }
            s.Append("<details open class=data-section><summary>Device issues & relevant drivers <small>Current problems · subject-specific devices</small></summary><p class=muted>Current Windows device problems and devices relevant to the reported subject. Healthy unrelated devices and remembered disconnected entries are omitted. Recent changes appear separately below.</p>");
            // Only present devices with a problem code get the warning class; rows included
            // through printing mode stay unhighlighted.
            if (deviceIssues.Count == 0) s.Append(Empty("No relevant device problems")); else { s.Append(Table("Device / class|Presence / status|Problem code|Driver / provider")); foreach (var d in deviceIssues) s.Append("<tr class='" + (d.present == true && (d.problem ?? 0) > 0 ? "warning" : "") + "'><td>" + H(d.name) + "<small>" + H(d.deviceClass) + " · " + H(d.id) + "</small></td><td>" + (d.present.HasValue ? (d.present.Value ? "Present" : "Disconnected / remembered") : "Unknown presence") + "<small>" + H(d.status) + "</small></td><td>" + (d.problem.HasValue ? H(d.problem) : "Unknown") + "</td><td>" + H(d.driver) + "<small>" + H(d.provider) + "</small></td></tr>"); s.Append(EndTable); }
            s.Append("</details><details open class=data-section><summary>Recent peripheral changes <small>Last 30 days</small></summary><p class=muted>Installation/reinstallation and last arrival/removal timestamps recorded by Windows. This is not a complete change history; earlier reconnects and undocumented configuration changes may be absent.</p>");
            // Sorts the caller's list in place, descending by ordinal string order. This gives
            // newest first only when the time strings sort lexically in time order.
            r.changes.Sort(delegate(DeviceChange a, DeviceChange b) { return string.CompareOrdinal(b.time, a.time); });
            // Row ids come from each change's position in the sorted list, so they shift whenever
            // the order changes.
            if (r.changes.Count == 0) s.Append(Empty("No dated peripheral changes")); else { s.Append(Table("Time|Device|Change|Evidence")); foreach (var c in r.changes) s.Append("<tr id=\"peripheral-change-" + r.changes.IndexOf(c) + "\"><td>" + ReportTime.Html(c.time) + "</td><td>" + H(c.name) + "</td><td>" + H(c.action) + "</td><td>" + H(c.source) + "</td></tr>"); s.Append(EndTable); }
            s.Append("</details><details class=data-section><summary>Print & device events <small>Last 7 days · up to 25 per log</small></summary><p class=muted>PrintService errors/warnings and system-wide device configuration events. Some may be unrelated. Event messages and document data are excluded; retained identifiers support looking up the event locally.</p>");
            if (r.events.Count == 0) s.Append(Empty("No matching print/device events")); else { s.Append(Table("Time|Provider / event|Level|Device context")); foreach (var e in r.events) s.Append("<tr><td>" + ReportTime.Html(e.time) + "</td><td>" + H(e.provider) + "<small>Event " + e.id + "</small></td><td>" + H(e.level) + "</td><td>" + H(e.context) + "</td></tr>"); s.Append(EndTable); }
            s.Append("</details>");
            // Notes, including Collect's failure message, are shown last as flags.
            foreach (string note in r.notes) s.Append("<p class=flag>" + H(note) + "</p>");
            return s.Append("</section>").ToString();
        }
    }
}
