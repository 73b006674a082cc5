using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace Flare.Credentials {
  internal static class BrokerServiceEntry {
    static int Main(string[] args) {
      // Every mode runs only as SYSTEM; any other identity exits with 1 before arguments are read.
      if (!WindowsIdentity.GetCurrent().IsSystem) return 1;
      try {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FlareCredential");
        if (args.Length == 2 && args[0] == "--remove-msi") return CredentialMaintenance.RemoveInstalled(args[1]);
        if (args.Length == 4 && args[0] == "--apply-msi") return CredentialMaintenance.ApplyStaged(args[1], args[2], args[3]);
        // Bootstrap takes six required values after the flag, plus an optional company value when
        // there are eight arguments.
        if (args.Length == 7 || args.Length == 8) {
            if (args[0] == "--msi-bootstrap") { string[] required = new string[6]; Array.Copy(args, 1, required, 0, required.Length); InstallerTransaction.Run("bootstrap", required, Console.In, args.Length == 8 ? EnrollmentBootstrap.CompanyFromData(args[7]) : null); return 0; }
        }
        // Enrollment takes seven values plus an optional company value; the key itself is read
        // from standard input, not from the arguments.
        if (args.Length == 8 || args.Length == 9) {
            if (args[0] == "--enroll") {
                BootstrapTransaction.Setup(new Uri(args[1]), args[2], args[3], args[4], args[5], args[6], args[7], EnrollmentBootstrap.ReadKey(Console.In), args.Length == 9 ? EnrollmentBootstrap.CompanyFromData(args[8]) : null);
                Console.WriteLine("Key-protected enrollment confirmed; public metadata contains no reusable credential.");
                return 0;
            }
        }
        if (args.Length == 2 && args[0] == "--smoke") {
          // Smoke mode runs the service core against the given root and pipe without registering
          // with the service control manager.
          using (var candidate = new BrokerService(args[1], "FlareCredentialBroker", "Flare-Credential-v2")) { candidate.StartCore(); candidate.StopCore(); }
          Console.WriteLine("PASS isolated service core startup/stop"); return 0;
        }
        // Any unrecognised argument shape is refused rather than falling through to service mode.
        if (args.Length != 0) return 1;
        ServiceBase.Run(new BrokerService(root, "FlareCredentialBroker", "Flare-Credential-v2"));
        return 0;
      } catch { Console.Error.WriteLine("Credential broker unavailable; privileged repair required."); return 1; }
    }
  }

  internal sealed class BrokerHttpError : Exception { internal readonly int status, retryAfterSeconds; internal readonly Dictionary<string,object> body;
    internal BrokerHttpError(int status, Dictionary<string,object> body, int retryAfterSeconds = 0) : base("Relay operation was not confirmed.") { this.status = status; this.body = body; this.retryAfterSeconds = retryAfterSeconds; }
  }
  internal sealed class ClientAdapter {
    internal readonly PublicConnection connection;
    string serverPath, serverHash;
    string pipeName;
    readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = 4096 * 1024, RecursionLimit = 48 };
    internal ClientAdapter(PublicConnection connection, string serverPath, string pipeName="Flare-Credential-v2") {
      this.connection = connection; this.serverPath = Path.GetFullPath(serverPath);
      this.pipeName = pipeName;
      StateSecurity.ValidatePath(Path.GetDirectoryName(this.serverPath), this.serverPath); serverHash = Wire.Hash(File.ReadAllBytes(this.serverPath));
    }
    internal static ClientAdapter Open(string path = null) {
      path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare", "connection.json");
      // The size is checked before reading so an oversized file is never loaded into memory.
      StateSecurity.ValidatePath(Path.GetDirectoryName(path), path); if (new FileInfo(path).Length > 65536) throw new InvalidDataException("Invalid public connection size.");
      string text = File.ReadAllText(path);
      var value = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Dictionary<string,object>>(text);
      // Only protocol-2 connection files with exactly six fields are accepted; older or extended
      // shapes are refused.
      if (value == null || value.Count != 6 || !value.ContainsKey("authProtocol") || !(value["authProtocol"] is int) || (int)value["authProtocol"] != 2 || !(value["keyGeneration"] is int)) throw new InvalidDataException("Key-protected installation required.");
      var connection = new PublicConnection(new Uri((string)value["serverUrl"]), (string)value["id"], (string)value["installationId"], (string)value["keyId"], (int)value["keyGeneration"]);
      return new ClientAdapter(connection, BrokerLocator.Read(Path.GetDirectoryName(path)), "Flare-Credential-v2");
    }
    internal Dictionary<string,object> Call(string operation, Dictionary<string,object> args, byte[] payload = null) {
      byte[] response = BrokerPipe.Call(pipeName, serverPath, serverHash, operation, args, payload, connection.StableId); return Decode(response);
    }
    internal static Dictionary<string,object> Decode(byte[] bytes) {
      var result = new JavaScriptSerializer { MaxJsonLength = 4096 * 1024, RecursionLimit = 48 }.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false, true).GetString(bytes));
      if (result == null || result.ContainsKey("brokerError")) throw new IOException("Credential broker unavailable; report remains saved.");
      if (result.ContainsKey("httpStatus")) {
        // An httpStatus must be an int from 400 to 599; anything else is treated as a malformed
        // reply, not as a relay error.
        object status; if (!result.TryGetValue("httpStatus", out status) || !(status is int) || ((int)status < 400 || (int)status > 599)) throw new InvalidDataException("Invalid broker HTTP error.");
        // The retry delay is optional but must be 1 to 3600 seconds when present.
        int retry = 0; object retryValue; if (result.TryGetValue("retryAfterSeconds", out retryValue)) { if (!(retryValue is int) || (int)retryValue < 1 || (int)retryValue > 3600) throw new InvalidDataException("Invalid broker retry delay."); retry = (int)retryValue; }
        throw new BrokerHttpError((int)status, result.ContainsKey("body") ? result["body"] as Dictionary<string,object> : null, retry);
      }
      return result;
    }
    internal Dictionary<string,object> Post(string endpoint, object value) {
      // A round trip through JSON turns any object, including anonymous types, into a dictionary;
      // a missing expected key throws KeyNotFoundException.
      var body = value == null ? new Dictionary<string,object>() : json.Deserialize<Dictionary<string,object>>(json.Serialize(value));
      var arguments = new Dictionary<string,object>(); string op;
      if (endpoint == "/v1/register") { op = "register"; arguments["email"] = body["email"]; }
      else if (endpoint == "/v1/register/mobile") { op = "registration-mobile"; arguments["email"] = body["email"]; arguments["mobile"] = body["mobile"]; }
      else if (endpoint == "/v1/contact-mobile") { op = "mobile"; arguments["id"] = body["flareId"]; arguments["mobile"] = body["mobile"]; }
      else {
        // The id must be exactly 32 lowercase hex characters, and the anchors stop any prefix or
        // suffix from slipping through.
        var match = Regex.Match(endpoint ?? "", @"\A/v1/flares/([a-f0-9]{32})/(context-options|context|receipt|requester|contact-mobile)\z");
        if (!match.Success) throw new InvalidDataException("Unsupported app operation.");
        arguments["id"] = match.Groups[1].Value; op = match.Groups[2].Value;
        if (op == "context") { arguments["impact"] = body["impact"]; arguments["urgency"] = body["urgency"]; }
      }
      return Call(op, arguments);
    }
  }
  internal static class NativeArchitecture { [DllImport("kernel32.dll", SetLastError=true)] static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine); [DllImport("kernel32.dll")] static extern void GetNativeSystemInfo(out SystemInfo info);
    /// <summary>
    /// IsWow64Process2 reports the native machine even from a 32-bit process. Where that entry
    /// point does not exist, GetNativeSystemInfo is used and only x64 is recognised. Any other
    /// result throws.
    /// </summary>
    internal static string Get() { try { ushort process, native; if (!IsWow64Process2(Process.GetCurrentProcess().Handle, out process, out native)) throw new IOException("Native architecture unavailable."); if (native == 0xAA64) return "arm64"; if (native == 0x8664) return "x64"; } catch (EntryPointNotFoundException) { SystemInfo info; GetNativeSystemInfo(out info); if (info.architecture == 9) return "x64"; } throw new InvalidDataException("Protected updates require native arm64 or x64 Windows."); }
    /// <summary>
    /// Field layout must match the native structure exactly, because GetNativeSystemInfo fills it
    /// by position.
    /// </summary>
    struct SystemInfo {
      internal ushort architecture;
      internal ushort reserved;
      internal uint pageSize;
      internal IntPtr minimum;
      internal IntPtr maximum;
      internal UIntPtr mask;
      internal uint processors;
      internal uint type;
      internal uint granularity;
      internal ushort level;
      internal ushort revision;
    }
  }
  internal sealed class PairedUpdateManifest {
    internal readonly string version, architecture, sha, path; internal readonly int size;
    internal PairedUpdateManifest(Dictionary<string,object> value, string nativeArchitecture) {
      object protocol, type, arch, ver, hash, bytes, route;
      // Exactly seven keys are required, so extra or missing fields are both rejected. The version
      // must have four numeric parts, each up to five digits with no leading zeros.
      if (value == null || value.Count != 7 || !value.TryGetValue("authProtocol", out protocol) || !Equals(protocol, 2) || !value.TryGetValue("packageType", out type) || !Equals(type, "msi") || !value.TryGetValue("architecture", out arch) || !Equals(arch, nativeArchitecture) || (nativeArchitecture != "arm64" && nativeArchitecture != "x64") || !value.TryGetValue("version", out ver) || !(ver is string) || !Regex.IsMatch((string)ver, @"\A(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4})){3}\z")) throw new InvalidDataException("Invalid paired update manifest.");
      Version parsedVersion;
      // Each version part is capped at 65535 because the five-digit pattern alone still allows
      // 99999. Size must lie between 512 bytes and 24 MiB, and the path must equal the one derived
      // from architecture and hash, for example "/v2/releases/windows/x64/<hash>.msi".
      if (!Version.TryParse((string)ver, out parsedVersion) || parsedVersion.Major > 65535 || parsedVersion.Minor > 65535 || parsedVersion.Build > 65535 || parsedVersion.Revision > 65535 || !value.TryGetValue("sha256", out hash) || !(hash is string) || !Regex.IsMatch((string)hash, @"\A[a-f0-9]{64}\z") || !value.TryGetValue("size", out bytes) || !(bytes is int) || (int)bytes < 512 || (int)bytes > 24 * 1024 * 1024 || !value.TryGetValue("path", out route) || !Equals(route, "/v2/releases/windows/" + nativeArchitecture + "/" + hash + ".msi")) throw new InvalidDataException("Invalid paired update manifest.");
      version = (string)ver; architecture = nativeArchitecture; sha = (string)hash; size = (int)bytes; path = (string)route;
    }
    internal void Verify(byte[] bytes) {
      // Length and SHA-256 must both match the manifest; the minimum of eight bytes guarantees the
      // header loop below stays in range.
      if (bytes == null || bytes.Length != size || bytes.Length < 8 || Wire.Hash(bytes) != sha) throw new InvalidDataException("Paired package hash/size mismatch.");
      byte[] header = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
      for (int i = 0; i < header.Length; i++) if (bytes[i] != header[i]) throw new InvalidDataException("Paired package is not an MSI.");
    }
  }
  internal static class CredentialMaintenance {
    internal static bool UpdateReady { get { return true; } }
    static string Updates { get { return Path.Combine(InstallerTransaction.PrivateRoot, "updates"); } }
    static void WritePrivate(string path, byte[] bytes) {
      new PrivateOwners(Updates);
      // An existing file must already pass the private-owner check before it is overwritten.
      if (File.Exists(path)) PrivateOwners.Validate(path, false);
      var security = new FileSecurity();
      var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
      security.SetOwner(system);
      // Inheritance is turned off and no inherited rules are kept, leaving only the SYSTEM
      // full-control rule added below.
      security.SetAccessRuleProtection(true, false);
      security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
      // The file is created with the ACL already attached, so it is never visible with inherited
      // permissions; Flush(true) forces the bytes to disk before validation.
      using (var stream = new FileStream(path, FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      // Re-checked after writing, because FileMode.Create on an existing file may keep that file's
      // prior security.
      PrivateOwners.Validate(path, false);
    }
    internal static void Update(Dictionary<string,object> value) {
      if (!UpdateReady) throw new IOException("Credential MSI activation awaits verified product transactions.");
      if (!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException();
      var manifest = new PairedUpdateManifest(value, NativeArchitecture.Get());
      // Updates must be strictly newer than the running assembly; an equal version is refused as
      // well.
      if (new Version(manifest.version) <= Assembly.GetExecutingAssembly().GetName().Version) throw new InvalidDataException("Credential updater cannot downgrade.");
      byte[] bytes = Request("GET", manifest.path, null, 24 * 1024 * 1024); manifest.Verify(bytes); Stage(manifest, bytes);
    }
    internal static void Stage(PairedUpdateManifest manifest, byte[] bytes) {
      if (!WindowsIdentity.GetCurrent().IsSystem || manifest.architecture != NativeArchitecture.Get()) throw new UnauthorizedAccessException();
      ServiceSettings.Load(InstallerTransaction.PrivateRoot); manifest.Verify(bytes); new PrivateOwners(Updates);
      string msi = Path.Combine(Updates, manifest.sha + ".msi"); WritePrivate(msi, bytes);
      // The written package is held open with read-only sharing during signature verification so
      // it cannot change underneath the check.
      using (var held = new FileStream(msi, FileMode.Open, FileAccess.Read, FileShare.Read)) MsiPackageVerifier.Verify(msi, manifest);
      string worker = Path.Combine(Updates, "FlareUpdater-" + manifest.sha + ".exe");
      string publishedBroker = BrokerLocator.Read(InstallerTransaction.PublicRoot);
      StateSecurity.ValidatePath(Path.GetDirectoryName(publishedBroker), publishedBroker);
      // The published broker is held open with read-only sharing while its bytes are copied, so
      // the worker executable matches the file that was validated just before.
      byte[] workerBytes; using (var held = new FileStream(publishedBroker, FileMode.Open, FileAccess.Read, FileShare.Read)) { workerBytes = File.ReadAllBytes(publishedBroker); WritePrivate(worker, workerBytes); }
      // The worker is a private copy of the broker so that msiexec can replace the published
      // broker while the worker keeps running.
      var command = new ProcessStartInfo(worker, "--apply-msi " + manifest.sha + " " + manifest.version + " " + manifest.architecture) { UseShellExecute = false, CreateNoWindow = true };
      Process.Start(command);
    }
    internal static int ApplyStaged(string hash, string version, string architecture) {
      if (!WindowsIdentity.GetCurrent().IsSystem || architecture != NativeArchitecture.Get() || !System.Text.RegularExpressions.Regex.IsMatch(hash ?? "", "\\A[a-f0-9]{64}\\z")) return 1;
      try {
        new PrivateOwners(Updates); string msi = Path.Combine(Updates, hash + ".msi"); PrivateOwners.Validate(msi, false);
        long length = new FileInfo(msi).Length; if (length < 512 || length > 24 * 1024 * 1024) return 1;
        // The manifest is rebuilt from the command-line arguments and the staged file length so
        // the same validation rules apply in the worker process; a version or architecture that
        // would not pass on download fails here too.
        var manifest = new PairedUpdateManifest(new Dictionary<string,object> { {"authProtocol",2}, {"packageType","msi"}, {"architecture",architecture}, {"version",version}, {"sha256",hash}, {"size",(int)length}, {"path","/v2/releases/windows/"+architecture+"/"+hash+".msi"} }, architecture);
        var settings = ServiceSettings.Load(InstallerTransaction.PrivateRoot);
        // Downgrade and same-version guard, compared against the installed client assembly, not
        // against this worker's own version.
        Version current = AssemblyName.GetAssemblyName(settings.clientPath).Version; if (new Version(version) <= current) return 1;
        // The package stays open with read-only sharing while it is verified and installed, so it
        // cannot be rewritten between the check and msiexec reading it.
        using (var gate = new FileStream(msi, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          MsiPackageVerifier.Verify(msi, manifest);
          using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), "/i \"" + msi + "\" /qn /norestart") { UseShellExecute=false, CreateNoWindow=true })) {
            // msiexec gets five minutes; exit code 3010 is accepted alongside 0, and no restart is
            // forced because of /norestart.
            if (!process.WaitForExit(300000) || (process.ExitCode != 0 && process.ExitCode != 3010)) return 1;
          }
        }
        var after = ServiceSettings.Load(InstallerTransaction.PrivateRoot);
        // After msiexec the settings are reloaded and must keep the same key name and stable id,
        // the client path must be the expected one, and both client and broker assemblies must
        // report exactly the requested version string; any drift returns 1 even though the install
        // itself succeeded.
        if (after.keyName != settings.keyName || after.connection.StableId != settings.connection.StableId || after.clientPath != InstallerTransaction.Client || AssemblyName.GetAssemblyName(after.clientPath).Version.ToString() != version || AssemblyName.GetAssemblyName(InstallerTransaction.Broker).Version.ToString() != version) return 1;
        // A final proof round trip with the device key confirms the upgraded installation can
        // still authenticate before reporting success.
        using (var key = DeviceKey.Open(after.keyName, after.protection)) CredentialRotation.Probe(key, after.connection);
        return 0;
      } catch { return 1; }
    }
    internal static void Remove() {
      if (!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException();
      string recordPath = Path.Combine(InstallerTransaction.PublicRoot, "msi-product.txt"); StateSecurity.ValidatePath(InstallerTransaction.PublicRoot, recordPath);
      if (new FileInfo(recordPath).Length > 128) throw new InvalidDataException();
      string record = File.ReadAllText(recordPath).Trim(); Guid product; if (!Guid.TryParseExact(record, "B", out product)) throw new InvalidDataException();
      string work = Path.Combine(InstallerTransaction.PublicRoot, "credential-removal"); StateSecurity.EnsureDirectory(InstallerTransaction.PublicRoot, work);
      string worker = Path.Combine(work, "FlareRemover.exe"); StateSecurity.ValidatePath(work, worker);
      string source = BrokerLocator.Read(InstallerTransaction.PublicRoot); StateSecurity.ValidatePath(Path.GetDirectoryName(source), source);
      // The source is held open while it is copied so the copy matches the validated file.
      using (var held = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) File.Copy(source, worker, true);
      StateSecurity.Prepare(work);
      Process.Start(new ProcessStartInfo(worker, "--remove-msi " + record) { UseShellExecute = false, CreateNoWindow = true });
    }
    internal static int RemoveInstalled(string product) {
      if (!WindowsIdentity.GetCurrent().IsSystem || !System.Text.RegularExpressions.Regex.IsMatch(product ?? "", "\\A\\{[a-fA-F0-9-]{36}\\}\\z")) return 1;
      try {
        string path = Path.Combine(InstallerTransaction.PublicRoot, "msi-product.txt"); StateSecurity.ValidatePath(InstallerTransaction.PublicRoot, path);
        // The product code passed in must equal the recorded one, so the worker cannot be pointed
        // at a different product.
        if (new FileInfo(path).Length > 128 || File.ReadAllText(path).Trim() != product) return 1;
        var settings = ServiceSettings.Load(InstallerTransaction.PrivateRoot);
        var serializer = new JavaScriptSerializer { MaxJsonLength = 8192 };
        var response = serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(Request("POST", "/v1/installation", Encoding.UTF8.GetBytes(serializer.Serialize(new { host = Environment.MachineName, clientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString() })), 8192)));
        // Uninstall proceeds only when the server explicitly answers enabled=false and
        // uninstall=true for this same tenant and installation; a missing key or any other value
        // returns 1.
        if (response == null || !response.ContainsKey("enabled") || !Equals(response["enabled"], false) || !response.ContainsKey("uninstall") || !Equals(response["uninstall"], true) || !Equals(response["id"], settings.connection.Tenant) || !Equals(response["installationId"], settings.connection.Installation)) return 1;
        using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"), "/x " + product + " /qn /norestart") { UseShellExecute=false, CreateNoWindow=true })) {
          if (!process.WaitForExit(300000) || (process.ExitCode != 0 && process.ExitCode != 3010)) return 1;
        }
        // Success means the private root, client and broker are all gone, not just that msiexec
        // exited cleanly.
        return !Directory.Exists(InstallerTransaction.PrivateRoot) && !File.Exists(InstallerTransaction.Client) && !File.Exists(InstallerTransaction.Broker) ? 0 : 1;
      } catch { return 1; }
    }
    internal static byte[] Request(string method, string path, byte[] body, int limit) {
      if (!WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException("Maintenance requires SYSTEM.");
      var serial = new JavaScriptSerializer { MaxJsonLength = 8192 };
      string architecture = NativeArchitecture.Get();
      // Only two operations pass: an installation POST, which always has the native architecture
      // added to its body, and a GET for a package path of the native architecture with a 64-hex
      // name.
      if (method == "POST" && path == "/v1/installation") { var values = serial.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body)); values["architecture"] = architecture; body = Encoding.UTF8.GetBytes(serial.Serialize(values)); }
      else if (method != "GET" || !System.Text.RegularExpressions.Regex.IsMatch(path ?? "", "\\A/v2/releases/windows/" + architecture + "/[a-f0-9]{64}\\.msi\\z")) throw new InvalidDataException("Unsupported maintenance operation.");
      var settings = ServiceSettings.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FlareCredential"));
      using (var key = DeviceKey.Open(settings.keyName, settings.protection)) return new ProofTransport(key, settings.connection).Execute(method, path, body, limit);
    }
  }
  internal sealed class CompanyEnrollmentOnlyException : Exception { internal CompanyEnrollmentOnlyException() : base("Halo company name is only for new enrollment. Leave it blank for this existing installation and use Relay administrator review.") { } }
}
