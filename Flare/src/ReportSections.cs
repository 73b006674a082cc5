using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Flare {
    internal static class ReportSections {
        /// <summary>
        /// Minimal DOM node: text and comments have a null tag and hold their raw text in open;
        /// Render rebuilds the original markup.
        /// </summary>
        private sealed class Node {
            internal string tag;
            internal string open;
            internal string close;
            internal string Render() {
                StringBuilder b = new StringBuilder(open);
                foreach (Node child in children) b.Append(child.Render());
                return b.Append(close).ToString();
            }
            internal List<Node> children = new List<Node>();
        }
        /// <summary>
        /// Plain substring test on the raw opening tag, so "class=empty" also matches longer values
        /// that start with it.
        /// </summary>
        private static bool Attr(Node n, string value) {
            return n.open != null && n.open.Contains(value);
        }
        private static bool HasClass(Node n, string value) {
            // Accepts double-quoted, single-quoted and unquoted class values; padding with spaces
            // matches whole class names only.
            Match m = Regex.Match(n.open ?? "", @"\bclass=(?:""([^""]*)""|'([^']*)'|([^ >]+))");
            if (!m.Success) return false;
            return (" " + m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + " ").Contains(" " + value + " ");
        }
        /// <summary>
        /// Tags become spaces before entity decoding so decoded text cannot be mistaken for markup,
        /// then whitespace is collapsed.
        /// </summary>
        private static string Plain(Node n) { return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(n.Render(), "<[^>]+>", " ")), @"\s+", " ").Trim(); }
        private static string Target(Node n, int number) {
            Match m = Regex.Match(n.open ?? "", @"\bid=(?:""([^""]*)""|'([^']*)'|([^ >]+))");
            if (m.Success) return m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value;
            string id = "finding-evidence-" + number;
            // Inserts before the final '>' so the existing attributes stay intact; the number
            // keeps generated ids unique per group.
            n.open = n.open.Insert(n.open.Length - 1, " id=" + id);
            return id;
        }
        private sealed class FindingGroup {
            internal string title;
            internal string target;
            internal List<string> examples = new List<string>();
        }
        private static void Find(Node parent, string title, Node destination, List<FindingGroup> groups) {
            foreach (Node child in parent.children) {
                // The latest heading becomes the group title and link target for following flagged
                // rows.
                if (child.tag == "h2" || child.tag == "h3") { title = Plain(child); destination = child; }
                if (child.tag == "section") {
                    Node heading = child.children.Find(delegate (Node c) { return c.tag == "h2" || c.tag == "h3"; });
                    // A nested section is grouped under its own first heading and links to the
                    // section itself.
                    Find(child, heading == null ? title : Plain(heading), child, groups);
                    continue;
                }
                if (child.tag == "details" && HasClass(child, "data-section")) {
                    Node heading = child.children.Find(delegate (Node c) { return c.tag == "summary"; });
                    string group = heading == null ? title : Plain(heading);
                    // Strips a trailing "Needs attention" badge text so the group title is the
                    // bare summary.
                    group = Regex.Replace(group, @"\s+Needs attention$", "");
                    Find(child, group, child, groups);
                    continue;
                }
                if ((child.tag == "tr" && HasClass(child, "warning")) || (child.tag == "p" && HasClass(child, "flag"))) {
                    if (child.tag == "tr") {
                        // Warning rows in process listings are excluded from the overview; flag
                        // paragraphs there still count.
                        if (title == "Running apps") continue;
                        if ((title ?? "").StartsWith("All processes")) continue;
                    }
                    string text = Plain(child);
                    // Notes about collection limits are not findings and are skipped, e.g. the
                    // hardware timeout note.
                    if (Regex.IsMatch(text, @"(?i)collection unavailable|collection.*exceeded|could not be collected|not collected|collection limitation")) continue;
                    // With no heading or section above, the flagged element itself becomes the
                    // link target.
                    if (destination == null) destination = child;
                    string target = Target(destination, groups.Count);
                    FindingGroup group = groups.Find(delegate (FindingGroup g) { return g.target == target; });
                    if (group == null) { group = new FindingGroup { title = title ?? "Diagnostic findings", target = target }; groups.Add(group); }
                    // Long texts are cut to 197 characters plus an ellipsis, 198 in all, to keep
                    // overview entries short.
                    if (text.Length > 200) text = text.Substring(0, 197) + "…";
                    // Identical texts within a group count once, so the badge shows distinct
                    // records.
                    if (!group.examples.Contains(text)) group.examples.Add(text);
                    continue;
                }
                Find(child, title, destination, groups);
            }
        }
        private static string Findings(Node root) {
            List<FindingGroup> groups = new List<FindingGroup>();
            Find(root, null, null, groups);
            // No flagged items means no overview and no nav link.
            if (groups.Count == 0) return "";
            StringBuilder b = new StringBuilder("<section id=attention class=attention-overview><div class=eyebrow>Start here</div><h2>Needs attention</h2><p class=muted>Flagged readings and recent failure records, grouped by check. Historical events may have recovered or be unrelated; these are troubleshooting clues, not confirmed causes.</p><ul class=attention-list>");
            foreach (FindingGroup group in groups) {
                b.Append("<li><a href='#" + WebUtility.HtmlEncode(group.target) + "'><strong>" + WebUtility.HtmlEncode(group.title) + "</strong><span class='badge flag'>" + group.examples.Count + " flagged record" + (group.examples.Count == 1 ? "" : "s") + "</span><small>" + WebUtility.HtmlEncode(group.examples[0]) + (group.examples.Count > 1 ? " · +" + (group.examples.Count - 1) + " more" : "") + "</small><span>View evidence →</span></a></li>");
            }
            return b.Append("</ul></section>").ToString();
        }
        private static bool Data(Node n) {
            if (Attr(n, "data-empty=true")) return false;
            // Images, preformatted text, list items and non-spanning cells count as data; a
            // colspan cell is a placeholder message.
            if (n.tag == "img" || n.tag == "pre" || n.tag == "li") return true;
            if (n.tag == "td" && !Attr(n, "colspan=")) return true;
            foreach (Node child in n.children) if (Data(child)) return true;
            return false;
        }
        private static void Prune(Node n) {
            // Children are pruned first so emptiness is judged on already pruned content.
            foreach (Node child in n.children) Prune(child);
            n.children.RemoveAll(delegate (Node c) {
                // Removes empty notes, "No ..." placeholder rows and tables or detail blocks left
                // without data.
                return Attr(c, "class=empty") || ((c.tag == "tr" && c.Render().Contains("colspan=") && Regex.IsMatch(c.Render(), ">No [^<]*")) ||
                       ((c.tag == "table" || c.tag == "details" || Attr(c, "class=table-wrap") || Attr(c, "class=\"bounded table-wrap\"")) && !Data(c)));
            });
            // Walks backwards so removing a heading and its following run does not shift indexes
            // still to visit.
            for (int i = n.children.Count - 1; i >= 0; i--) {
                Node c = n.children[i];
                if (c.tag != "h3" && c.tag != "h2") continue;
                // The leading heading of a section survives unless explicitly marked empty; the
                // section itself is dropped later if it has no data.
                if (i <= 1 && n.tag == "section" && !Attr(c, "data-empty=true")) continue;
                int end = i + 1;
                while (end < n.children.Count && n.children[end].tag != "h2" && n.children[end].tag != "h3" && n.children[end].tag != "section" && n.children[end].tag != "details") end++;
                bool data = false;
                for (int x = i + 1; x < end; x++) if (Data(n.children[x])) data = true;
                if (Attr(c, "data-empty=true") || !data) n.children.RemoveRange(i, end - i);
            }
            // The problem section is always kept, even without data.
            n.children.RemoveAll(delegate (Node c) { return c.tag == "section" && !Attr(c, "id=problem") && !Data(c); });
        }
        internal static string Clean(string html) {
            int start = html.IndexOf("<main>", StringComparison.Ordinal), end = html.IndexOf("</main>", StringComparison.Ordinal);
            // Without a well-formed main element the HTML is returned unchanged.
            if (start < 0 || end < start) return html;
            string content = html.Substring(start + 6, end - start - 6);
            Node root = new Node { open = "", close = "" };
            Stack<Node> stack = new Stack<Node>(); stack.Push(root);
            int position = 0;
            foreach (Match m in Regex.Matches(content, "<[^>]+>")) {
                if (m.Index > position) stack.Peek().children.Add(new Node { open = content.Substring(position, m.Index - position), close = "" });
                string tag = m.Value;
                Match t = Regex.Match(tag, "^</?([a-zA-Z0-9]+)");
                // Comments and doctype-like tags are kept as opaque leaf nodes.
                if (!t.Success) stack.Peek().children.Add(new Node { open = tag, close = "" });
                else if (tag.StartsWith("</")) { if (stack.Count > 1) { Node done = stack.Pop(); done.close = tag; } }
                else {
                    Node item = new Node { tag = t.Groups[1].Value.ToLowerInvariant(), open = tag, close = "" };
                    stack.Peek().children.Add(item);
                    // Void elements take no children and are not pushed, otherwise later content
                    // would nest inside them.
                    if (item.tag != "img" && item.tag != "input" && item.tag != "br" && item.tag != "hr") stack.Push(item);
                }
                position = m.Index + m.Length;
            }
            if (position < content.Length) stack.Peek().children.Add(new Node { open = content.Substring(position), close = "" });
            Prune(root);
            string findings = Findings(root);
            string output = html.Substring(0, start + 6) + findings + root.Render() + html.Substring(end);
            if (findings.Length > 0) output = output.Replace("<nav aria-label='Report sections'>", "<nav aria-label='Report sections'><a href=#attention>Needs attention</a>");
            string[] ids = new string[] { "overview", "changes", "diagnostics", "screens", "actions", "network", "peripherals", "hardware", "services", "security", "context", "installations" };
            // Nav links whose section id no longer exists after pruning are removed, so no link
            // points at a removed section.
            foreach (string id in ids) if (!Regex.IsMatch(output, "\\bid=[\"']?" + id + "(?:[\"']|[ >])")) output = Regex.Replace(output, "<a href=#" + id + ">[^<]*</a>", "");
            return output;
        }
    }
    internal sealed class ServiceEvidence { public string collected { get; set; } public List<ServiceIssue> issues { get; set; } public List<HardwareEvent> events { get; set; } public List<string> notes { get; set; } }
    internal sealed class ServiceIssue { public string name { get; set; } public string display { get; set; } public string state { get; set; } public string start { get; set; } public long exitCode { get; set; } public long serviceExitCode { get; set; } public string reason { get; set; } }
}
