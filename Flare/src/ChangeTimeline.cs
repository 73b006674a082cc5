/*
 * Gathers dated records from a diagnostic report into one newest-first change timeline and renders
 * it as an HTML section. Entries reads installs, device changes, selected context event groups,
 * service failures and hardware events. It keeps only those dated within the ten days up to the
 * report's collection time, drops repeats, sorts them and caps the list at fifty. Html calls
 * Entries, then Item turns each entry into a linked list item whose anchor points at the evidence
 * named by the entry's target.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace Flare
{
    /// <summary>
    /// One timeline row: kind picks the label and CSS class, target is the anchor id of the
    /// supporting evidence, and dateOnly marks a time known only to the day.
    /// </summary>
    internal sealed class ChangeEntry
    {
        public DateTimeOffset time;
        /// <summary>
        /// The original timestamp text, kept beside the parsed time for display and for the
        /// duplicate key.
        /// </summary>
        public string timestamp;
        public string kind;
        public string title;
        public string target;
        public bool dateOnly;
    }

    internal static class ChangeTimeline
    {
        internal const int HistoryDays = 10;
        private static string H(string text) { return WebUtility.HtmlEncode(text ?? ""); }

        /// <summary>
        /// Returns an empty list when the report's collection time cannot be parsed, since no time
        /// window can be set without it.
        /// </summary>
        internal static List<ChangeEntry> Entries(DiagnosticReport r)
        {
            DateTimeOffset collected;
            var result = new List<ChangeEntry>();
            if (!DateTimeOffset.TryParse(r.collected, out collected)) return result;
            var seen = new HashSet<string>();
            // Shared filter for every source: skips unparsable times and anything after collection
            // or more than HistoryDays before it, so a report collected on the 20th keeps times
            // from the 10th through the 20th.
            Action<string, string, string, string, bool> add = (time, kind, title, target, dateOnly) => {
                DateTimeOffset when;
                if (!DateTimeOffset.TryParse(time, out when) || when > collected ||
                    when < collected.AddDays(-HistoryDays)) return;
                // Duplicates are judged by raw timestamp text plus title, so the same instant
                // written in two formats is kept twice.
                if (!seen.Add(time + "|" + title)) return;
                result.Add(new ChangeEntry { time = when, timestamp = time, kind = kind,
                                             title = title, target = target, dateOnly = dateOnly });
            };

            if (r.recentInstallations != null)
                foreach (var item in r.recentInstallations)
                    add(item.installed, "install", item.kind + ": " + item.name,
                        "install-" + r.recentInstallations.IndexOf(item), item.source != null && item.source.Contains("date only"));

            if (r.peripherals != null && r.peripherals.changes != null)
                foreach (var item in r.peripherals.changes)
                    add(item.time, "device", item.action + ": " + item.name,
                        "peripheral-change-" + r.peripherals.changes.IndexOf(item), false);

            if (r.context != null)
                foreach (var group in r.context.groups)
                {
                    // Only these context groups, plus any whose id starts with "crashes-", become
                    // timeline entries; restarts and crashes count as failures, the rest as
                    // warnings.
                    bool relevant = group.id == "restarts" || group.id == "memory-errors" ||
                        group.id == "profile-errors" || group.id == "tls-errors" ||
                        group.id == "task-errors" || group.id == "task-results" ||
                        group.id == "update-errors" || group.id == "share-errors" ||
                        group.id == "logon-errors" || group.id == "display-errors" ||
                        (group.id ?? "").StartsWith("crashes-");
                    if (!relevant) continue;
                    foreach (var row in group.rows)
                        if (row.Count > 1)
                            add(row[0], group.id == "restarts" || group.id.StartsWith("crashes-") ? "failure" : "warning",
                                group.title + ": " + row[1] + (group.id.StartsWith("crashes-") && row.Count > 2 ? " · " + row[2] : ""),
                                "context-" + group.id + "-" + group.rows.IndexOf(row), false);
                }

            if (r.services != null)
                foreach (var item in r.services.events)
                    add(item.time, "failure", "Service failure: " + item.provider + " / " + item.id, "services", false);
            if (r.hardware != null)
                foreach (var item in r.hardware.events)
                    add(item.time, "warning", "Hardware / storage: " + item.provider + " / " + item.id, "hardware", false);

            // Sorts newest first so that the cap below keeps the most recent fifty.
            result.Sort((a, b) => b.time.CompareTo(a.time));
            if (result.Count > 50) result.RemoveRange(50, result.Count - 50);
            return result;
        }

        private static string Item(ChangeEntry entry)
        {
            string label = entry.kind == "install" ? "Installed / updated" : entry.kind == "device" ? "Device change" : entry.kind == "failure" ? "Failure recorded" : "Warning recorded";
            // Date-only entries show just the local calendar date, since their time of day is not
            // known.
            string time = !entry.dateOnly ? ReportTime.Html(entry.timestamp)
                : H(entry.time.ToLocalTime().ToString("MMM d, yyyy")) + " · date only";
            return "<li class='timeline-item " + entry.kind + "'><a href='#" + H(entry.target) + "'><span class=timeline-type>" + label +
                "</span><strong>" + H(entry.title) + "</strong><span class=timeline-time>" + time + "</span><span class=timeline-link>View evidence →</span></a></li>";
        }

        internal static string Html(DiagnosticReport r)
        {
            // An empty timeline yields no section at all.
            var all = Entries(r); if (all.Count == 0) return "";
            var h = new StringBuilder("<section id=changes class=change-overview>" +
                "<div class=eyebrow>Start here · " + all.Count + " recent records</div><h2>What changed before the problem?</h2>" +
                "<p class=muted>Recorded changes and failures before this request · last " + HistoryDays + " days, latest 50. The problem’s actual start time is unknown; this timeline shows possible clues, not proven causes.</p>" +
                "<div class=timeline-legend><span class=install>● Installs / updates</span><span class=device>● Device changes</span><span class=warning-key>● Warnings</span><span class=failure>● Failures</span></div><ol class=change-timeline>");
            // The first eight entries stay visible; with 20 entries, the remaining 12 go into a
            // collapsed block labelled "Show 12 earlier records".
            for (int i = 0; i < Math.Min(8, all.Count); i++) h.Append(Item(all[i]));
            h.Append("</ol>");
            if (all.Count > 8)
            {
                h.Append("<details class=earlier-changes><summary>Show " + (all.Count - 8) + " earlier records</summary><ol class=change-timeline>");
                for (int i = 8; i < all.Count; i++) h.Append(Item(all[i]));
                h.Append("</ol></details>");
            }
            return h.Append("</section>").ToString();
        }
    }
}
