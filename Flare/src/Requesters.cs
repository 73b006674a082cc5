using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare
{
    internal sealed class RequesterProfile
    {
        public string id { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string mobile { get; set; }
    }

    /// <summary>
    /// The people remembered on this PC for this Windows user. More than one entry means the PC is
    /// shared; selected is the person the request form starts with.
    /// </summary>
    internal sealed class RequesterAccount
    {
        public string selected { get; set; }
        public List<RequesterProfile> users { get; set; }
    }

    internal static class RequesterStore
    {
        private static readonly object Gate = new object();

        private static string StorePath(string path)
        {
            return string.IsNullOrEmpty(path) ? Path.Combine(Program.Root, "requesters.json") : path;
        }

        /// <summary>
        /// The same rule the credential broker applies to the email inside request.json, so an
        /// address accepted here is never refused there. Surrounding spaces are ignored because
        /// every caller sends the trimmed value.
        /// </summary>
        internal static bool ValidEmail(string value)
        {
            if (value == null) return false;
            string email = value.Trim();
            return email.Length <= 254 && Regex.IsMatch(email, @"\A[^\s@<>""\x00-\x1f]+@[^\s@<>""\x00-\x1f]+\.[^\s@<>""\x00-\x1f]+\z");
        }

        /// <summary>
        /// Matches the broker's mobile check: phone characters only, 7 to 15 digits once
        /// formatting is ignored.
        /// </summary>
        internal static bool ValidMobile(string value)
        {
            if (value == null) return false;
            string mobile = value.Trim();
            int digits = Regex.Replace(mobile, "[^0-9]", "").Length;
            return Regex.IsMatch(mobile, @"\A[+0-9 ().-]{1,40}\z") && digits >= 7 && digits <= 15;
        }

        /// <summary>
        /// A missing or unreadable file is an empty account, never an error: the form then simply
        /// starts blank. Entries with an invalid email are dropped.
        /// </summary>
        internal static RequesterAccount LoadAccount(string path = null)
        {
            RequesterAccount account = null;
            try
            {
                string file = StorePath(path);
                if (File.Exists(file) && new FileInfo(file).Length <= 1024 * 1024)
                    account = new JavaScriptSerializer().Deserialize<RequesterAccount>(File.ReadAllText(file, Encoding.UTF8));
            }
            catch { account = null; }
            if (account == null) account = new RequesterAccount();
            if (account.users == null) account.users = new List<RequesterProfile>();
            account.users.RemoveAll(delegate(RequesterProfile p) { return p == null || !ValidEmail(p.email) || string.IsNullOrEmpty(p.id); });
            return account;
        }

        /// <summary>
        /// The selected person, or the only one; an empty profile when nobody is remembered.
        /// </summary>
        internal static RequesterProfile Load(string path = null)
        {
            RequesterAccount account = LoadAccount(path);
            return account.users.Find(delegate(RequesterProfile p) { return p.id == account.selected; }) ??
                (account.users.Count == 1 ? account.users[0] : new RequesterProfile());
        }

        /// <summary>
        /// Remembers the email (matched ignoring case) and selects it. A blank name keeps the one
        /// already known, so typing a remembered address never erases the name support returned.
        /// Returns null when the email is invalid or the file cannot be written.
        /// </summary>
        internal static RequesterProfile Add(string name, string email, string path = null)
        {
            if (!ValidEmail(email)) return null;
            try
            {
                lock (Gate)
                {
                    RequesterAccount account = LoadAccount(path);
                    string address = email.Trim();
                    RequesterProfile person = Find(account, address);
                    if (person == null) { person = new RequesterProfile { id = Guid.NewGuid().ToString("N"), email = address, name = "" }; account.users.Add(person); }
                    person.email = address;
                    if (!string.IsNullOrWhiteSpace(name)) person.name = name.Trim();
                    account.selected = person.id;
                    Save(account, path);
                    return person;
                }
            }
            catch { return null; }
        }

        internal static bool Select(string id, string path = null)
        {
            try
            {
                lock (Gate)
                {
                    RequesterAccount account = LoadAccount(path);
                    if (string.IsNullOrEmpty(id) || !account.users.Exists(delegate(RequesterProfile p) { return p.id == id; })) return false;
                    account.selected = id;
                    Save(account, path);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// An empty number clears the remembered mobile; anything else must be valid. Throws when
        /// the email is not remembered or the number is invalid; callers run this quietly.
        /// </summary>
        internal static void SaveMobile(string email, string mobile, string path = null)
        {
            string number = (mobile ?? "").Trim();
            if (number != "" && !ValidMobile(number)) throw new InvalidDataException("Invalid mobile.");
            lock (Gate)
            {
                RequesterAccount account = LoadAccount(path);
                RequesterProfile person = Find(account, (email ?? "").Trim());
                if (person == null) throw new InvalidDataException("Requester not remembered.");
                person.mobile = number;
                Save(account, path);
            }
        }

        private static RequesterProfile Find(RequesterAccount account, string email)
        {
            return account.users.Find(delegate(RequesterProfile p) { return string.Equals(p.email, email, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>
        /// Written to a temporary file and swapped in, so a reader in the other Flare process never
        /// sees half a file.
        /// </summary>
        private static void Save(RequesterAccount account, string path)
        {
            string file = StorePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(account), new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
    }
}
