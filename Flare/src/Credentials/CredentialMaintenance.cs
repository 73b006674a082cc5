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
      var serializer = new JavaScriptSerializer { MaxJsonLength = 8192 };
      string architecture = NativeArchitecture.Get();
      // Only two operations pass: an installation POST, which always has the native architecture
      // added to its body, and a GET for a package path of the native architecture with a 64-hex
      // name.
      if (method == "POST" && path == "/v1/installation") { var values = serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body)); values["architecture"] = architecture; body = Encoding.UTF8.GetBytes(serializer.Serialize(values)); }
      else if (method != "GET" || !System.Text.RegularExpressions.Regex.IsMatch(path ?? "", "\\A/v2/releases/windows/" + architecture + "/[a-f0-9]{64}\\.msi\\z")) throw new InvalidDataException("Unsupported maintenance operation.");
      var settings = ServiceSettings.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FlareCredential"));
      using (var key = DeviceKey.Open(settings.keyName, settings.protection)) return new ProofTransport(key, settings.connection).Execute(method, path, body, limit);
    }
  }
}
