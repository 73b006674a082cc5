/*
 * Packs a saved report folder into a zip, uploads it to the relay, and records the outcome on the
 * SavedFlare object and in small JSON sidecar files in that folder. SendUsing checks for an
 * earlier confirmation and any stored backoff, builds the archive, calls the submit delegate, and
 * passes the response to Accept and Confirm. Those two check the receipt, update contact and
 * requester fields, rewrite the summary page and write acceptance or delivery JSON. A 429 or 503
 * reply sets a retry time that is held in memory and in upload-retry.json, so later runs keep
 * waiting. An archive over budget is rebuilt once without bulky optional files and with a
 * rewritten request.json.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Flare
{
    internal static class RelayClient
    {
        /// <summary>
        /// Cap on the compressed archive (24 MiB), also used as the JSON length limit when
        /// request.json is read.
        /// </summary>
        private const int MaxUpload = 24 * 1024 * 1024;
        /// <summary>
        /// The archiver skips this name case-insensitively, so retry state is never uploaded.
        /// </summary>
        internal const string RetryFile = "upload-retry.json";

        /// <summary>
        /// Returns the seconds to wait before another upload, clamped to 0..3600. A retry time
        /// already in memory wins; otherwise the sidecar is consulted. Example: retry at 12:00:30
        /// with now at 12:00:00.2 gives ceil(29.8) = 30. utcNow lets callers pass a fixed clock.
        /// </summary>
        internal static int RetryDelaySeconds(SavedFlare flare, DateTime? utcNow = null)
        {
            DateTime now = utcNow ?? DateTime.UtcNow;
            if (!flare.uploadRetryAtUtc.HasValue)
            {
                try
                {
                    string path = Path.Combine(flare.folder, RetryFile);
                    FileInfo stored = new FileInfo(path);
                    // Only a regular file of at most 4096 bytes is read; a larger file or a
                    // reparse point is ignored.
                    if (stored.Exists && stored.Length <= 4096 && (stored.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 4 };
                        Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                        // The sidecar counts only if it has exactly the three keys Defer writes,
                        // matches this flare's id, records a 429 or 503, and holds a round-trip
                        // UTC time at most one hour ahead. A missing key or a parse error throws
                        // into the empty catch, which leaves no retry time.
                        if (data != null && data.Count == 3 && Equals(data["id"], flare.id) &&
                            (Equals(data["status"], 429) || Equals(data["status"], 503)) &&
                            data["notBeforeUtc"] is string &&
                            DateTime.TryParseExact((string)data["notBeforeUtc"], "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime notBeforeUtc) &&
                            notBeforeUtc.Kind == DateTimeKind.Utc && notBeforeUtc <= now.AddSeconds(3600))
                        {
                            flare.uploadRetryAtUtc = notBeforeUtc;
                        }
                    }
                }
                catch { }
            }
            if (!flare.uploadRetryAtUtc.HasValue) return 0;
            // A retry time in the past gives a negative span, which is clamped to 0. The stored
            // time stays set here; only ClearRetry removes it.
            return (int)Math.Max(0, Math.Min(3600, Math.Ceiling((flare.uploadRetryAtUtc.Value - now).TotalSeconds)));
        }

        /// <summary>
        /// Needs uploadRetryAtUtc to have a value, because .Value throws otherwise. The time is
        /// shown in local time using the current culture's long time format.
        /// </summary>
        private static void CapacityMessage(SavedFlare flare)
        {
            flare.deliveryErrorCode = "capacity_deferred";
            flare.deliveryError = "Flare Relay is busy. Your full report is saved on this PC. " +
                "Retry sending after " + flare.uploadRetryAtUtc.Value.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture) + ".";
        }

        /// <summary>
        /// Seconds below 1 (such as a missing Retry-After reported as 0) become 60. Larger values
        /// are capped at 3600, which matches the one-hour limit RetryDelaySeconds applies on
        /// reload. Example: 7200 becomes 3600.
        /// </summary>
        private static void Defer(SavedFlare flare, int status, int seconds)
        {
            seconds = seconds < 1 ? 60 : Math.Min(seconds, 3600);
            flare.uploadRetryAtUtc = DateTime.UtcNow.AddSeconds(seconds);
            // Saving is best effort. If the write fails, the in-memory retry time still applies
            // for this process.
            try
            {
                string path = Path.Combine(flare.folder, RetryFile);
                // An existing reparse point is not written through; the throw lands in the catch
                // below.
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Invalid retry sidecar.");
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(new
                {
                    id = flare.id,
                    status = status,
                    notBeforeUtc = flare.uploadRetryAtUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                }), System.Text.Encoding.UTF8);
            }
            catch { }
            CapacityMessage(flare);
        }

        /// <summary>
        /// Clears the backoff in memory and on disk. A reparse point at the sidecar path is left in
        /// place, and delete failures are ignored.
        /// </summary>
        private static void ClearRetry(SavedFlare flare)
        {
            flare.uploadRetryAtUtc = null;
            try
            {
                string path = Path.Combine(flare.folder, RetryFile);
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) File.Delete(path);
            }
            catch { }
        }

        internal static bool Send(SavedFlare flare, Action<string> progress, string connectionPath = null)
        {
            // The submit call sends an empty argument dictionary with the archive bytes as
            // payload, over a connection opened from connectionPath.
            return SendUsing(flare, progress, delegate(byte[] payload)
            {
                return Credentials.ClientAdapter.Open(connectionPath).Call("submit", new Dictionary<string, object>(), payload);
            });
        }

        /// <summary>
        /// Returns true only when the relay accepted or already delivered. Steps run in this order:
        /// an early return if already confirmed, the backoff check, clearing old errors, reading
        /// the email from request.json, archiving, submit, then Accept. Any exception becomes
        /// deliveryError and false; only 429 or 503 sets a retry time.
        /// </summary>
        internal static bool SendUsing(SavedFlare flare, Action<string> progress, Func<byte[], Dictionary<string, object>> submit)
        {
            if (flare.deliveryConfirmed) return true;
            // No network call is made while a backoff is active, and the message is rebuilt from
            // the stored retry time.
            if (RetryDelaySeconds(flare) > 0)
            {
                CapacityMessage(flare);
                return false;
            }
            // Clears the previous attempt's error so a successful retry does not show a stale
            // message.
            flare.deliveryError = null;
            flare.deliveryErrorCode = null;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxUpload };
                Dictionary<string, object> request = serializer.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Path.Combine(flare.folder, "request.json")));
                string email = request.ContainsKey("email") ? Convert.ToString(request["email"]) : "";
                if (progress != null) progress("Sending to Flare Relay…");
                byte[] archive = Archive(flare.folder);
                Dictionary<string, object> result = submit(archive);
                bool accepted = Accept(flare, result, email);
                // The backoff is cleared only after acceptance, so a false from Accept leaves any
                // stored retry time in place.
                if (accepted) ClearRetry(flare);
                return accepted;
            }
            catch (Exception ex)
            {
                RelayUserError user = ex as RelayUserError;
                Credentials.BrokerHttpError http = ex as Credentials.BrokerHttpError;
                // Checked first, so a 429 or 503 always defers, even if its body carries an error
                // code.
                if (http != null && (http.status == 429 || http.status == 503))
                {
                    Defer(flare, http.status, http.retryAfterSeconds);
                    return false;
                }
                // A 422 with a known errorCode gives the same user error that Accept raises for a
                // rejected state. An unknown code falls through to the generic message.
                if (user == null && http != null && http.status == 422 && http.body != null)
                {
                    object value;
                    string errorCode = http.body.TryGetValue("errorCode", out value) ? Convert.ToString(value) : "";
                    string message = UserMessage(errorCode);
                    if (message != null) user = new RelayUserError(errorCode, message);
                }
                // Order of precedence: user error, then 401/403, then 413, then the generic text.
                // deliveryErrorCode is set only for user errors.
                if (user != null)
                {
                    flare.deliveryErrorCode = user.code;
                    flare.deliveryError = user.Message;
                }
                else if (http != null && (http.status == 401 || http.status == 403))
                    flare.deliveryError = "Flare Relay could not authorize this installation. Your report is kept on this PC.";
                else if (http != null && http.status == 413)
                    flare.deliveryError = "This report is too large to send. Your report is kept on this PC.";
                else
                    flare.deliveryError = "Delivery could not be confirmed. Your report is kept on this PC; retry sending when connected.";
                return false;
            }
        }

        /// <summary>
        /// Returns null for unknown or null codes, which tells callers to use their generic text.
        /// </summary>
        internal static string UserMessage(string code)
        {
            if (code == "company_review_pending") return "Your Halo company assignment is awaiting administrator review.";
            if (code == "requester_not_found") return "Email/user not found in Halo. Check your email and try again.";
            if (code == "requester_ambiguous") return "This email matches more than one Halo user. Contact support.";
            if (code == "computer_not_found") return "Your email was found, but this computer could not be matched in Halo. Contact support.";
            return null;
        }

        internal static RequesterProfile ReadRequester(Dictionary<string, object> result, string expectedEmail)
        {
            object requester;
            if (!result.TryGetValue("requester", out requester) || requester == null) return null;
            Dictionary<string, object> data = requester as Dictionary<string, object>;
            if (data == null) throw new InvalidDataException("Invalid contact response");
            string email = data.ContainsKey("email") ? Convert.ToString(data["email"]) : "";
            string name = data.ContainsKey("name") ? Convert.ToString(data["name"]) : "";
            if (!RequesterStore.ValidEmail(email) || !string.Equals(email.Trim(), expectedEmail.Trim(), StringComparison.OrdinalIgnoreCase) ||
                name.Length > 80) throw new InvalidDataException("Contact response mismatch");
            foreach (char value in name) { if (char.IsControl(value)) throw new InvalidDataException("Invalid contact name"); }
            return new RequesterProfile { email = email.Trim(), name = name.Trim() };
        }

        internal static bool Accept(SavedFlare flare, Dictionary<string, object> result, string email)
        {
            object id, state;
            // A missing id or state, or an id for another flare, throws; SendUsing turns that into
            // its generic message.
            if (!result.TryGetValue("id", out id) || Convert.ToString(id) != flare.id || !result.TryGetValue("state", out state))
                throw new InvalidDataException("Receipt reference mismatch.");
            ReadContactMobile(flare, result);
            // Confirm also recomputes companyReviewPending, which the state check below relies on.
            if (Confirm(flare, result, email))
            {
                flare.relayAccepted = true;
                return true;
            }
            string stateText = Convert.ToString(state);
            // A held company-review response, or an in-progress state (queued, delivering,
            // reconcile, cleanup), counts as accepted. Any other state either throws a
            // RelayUserError for a known errorCode or returns false.
            if (!flare.companyReviewPending && stateText != "queued" && stateText != "delivering" &&
                stateText != "reconcile" && stateText != "cleanup")
            {
                string errorCode = result.ContainsKey("errorCode") ? Convert.ToString(result["errorCode"]) : "";
                string message = UserMessage(errorCode);
                if (message != null) throw new RelayUserError(errorCode, message);
                flare.deliveryError = "Delivery needs attention in Flare Relay. Your report is kept on this PC.";
                return false;
            }
            // If this write throws, the exception reaches SendUsing before relayAccepted is set.
            File.WriteAllText(Path.Combine(flare.folder, "acceptance.json"), new JavaScriptSerializer().Serialize(
                new
                {
                    id = flare.id,
                    accepted = true,
                    companyReviewPending = flare.companyReviewPending
                }), System.Text.Encoding.UTF8);
            flare.relayAccepted = true;
            return true;
        }

        /// <summary>
        /// Makes no request when CanRemoveLocalCopy is already true. Unlike SendUsing, it lets
        /// exceptions reach the caller. The id is escaped before it goes into the path.
        /// </summary>
        internal static bool RefreshReceipt(SavedFlare flare, string connectionPath = null)
        {
            if (flare.CanRemoveLocalCopy) return true;
            Dictionary<string, object> result = RegistrationClient.Post(connectionPath, "/v1/flares/" + Uri.EscapeDataString(flare.id) + "/receipt", null);
            Dictionary<string, object> request = new JavaScriptSerializer { MaxJsonLength = MaxUpload }.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(flare.folder, "request.json")));
            return Confirm(flare, result, request.ContainsKey("email") ? Convert.ToString(request["email"]) : "");
        }

        /// <summary>
        /// Receipt check shared by Accept and RefreshReceipt. The indexers on "id" and "state"
        /// throw KeyNotFoundException when those keys are missing. Returns false unless the state
        /// is "delivered" with deliveryConfirmed true. Otherwise it needs a positive ticket number,
        /// then rewrites the summary, writes delivery.json and sets deliveryConfirmed.
        /// </summary>
        private static bool Confirm(SavedFlare flare, Dictionary<string, object> result, string email)
        {
            if (Convert.ToString(result["id"]) != flare.id) throw new InvalidDataException("Receipt reference mismatch.");
            object held;
            object errorCode;
            // All three conditions must hold. For example, a "company_review" state without held =
            // true gives false. The value is recomputed on every receipt, so a later receipt can
            // clear it.
            flare.companyReviewPending = Convert.ToString(result["state"]) == "company_review" &&
                result.TryGetValue("held", out held) && Equals(held, true) &&
                result.TryGetValue("errorCode", out errorCode) && Equals(errorCode, "company_review_pending");
            ReadContactMobile(flare, result);
            // Requester verification is best effort. A mismatch is swallowed and the earlier name
            // and email are kept.
            if (RequesterStore.ValidEmail(email))
            {
                try
                {
                    RequesterProfile verified = ReadRequester(result, email);
                    if (verified != null)
                    {
                        flare.requesterName = verified.name;
                        flare.requesterEmail = verified.email;
                    }
                }
                catch (InvalidDataException) { }
            }
            if (Convert.ToString(result["state"]) != "delivered" || !result.ContainsKey("deliveryConfirmed") || !Equals(result["deliveryConfirmed"], true)) return false;
            long ticketNumber;
            // NumberStyles.None rejects signs, whitespace and separators: "123" parses, while "
            // 123" and "-5" do not. Zero is also rejected.
            if (!long.TryParse(Convert.ToString(result["haloTicketId"]), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out ticketNumber) || ticketNumber <= 0)
                throw new InvalidDataException("Receipt has no ticket reference.");
            string ticketUrl = result.ContainsKey("ticketUrl") ? Convert.ToString(result["ticketUrl"]) : "";
            Uri uri;
            // An empty link is allowed. A non-empty link must be absolute https with no user info.
            if (!string.IsNullOrEmpty(ticketUrl) && (!Uri.TryCreate(ticketUrl, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)))
                throw new InvalidDataException("Invalid ticket link.");
            flare.haloTicketId = ticketNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            flare.ticketUrl = ticketUrl;
            string pendingPath = Path.Combine(flare.folder, "summary.html");
            string html = File.ReadAllText(pendingPath);
            string pending = "<p class=status><strong>Saved on this PC</strong><br>Your Flare has not been sent to support yet.</p>";
            string sent = "<p class=status style='background:#eef7f2;border-color:#b9d9c5'><strong>Your flare was sent</strong><br>Support ticket #" + flare.haloTicketId + " has been created.";
            if (!string.IsNullOrEmpty(ticketUrl)) sent += " <a href='" + System.Net.WebUtility.HtmlEncode(ticketUrl) + "'>View ticket</a>";
            sent += "</p>";
            // The page changes only if the exact pending paragraph is present, so a second
            // confirmation leaves an already updated page alone. The ticket number inserted is
            // digits only, from the parse above.
            if (html.Contains(pending)) File.WriteAllText(pendingPath, html.Replace(pending, sent), System.Text.Encoding.UTF8);
            // Written before deliveryConfirmed is set. The archiver skips this file.
            File.WriteAllText(Path.Combine(flare.folder, "delivery.json"), new JavaScriptSerializer().Serialize(new
            {
                id = flare.id,
                haloTicketId = flare.haloTicketId,
                ticketUrl = ticketUrl,
                deliveryConfirmed = true,
                contactMobile = flare.contactMobile,
                contactMobilePending = flare.contactMobilePending
            }), System.Text.Encoding.UTF8);
            flare.deliveryConfirmed = true;
            return true;
        }

        /// <summary>
        /// Only a string that passes ValidMobile is taken; otherwise the mobile and its pending
        /// flag are both left unchanged. The pending flag is true only for a literal boolean true.
        /// </summary>
        private static void ReadContactMobile(SavedFlare flare, Dictionary<string, object> result)
        {
            object value;
            if (!result.TryGetValue("contactMobile", out value) || !(value is string) || !RequesterStore.ValidMobile((string)value)) return;
            flare.contactMobile = ((string)value).Trim();
            flare.contactMobilePending = result.ContainsKey("contactMobilePending") && Equals(result["contactMobilePending"], true);
        }

        private static Dictionary<string, object> Json(string text)
        {
            return new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Dictionary<string, object>>(text);
        }

        internal static byte[] Archive(string folder)
        {
            // Default budgets: 24 MiB compressed and 64 MiB for the uncompressed total.
            return ArchiveWithLimits(folder, MaxUpload, 64L * 1024 * 1024);
        }

        private sealed class ArchiveBudgetException : Exception { }

        /// <summary>
        /// The first pass archives everything. On a budget overflow, the second pass leaves out
        /// report-data.json and the logos, and replaces request.json with a version that drops
        /// reportData and reportProtocol and adds an export error marker. The fallback runs only
        /// when request.json points at report-data.json with protocol "1". In every other case, and
        /// on a second overflow, InvalidDataException is thrown.
        /// </summary>
        internal static byte[] ArchiveWithLimits(string folder, int uploadLimit, long aggregateLimit)
        {
            try
            {
                return ArchiveSnapshot(folder, uploadLimit, aggregateLimit, null);
            }
            catch (ArchiveBudgetException)
            {
                string reportDataPath = Path.Combine(folder, "report-data.json");
                if (!File.Exists(reportDataPath)) throw new InvalidDataException("Report exceeds archive limits.");
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxUpload };
                Dictionary<string, object> request = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "request.json")));
                if (!request.ContainsKey("reportData") || Convert.ToString(request["reportData"]) != "report-data.json" ||
                    !request.ContainsKey("reportProtocol") || Convert.ToString(request["reportProtocol"]) != "1")
                    throw new InvalidDataException("Report exceeds archive limits.");
                request.Remove("reportData");
                request.Remove("reportProtocol");
                request["reportDataExportError"] = "report-data-export-unavailable";
                // These bytes stand in for request.json only inside the second archive; the file
                // on disk is not changed.
                byte[] fallback = System.Text.Encoding.UTF8.GetBytes(serializer.Serialize(request));
                try { return ArchiveSnapshot(folder, uploadLimit, aggregateLimit, fallback); }
                catch (ArchiveBudgetException) { throw new InvalidDataException("Report exceeds archive limits."); }
            }
        }

        /// <summary>
        /// Builds the zip in memory from a flat folder, and rejects subfolders and reparse points.
        /// Budget overflows throw ArchiveBudgetException so the caller can fall back; structural
        /// problems throw InvalidDataException, which ends the attempt.
        /// </summary>
        private static byte[] ArchiveSnapshot(string folder, int uploadLimit, long aggregateLimit, byte[] fallbackRequest)
        {
            DirectoryInfo directory = new DirectoryInfo(folder);
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0 || directory.GetDirectories().Length != 0)
                throw new InvalidDataException("Invalid report folder.");
            FileInfo[] files = directory.GetFiles();
            long measured = 0; int admitted = 0;
            using (MemoryStream zipStream = new MemoryStream())
            {
                // leaveOpen is true so zipStream can still be read after the archive is disposed,
                // which writes the central directory.
                using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create, true))
                {
                    foreach (FileInfo file in files)
                    {
                        // Sidecar files are skipped before the type check and do not count toward
                        // either budget.
                        if (file.Name == "delivery.json" || file.Name == "acceptance.json" || string.Equals(file.Name, RetryFile, StringComparison.OrdinalIgnoreCase)) continue;
                        string type = file.Extension.ToLowerInvariant();
                        // Any other extension fails the whole archive rather than being skipped.
                        if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || (type != ".json" && type != ".html" && type != ".jpg" && type != ".jpeg" && type != ".png"))
                            throw new InvalidDataException("Invalid report file.");
                        if (fallbackRequest != null && (file.Name == "report-data.json" || file.Name == "branding-logo.png" || file.Name == "branding-logo.jpg")) continue;
                        byte[] materialized = fallbackRequest != null && file.Name == "request.json" ? fallbackRequest : null;
                        // Count the selected byte stream, not its smaller DEFLATE representation.
                        measured += materialized == null ? file.Length : materialized.Length;
                        // The count rises before the check, so at most 40 entries fit. Example: 40
                        // files totaling under 64 MiB pass, and a 41st throws.
                        if (measured > aggregateLimit || ++admitted > 40) throw new ArchiveBudgetException();
                        System.IO.Compression.ZipArchiveEntry entry = archive.CreateEntry(file.Name, System.IO.Compression.CompressionLevel.Optimal);
                        using (Stream destination = entry.Open())
                        {
                            if (materialized != null) destination.Write(materialized, 0, materialized.Length);
                            else using (Stream source = file.OpenRead()) source.CopyTo(destination);
                        }
                        // Checked after each entry to stop early. The final size is checked again
                        // below because disposal adds the central directory.
                        if (zipStream.Length > uploadLimit) throw new ArchiveBudgetException();
                    }
                }
                // Too few entries is structural, so no fallback follows. Files skipped in the
                // second pass can push the count below 3.
                if (admitted < 3) throw new InvalidDataException("Report has insufficient files.");
                if (zipStream.Length > uploadLimit) throw new ArchiveBudgetException();
                return zipStream.ToArray();
            }
        }
    }

    internal sealed class CompanyBranding
    {
        public string companyName { get; set; }
        public string supportLabel { get; set; }
        public string windowsLaunchKey { get; set; }
        public string supportPhone { get; set; }
        public string supportEmail { get; set; }
        public string logoDataUrl { get; set; }
        public string appIconDataUrl { get; set; }
        /// <summary>
        /// True when any of companyName, supportPhone, supportEmail or logoDataUrl is non-blank.
        /// supportLabel, windowsLaunchKey and appIconDataUrl do not count.
        /// </summary>
        internal bool HasBranding
        {
            get
            {
                return !string.IsNullOrWhiteSpace(companyName) || !string.IsNullOrWhiteSpace(supportPhone) ||
                    !string.IsNullOrWhiteSpace(supportEmail) || !string.IsNullOrWhiteSpace(logoDataUrl);
            }
        }
    }
}
