using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Flare
{
    /// <summary>
    /// A flare saved on this PC. Evidence sets who and where; RelayClient fills in the delivery
    /// fields as the relay answers. Only this process's copy is updated: delivery.json and the
    /// retry sidecar in the folder are what survive it.
    /// </summary>
    internal sealed class SavedFlare
    {
        internal string id, folder, requesterName, requesterEmail;
        internal bool serviceRequest;
        internal bool deliveryConfirmed, relayAccepted, companyReviewPending;
        internal string deliveryError, deliveryErrorCode;
        internal string haloTicketId, ticketUrl;
        internal string contactMobile;
        internal bool contactMobilePending;
        internal DateTime? uploadRetryAtUtc;

        /// <summary>
        /// The relay holds the report: either the ticket is confirmed or the relay accepted it and
        /// is still delivering (or waiting for company review).
        /// </summary>
        internal bool IsSent { get { return deliveryConfirmed || relayAccepted; } }

        /// <summary>
        /// Only a confirmed ticket releases the local copy; until then it is the user's only copy.
        /// </summary>
        internal bool CanRemoveLocalCopy { get { return deliveryConfirmed && !string.IsNullOrEmpty(haloTicketId); } }

        internal string TicketReplySubject
        {
            get
            {
                return CanRemoveLocalCopy ? "Ticket #" + haloTicketId
                    : (serviceRequest ? "Service request " : "Flare ") + id.Substring(0, 8).ToUpperInvariant();
            }
        }
    }

    internal static class Evidence
    {
        /// <summary>
        /// At most this many replay frames are kept (the newest), so the folder stays within the
        /// relay's 40-file limit together with request, report, summary, data, the screenshot and
        /// the three local sidecars.
        /// </summary>
        private const int MaxFrames = 30;
        private static string H(object value) { return WebUtility.HtmlEncode(value == null ? "" : value.ToString()); }

        /// <summary>
        /// Saves a full flare: the subject-specific context is collected now, on the caller's
        /// worker thread, then the report, its data and the pictures are written.
        /// </summary>
        internal static SavedFlare Save(string source, string requester, string subject, string issue, string ticket,
            List<Activity> activity, byte[] screenshot, List<ReplayFrame> frames, string opened, DiagnosticReport report,
            string email, string personId, bool shared)
        {
            ContextCollector.Enrich(report, subject, issue);
            SavedFlare flare = Create(requester, email, false);
            List<string> pictures = new List<string>();
            string shot = null;
            if (screenshot != null && screenshot.Length > 0)
            {
                shot = IsPng(screenshot) ? "screenshot.png" : "screenshot.jpg";
                File.WriteAllBytes(Path.Combine(flare.folder, shot), screenshot);
            }
            List<ReplayFrame> kept = frames == null ? new List<ReplayFrame>() : frames.FindAll(delegate(ReplayFrame f) { return f != null && f.image != null && f.image.Length > 0; });
            if (kept.Count > MaxFrames) kept.RemoveRange(0, kept.Count - MaxFrames);
            for (int i = 0; i < kept.Count; i++)
            {
                string name = "frame-" + (i + 1).ToString("00") + ".jpg";
                File.WriteAllBytes(Path.Combine(flare.folder, name), kept[i].image);
                pictures.Add(name);
            }
            string html = ReportLayout.Begin(report.machine, opened) + Overview(report) + ChangeTimeline.Html(report) +
                ReportLayout.Problem(requester, subject, issue, ticket, email) + Machine(report) +
                NetworkCollector.Html(report.network, report.adapters ?? new List<AdapterResult>()) + PeripheralCollector.Html(report.peripherals, subject) +
                HardwareCollector.Html(report.hardware) + ServiceCollector.Html(report.services) + SecurityCollector.Html(report.security) +
                ContextCollector.Html(report.context) + Screens(shot, opened, kept, pictures) + Actions(activity) + ReportLayout.End();
            Write(flare, "report.html", ReportSections.Clean(html));
            Write(flare, "report-data.json", new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 }.Serialize(report));
            Write(flare, "summary.html", Summary(flare, subject, issue, opened, true));
            Request(flare, source, requester, subject, issue, ticket, opened, email, personId, shared, new Dictionary<string, object>
            {
                { "screenshots", (shot == null ? 0 : 1) + pictures.Count },
                { "activity", activity == null ? 0 : activity.Count },
                { "reportData", "report-data.json" },
                { "reportProtocol", "1" }
            });
            return flare;
        }

        /// <summary>
        /// A service request carries no diagnostics, screenshots or activity: only the request in
        /// the report shell.
        /// </summary>
        internal static SavedFlare SaveService(string source, string requester, string issue, string email, string personId)
        {
            const string subject = "Request a service";
            string opened = DateTime.UtcNow.ToString("o");
            SavedFlare flare = Create(requester, email, true);
            Write(flare, "report.html", ReportSections.Clean(ReportLayout.Begin(Environment.MachineName, opened) + ReportLayout.Problem(requester, subject, issue, "", email) + ReportLayout.End()));
            Write(flare, "summary.html", Summary(flare, subject, issue, opened, false));
            Request(flare, source, requester, subject, issue, "", opened, email, personId, false, new Dictionary<string, object>());
            return flare;
        }

        private static SavedFlare Create(string requester, string email, bool service)
        {
            if (!RequesterStore.ValidEmail(email)) throw new InvalidDataException("Invalid email.");
            // 32 lowercase hex: the form the broker and the relay require for a report reference.
            string id = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Program.Root, "Flares", id);
            Directory.CreateDirectory(folder);
            return new SavedFlare { id = id, folder = folder, serviceRequest = service, requesterName = requester ?? "", requesterEmail = email.Trim() };
        }

        /// <summary>
        /// request.json is what the broker checks (id and email) and the relay turns into the
        /// ticket. It is written last, so a folder without it is an incomplete save.
        /// </summary>
        private static void Request(SavedFlare flare, string source, string requester, string subject, string issue, string ticket, string opened,
            string email, string personId, bool shared, Dictionary<string, object> extra)
        {
            Dictionary<string, object> request = new Dictionary<string, object>
            {
                { "id", flare.id }, { "email", flare.requesterEmail }, { "name", requester ?? "" },
                { "subject", subject ?? "" }, { "details", issue ?? "" }, { "ticket", ticket ?? "" },
                { "source", source ?? "" }, { "opened", opened ?? "" }, { "submitted", DateTime.UtcNow.ToString("o") },
                { "machine", Environment.MachineName }, { "appVersion", MachineLifecycle.AppVersion },
                { "requesterId", personId ?? "" }, { "sharedDevice", shared }, { "serviceRequest", flare.serviceRequest }
            };
            foreach (KeyValuePair<string, object> item in extra) request[item.Key] = item.Value;
            Write(flare, "request.json", new JavaScriptSerializer().Serialize(request));
        }

        private static void Write(SavedFlare flare, string name, string text)
        {
            // No byte-order mark: the broker decodes request.json as strict UTF-8.
            File.WriteAllText(Path.Combine(flare.folder, name), text, new UTF8Encoding(false));
        }

        private static bool IsPng(byte[] image)
        {
            return image.Length > 8 && image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E && image[3] == 0x47;
        }

        /// <summary>
        /// The page "View flare" opens. The status paragraph must stay byte-for-byte what
        /// RelayClient.Confirm looks for, or the sent notice never replaces it.
        /// </summary>
        private static string Summary(SavedFlare flare, string subject, string issue, string opened, bool full)
        {
            return "<!doctype html><html lang=en><head><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>Flare · " + H(subject) + "</title><style>" +
                "body{font:15px/1.6 'Segoe UI',system-ui,sans-serif;background:#f3f5f8;color:#273040;margin:0;padding:36px 24px}main{max-width:720px;margin:auto;background:#fff;border:1px solid #e6eaf0;border-radius:22px;padding:30px 36px}" +
                ".brand{font-size:44px;font-weight:700;letter-spacing:-2px;color:#ef7251}.status{background:#fff8f3;border:1px solid #f1dfd1;border-radius:12px;padding:14px 18px}.muted{color:#667385;font-size:13px}pre{font:inherit;white-space:pre-wrap;overflow-wrap:anywhere}a{color:#a14f32}</style></head><body><main>" +
                "<div class=brand>flare.</div><h1>" + H(subject) + "</h1>" +
                "<p class=status><strong>Saved on this PC</strong><br>Your Flare has not been sent to support yet.</p>" +
                "<p class=muted>Reference " + H(flare.id.Substring(0, 8).ToUpperInvariant()) + " · opened " + ReportTime.Html(opened) + " · " + H(flare.requesterEmail) + "</p>" +
                "<pre>" + H(issue) + "</pre>" +
                (full ? "<p><a href='report.html'>Open the full PC report</a></p>" : "") +
                "</main>" + "</body></html>";
        }

        private static string Metric(string label, string value, string note, bool warning)
        {
            return "<div class='metric" + (warning ? " warning" : "") + "'><span>" + H(label) + "</span><strong>" + H(value) + "</strong><small>" + note + "</small></div>";
        }

        private static string Gib(long? bytes) { return bytes.HasValue ? Math.Round(bytes.Value / 1073741824.0, 1).ToString(CultureInfo.InvariantCulture) + " GiB" : "Unavailable"; }

        /// <summary>
        /// The drive Windows runs from, or the first fixed drive where that is not known.
        /// </summary>
        private static DiskResult SystemDrive(DiagnosticReport r)
        {
            if (r.disks == null || r.disks.Count == 0) return null;
            string root = string.IsNullOrEmpty(Environment.SystemDirectory) ? null : Path.GetPathRoot(Environment.SystemDirectory);
            return r.disks.Find(delegate(DiskResult d) { return string.Equals(d.name, root, StringComparison.OrdinalIgnoreCase); }) ?? r.disks[0];
        }

        /// <summary>
        /// The headline readings. 90% CPU or memory and less than 10% free on the system drive
        /// are flagged; a reading that was not collected is never flagged.
        /// </summary>
        private static string Overview(DiagnosticReport r)
        {
            DiskResult drive = SystemDrive(r);
            double? free = drive == null || drive.totalBytes <= 0 ? (double?)null : Math.Round(100.0 * drive.freeBytes / drive.totalBytes, 1);
            DateTimeOffset boot, collected;
            string uptime = DateTimeOffset.TryParse(r.lastBoot, out boot) && DateTimeOffset.TryParse(r.collected, out collected)
                ? Math.Round((collected - boot).TotalDays, 1).ToString(CultureInfo.InvariantCulture) + " days" : "Unavailable";
            StringBuilder b = new StringBuilder("<section id=overview><h2>Overview</h2><p class=muted>Snapshot started " + ReportTime.Html(r.collected) + " when the request window opened.</p>");
            if (r.cpuLoad >= 90) b.Append("<p class=flag>Processor load was " + H(r.cpuLoad) + "% during the one-second sample.</p>");
            if (r.memoryLoad >= 90) b.Append("<p class=flag>Memory in use was " + H(r.memoryLoad) + "%.</p>");
            if (free < 10) b.Append("<p class=flag>System drive " + H(drive.name) + " has " + H(free) + "% free space.</p>");
            b.Append("<div class=metrics>");
            b.Append(Metric("Processor", r.cpuLoad.HasValue ? r.cpuLoad + "%" : "Unavailable", r.processors + " logical processors", r.cpuLoad >= 90));
            b.Append(Metric("Memory in use", r.memoryLoad.HasValue ? r.memoryLoad + "%" : "Unavailable", H(Gib(r.memoryAvailableBytes)) + " free of " + H(Gib(r.memoryTotalBytes)), r.memoryLoad >= 90));
            b.Append(Metric("System drive free", free.HasValue ? free + "%" : "Unavailable", drive == null ? "" : H(Gib(drive.freeBytes)) + " free of " + H(Gib(drive.totalBytes)), free < 10));
            b.Append(Metric("Uptime", uptime, "Since " + ReportTime.Html(r.lastBoot), false));
            b.Append("</div><table><tbody><tr><td>Computer</td><td>" + H(r.machine) + "</td></tr><tr><td>Windows</td><td>" + H(r.os) + " · " + H(r.architecture) +
                "</td></tr><tr><td>Last restart</td><td>" + ReportTime.Html(r.lastBoot) + "</td></tr></tbody></table></section>");
            return b.ToString();
        }

        private static string ProcessRow(ProcessResult p)
        {
            return "<tr" + (p.cpu >= 50 ? " class=warning" : "") + "><td>" + H(p.name) + (string.IsNullOrEmpty(p.title) ? "" : "<small>" + H(p.title) + "</small>") + "</td><td>" + p.pid +
                "</td><td>" + (p.cpu.HasValue ? H(p.cpu) + "%" : "—") + "</td><td>" + (p.memoryBytes.HasValue ? H(Math.Round(p.memoryBytes.Value / 1048576.0, 1)) + " MB" : "—") +
                "</td><td>" + (p.readBytesPerSecond.HasValue ? H(p.readBytesPerSecond) : "—") + " / " + (p.writeBytesPerSecond.HasValue ? H(p.writeBytesPerSecond) : "—") + "</td></tr>";
        }

        /// <summary>
        /// Drives, processes, recent installations and what could not be collected. Install rows
        /// carry the install-N ids the change timeline links to, N being the record's index.
        /// </summary>
        private static string Machine(DiagnosticReport r)
        {
            StringBuilder b = new StringBuilder("<section id=diagnostics><h2>Diagnostics</h2><p class=muted>Drives, running processes and recent installations at the time of the request.</p><h3>Drives</h3><table><thead><tr><th>Drive</th><th>File system</th><th>Free / total</th></tr></thead><tbody>");
            foreach (DiskResult d in r.disks ?? new List<DiskResult>())
            {
                bool low = d.totalBytes > 0 && 100.0 * d.freeBytes / d.totalBytes < 10;
                b.Append("<tr" + (low ? " class=warning" : "") + "><td>" + H(d.name) + "<small>" + H(d.label) + "</small></td><td>" + H(d.format) + "</td><td>" + H(Gib(d.freeBytes)) + " / " + H(Gib(d.totalBytes)) +
                    (d.totalBytes > 0 ? "<meter min=0 max=100 value='" + Math.Round(100.0 * (d.totalBytes - d.freeBytes) / d.totalBytes) + "'></meter>" : "") + "</td></tr>");
            }
            string heads = "<thead><tr><th>Process</th><th>PID</th><th>CPU</th><th>Memory</th><th>Read / write bytes/s</th></tr></thead><tbody>";
            List<ProcessResult> processes = r.processes ?? new List<ProcessResult>();
            b.Append("</tbody></table><h3>Running apps</h3><p class=muted>Processes with a visible window, busiest first, over a one-second sample.</p><div class=table-wrap><table>" + heads);
            foreach (ProcessResult p in processes) if (!string.IsNullOrEmpty(p.title)) b.Append(ProcessRow(p));
            b.Append("</tbody></table></div><details class=data-section><summary>All processes <small>" + processes.Count + " returned</small></summary><div class=filter><label for=process-filter>Filter</label><input id=process-filter type=search placeholder='Process name or window title'></div><div class=\"bounded table-wrap\"><table id=processes>" + heads);
            foreach (ProcessResult p in processes) b.Append(ProcessRow(p));
            b.Append("</tbody></table></div></details><details id=installations open class=data-section><summary>Recent installations <small>Last 30 days</small></summary><table><thead><tr><th>Installed</th><th>Kind</th><th>Name</th><th>Source</th></tr></thead><tbody>");
            List<InstallationResult> installs = r.recentInstallations ?? new List<InstallationResult>();
            for (int i = 0; i < installs.Count; i++)
                b.Append("<tr id=install-" + i + "><td>" + H(installs[i].installed) + "</td><td>" + H(installs[i].kind) + "</td><td>" + H(installs[i].name) + "</td><td>" + H(installs[i].source) + "</td></tr>");
            b.Append("</tbody></table></details>");
            if (r.unavailable != null && r.unavailable.Count > 0)
            {
                b.Append("<h3>Collection limitations</h3><ul>");
                foreach (string note in r.unavailable) b.Append("<li>" + H(note) + "</li>");
                b.Append("</ul>");
            }
            return b.Append("</section>").ToString();
        }

        private static string Screens(string shot, string opened, List<ReplayFrame> frames, List<string> pictures)
        {
            if (shot == null && pictures.Count == 0) return "";
            StringBuilder b = new StringBuilder("<section id=screens><h2>Screens</h2><p class=muted>Pictures the user chose to include; anything they removed in review is not here.</p>");
            if (shot != null) b.Append("<figure><img src='" + shot + "' alt='Screen when the request was opened'><figcaption>Screen when Flare opened · " + ReportTime.Html(opened) + "</figcaption></figure>");
            if (pictures.Count > 0)
            {
                b.Append("<details open class=data-section><summary>Before the request <small>" + pictures.Count + " frames, oldest first</small></summary>");
                for (int i = 0; i < pictures.Count; i++) b.Append("<figure><img src='" + pictures[i] + "' alt='Screen at a click before the request' loading=lazy><figcaption>" + ReportTime.Html(frames[i].time) + "</figcaption></figure>");
                b.Append("</details>");
            }
            return b.Append("</section>").ToString();
        }

        private static string Actions(List<Activity> activity)
        {
            if (activity == null || activity.Count == 0) return "";
            StringBuilder b = new StringBuilder("<section id=actions><h2>Recent actions</h2><p class=muted>Windows brought to the front and clicks before the request, oldest first, with window titles as Windows reported them.</p><div class=table-wrap><table><thead><tr><th>Time</th><th>Action</th><th>App</th><th>Window</th></tr></thead><tbody>");
            foreach (Activity item in activity)
                if (item != null) b.Append("<tr><td>" + ReportTime.Html(item.time) + "</td><td>" + H(item.kind) + "</td><td>" + H(item.app) + "</td><td>" + H(item.title) + "</td></tr>");
            return b.Append("</tbody></table></div></section>").ToString();
        }
    }

    internal static class LocalFlare
    {
        /// <summary>
        /// When the request window closes, a flare whose ticket is confirmed no longer needs its
        /// local copy (screenshots included), so its folder is removed. Anything unconfirmed stays.
        /// Only a plain folder directly under Flares named after the flare is touched, and only its
        /// top-level files, which is all Evidence writes. Failures leave the copy in place.
        /// </summary>
        internal static void CleanupAfterClose(SavedFlare flare)
        {
            if (flare == null || !flare.CanRemoveLocalCopy) return;
            try
            {
                DirectoryInfo folder = new DirectoryInfo(flare.folder);
                string expected = Path.GetFullPath(Path.Combine(Program.Root, "Flares", flare.id));
                if (!folder.Exists || !string.Equals(folder.FullName.TrimEnd(Path.DirectorySeparatorChar), expected, StringComparison.OrdinalIgnoreCase) ||
                    (folder.Attributes & FileAttributes.ReparsePoint) != 0 || folder.GetDirectories().Length != 0) return;
                foreach (FileInfo file in folder.GetFiles()) file.Delete();
                folder.Delete(false);
            }
            catch { }
        }
    }
}
