/*
 * Checks an MSI package against a paired manifest. The file path is validated first, its bytes go
 * to the manifest's own check, and the manifest version is range-checked. The package is then
 * opened read-only through msi.dll, and table values and the summary platform are compared with
 * fixed expectations. Each comparison goes through Is, which uses One to run a query that must
 * return exactly one row. Any mismatch or API failure throws InvalidDataException through Check,
 * and on success the package's ProductCode string is returned.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Flare.Credentials
{
    // Verification asks Windows Installer itself for the final policy.
    // It never executes or repairs an archive candidate.
    internal static class MsiPackageVerifier
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiOpenDatabase(string path, IntPtr mode, out uint database);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiDatabaseOpenView(uint database, string sql, out uint view);
        [DllImport("msi.dll")]
        private static extern uint MsiViewExecute(uint view, uint record);
        [DllImport("msi.dll")]
        private static extern uint MsiViewFetch(uint view, out uint record);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint count);
        [DllImport("msi.dll")]
        private static extern uint MsiCloseHandle(uint handle);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiGetSummaryInformation(uint database, string path, uint updateCount, out uint summary);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiSummaryInfoGetProperty(uint summary, uint property, out uint type, out int integer, IntPtr time, StringBuilder value, ref uint count);
        private static void Check(bool ok) { if (!ok) { throw new InvalidDataException("Paired MSI identity or transaction policy differs."); } }

        /// <summary>
        /// Runs the query and reads column 1 of its single row as a string of at most 4095
        /// characters, throwing unless exactly one row comes back.
        /// </summary>
        private static string One(uint database, string sql)
        {
            // Handles start at zero so the finally block closes only the ones actually opened;
            // extra is set only if a second row exists.
            uint view = 0, record = 0, extra = 0;
            try
            {
                // The && operator short-circuits, so a failed open skips execute and fetch. A
                // query with no rows makes the first fetch return a nonzero code and fails here.
                Check(MsiDatabaseOpenView(database, sql, out view) == 0 &&
                      MsiViewExecute(view, 0) == 0 && MsiViewFetch(view, out record) == 0);
                StringBuilder value = new StringBuilder(4096);
                // count goes in as the buffer size less the terminator. A longer value makes
                // MsiRecordGetString return a nonzero error, which fails the check.
                uint count = 4095;
                Check(MsiRecordGetString(record, 1, value, ref count) == 0 && count <= 4095);
                // The second fetch must report no more rows, so a duplicate row, such as two
                // ServiceInstall entries, throws instead of only the first row being checked.
                Check(MsiViewFetch(view, out extra) == 259); // ERROR_NO_MORE_ITEMS
                return value.ToString();
            }
            finally { if (extra != 0) { MsiCloseHandle(extra); } if (record != 0) { MsiCloseHandle(record); } if (view != 0) { MsiCloseHandle(view); } }
        }

        /// <summary>
        /// Uses exact ordinal string equality, so any difference in case or whitespace fails.
        /// </summary>
        private static void Is(uint database, string sql, string expected) { Check(One(database, sql) == expected); }

        /// <summary>
        /// The path and manifest checks run before the database is opened; handles opened in the
        /// try block are closed in the finally block in reverse order.
        /// </summary>
        internal static string Verify(string path, PairedUpdateManifest manifest)
        {
            StateSecurity.ValidatePath(Path.GetDirectoryName(path), path);
            byte[] raw = File.ReadAllBytes(path); manifest.Verify(raw);
            Version v = new Version(manifest.version);
            Check(v.Major <= 255 && v.Minor <= 255 && v.Revision <= 99 &&
                  (v.Build * 100 + v.Revision) <= 65535);
            uint database = 0, summary = 0;
            try
            {
                // A zero mode pointer opens the database read-only.
                Check(MsiOpenDatabase(path, IntPtr.Zero, out database) == 0);
                Is(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductName'", "Flare");
                Is(database, "SELECT `Value` FROM `Property` WHERE `Property`='Manufacturer'", "Flare");
                Is(database, "SELECT `Value` FROM `Property` WHERE `Property`='UpgradeCode'", "{1EDEB8D7-9407-4463-8AC5-84B7F3D72D15}");
                Is(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductVersion'", v.Major + "." + v.Minor + "." + (v.Build * 100 + v.Revision));
                Is(database, "SELECT `Value` FROM `Property` WHERE `Property`='ALLUSERS'", "1");
                Is(database, "SELECT `Value` FROM `Property` WHERE `Property`='FLARE_AUTH_PROTOCOL'", "2");
                // File versions are compared with the full four-part manifest version, not the
                // packed ProductVersion.
                foreach (string file in new[] { "FlareExe", "BrokerExe" })
                    Is(database, "SELECT `Version` FROM `File` WHERE `File`='" + file + "'", manifest.version);
                foreach (string component in new[] { "App", "CredentialBroker" })
                    Is(database, "SELECT `Directory_` FROM `Component` WHERE `Component`='" + component + "'", "INSTALLFOLDER");
                Is(database, "SELECT `DefaultDir` FROM `Directory` WHERE `Directory`='INSTALLFOLDER'", "Flare");
                Is(database, "SELECT `Directory_Parent` FROM `Directory` WHERE `Directory`='INSTALLFOLDER'", "ProgramFiles64Folder");
                // These ServiceInstall queries have no WHERE clause, so One also requires the
                // table to hold exactly one service.
                Is(database, "SELECT `Name` FROM `ServiceInstall`", "FlareCredentialBroker");
                Is(database, "SELECT `ServiceType` FROM `ServiceInstall`", "16"); // own process
                Is(database, "SELECT `StartType` FROM `ServiceInstall`", "2"); // automatic
                Is(database, "SELECT `StartName` FROM `ServiceInstall`", "LocalSystem");
                Check(One(database, "SELECT `Cabinet` FROM `Media`").StartsWith("#", StringComparison.Ordinal)); // embedded CAB
                foreach (string action in new[] { "ProductPrepare", "ProductBootstrap", "ProductRemovePrepare" })
                    Is(database, "SELECT `Type` FROM `CustomAction` WHERE `Action`='" + action + "'", "11265"); // deferred DLL, no impersonation, hidden target
                Is(database, "SELECT `Type` FROM `CustomAction` WHERE `Action`='ProductRollback'", "11521"); // same, rollback
                Is(database, "SELECT `Type` FROM `CustomAction` WHERE `Action`='ProductQuiesceRollback'", "11521");
                foreach (string action in new[] { "ProductCommit", "ProductRemoveCommit" })
                    Is(database, "SELECT `Type` FROM `CustomAction` WHERE `Action`='" + action + "'", "11777"); // same, commit
                // Int32.Parse throws on a missing or non-numeric sequence. With InstallExecute at
                // 6400 and InstallFinalize at 6600, RemoveExistingProducts at 6450 passes and at
                // 6300 fails.
                int cleanup = Int32.Parse(One(database, "SELECT `Sequence` FROM `InstallExecuteSequence` WHERE `Action`='RemoveExistingProducts'"));
                int execute = Int32.Parse(One(database, "SELECT `Sequence` FROM `InstallExecuteSequence` WHERE `Action`='InstallExecute'"));
                int finalize = Int32.Parse(One(database, "SELECT `Sequence` FROM `InstallExecuteSequence` WHERE `Action`='InstallFinalize'"));
                Check(cleanup > execute && cleanup < finalize);
                // The SDDL sets Administrators as owner and group with a protected DACL: full
                // access for SYSTEM and Administrators, and read and execute for built-in Users.
                Is(database, "SELECT `SDDLText` FROM `MsiLockPermissionsEx` WHERE `LockObject`='FlareExe'", "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FRFX;;;BU)");
                Is(database, "SELECT `SDDLText` FROM `MsiLockPermissionsEx` WHERE `LockObject`='BrokerExe'", "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FRFX;;;BU)");
                // A null path together with an open database handle reads that database's summary
                // stream.
                Check(MsiGetSummaryInformation(database, null, 0, out summary) == 0);
                StringBuilder platform = new StringBuilder(256); uint platformLength = 255; uint type; int integer;
                // Property 7 is the Template entry, which gives the platform and then the
                // language; any architecture other than arm64 must be x64.
                Check(MsiSummaryInfoGetProperty(summary, 7, out type, out integer, IntPtr.Zero, platform, ref platformLength) == 0 &&
                    platform.ToString() == (manifest.architecture == "arm64" ? "Arm64;1033" : "x64;1033"));
                // The B format requires a braced GUID such as
                // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}, and the raw string, not the parsed Guid,
                // is returned.
                string code = One(database, "SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'");
                Guid parsed; Check(Guid.TryParseExact(code, "B", out parsed));
                return code;
            }
            finally { if (summary != 0) { MsiCloseHandle(summary); } if (database != 0) { MsiCloseHandle(database); } }
        }
    }
}
