/*
 * Checks each caller request for a fixed set of broker operations. Each operation becomes an HTTP
 * method, path, optional JSON body and response cap, sent through IBrokerNetwork. PrivateOwners
 * stores one ownership record per report in a directory that must be owned by and open only to the
 * SYSTEM SID. A submit first inspects the zip payload, takes the report id and email from
 * request.json, and stores an unaccepted record with an evidence digest over every member. The
 * record is marked accepted only when the broker's response echoes the same id, and every
 * id-scoped operation requires that accepted record for the same caller SID. Every response is
 * parsed and rejected if any key at any depth names a credential field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare.Credentials
{
    sealed class BrokerOperations
    {
        readonly IBrokerNetwork network;
        readonly IReportOwners owners;
        /// <summary>
        /// Shared by request bodies, response parsing and request.json parsing. MaxJsonLength uses
        /// the same 8 MiB figure as the request.json cap in InspectArchive, and RecursionLimit
        /// bounds nesting during deserialization.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer {
            MaxJsonLength = 8 * 1024 * 1024,
            RecursionLimit = 48
        };

        internal BrokerOperations(IBrokerNetwork network, IReportOwners owners)
        { this.network = network; this.owners = owners; }

        /// <summary>
        /// Absent, non-string (including null), over-long or NUL-containing values all raise the
        /// same exception. The limit counts UTF-16 characters, not bytes.
        /// </summary>
        static string Text(Dictionary<string,object> args, string name, int limit)
        {
            object value;
            if (!args.TryGetValue(name, out value) || !(value is string) ||
                ((string)value).Length > limit || ((string)value).IndexOf('\0') >= 0)
                throw new InvalidDataException("Invalid operation argument.");
            return (string)value;
        }
        static string Id(Dictionary<string,object> args)
        {
            // The cap of 32 is applied before the regex, so a 33-character value already fails in
            // Text. The regex then demands exactly 32 lowercase hex digits, the same form PathFor
            // accepts.
            string id = Text(args, "id", 32);
            if (!Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Invalid report reference.");
            return id;
        }
        static string Email(Dictionary<string,object> args)
        {
            string email = Text(args, "email", 254);
            if (!Regex.IsMatch(email, @"\A[^\s@<>""\x00-\x1f]+@[^\s@<>""\x00-\x1f]+\.[^\s@<>""\x00-\x1f]+\z"))
                throw new InvalidDataException("Invalid email.");
            return email;
        }
        static void Keys(Dictionary<string,object> args, string expected)
        {
            // The count comparison plus the membership test make this an exact match, so no
            // expected name may be missing and no extra one may appear. An empty expected string
            // gives an empty set, so only an empty args passes.
            HashSet<string> names = new HashSet<string>(expected.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries));
            if (args.Count != names.Count) throw new InvalidDataException("Unknown operation arguments.");
            foreach (string key in args.Keys) if (!names.Contains(key)) throw new InvalidDataException("Unknown operation argument.");
        }

        ReportOwner Owned(string id, string sid)
        {
            // Throws unless a record exists, belongs to the same SID and is accepted. A submit
            // that was bound but never accepted therefore blocks every id-scoped operation.
            ReportOwner owner = owners.Get(id);
            if (owner == null || owner.sid != sid || !owner.accepted)
                throw new UnauthorizedAccessException("Report is not accepted for this caller.");
            return owner;
        }

        byte[] Json(object value)
        { return Encoding.UTF8.GetBytes(json.Serialize(value)); }

        /// <summary>
        /// Defaults are GET, no body and a 64 KiB response cap, and each case overrides what it
        /// needs. reportId and evidence stay null except on submit, which limits the Accept step
        /// after the call to submissions. The raw response bytes are returned unchanged once
        /// checked.
        /// </summary>
        internal byte[] Execute(string sid, string operation, Dictionary<string,object> args, byte[] payload)
        {
            // Only strings starting with S-1-5- and followed by digits and dashes pass; null
            // becomes empty and fails. More than eight arguments are rejected before any
            // per-operation check.
            if (!Regex.IsMatch(sid ?? "", @"\AS-1-5-[0-9-]+\z") || args == null || args.Count > 8)
                throw new UnauthorizedAccessException("Invalid caller.");
            // Only submit may carry a payload; the other operations accept only null or an empty
            // array.
            if (operation != "submit" && payload != null && payload.Length != 0)
                throw new InvalidDataException("Unexpected operation payload.");
            string path, method = "GET", reportId = null, evidence = null;
            byte[] body = null; int max = 64 * 1024;
            switch (operation)
            {
            case "status":
                Keys(args, "");
                path = "/v1/installation"; method = "POST";
                body = Json(new { name = Environment.MachineName, agentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), architecture = NativeArchitecture.Get() });
                break;
            case "config":
                Keys(args, "");
                path = "/v1/config"; max = 4 * 1024 * 1024;
                break;
            case "branding":
            {
                Keys(args, "brand");
                string brand = Text(args, "brand", 64);
                if (brand != "" && brand != "none" && !Regex.IsMatch(brand, @"\A[a-z0-9][a-z0-9._-]{0,63}\z")) throw new InvalidDataException("Invalid brand.");
                // Brand characters are limited to lowercase letters, digits, dot, underscore and
                // dash, so the value is appended to the query without escaping. An empty brand
                // leaves the path as plain config.
                path = "/v1/config" + (brand == "" ? "" : "?brand=" + brand);
                max = 4 * 1024 * 1024;
                break;
            }
            case "register":
                Keys(args, "email");
                path = "/v1/register"; method = "POST";
                body = Json(new { email = Email(args), host = Environment.MachineName });
                break;
            case "registration-mobile":
            {
                Keys(args, "email mobile");
                // Text caps the value at 40 characters, matching the 1 to 40 range that Mobile
                // enforces.
                string mobile = Text(args, "mobile", 40);
                Mobile(mobile);
                path = "/v1/register/mobile"; method = "POST";
                body = Json(new { email = Email(args), mobile = mobile, host = Environment.MachineName });
                break;
            }
            case "submit":
                Keys(args, "");
                // Bounds the compressed upload at 1 byte to 24 MiB; InspectArchive bounds the
                // expanded members separately.
                if (payload == null || payload.Length < 1 || payload.Length > 24 * 1024 * 1024)
                    throw new InvalidDataException("Invalid report budget.");
                // Inspection runs before Bind, so a malformed archive leaves no ownership record.
                // The email comes from request.json inside the archive, not from args.
                InspectArchive(payload, out reportId, out string email, out evidence);
                // Stored unaccepted. Resubmitting with the same SID, email and evidence is a
                // no-op, while any difference throws before the upload is sent.
                owners.Bind(reportId, new ReportOwner { sid = sid, email = email, evidenceHash = evidence });
                path = "/v1/flares"; method = "POST"; body = payload;
                break;
            case "receipt":
            {
                Keys(args, "id");
                // Owned is called only for its exception; receipt, requester and context-options
                // use no field of the record.
                string id = Id(args); Owned(id, sid);
                path = "/v1/flares/" + id + "/receipt";
                break;
            }
            case "requester":
            {
                Keys(args, "id");
                string id = Id(args); Owned(id, sid);
                path = "/v1/flares/" + id + "/requester";
                break;
            }
            case "context-options":
            {
                Keys(args, "id");
                string id = Id(args); Owned(id, sid);
                path = "/v1/flares/" + id + "/context-options";
                break;
            }
            case "mobile":
            {
                Keys(args, "id mobile");
                string id = Id(args); ReportOwner owner = Owned(id, sid); string mobile = Text(args, "mobile", 40); Mobile(mobile);
                path = "/v1/contact-mobile"; method = "POST";
                // The email sent is the one recorded at submit time, not a value supplied by the
                // caller.
                body = Json(new { email = owner.email, mobile = mobile, reportId = id });
                break;
            }
            case "context":
            {
                Keys(args, "id impact urgency");
                string id = Id(args); ReportOwner owner = Owned(id, sid);
                // No upper bound is applied here; each option only has to be at least 1.
                int impact = Option(args, "impact"), urgency = Option(args, "urgency");
                path = "/v1/flares/" + id + "/context"; method = "POST";
                body = Json(new { email = owner.email, impact = impact, urgency = urgency });
                break;
            }
            case "contact-mobile":
            {
                Keys(args, "id");
                string id = Id(args);
                Owned(id, sid);
                path = "/v1/flares/" + id + "/contact-mobile";
                method = "GET";
                break;
            }
            default:
                throw new InvalidDataException("Operation is not supported.");
            }
            // The cap goes to the network layer and is checked again against the returned bytes.
            byte[] response = network.Call(method, path, body, max);
            if (response == null || response.Length > max) throw new InvalidDataException("Invalid broker response.");
            // A throwing UTF-8 decoder makes invalid byte sequences fail instead of becoming
            // replacement characters. The parsed tree is only inspected; the caller receives the
            // original bytes.
            object parsed = json.DeserializeObject(new UTF8Encoding(false, true).GetString(response));
            NoSecrets(parsed, 0);
            // Needs a dictionary response with no httpStatus key and an id equal to the submitted
            // reportId. Accept then rechecks the SID and evidence digest against the stored
            // record.
            if (reportId != null && parsed is Dictionary<string,object> values && !values.ContainsKey("httpStatus") && values.ContainsKey("id") && object.Equals(values["id"], reportId))
                owners.Accept(reportId, sid, evidence);
            return response;
        }

        static int Option(Dictionary<string,object> args, string name)
        {
            object value;
            // Only a boxed int passes; a string such as "2", a long or a fractional value fails
            // the type test.
            if (!args.TryGetValue(name, out value) || !(value is int) || (int)value < 1)
                throw new InvalidDataException("Invalid context option.");
            return (int)value;
        }
        static void Mobile(string value)
        {
            // Digits are counted apart from the character check. For example, "+1 (555) 010-9999"
            // has 11 digits and passes, while "123-456" has only 6 and fails.
            int digits = Regex.Replace(value, @"[^0-9]", "").Length;
            if (!Regex.IsMatch(value, @"\A[+0-9 ().-]{1,40}\z") || digits < 7 || digits > 15)
                throw new InvalidDataException("Invalid mobile.");
        }
        static void NoSecrets(object value, int depth)
        {
            // The depth limit of 48 mirrors the serializer's RecursionLimit. A key matching any
            // listed credential name, in any letter case, anywhere in the tree rejects the whole
            // response.
            if (depth > 48) throw new InvalidDataException("Response depth exceeds limit.");
            if (value is Dictionary<string,object> dictionary)
                foreach (KeyValuePair<string,object> item in dictionary)
                {
                    if (Regex.IsMatch(item.Key, @"\A(?:deviceToken|accessToken|enrollmentKey|privateKey|signature|authorization)\z", RegexOptions.IgnoreCase))
                        throw new InvalidDataException("Credential response rejected.");
                    NoSecrets(item.Value, depth + 1);
                }
            else if (value is object[] list)
                foreach (object item in list) NoSecrets(item, depth + 1);
        }

        /// <summary>
        /// Reads every member once and hashes it in full while checking its declared length. Only
        /// request.json is buffered, and the evidence digest is built from the sorted list of names
        /// and hashes.
        /// </summary>
        void InspectArchive(byte[] payload, out string id, out string email, out string digest)
        {
            // Ordinal sorting gives a member order that does not depend on archive order, and
            // ContainsKey rejects duplicate names.
            SortedDictionary<string,string> entries = new SortedDictionary<string,string>(StringComparer.Ordinal);
            Dictionary<string,object> request = null;
            long total = 0;
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Three is the fewest members that can hold request.json, report.html and
                // summary.html.
                if (zip.Entries.Count < 3 || zip.Entries.Count > 40) throw new InvalidDataException("Invalid report member count.");
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string name = entry.FullName;
                    // Names must be flat, with no slash, and end in one of the listed extensions.
                    // total adds declared uncompressed lengths and is only updated when the
                    // earlier tests pass. For example, with two 40 MiB members the second pushes
                    // the total past the 64 MiB cap.
                    if (!Regex.IsMatch(name, @"\A[A-Za-z0-9_-]+\.(?:json|html|jpg|jpeg|png)\z") || entries.ContainsKey(name) || entry.Length < 0 || entry.Length > 64L * 1024 * 1024 || (total += entry.Length) > 64L * 1024 * 1024)
                        throw new InvalidDataException("Invalid report member.");
                    bool keep = name == "request.json";
                    if (keep && entry.Length > 8 * 1024 * 1024) throw new InvalidDataException("Request exceeds limit.");
                    using (Stream entryStream = entry.Open())
                    using (SHA256 sha = SHA256.Create())
                    using (MemoryStream buffered = keep ? new MemoryStream() : null)
                    {
                        byte[] buffer = new byte[65536]; int read; long counted = 0;
                        while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Reading more than declared throws inside the loop and reading less
                            // throws after it, so each hash covers exactly entry.Length bytes.
                            counted += read; if (counted > entry.Length) throw new InvalidDataException("Report length mismatch.");
                            sha.TransformBlock(buffer, 0, read, buffer, 0);
                            if (buffered != null) buffered.Write(buffer, 0, read);
                        }
                        if (counted != entry.Length) throw new InvalidDataException("Report length mismatch.");
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Each member hash is stored as 64 lowercase hex characters.
                        entries.Add(name, BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant());
                        if (keep)
                        {
                            // Decodes strictly and strips a leading BOM character before
                            // deserializing.
                            string text = new UTF8Encoding(false, true).GetString(buffered.ToArray()).TrimStart('\uFEFF');
                            request = json.Deserialize<Dictionary<string,object>>(text);
                        }
                    }
                }
            }
            // request.json must exist because it supplies id and email; report.html and
            // summary.html are required by name.
            if (request == null || !entries.ContainsKey("report.html") || !entries.ContainsKey("summary.html"))
                throw new InvalidDataException("Report is incomplete.");
            id = Id(request); email = Email(request);
            StringBuilder canonical = new StringBuilder();
            // Canonical text is name, newline, hash, newline for each member in ordinal order,
            // e.g. "report.html\n<hash>\nrequest.json\n<hash>\n...". Wire.Hash of its UTF-8 bytes
            // becomes the evidence value.
            foreach (KeyValuePair<string,string> item in entries) canonical.Append(item.Key).Append('\n').Append(item.Value).Append('\n');
            digest = Wire.Hash(Encoding.UTF8.GetBytes(canonical.ToString()));
        }
    }

    sealed class PrivateOwners : IReportOwners
    {
        static readonly System.Security.Principal.SecurityIdentifier SystemSid = new System.Security.Principal.SecurityIdentifier("S-1-5-18");
        readonly string root; readonly object gate = new object();
        /// <summary>
        /// 8192 matches the record size cap checked in Get.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8192 };

        internal PrivateOwners(string root)
        {
            // Construction is refused unless the process runs as SYSTEM. Ancestors are checked
            // before the root is created, so the directory is never made under a parent that fails
            // ParentIntegrity.
            if (!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem)
                throw new UnauthorizedAccessException("Private state belongs to SYSTEM.");
            this.root = Path.GetFullPath(root);
            ParentIntegrity(this.root);
            if (!Directory.Exists(this.root))
            {
                // A new root gets a protected ACL with SYSTEM as owner and one full-control rule
                // for SYSTEM, inherited by children, which is what Validate demands. An existing
                // root is not altered, only validated.
                System.Security.AccessControl.DirectorySecurity security = new System.Security.AccessControl.DirectorySecurity();
                security.SetOwner(SystemSid); security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(SystemSid, System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                Directory.CreateDirectory(this.root, security);
            }
            Validate(this.root, true);
        }

        static void ParentIntegrity(string path)
        {
            // Walks each ancestor up to the volume root. Each must not be a reparse point and must
            // be owned by one of three fixed SIDs. No SID other than S-1-5-18, S-1-5-32-544 or the
            // owner may hold an effective allow of delete, delete-child, change-permissions or
            // take-ownership. Inherit-only rules are skipped because they do not apply to the
            // ancestor itself.
            for (string current = Path.GetDirectoryName(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Redirected private-state parent.");
                System.Security.AccessControl.DirectorySecurity security = Directory.GetAccessControl(current);
                string owner = security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)).Value;
                if (owner != "S-1-5-18" && owner != "S-1-5-32-544" && owner != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
                    throw new UnauthorizedAccessException("Untrusted private-state parent.");
                foreach (System.Security.AccessControl.FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
                {
                    string sid = rule.IdentityReference.Value;
                    if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow &&
                        (rule.PropagationFlags & System.Security.AccessControl.PropagationFlags.InheritOnly) == 0 &&
                        (rule.FileSystemRights & (System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles |
                            System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ChangePermissions |
                            System.Security.AccessControl.FileSystemRights.TakeOwnership)) != 0 && sid != "S-1-5-18" && sid != "S-1-5-32-544" && sid != owner)
                        throw new UnauthorizedAccessException("Replaceable private-state parent.");
                }
            }
        }

        internal static void Validate(string path, bool directory)
        {
            // Rejects reparse points and requires SYSTEM ownership. Only directories must have a
            // protected ACL. Every allow rule, inherited or explicit, must name SYSTEM, and at
            // least one must exist; deny rules are ignored.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Redirected private state.");
            System.Security.AccessControl.FileSystemSecurity security = directory
                ? (System.Security.AccessControl.FileSystemSecurity)Directory.GetAccessControl(path)
                : File.GetAccessControl(path);
            if (!security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)).Equals(SystemSid) || (!security.AreAccessRulesProtected && directory))
                throw new UnauthorizedAccessException("Invalid private-state owner/policy.");
            bool system = false;
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in security.GetAccessRules(
                true, true, typeof(System.Security.Principal.SecurityIdentifier)))
                if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                {
                    if (!rule.IdentityReference.Equals(SystemSid)) throw new UnauthorizedAccessException("Private state is exposed.");
                    system = true;
                }
            if (!system) throw new UnauthorizedAccessException("Private state has no SYSTEM access.");
        }

        string PathFor(string id)
        {
            // The same 32-hex form as Id, so the file name cannot contain separators or extra
            // dots.
            if (!Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) throw new InvalidDataException("Invalid report reference.");
            return Path.Combine(root, id + ".json");
        }

        public ReportOwner Get(string id)
        {
            lock (gate)
            {
                string path = PathFor(id);
                // A missing file returns null, which Owned treats as not accepted and Bind treats
                // as a new report.
                if (!File.Exists(path)) return null;
                // The policy is rechecked on every read, not just at construction, and the
                // 8192-byte cap bounds what is parsed.
                Validate(root, true); Validate(path, false);
                if (new FileInfo(path).Length > 8192) throw new InvalidDataException("Invalid private record size.");
                return json.Deserialize<ReportOwner>(File.ReadAllText(path, Encoding.UTF8));
            }
        }

        public void Bind(string id, ReportOwner owner)
        {
            lock (gate)
            {
                // Get takes the same lock again, which C# lock allows for the thread already
                // holding it.
                ReportOwner existing = Get(id);
                if (existing != null)
                {
                    if (existing.sid != owner.sid || existing.email != owner.email || existing.evidenceHash != owner.evidenceHash)
                        throw new UnauthorizedAccessException("Report ownership/evidence mismatch.");
                    return;
                }
                Write(id, owner, false);
            }
        }
        public void Accept(string id, string sid, string evidenceHash)
        {
            lock (gate)
            {
                ReportOwner owner = Get(id);
                if (owner == null || owner.sid != sid || owner.evidenceHash != evidenceHash) throw new UnauthorizedAccessException("Accepted ownership mismatch.");
                // A record that is already accepted is not rewritten, so repeated acceptance is a
                // no-op.
                if (owner.accepted) return;
                owner.accepted = true;
                Write(id, owner, true);
            }
        }

        /// <summary>
        /// Writes a uniquely named pending file with the SYSTEM-only ACL, flushes it to disk,
        /// validates it and moves it into place. An existing record is swapped in with File.Replace
        /// and a new one with File.Move, which fails if the target already exists. The finally
        /// block removes the pending file on any failure; after a successful move or replace it is
        /// already gone.
        /// </summary>
        void Write(string id, ReportOwner owner, bool replace)
        {
            Validate(root, true);
            string path = PathFor(id), temporary = Path.Combine(root, "pending-" + Guid.NewGuid().ToString("N"));
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(owner));
            System.Security.AccessControl.FileSecurity security = new System.Security.AccessControl.FileSecurity();
            security.SetOwner(SystemSid); security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(SystemSid,
                System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            try
            {
                // CreateNew fails instead of overwriting if the pending name already exists.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security))
                { stream.Write(data, 0, data.Length); stream.Flush(true); }
                Validate(temporary, false);
                if (replace) { Validate(path, false); File.Replace(temporary, path, null); }
                else File.Move(temporary, path);
                Validate(path, false);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
