/*
 * Gathers Windows troubleshooting data for the topic of a request and renders it as an HTML report
 * section. Mode sorts the subject and issue text into one collection mode. Enrich passes that mode
 * to Collect, which runs an embedded PowerShell script and turns its output, one JSON object per
 * line, into SupportGroup tables and notes. Enrich merges these into the report and, in
 * performance mode, ranks the report's existing process sample by I/O. Html renders the merged
 * groups and asks NeedsAttention about each row to decide which groups open by default and which
 * rows are highlighted.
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
    internal sealed class SupportContext
    {
        public string collected { get; set; }
        public List<SupportGroup> groups { get; set; }
        public List<string> notes { get; set; }
    }
    /// <summary>
    /// One table decoded from a single JSON output line. Collect keeps it only when rows is
    /// non-empty, and a line whose note is set adds just that note. The id selects the
    /// NeedsAttention rules and forms the HTML element ids.
    /// </summary>
    internal sealed class SupportGroup
    {
        public string id { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public List<string> headers { get; set; }
        public List<List<string>> rows { get; set; }
        public string note { get; set; }
    }

    internal static class ContextCollector
    {
        /// <summary>
        /// Checks run in a fixed order and the first match wins, so overlapping words resolve by
        /// position: "Printer login slow" gives "printing" and "Outlook password" gives
        /// "authentication". The patterns are unanchored and case-insensitive, so they also match
        /// inside longer words. Either argument may be null.
        /// </summary>
        internal static string Mode(string subject, string issue)
        {
            string s = (subject ?? "") + " " + (issue ?? "");
            if (Regex.IsMatch(s, @"(?i)print|scan|card reader")) return "printing";
            if (Regex.IsMatch(s, @"(?i)sign.?in|log.?in|password|auth|clock|domain")) return "authentication";
            if (Regex.IsMatch(s, @"(?i)internet|network|wi.?fi|vpn|share|mapped")) return "network";
            if (Regex.IsMatch(s, @"(?i)crash|hang|outlook|office|teams|app|website|email")) return "application";
            if (Regex.IsMatch(s, @"(?i)slow|performance|freeze|disk|memory|computer")) return "performance";
            return "none";
        }

        /// <summary>
        /// Unknown mode strings return an empty result without starting any process. The
        /// placeholder is replaced before the script is written to a uniquely named temp file, and
        /// the finally block deletes that file on every path. Any failure before parsing, including
        /// a missing embedded resource, becomes one note that names the exception type.
        /// </summary>
        internal static SupportContext Collect(string mode)
        {
            var result = new SupportContext { collected = DateTime.UtcNow.ToString("o"), groups = new List<SupportGroup>(), notes = new List<string>() };
            if (mode != "extended" && mode != "basic" && mode != "performance" && mode != "application" && mode != "network" && mode != "authentication" && mode != "printing") return result;
            string file = null;
            try
            {
                string script; using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flare.Context.ps1")) { if (s == null) throw new InvalidOperationException(); using (var r = new StreamReader(s)) script = r.ReadToEnd(); }
                script = script.Replace("#MODE#", mode);
                file = Path.Combine(Path.GetTempPath(), "FlareContext-" + Guid.NewGuid().ToString("N") + ".ps1");
                File.WriteAllText(file, script, Encoding.UTF8);
                using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + file + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 }))
                {
                    // Both pipes are read asynchronously so the child cannot stall on a full
                    // buffer while WaitForExit blocks; only stdout is used.
                    var output = p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
                    // On timeout the process is killed but parsing still goes ahead, so groups
                    // written before the limit stay in the result.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch {} result.notes.Add("Windows context collection reached its 20-second limit; completed groups retained."); }
                    var serializer = new JavaScriptSerializer();
                    foreach (var line in output.Result.Split(new[] { '\n' }))
                    {
                        // Lines that do not start with a brace are skipped. Each remaining line
                        // decodes on its own, so one bad line loses only its group and adds a
                        // note.
                        if (!line.TrimStart().StartsWith("{")) continue;
                        try { var g = serializer.Deserialize<SupportGroup>(line); if (g.note != null) result.notes.Add(g.note); else if (g.rows != null && g.rows.Count > 0) result.groups.Add(g); }
                        catch { result.notes.Add("One Windows context group could not be decoded."); }
                    }
                    if (p.ExitCode != 0) result.notes.Add("Some Windows context checks did not complete.");
                }
            }
            catch (Exception ex) { result.notes.Add("Windows context collector unavailable (" + ex.GetType().Name + ")."); }
            finally { if (file != null) try { File.Delete(file); } catch {} }
            return result;
        }

        internal static void Enrich(DiagnosticReport r, string subject, string issue)
        {
            string mode = Mode(subject, issue);
            if (mode == "none") return;
            var context = Collect(mode);
            // Notes always go to the report's unavailable list. When a context already exists,
            // only the new groups are appended and the earlier timestamp is kept.
            if (r.context == null) r.context = context; else r.context.groups.AddRange(context.groups);
            r.unavailable.AddRange(context.notes);
            if (mode == "performance" && r.processes != null)
            {
                // Ranks a copy of the process list by read plus write bytes per second, counting
                // missing values as zero. A process at 100 read and 50 write (150) sorts after one
                // at 0 read and 200 write (200). Processes with no I/O are skipped and at most
                // eight rows are kept. The group is added only if at least one process qualifies.
                var ios = new List<ProcessResult>(r.processes);
                ios.Sort(delegate(ProcessResult a, ProcessResult b) { return ((b.readBytesPerSecond ?? 0) + (b.writeBytesPerSecond ?? 0)).CompareTo((a.readBytesPerSecond ?? 0) + (a.writeBytesPerSecond ?? 0)); });
                var io = new SupportGroup { id = "busy-io", title = "Busiest processes by I/O", description = "Request-time process sample; file/device/network I/O combined, not disk-only. CPU and memory are in the main process table.", headers = new List<string> { "Process", "PID", "Read bytes/s", "Write bytes/s" }, rows = new List<List<string>>() };
                foreach (var item in ios)
                {
                    if (io.rows.Count >= 8) break;
                    if ((item.readBytesPerSecond ?? 0) <= 0 && (item.writeBytesPerSecond ?? 0) <= 0) continue;
                    io.rows.Add(new List<string> { item.name, item.pid.ToString(), item.readBytesPerSecond.ToString(), item.writeBytesPerSecond.ToString() });
                }
                if (io.rows.Count > 0) r.context.groups.Add(io);
            }
        }

        private static string H(string value) { return WebUtility.HtmlEncode(value ?? ""); }
        /// <summary>
        /// Flags a row based on its group id, with a null id treated as empty. Some ids flag every
        /// row, others test one column, and an unlisted id never flags. For example, in https a
        /// "Connection error:" value or "HTTP 503" flags, but "HTTP 404" does not.
        /// </summary>
        internal static bool NeedsAttention(SupportGroup group, List<string> row)
        {
            string id = group.id ?? "";
            if (id == "restarts" || id == "memory-errors" || id == "profile-errors" || id == "tls-errors" || id == "task-errors" || id == "task-results") return true;
            if (id == "activation") return row.Count > 1 && (row[1] == "Unlicensed" || row[1] == "Notification" || row[1] == "Non-genuine grace");
            // Example: "92.5" flags, "89.9" does not; the script writes and this parses the
            // invariant culture.
            if (id == "memory-commit" && row.Count > 1 && row[0] == "PercentCommittedBytesInUse") { double committed; return double.TryParse(row[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out committed) && committed >= 90; }
            if (id == "https") return row.Count > 1 && (row[1].StartsWith("Connection error:") || Regex.IsMatch(row[1], @"^HTTP 5\d\d$"));
            if (id == "reboot" || id == "update-errors" || id.StartsWith("crashes-") || id == "share-errors" || id == "logon-errors" || id == "display-errors") return true;
            // The third column is compared case-insensitively, so "disconnected" also flags.
            if (id == "shares") return row.Count > 2 && (string.Equals(row[2], "Unavailable", StringComparison.OrdinalIgnoreCase) || string.Equals(row[2], "Disconnected", StringComparison.OrdinalIgnoreCase));
            if (id == "office-connectivity" || id == "target-connectivity" || id == "auth-connectivity" || id == "printer-connectivity")
            {
                // The verdict is always the last column, whatever the row width; an empty row
                // gives an empty verdict and no flag.
                string verdict = row.Count > 0 ? row[row.Count - 1] : "";
                return Regex.IsMatch(verdict ?? "", @"(?i)TCP (timeout|connection failed)|Query (timed out|failed)");
            }
            return false;
        }

        internal static string Html(SupportContext r)
        {
            // Returns an empty string when the context is null or has no groups; groups without
            // rows are skipped one by one.
            if (r == null || r.groups.Count == 0) return "";
            var sb = new StringBuilder("<section id=context><h2>Windows troubleshooting context</h2><p class=muted>Initial collection started " + ReportTime.Html(r.collected) + ". Subject-specific checks run later during submission; sample/event timestamps identify their observation time.</p>");
            foreach (var g in r.groups)
            {
                if (g.rows == null || g.rows.Count == 0) continue;
                // A group needs attention if any row does. Such groups render already expanded
                // with a badge, and the same check marks each flagged row.
                bool attention = g.rows.Exists(delegate(List<string> row) { return NeedsAttention(g, row); });
                sb.Append("<details id=\"context-" + H(g.id) + "\"" + (attention ? " open class='data-section attention'" : " class=data-section") + "><summary>");
                sb.Append(H(g.title));
                if (attention) sb.Append(" <small class='badge flag'>Needs attention</small>");
                sb.Append("</summary><p class=muted>" + H(g.description) + "</p><div class=table-wrap><table><thead><tr>");
                foreach (var h in g.headers) sb.Append("<th>" + H(h) + "</th>");
                sb.Append("</tr></thead><tbody>");
                foreach (var row in g.rows)
                {
                    sb.Append("<tr id=\"context-" + H(g.id) + "-" + g.rows.IndexOf(row) + "\"" + (NeedsAttention(g, row) ? " class=warning" : "") + ">");
                    // Cells that begin like an ISO 8601 date-time (four digits, dash, two, dash,
                    // two, then T) are formatted by ReportTime; all other cells are HTML-encoded,
                    // with null shown as empty.
                    foreach (var c in row)
                        sb.Append("<td>" + (Regex.IsMatch(c ?? "", @"^\d{4}-\d\d-\d\dT") ? ReportTime.Html(c) : H(c)) + "</td>");
                    sb.Append("</tr>");
                }
                sb.Append("</tbody></table></div></details>");
            }
            return sb.Append("</section>").ToString();
        }
    }
}
