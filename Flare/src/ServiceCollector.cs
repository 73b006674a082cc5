/*
 * Collects candidate problem services and recent service-failure events and renders them as an
 * HTML section. Collect runs an embedded PowerShell script and deserializes its JSON into
 * ServiceEvidence, using the same launch method, 12-second limit and failure handling as the
 * security collector. Html uses that result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace Flare
{
    internal static class ServiceCollector
    {
        /// <summary>
        /// Any failure, including a timeout, a non-zero exit or output that cannot be decoded,
        /// keeps the empty initial evidence with one note; a successful run replaces it whole with
        /// the deserialized object.
        /// </summary>
        internal static ServiceEvidence Collect()
        {
            var ev = new ServiceEvidence { issues = new List<ServiceIssue>(), events = new List<HardwareEvent>(), notes = new List<string>() };
            try
            {
                string script; using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flare.Services.ps1")) { if (s == null) throw new InvalidOperationException(); using (var r = new StreamReader(s)) script = r.ReadToEnd(); }
                using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    var output = p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(12000)) { try { p.Kill(); } catch {} throw new TimeoutException(); }
                    if (p.ExitCode != 0) throw new InvalidOperationException();
                    ev = new JavaScriptSerializer().Deserialize<ServiceEvidence>(output.Result);
                }
            }
            catch { ev.notes.Add("Service issue collection unavailable or exceeded 12 seconds."); }
            return ev;
        }

        private static string H(object value) { return WebUtility.HtmlEncode(value == null ? "" : value.ToString()); }

        internal static string Html(ServiceEvidence r)
        {
            // Returns an empty string when there are no issues and no events, so a result with
            // only notes, such as a failed collection, adds no section. Every issue and event row
            // is styled as a warning.
            if (r == null || (r.issues.Count == 0 && r.events.Count == 0)) return "";
            var sb = new StringBuilder("<section id=services><h2>Service issues</h2><p class=muted>Collected " + ReportTime.Html(r.collected) + ". Candidate issues, not a list of all services. Stopped manual, disabled, delayed-auto and trigger-start services are excluded from automatic-stop flags. A stopped automatic service can still be intentional.</p>");
            if (r.issues.Count > 0)
            {
                sb.Append("<h3>States to investigate</h3><table><thead><tr><th>Service</th><th>State / startup</th><th>Exit codes</th><th>Why shown</th></tr></thead><tbody>");
                // Exit codes are written as numbers and text fields go through H; the service's
                // internal name sits under its display name.
                foreach (var i in r.issues) sb.Append("<tr class=warning><td>" + H(i.display) + "<small>" + H(i.name) + "</small></td><td>" + H(i.state) + " / " + H(i.start) + "</td><td>Windows " + i.exitCode + "<small>Service-specific " + i.serviceExitCode + "</small></td><td>" + H(i.reason) + "</td></tr>");
                sb.Append("</tbody></table>");
            }
            if (r.events.Count > 0)
            {
                sb.Append("<h3>Recent failures & timeouts</h3><p class=muted>Last 24 hours, latest 20 matching Service Control Manager events: launch/dependency failures, timeouts, error exits and unexpected terminations. A service may have recovered since the event. No services are restarted or changed.</p><table><thead><tr><th>Time</th><th>Event / severity</th><th>Description</th></tr></thead><tbody>");
                // Each event message goes inside pre within a collapsed details block, so
                // multi-line text keeps its line breaks and stays hidden until expanded.
                foreach (var e in r.events) sb.Append("<tr class=warning><td>" + ReportTime.Html(e.time) + "</td><td>" + e.id + " / " + H(e.level) + "</td><td><details class=event-detail><summary>Service failure details</summary><pre>" + H(e.message) + "</pre></details></td></tr>");
                sb.Append("</tbody></table>");
            }
            return sb.Append("</section>").ToString();
        }
    }
}
