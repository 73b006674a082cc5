/*
 * Collects Windows security health, turns it into warning sentences, and renders both as an HTML
 * report section. Collect runs an embedded PowerShell script passed as an encoded command and
 * deserializes its single JSON document into SecurityEvidence. It then adds Security Center
 * antivirus and firewall health read through wscapi. Findings turns that evidence into
 * plain-language problems, and Html puts those findings above the detailed tables, so Html needs
 * the SecurityEvidence that Collect returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace Flare
{
    /// <summary>
    /// The shape of the script's JSON output. avHealth and firewallHealth do not come from the
    /// script; Collect fills them in afterwards.
    /// </summary>
    internal sealed class SecurityEvidence
    {
        public string collected { get; set; }
        public string avHealth { get; set; }
        public string firewallHealth { get; set; }
        public DefenderHealth defender { get; set; }
        public List<RegisteredAv> antivirus { get; set; }
        public List<FirewallHealth> firewalls { get; set; }
        public List<HardwareEvent> events { get; set; }
        public List<string> notes { get; set; }
    }
    /// <summary>
    /// Nullable flags let a check that returned nothing (null, shown as Unavailable) differ from an
    /// explicit false; only explicit false values raise findings.
    /// </summary>
    internal sealed class DefenderHealth { public string mode { get; set; } public bool? service { get; set; } public bool? antivirus { get; set; } public bool? realtime { get; set; } public bool? behavior { get; set; } public bool? tamper { get; set; } public bool? reboot { get; set; } public string signatures { get; set; } public int? ageDays { get; set; } public string updated { get; set; } public string engine { get; set; } public string product { get; set; } }
    /// <summary>
    /// registeredState is kept raw and only shown in hexadecimal; it is never interpreted.
    /// </summary>
    internal sealed class RegisteredAv { public string name { get; set; } public long registeredState { get; set; } }
    /// <summary>
    /// enabled is a string, and Findings matches it exactly against "False".
    /// </summary>
    internal sealed class FirewallHealth { public string name { get; set; } public string enabled { get; set; } public bool active { get; set; } public string inbound { get; set; } public string outbound { get; set; } }

    internal static class SecurityCollector
    {
        [DllImport("wscapi.dll")] private static extern int WscGetSecurityProviderHealth(uint providers, out int health);
        /// <summary>
        /// Returns null when the call gives a non-zero result or throws, for example if the DLL or
        /// export is missing, and Html then leaves that row out. Health codes 0 to 3 map to labels;
        /// any other code becomes "Unknown".
        /// </summary>
        private static string Center(uint provider) { try { int h; if (WscGetSecurityProviderHealth(provider, out h) != 0) return null; switch (h) { case 0: return "Good"; case 1: return "Not monitored"; case 2: return "Poor"; case 3: return "Snoozed"; default: return "Unknown"; } } catch { return null; } }

        /// <summary>
        /// The script is sent as Base64 of UTF-16LE text, the form that PowerShell's
        /// -EncodedCommand accepts, so no temp file is needed. Running past 12 seconds, a non-zero
        /// exit, bad JSON or a missing resource all leave the initial empty evidence with one note.
        /// Security Center health is read after the try block, so it is present even when the
        /// script fails.
        /// </summary>
        internal static SecurityEvidence Collect()
        {
            var ev = new SecurityEvidence { antivirus = new List<RegisteredAv>(), firewalls = new List<FirewallHealth>(), events = new List<HardwareEvent>(), notes = new List<string>() };
            try
            {
                string script; using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flare.Security.ps1")) { if (s == null) throw new InvalidOperationException(); using (var r = new StreamReader(s)) script = r.ReadToEnd(); }
                using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // Both pipes are drained asynchronously so neither can fill up and block the
                    // script; stderr is thrown away.
                    var output = p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(12000)) { try { p.Kill(); } catch {} throw new TimeoutException(); }
                    if (p.ExitCode != 0) throw new InvalidOperationException();
                    // The deserialized object replaces the pre-built evidence entirely, so its
                    // lists and collected time come from the JSON.
                    ev = new JavaScriptSerializer().Deserialize<SecurityEvidence>(output.Result);
                }
            }
            catch { ev.notes.Add("Security health collection unavailable or exceeded 12 seconds."); }
            ev.avHealth = Center(4); ev.firewallHealth = Center(1);
            return ev;
        }

        /// <summary>
        /// HTML-encodes the string form of any value, with null shown as empty.
        /// </summary>
        private static string H(object value) { return WebUtility.HtmlEncode(value == null ? "" : value.ToString()); }
        private static string State(bool? value) { return !value.HasValue ? "Unavailable" : (value.Value ? "On" : "Off"); }

        /// <summary>
        /// Returns findings in a fixed order, Security Center first. Only Poor, Snoozed or Not
        /// monitored count; Good, Unknown and null do not. The Defender state checks apply only in
        /// Normal mode, so a passive Defender beside another antivirus is not flagged. A required
        /// reboot is reported in any mode.
        /// </summary>
        internal static List<string> Findings(SecurityEvidence r)
        {
            var f = new List<string>();
            if (r.avHealth == "Poor" || r.avHealth == "Snoozed" || r.avHealth == "Not monitored") f.Add("Security Center antivirus health: " + r.avHealth + ".");
            if (r.firewallHealth == "Poor" || r.firewallHealth == "Snoozed" || r.firewallHealth == "Not monitored") f.Add("Security Center firewall health: " + r.firewallHealth + ".");
            var d = r.defender;
            if (d != null && d.mode == "Normal")
            {
                // A comparison with a null nullable is false, so unreadable settings never produce
                // a finding. Signatures aged 4 days flag; 3 days do not.
                if (d.realtime == false) f.Add("Defender is in normal mode but real-time protection is off.");
                if (d.service == false || d.antivirus == false) f.Add("Defender is in normal mode but its service/antivirus reports disabled.");
                if (d.ageDays > 3) f.Add("Defender signatures are more than three days old; check update policy/connectivity.");
            }
            // Only profiles on an active network whose enabled text is exactly "False" are
            // flagged.
            foreach (var w in r.firewalls) if (w.active && w.enabled == "False") f.Add("Windows firewall is disabled on active " + w.name + " networks; verify any third-party firewall coverage.");
            if (d != null && d.reboot == true) f.Add("Defender reports a reboot required.");
            return f;
        }

        internal static string Html(SecurityEvidence r)
        {
            // Returns an empty string when every part is empty, so a collection that produced only
            // notes renders nothing. Otherwise findings come first as flagged paragraphs, followed
            // by each table that has data.
            if (r == null || (r.defender == null && r.antivirus.Count == 0 && r.firewalls.Count == 0 && r.events.Count == 0 && r.avHealth == null && r.firewallHealth == null)) return "";
            var sb = new StringBuilder("<section id=security><h2>Security health</h2><p class=muted>Collected " + ReportTime.Html(r.collected) + ". Windows-reported antivirus and firewall state; registration alone does not verify a third-party product is protecting the PC.</p>");
            foreach (var f in Findings(r)) sb.Append("<p class=flag>" + H(f) + "</p>");
            if (r.avHealth != null || r.firewallHealth != null)
            {
                sb.Append("<h3>Security Center assessment</h3><table><thead><tr><th>Protection</th><th>Reported health</th></tr></thead><tbody>");
                if (r.avHealth != null) sb.Append("<tr><td>Antivirus</td><td>" + H(r.avHealth) + "</td></tr>");
                if (r.firewallHealth != null) sb.Append("<tr><td>Firewall</td><td>" + H(r.firewallHealth) + "</td></tr>");
                sb.Append("</tbody></table>");
            }
            if (r.antivirus.Count > 0)
            {
                sb.Append("<details class=data-section><summary>Registered antivirus products</summary><p class=muted>Product state is retained as a raw provider value; undocumented bit fields are not interpreted as a reliable health result.</p><table><thead><tr><th>Product</th><th>Raw registered state</th></tr></thead><tbody>");
                // The raw state is shown in uppercase hexadecimal, so 255 becomes 0xFF.
                foreach (var a in r.antivirus) sb.Append("<tr><td>" + H(a.name) + "</td><td>0x" + a.registeredState.ToString("X") + "</td></tr>");
                sb.Append("</tbody></table></details>");
            }
            var d = r.defender;
            if (d != null)
            {
                sb.Append("<h3>Microsoft Defender</h3><p class=muted>Passive mode can be expected with another antivirus product. An older signature date is flagged only in normal mode; three days is a troubleshooting threshold, not a vendor compliance rule.</p><table><thead><tr><th>Check</th><th>Value</th></tr></thead><tbody>");
                // State renders each nullable flag as On, Off or Unavailable; a missing age leaves
                // that cell blank before "days".
                sb.Append("<tr><td>Running mode</td><td>" + H(d.mode) + "</td></tr><tr><td>Service / antivirus / real-time</td><td>" + State(d.service) + " / " + State(d.antivirus) + " / " + State(d.realtime) + "</td></tr><tr><td>Behavior monitoring / tamper protection</td><td>" + State(d.behavior) + " / " + State(d.tamper) + "</td></tr><tr><td>Signature version / age</td><td>" + H(d.signatures) + " / " + H(d.ageDays) + " days</td></tr><tr><td>Signatures updated</td><td>" + ReportTime.Html(d.updated) + "</td></tr><tr><td>Engine / product</td><td>" + H(d.engine) + " / " + H(d.product) + "</td></tr></tbody></table>");
            }
            if (r.firewalls.Count > 0)
            {
                sb.Append("<h3>Effective Windows firewall profiles</h3><p class=muted>Inactive profiles are context; disabling an inactive profile is not automatically flagged. Effective policy is read from ActiveStore.</p><table><thead><tr><th>Profile</th><th>Active network</th><th>Enabled</th><th>Default inbound / outbound</th></tr></thead><tbody>");
                foreach (var w in r.firewalls) sb.Append("<tr><td>" + H(w.name) + "</td><td>" + (w.active ? "Yes" : "No") + "</td><td>" + H(w.enabled) + "</td><td>" + H(w.inbound) + " / " + H(w.outbound) + "</td></tr>");
                sb.Append("</tbody></table>");
            }
            if (r.events.Count > 0)
            {
                sb.Append("<details class=data-section><summary>Recent Defender events <small>Last 24 hours · up to 15</small></summary><p class=muted>Event presence does not establish an active infection. File paths and detection payloads are not collected here.</p><table><thead><tr><th>Time</th><th>Event / severity</th><th>Meaning</th></tr></thead><tbody>");
                // The event time goes through ReportTime and the numeric id is written as is,
                // while level and message are HTML-encoded.
                foreach (var e in r.events) sb.Append("<tr><td>" + ReportTime.Html(e.time) + "</td><td>" + e.id + " / " + H(e.level) + "</td><td>" + H(e.message) + "</td></tr>");
                sb.Append("</tbody></table></details>");
            }
            return sb.Append("</section>").ToString();
        }
    }
}
