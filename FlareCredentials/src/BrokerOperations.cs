using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare.Credentials {
    internal sealed class BrokerOperations {
        private readonly IBrokerNetwork network;
        private readonly IReportOwners owners;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer {
            MaxJsonLength = 8 * 1024 * 1024,
            RecursionLimit = 48
        };

        internal BrokerOperations(IBrokerNetwork network, IReportOwners owners) {
            this.network = network;
            this.owners = owners;
        }

        private static string Text(Dictionary<string, object> args, string name, int limit) {
            object v;
            if (!args.TryGetValue(name, out v) || !(v is string) || ((string)v).Length > limit || ((string)v).IndexOf('\0') >= 0)
                throw new InvalidDataException("Invalid operation argument.");
            return (string)v;
        }
        private static string Id(Dictionary<string, object> args) {
            string v = Text(args, "id", 32);
            if (!Regex.IsMatch(v, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Invalid report reference.");
            return v;
        }
        private static string Email(Dictionary<string, object> args) {
            string v = Text(args, "email", 254);
            if (!Regex.IsMatch(v, @"\A[^\s@<>""\x00-\x1f]+@[^\s@<>""\x00-\x1f]+\.[^\s@<>""\x00-\x1f]+\z"))
                throw new InvalidDataException("Invalid email.");
            return v;
        }
        private static void Keys(Dictionary<string, object> args, string expected) {
            HashSet<string> allowed = new HashSet<string>(expected.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // Comparing the counts as well as membership refuses missing keys. Together with the
            // membership check this means args must hold exactly the expected set. An empty
            // expected string allows no arguments at all.
            if (args.Count != allowed.Count) throw new InvalidDataException("Unknown operation arguments.");
            foreach (string key in args.Keys) if (!allowed.Contains(key)) throw new InvalidDataException("Unknown operation argument.");
        }
        private ReportOwner Owned(string id, string sid) {
            ReportOwner owner = owners.Get(id);
            if (owner == null || owner.sid != sid || !owner.accepted) throw new UnauthorizedAccessException("Report is not accepted for this caller.");
            return owner;
        }
        private byte[] Json(object value) {
            return Encoding.UTF8.GetBytes(json.Serialize(value));
        }
        internal byte[] Execute(string sid, string operation, Dictionary<string, object> args, byte[] payload) {
            // The SID is only shape-checked, and the argument count is capped at 8, before any
            // operation-specific validation. A null SID is matched as an empty string, so it is
            // refused rather than throwing.
            if (!Regex.IsMatch(sid ?? "", @"\AS-1-5-[0-9-]+\z") || args == null || args.Count > 8)
                throw new UnauthorizedAccessException("Invalid caller.");
            // Only submit may carry a payload. For every other operation a non-empty payload is
            // refused, so a body cannot ride along unnoticed.
            if (operation != "submit" && payload != null && payload.Length != 0) throw new InvalidDataException("Unexpected operation payload.");
            string path;
            string method = "GET";
            string acceptedId = null;
            string acceptedDigest = null;
            byte[] body = null;
            int limit = 64 * 1024;
            switch (operation) {
                case "status":
                    Keys(args, ""); path = "/v1/installation"; method = "POST";
                    body = Json(new { computerName = Environment.MachineName, clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), architecture = NativeArchitecture.Get() });
                    break;
                case "config":
                    Keys(args, ""); path = "/v1/config"; limit = 4 * 1024 * 1024;
                    break;
                case "branding":
                    Keys(args, "brand");
                    string brand = Text(args, "brand", 64);
                    if (brand != "" && brand != "none" && !Regex.IsMatch(brand, @"\A[a-z0-9][a-z0-9._-]{0,63}\z"))
                        throw new InvalidDataException("Invalid brand.");
                    // The brand is appended unescaped, which the pattern above permits only for
                    // the lowercase, digit, '.', '_' and '-' characters. An empty brand leaves no
                    // query string, and "none" is sent as a literal value.
                    path = "/v1/config" + (brand == "" ? "" : "?brand=" + brand); limit = 4 * 1024 * 1024;
                    break;
                case "register":
                    Keys(args, "email"); path = "/v1/register"; method = "POST";
                    body = Json(new { email = Email(args), computerName = Environment.MachineName });
                    break;
                case "registration-mobile":
                    Keys(args, "email mobile");
                    string registrationMobile = Text(args, "mobile", 40); Mobile(registrationMobile);
                    path = "/v1/register/mobile"; method = "POST";
                    body = Json(new { email = Email(args), mobile = registrationMobile, computerName = Environment.MachineName });
                    break;
                case "submit":
                    Keys(args, "");
                    if (payload == null || payload.Length < 1 || payload.Length > 24 * 1024 * 1024)
                        throw new InvalidDataException("Invalid report budget.");
                    // The archive is inspected and bound to the caller before any network call. A
                    // second submit of the same id by another SID, or with a different email or
                    // evidence digest, fails in Bind rather than taking over the record.
                    InspectArchive(payload, out acceptedId, out string acceptedEmail, out acceptedDigest);
                    owners.Bind(acceptedId, new ReportOwner { sid = sid, email = acceptedEmail, evidenceHash = acceptedDigest });
                    path = "/v1/flares"; method = "POST"; body = payload;
                    break;
                case "receipt": case "requester": case "context-options": case "contact-mobile":
                    Keys(args, "id"); string id = Id(args); Owned(id, sid);
                    path = "/v1/flares/" + id + "/" + operation;
                    break;
                case "mobile":
                    Keys(args, "id mobile"); string flareId = Id(args); ReportOwner owner = Owned(flareId, sid);
                    string mobile = Text(args, "mobile", 40); Mobile(mobile);
                    path = "/v1/contact-mobile"; method = "POST";
                    body = Json(new { email = owner.email, mobile, flareId });
                    break;
                case "context":
                    Keys(args, "id impact urgency"); string contextId = Id(args); ReportOwner contextOwner = Owned(contextId, sid);
                    int impact = Option(args, "impact"), urgency = Option(args, "urgency");
                    path = "/v1/flares/" + contextId + "/context"; method = "POST";
                    body = Json(new { email = contextOwner.email, impact, urgency });
                    break;
                default: throw new InvalidDataException("Operation is not supported.");
            }
            byte[] response = network.Call(method, path, body, limit);
            if (response == null || response.Length > limit) throw new InvalidDataException("Invalid broker response.");
            object parsed = json.DeserializeObject(new UTF8Encoding(false, true).GetString(response));
            NoSecrets(parsed, 0);
            // Ownership is marked accepted only when the backend echoes the same report id with no
            // httpStatus key. An error body, or a reply about some other id, leaves the record
            // bound but unaccepted, so the follow-up operations keep refusing it.
            if (acceptedId != null && parsed is Dictionary<string, object> values && !values.ContainsKey("httpStatus")
                && values.ContainsKey("id") && object.Equals(values["id"], acceptedId))
                owners.Accept(acceptedId, sid, acceptedDigest);
            return response;
        }
        private static int Option(Dictionary<string, object> args, string name) {
            object v;
            // The value must already be a boxed int, so JSON numbers that arrive as other numeric
            // types, and numeric strings, are refused. There is no upper bound, only a minimum of
            // 1.
            if (!args.TryGetValue(name, out v) || !(v is int) || (int)v < 1) throw new InvalidDataException("Invalid context option.");
            return (int)v;
        }
        private static void Mobile(string value) {
            // The digit count ignores formatting characters. Example: "+1 (555) 010-2030" has 11
            // digits and passes, while "12-34" has only 4 and fails.
            int digits = Regex.Replace(value, "[^0-9]", "").Length;
            if (!Regex.IsMatch(value, @"\A[+0-9 ().-]{1,40}\z") || digits < 7 || digits > 15)
                throw new InvalidDataException("Invalid mobile.");
        }
        /// <summary>
        /// The response tree is walked recursively, and a reply is refused if any key at any depth
        /// matches a credential name, ignoring case. The depth check here repeats the serializer's
        /// RecursionLimit of 48.
        /// </summary>
        private static void NoSecrets(object value, int depth) {
            if (depth > 48) throw new InvalidDataException("Response depth exceeds limit.");
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null) {
                foreach (KeyValuePair<string, object> pair in dictionary) {
                    if (Regex.IsMatch(pair.Key, @"\A(?:deviceToken|accessToken|enrollmentKey|privateKey|signature|authorization)\z", RegexOptions.IgnoreCase))
                        throw new InvalidDataException("Credential response rejected.");
                    NoSecrets(pair.Value, depth + 1);
                }
                return;
            }
            object[] array = value as object[];
            if (array != null) foreach (object item in array) NoSecrets(item, depth + 1);
        }
        private void InspectArchive(byte[] payload, out string id, out string email, out string digest) {
            SortedDictionary<string, string> hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, object> request = null;
            long total = 0;
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, false)) {
                if (archive.Entries.Count < 3 || archive.Entries.Count > 40) throw new InvalidDataException("Invalid report member count.");
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string name = entry.FullName;
                    if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_-]+\.(?:json|html|jpg|jpeg|png)\z") || hashes.ContainsKey(name)
                        || entry.Length < 0 || entry.Length > 64 * 1024 * 1024 || (total += entry.Length) > 64 * 1024 * 1024)
                        throw new InvalidDataException("Invalid report member.");
                    bool jsonRequest = name == "request.json";
                    if (jsonRequest && entry.Length > 8 * 1024 * 1024) throw new InvalidDataException("Request exceeds limit.");
                    using (Stream input = entry.Open())
                    using (SHA256 sha = SHA256.Create())
                    using (MemoryStream copy = jsonRequest ? new MemoryStream() : null) {
                        byte[] buffer = new byte[64 * 1024];
                        long copied = 0; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            // The declared entry length is checked against the bytes actually
                            // read, both while reading and once reading ends. A header that
                            // understates the size cannot slip more data past the 64 MiB budget,
                            // and one that overstates it is refused too.
                            copied += read; if (copied > entry.Length) throw new InvalidDataException("Report length mismatch.");
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            if (copy != null) copy.Write(buffer, 0, read);
                        }
                        if (copied != entry.Length) throw new InvalidDataException("Report length mismatch.");
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        hashes.Add(name, BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant());
                        if (jsonRequest) {
                            // Decoding is strict UTF-8, and a leading BOM is removed because the
                            // serializer would otherwise reject it.
                            string text = new UTF8Encoding(false, true).GetString(copy.ToArray()).TrimStart('\uFEFF');
                            request = json.Deserialize<Dictionary<string, object>>(text);
                        }
                    }
                }
            }
            // request.json, report.html and summary.html must all be present. The member-count
            // floor of 3 alone does not guarantee that these three exist.
            if (request == null || !hashes.ContainsKey("report.html") || !hashes.ContainsKey("summary.html"))
                throw new InvalidDataException("Report is incomplete.");
            id = Id(request);
            email = Email(request);
            StringBuilder canonical = new StringBuilder();
            // The canonical digest input is "name\nhash\n" per member, in ordinal name order from
            // the SortedDictionary. Two archives with the same members in a different entry order
            // therefore give the same digest, and any byte change in any member gives a different
            // one.
            foreach (KeyValuePair<string, string> item in hashes) canonical.Append(item.Key).Append('\n').Append(item.Value).Append('\n');
            digest = Wire.Hash(Encoding.UTF8.GetBytes(canonical.ToString()));
        }
    }

    internal sealed class PrivateOwners : IReportOwners {
        private static readonly SecurityIdentifier SystemSid = new SecurityIdentifier("S-1-5-18");
        private readonly string root;
        private readonly object gate = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8192 };
        internal PrivateOwners(string root) {
            // The constructor refuses to run outside the system account, because the ACLs built
            // below grant access only to that account.
            if (!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException("Private state belongs to SYSTEM.");
            this.root = Path.GetFullPath(root);
            ParentIntegrity(this.root);
            if (!Directory.Exists(this.root)) {
                DirectorySecurity security = new DirectorySecurity();
                security.SetOwner(SystemSid);
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.CreateDirectory(this.root, security);
            }
            Validate(this.root, true);
        }
        private static void ParentIntegrity(string path) {
            // Every ancestor up to the volume root is checked. A junction, or an ancestor that a
            // non-admin account could delete, rename or re-ACL, would let the private directory be
            // swapped.
            for (string parent = Path.GetDirectoryName(path); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent)) {
                if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new IOException("Redirected private-state parent.");
                DirectorySecurity security = Directory.GetAccessControl(parent);
                string owner = security.GetOwner(typeof(SecurityIdentifier)).Value;
                if (owner != "S-1-5-18" && owner != "S-1-5-32-544" && owner != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
                    throw new UnauthorizedAccessException("Untrusted private-state parent.");
                foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                    string sid = rule.IdentityReference.Value;
                    // InheritOnly rules do not apply to the parent itself, so they are skipped.
                    // Delete-type rights held by the parent's own owner are tolerated, since that
                    // owner already passed the check above.
                    if (rule.AccessControlType == AccessControlType.Allow
                        && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                        && (rule.FileSystemRights & (FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0
                        && sid != "S-1-5-18" && sid != "S-1-5-32-544" && sid != owner)
                        throw new UnauthorizedAccessException("Replaceable private-state parent.");
                }
            }
        }
        internal static void Validate(string path, bool directory) {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Redirected private state.");
            FileSystemSecurity security = directory ? (FileSystemSecurity)Directory.GetAccessControl(path) : File.GetAccessControl(path);
            // The directory's ACL must be protected so that no inherited entry widens access. On
            // files only the owner and the allow rules are enforced.
            if (!security.GetOwner(typeof(SecurityIdentifier)).Equals(SystemSid) || (directory && !security.AreAccessRulesProtected))
                throw new UnauthorizedAccessException("Invalid private-state owner/policy.");
            bool allowed = false;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) if (rule.AccessControlType == AccessControlType.Allow) {
                if (!rule.IdentityReference.Equals(SystemSid)) throw new UnauthorizedAccessException("Private state is exposed.");
                allowed = true;
            }
            if (!allowed) throw new UnauthorizedAccessException("Private state has no SYSTEM access.");
        }
        private string PathFor(string id) {
            if (!Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Invalid report reference.");
            return Path.Combine(root, id + ".json");
        }
        public ReportOwner Get(string id) {
            lock (gate) {
                string path = PathFor(id);
                // A missing record returns null without validation. Bind treats that as first use
                // and Accept treats it as a mismatch.
                if (!File.Exists(path)) return null;
                Validate(root, true); Validate(path, false);
                if (new FileInfo(path).Length > 8192) throw new InvalidDataException("Invalid private record size.");
                return json.Deserialize<ReportOwner>(File.ReadAllText(path, Encoding.UTF8));
            }
        }
        public void Bind(string id, ReportOwner owner) {
            lock (gate) {
                // Get takes the same lock again, which is allowed because Monitor locks are
                // re-entrant on one thread.
                ReportOwner existing = Get(id);
                if (existing != null) {
                    if (existing.sid != owner.sid || existing.email != owner.email || existing.evidenceHash != owner.evidenceHash)
                        throw new UnauthorizedAccessException("Report ownership/evidence mismatch.");
                    return;
                }
                Write(id, owner, false);
            }
        }
        public void Accept(string id, string sid, string evidenceHash) {
            lock (gate) {
                ReportOwner owner = Get(id);
                if (owner == null || owner.sid != sid || owner.evidenceHash != evidenceHash) throw new UnauthorizedAccessException("Accepted ownership mismatch.");
                if (owner.accepted) return;
                owner.accepted = true;
                Write(id, owner, true);
            }
        }
        private void Write(string id, ReportOwner owner, bool replace) {
            Validate(root, true);
            string final = PathFor(id);
            // The record is written to a fresh temporary name with CreateNew and a system-only
            // ACL, then moved into place. A crash therefore never leaves a partial record under
            // the final name.
            string temp = Path.Combine(root, "pending-" + Guid.NewGuid().ToString("N"));
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(owner));
            FileSecurity security = new FileSecurity();
            security.SetOwner(SystemSid); security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, AccessControlType.Allow));
            try {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security)) {
                    stream.Write(data, 0, data.Length); stream.Flush(true);
                }
                Validate(temp, false);
                // Replace is used only when the record already exists (Accept). Move fails if the
                // final name exists, so a concurrent first Bind cannot overwrite a record.
                if (replace) { Validate(final, false); File.Replace(temp, final, null); }
                else File.Move(temp, final);
                Validate(final, false);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
