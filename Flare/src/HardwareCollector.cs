/*
 * Runs an embedded PowerShell script that gathers hardware health as JSON, deserializes it into a
 * HardwareEvidence, and renders that evidence as one HTML report section. Collect does the
 * gathering; its result, or null, goes to Html, which calls Findings for the warning summary and
 * the H, N and Table helpers for each table. Collect never throws to its caller: on any failure it
 * returns evidence with empty lists and an explanatory note. The class holds no mutable state, so
 * the calls can be made in any order.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Flare {
    internal static class HardwareCollector {
        /// <summary>
        /// Closes the wrapper div, table and tbody that Table leaves open, so every Table call must
        /// be followed by this or by an equivalent literal.
        /// </summary>
        private const string EndTable = "</tbody></table></div>";
        internal static HardwareEvidence Collect() {
            // Every list is created up front so that the catch block can add its note, and Html
            // can loop over each list, even when the script never produces output.
            HardwareEvidence evidence = new HardwareEvidence { drives = new List<DriveHealth>(), smart = new List<SmartHealth>(), diskStates = new List<DiskState>(), devices = new List<DeviceHealth>(), batteries = new List<BatteryHealth>(), thermals = new List<ThermalHealth>(), events = new List<HardwareEvent>(), notes = new List<string>(), smartStatus = "Unavailable", thermalStatus = "Unavailable" };
            string script;
            try {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flare.Hardware.ps1")) {
                    if (stream == null) { throw new InvalidOperationException(); }
                    using (StreamReader reader = new StreamReader(stream)) { script = reader.ReadToEnd(); }
                }
                // The script is passed through -EncodedCommand, which takes Base64 of UTF-16LE
                // text; this avoids any quoting of the script on the command line.
                using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                    // Standard error is read too, even though its text is discarded, so that the
                    // pipe is drained while the process runs.
                    Task<string> output = process.StandardOutput.ReadToEndAsync(); process.StandardError.ReadToEndAsync();
                    // The wait is capped at 20000 ms, which matches the 20-second limit named in
                    // the note; on timeout the process is killed and the catch block takes over.
                    if (!process.WaitForExit(20000)) { try { process.Kill(); } catch { } throw new TimeoutException(); }
                    if (process.ExitCode != 0) { throw new InvalidOperationException(); }
                    // The deserialized object replaces the pre-built evidence only if every
                    // earlier step succeeded; otherwise the empty evidence from above is returned
                    // with the note.
                    evidence = new JavaScriptSerializer().Deserialize<HardwareEvidence>(output.Result);
                }
            } catch { evidence.notes.Add("Hardware health unavailable or exceeded the 20-second collection limit."); }
            return evidence;
        }
        /// <summary>
        /// A null value becomes an empty string, and everything else is HTML-encoded through
        /// ToString.
        /// </summary>
        private static string H(object value) { return WebUtility.HtmlEncode(value == null ? "" : value.ToString()); }
        /// <summary>
        /// A null value yields the literal "Unavailable" with no unit, for example N(null, " °C");
        /// otherwise the encoded value is followed by the unit, so N(45, " °C") gives "45 °C".
        /// </summary>
        private static string N(object value, string unit) { return value == null ? "Unavailable" : H(value) + unit; }
        /// <summary>
        /// Splits the pipe-separated header list into th cells and leaves tbody open for the
        /// caller's rows.
        /// </summary>
        private static string Table(string heads) { StringBuilder b = new StringBuilder("<div class=table-wrap><table><thead><tr>"); foreach (string head in heads.Split('|')) { b.Append("<th>" + H(head) + "</th>"); } return b.Append("</tr></thead><tbody>").ToString(); }
        /// <summary>
        /// Maps the listed problem codes to short labels; any other code gets the generic label.
        /// </summary>
        internal static string Problem(int code) { switch (code) { case 10: return "Device cannot start"; case 22: return "Device disabled"; case 24: return "Device missing or not working"; case 28: return "Drivers not installed"; case 31: return "Windows cannot load required drivers"; case 43: return "Device reported a problem"; case 45: return "Device not connected"; default: return "Windows device problem"; } }
        internal static List<string> Findings(HardwareEvidence r) {
            List<string> f = new List<string>();
            // Only an active record that predicts failure counts, because an inactive record holds
            // no current assessment.
            foreach (SmartHealth s in r.smart) { if (s.active && s.predictsFailure) { f.Add("SMART predicts failure: " + s.instance); } }
            foreach (DriveHealth d in r.drives) {
                // Empty, "Healthy" and "Unknown" states are not flagged; any other health string
                // is.
                if (!string.IsNullOrEmpty(d.health) && d.health != "Healthy" && d.health != "Unknown") { f.Add(d.name + ": Windows storage health is " + d.health + "."); }
                // With nullable counters, a null compared with > 0 is false, so a missing counter
                // never raises a finding; only a positive count does.
                if ((d.readUncorrected > 0 && d.readUncorrected != null) || (d.writeUncorrected > 0 && d.writeUncorrected != null)) { f.Add(d.name + ": lifetime uncorrected I/O errors reported; check timing and vendor diagnostics."); }
                // A wear value of 100 or more means all estimated life is used; null is ignored.
                if (d.wear >= 100 && d.wear != null) { f.Add(d.name + ": reported wear reached 100% or more of estimated life used."); }
            }
            // Only devices known to be present are flagged, so disconnected or unknown-presence
            // devices with nonzero codes appear in the table but not in the findings.
            foreach (DeviceHealth d in r.devices) { if (d.present == true && d.code != 0) { f.Add(d.name + ": " + Problem(d.code) + " (code " + d.code + ")."); } }
            return f;
        }
        internal static string Html(HardwareEvidence r) {
            // A snapshot without hardware data still gets a section with a placeholder message
            // instead of failing.
            if (r == null) { return "<section id=hardware><h2>Hardware & device health</h2><p class=empty>Hardware health was not collected in this snapshot.</p></section>"; }
            StringBuilder b = new StringBuilder("<section id=hardware><h2>Hardware & device health</h2><p class=muted>Collected " + ReportTime.Html(r.collected) + ". Windows/provider readings; unavailable is not a healthy result. Virtual disks and some RAID/USB/NVMe controllers do not expose full SMART data.</p><div class=findings>");
            List<string> findings = Findings(r);
            foreach (string item in findings) { b.Append("<p class=flag>" + H(item) + "</p>"); }
            // An empty findings list is stated explicitly so that it is not read as a clean bill
            // of health.
            if (findings.Count == 0) { b.Append("<p class=muted>No warning conditions found in the returned health fields. This does not certify hardware health.</p>"); }
            b.Append("</div><h3>Physical storage health</h3><p class=muted>Health is the Windows storage-provider assessment. Wear is reported lifetime used (%), not remaining life. Counters are lifetime/provider values, not errors measured during this request.</p>");
            if (r.drives.Count == 0) { b.Append("<p class=empty>No physical-disk health entries returned.</p>"); } else {
                b.Append(Table("Disk / firmware|Media / bus / capacity|Health / operation|Temperature|Wear / power-on|Uncorrected errors"));
                // Size is converted from bytes to GiB and rounded to one decimal, for example
                // 500107862016 bytes gives 465.8 GiB.
                foreach (DriveHealth d in r.drives) { b.Append("<tr><td>" + H(d.name) + "<small>ID " + H(d.id) + " · " + H(d.firmware) + "</small></td><td>" + H(d.media) + " / " + H(d.bus) + "<small>" + H(Math.Round(d.sizeBytes / 1073741824.0, 1)) + " GiB</small></td><td>" + H(d.health) + "<small>" + H(d.operational) + " · " + H(d.counterStatus) + "</small></td><td>" + N(d.temperature, " °C") + "</td><td>" + N(d.wear, "% used") + "<small>" + N(d.powerOnHours, " hours") + "</small></td><td>Read " + N(d.readUncorrected, "") + "<small>Write " + N(d.writeUncorrected, "") + "</small></td></tr>"); }
                b.Append(EndTable);
            }
            b.Append("<details class=data-section><summary>Storage reliability counters</summary><p class=muted>Maximum I/O latencies are historical provider counters in milliseconds, not current load. Missing fields remain unavailable.</p>" + Table("Disk|Total read / write errors|Max read / write / flush latency"));
            foreach (DriveHealth d in r.drives) b.Append("<tr><td>" + H(d.name) + "</td><td>" + N(d.readErrors, "") + " / " + N(d.writeErrors, "") + "</td><td>" + N(d.readLatencyMax, " ms") + " / " + N(d.writeLatencyMax, " ms") + " / " + N(d.flushLatencyMax, " ms") + "</td></tr>");
            // Closes the counters table and its enclosing details element in one literal, which is
            // why EndTable is not used here.
            b.Append("</tbody></table></div></details><h3>SMART failure prediction</h3><p class=muted>" + H(r.smartStatus) + ". Legacy Windows failure-prediction records are displayed separately with their instance identifiers; they are not guessed onto a disk. An inactive record is not a valid current health assessment. This is not a full vendor SMART attribute dump.</p>");
            if (r.smart.Count == 0) { b.Append("<p class=empty>No SMART prediction exposed. A Windows Healthy label above does not substitute for a supported SMART reading.</p>"); }
            else { b.Append(Table("Storage instance|Prediction source|Failure predicted|Provider reason")); foreach (SmartHealth s in r.smart) b.Append("<tr class='" + (s.active && s.predictsFailure ? "warning" : "") + "'><td>" + H(s.instance) + "</td><td>" + (s.active ? "Active" : "Inactive") + "</td><td>" + (s.active ? (s.predictsFailure ? "Yes" : "No") : "Unavailable (inactive)") + "</td><td>" + s.reason + "</td></tr>"); b.Append(EndTable); }
            b.Append("<details class=data-section><summary>Disk state & partitioning</summary>" + Table("Disk|Bus / partition|Health / operation|Offline / read-only"));
            // Numeric and boolean fields are concatenated directly, with no encoding.
            foreach (DiskState d in r.diskStates) { b.Append("<tr><td>" + d.number + " · " + H(d.name) + "</td><td>" + H(d.bus) + " / " + H(d.partition) + "</td><td>" + H(d.health) + " / " + H(d.operational) + "</td><td>" + d.offline + " / " + d.readOnly + "</td></tr>"); }
            b.Append("</tbody></table></div></details><h3>Device problems · all hardware classes</h3><p class=muted>Up to 100 Windows device entries with nonzero problem codes. Disconnected or unknown-presence devices are not automatically treated as active faults.</p>");
            if (r.devices.Count == 0) { b.Append("<p class=empty>No nonzero device problem codes returned; check collection limitations.</p>"); }
            else {
                // The warning class matches the Findings rule: only devices with present == true
                // are highlighted, and a null presence is shown as unknown.
                b.Append(Table("Device / class|Presence / status|Problem")); foreach (DeviceHealth d in r.devices) b.Append("<tr class='" + (d.present == true ? "warning" : "") + "'><td>" + H(d.name) + "<small>" + H(d.deviceClass) + " · " + H(d.id) + "</small></td><td>" + (d.present == true ? "Present" : d.present == false ? "Disconnected / remembered" : "Unknown presence") + "<small>" + H(d.status) + "</small></td><td>" + H(Problem(d.code)) + "<small>Code " + d.code + "</small></td></tr>"); b.Append(EndTable);
            }
            b.Append("<h3>Battery & thermal readings</h3><p class=muted>Battery capacities are Windows-reported mWh when available. ACPI zone readings are not guaranteed CPU/GPU temperatures; no missing sensor value is inferred.</p>");
            if (r.batteries.Count == 0) { b.Append("<p class=empty>No battery entries returned.</p>"); }
            else { b.Append(Table("Battery|Charge|Status code|Design / full capacity")); foreach (BatteryHealth m in r.batteries) b.Append("<tr><td>" + H(m.name) + "</td><td>" + N(m.charge, "%") + "</td><td>" + m.status + "</td><td>" + N(m.designCapacity > 0 && m.designCapacity != null ? m.designCapacity : null, " mWh") + " / " + N(m.fullCapacity > 0 && m.fullCapacity != null ? m.fullCapacity : null, " mWh") + "</td></tr>"); b.Append(EndTable); }
            b.Append("<p class=muted>Thermal source: " + H(r.thermalStatus) + ".</p>");
            // The thermal table is omitted entirely when there are no zones, leaving only the
            // source line above.
            if (r.thermals.Count > 0) { b.Append(Table("ACPI thermal zone|Reported temperature")); foreach (ThermalHealth t in r.thermals) b.Append("<tr><td>" + H(t.name) + "</td><td>" + H(t.celsius) + " °C</td></tr>"); b.Append(EndTable); }
            // This events section is the only details block rendered open by default.
            b.Append("<details open class=data-section><summary>Hardware & storage events <small>Last 24 hours · up to 20</small></summary><p class=muted>WHEA hardware warnings, disk/storage-controller and filesystem errors/warnings. These may predate or be unrelated to the reported problem.</p>");
            if (r.events.Count == 0) { b.Append("<p class=empty>No matching events returned; check collection limitations.</p>"); }
            else { b.Append(Table("Time|Provider / ID|Severity|Description")); foreach (HardwareEvent e in r.events) b.Append("<tr><td>" + ReportTime.Html(e.time) + "</td><td>" + H(e.provider) + "<small>Event " + e.id + "</small></td><td>" + H(e.level) + "</td><td><details class=event-detail><summary>Event description</summary><pre>" + H(e.message) + "</pre></details></td></tr>"); b.Append(EndTable); }
            b.Append("</details>");
            // The notes include the collection-failure message from Collect, so a failed run is
            // visible at the end of the section.
            foreach (string note in r.notes) { b.Append("<p class=flag>" + H(note) + "</p>"); }
            string section = b.Append("</section>").ToString();
            // The data-empty markers are inserted by string replacement on the exact heading text
            // emitted above, so any edit to those headings must be mirrored in these search
            // strings.
            if (r.smart.Count == 0) section = section.Replace("<h3>SMART failure prediction", "<h3 data-empty=true>SMART failure prediction");
            if (r.devices.Count == 0) section = section.Replace("<h3>Device problems", "<h3 data-empty=true>Device problems");
            // The battery and thermal heading is marked empty only when both lists are empty.
            if (r.batteries.Count == 0 && r.thermals.Count == 0) section = section.Replace("<h3>Battery & thermal readings", "<h3 data-empty=true>Battery & thermal readings");
            // Exists is false on an empty drive list, so the counters block is also marked empty
            // when no drives were returned.
            if (!r.drives.Exists(delegate (DriveHealth d) { return d.readErrors != null || d.writeErrors != null || d.readLatencyMax != null || d.writeLatencyMax != null || d.flushLatencyMax != null; })) section = section.Replace("<details class=data-section><summary>Storage reliability counters", "<details data-empty=true class=data-section><summary>Storage reliability counters");
            return section;
        }
    }
}
