/*
 * Runs a credential broker that only the SYSTEM account may start, either as a Windows service or
 * as a one-shot maintenance command chosen by argument count and first flag. The same code gives
 * callers a ClientAdapter that reads a public connection file, checks that it is key-protected
 * (authProtocol 2), hashes the broker executable's bytes and sends that hash with every named-pipe
 * call. App endpoints are turned into broker operation names, and JSON replies are decoded. Broker
 * failures become IOException and relayed HTTP errors become BrokerHttpError. NativeArchitecture
 * accepts only arm64 or x64 Windows.
 */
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
    /// <summary>
    /// Any exception from a command is caught and reported with one generic message and exit code
    /// 1, so callers see only 0 or 1.
    /// </summary>
    static int Main(string[] args) {
      // Non-SYSTEM callers get exit code 1 before any argument is read, so every mode needs
      // SYSTEM, including --smoke.
      if (!WindowsIdentity.GetCurrent().IsSystem) return 1;
      try {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FlareCredential");
        if (args.Length == 2 && args[0] == "--remove-msi") return CredentialMaintenance.RemoveInstalled(args[1]);
        if (args.Length == 4 && args[0] == "--apply-msi") return CredentialMaintenance.ApplyStaged(args[1], args[2], args[3]);
        if (args.Length == 7 || args.Length == 8) {
            // Six required values follow the flag and are copied from args[1..6]. With 8
            // arguments, args[7] becomes company data, and with 7 none is passed.
            if (args[0] == "--msi-bootstrap") { string[] required = new string[6]; Array.Copy(args, 1, required, 0, required.Length); InstallerTransaction.Run("bootstrap", required, Console.In, args.Length == 8 ? EnrollmentBootstrap.CompanyFromData(args[7]) : null); return 0; }
        }
        // An 8-argument --msi-bootstrap call has already returned, so only other 8-argument flags
        // reach this check. --enroll takes seven positional values plus optional company data, and
        // the key is read from standard input.
        if (args.Length == 8 || args.Length == 9) {
            if (args[0] == "--enroll") {
                BootstrapTransaction.Setup(new Uri(args[1]), args[2], args[3], args[4], args[5], args[6], args[7], EnrollmentBootstrap.ReadKey(Console.In), args.Length == 9 ? EnrollmentBootstrap.CompanyFromData(args[8]) : null);
                Console.WriteLine("Key-protected enrollment confirmed; public metadata contains no reusable credential.");
                return 0;
            }
        }
        // Starts and then stops the service core against a directory given by the caller. The
        // using block disposes it even if a step throws.
        if (args.Length == 2 && args[0] == "--smoke") {
          using (var smoke = new BrokerService(args[1], "FlareCredentialBroker", "Flare-Credential-v2")) { smoke.StartCore(); smoke.StopCore(); }
          Console.WriteLine("PASS isolated service core startup/stop"); return 0;
        }
        // Only a call with no arguments reaches ServiceBase.Run, and any other combination is
        // rejected here.
        if (args.Length != 0) return 1;
        ServiceBase.Run(new BrokerService(root, "FlareCredentialBroker", "Flare-Credential-v2"));
        return 0;
      } catch { Console.Error.WriteLine("Credential broker unavailable; privileged repair required."); return 1; }
    }
  }

  /// <summary>
  /// The status is 400–599 and retryAfterSeconds is 0 for "none" or 1–3600, as Decode enforces. The
  /// body may be null.
  /// </summary>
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
      // The executable hash is computed once here, so later calls keep sending this hash even if
      // the file changes afterwards.
      StateSecurity.ValidatePath(Path.GetDirectoryName(this.serverPath), this.serverPath); serverHash = Wire.Hash(File.ReadAllBytes(this.serverPath));
    }
    internal static ClientAdapter Open(string path = null) {
      path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare", "connection.json");
      // The size check comes before reading and matches the 64 KiB MaxJsonLength used below.
      StateSecurity.ValidatePath(Path.GetDirectoryName(path), path); if (new FileInfo(path).Length > 65536) throw new InvalidDataException("Invalid public connection size.");
      string text = File.ReadAllText(path);
      var value = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<Dictionary<string,object>>(text);
      // Exactly six keys are required. The casts on the next line throw KeyNotFoundException or
      // InvalidCastException if serverUrl, id, installationId or keyId are missing or not strings.
      if (value == null || value.Count != 6 || !value.ContainsKey("authProtocol") || !(value["authProtocol"] is int) || (int)value["authProtocol"] != 2 || !(value["keyGeneration"] is int)) throw new InvalidDataException("Key-protected installation required.");
      var connection = new PublicConnection(new Uri((string)value["serverUrl"]), (string)value["id"], (string)value["installationId"], (string)value["keyId"], (int)value["keyGeneration"]);
      return new ClientAdapter(connection, BrokerLocator.Read(Path.GetDirectoryName(path)), "Flare-Credential-v2");
    }
    internal Dictionary<string,object> Call(string operation, Dictionary<string,object> args, byte[] payload = null) {
      byte[] response = BrokerPipe.Call(pipeName, serverPath, serverHash, operation, args, payload, connection.StableId); return Decode(response);
    }
    internal static Dictionary<string,object> Decode(byte[] bytes) {
      // The UTF-8 decoder is set to throw on invalid bytes instead of substituting characters.
      var result = new JavaScriptSerializer { MaxJsonLength = 4096 * 1024, RecursionLimit = 48 }.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false, true).GetString(bytes));
      if (result == null || result.ContainsKey("brokerError")) throw new IOException("Credential broker unavailable; report remains saved.");
      // Decode never returns when httpStatus is present. For example,
      // {"httpStatus":429,"retryAfterSeconds":30} throws BrokerHttpError(429, null, 30), while a
      // status of 200 throws InvalidDataException.
      if (result.ContainsKey("httpStatus")) {
        object status; if (!result.TryGetValue("httpStatus", out status) || !(status is int) || ((int)status < 400 || (int)status > 599)) throw new InvalidDataException("Invalid broker HTTP error.");
        int retry = 0; object retryValue; if (result.TryGetValue("retryAfterSeconds", out retryValue)) { if (!(retryValue is int) || (int)retryValue < 1 || (int)retryValue > 3600) throw new InvalidDataException("Invalid broker retry delay."); retry = (int)retryValue; }
        throw new BrokerHttpError((int)status, result.ContainsKey("body") ? result["body"] as Dictionary<string,object> : null, retry);
      }
      return result;
    }
    internal Dictionary<string,object> Post(string endpoint, object value) {
      // A JSON round trip turns any object into a dictionary. A null value gives an empty one, and
      // reading body["email"] from it then throws KeyNotFoundException.
      var body = value == null ? new Dictionary<string,object>() : json.Deserialize<Dictionary<string,object>>(json.Serialize(value));
      var arguments = new Dictionary<string,object>(); string op;
      if (endpoint == "/v1/register") { op = "register"; arguments["email"] = body["email"]; }
      else if (endpoint == "/v1/register/mobile") { op = "registration-mobile"; arguments["email"] = body["email"]; arguments["mobile"] = body["mobile"]; }
      else if (endpoint == "/v1/contact-mobile") { op = "mobile"; arguments["id"] = body["flareId"]; arguments["mobile"] = body["mobile"]; }
      else {
        // Matches only lowercase 32-hex ids. For example, "/v1/flares/<32 hex>/receipt" gives id
        // "<32 hex>" and op "receipt", and anything else is rejected.
        var match = Regex.Match(endpoint ?? "", @"\A/v1/flares/([a-f0-9]{32})/(context-options|context|receipt|requester|contact-mobile)\z");
        if (!match.Success) throw new InvalidDataException("Unsupported app operation.");
        arguments["id"] = match.Groups[1].Value; op = match.Groups[2].Value;
        // Only "context" sends fields beyond the id.
        if (op == "context") { arguments["impact"] = body["impact"]; arguments["urgency"] = body["urgency"]; }
      }
      return Call(op, arguments);
    }
  }
  internal static class NativeArchitecture { [DllImport("kernel32.dll", SetLastError=true)] static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine); [DllImport("kernel32.dll")] static extern void GetNativeSystemInfo(out SystemInfo info);
    /// <summary>
    /// IsWow64Process2 reports the machine type (0xAA64 is arm64, 0x8664 is x64). Where that export
    /// is missing, GetNativeSystemInfo is used, and only architecture 9 (x64) is accepted. An
    /// IOException from a failed call is not caught, and any other machine falls through to the
    /// final throw.
    /// </summary>
    internal static string Get() { try { ushort process, native; if (!IsWow64Process2(Process.GetCurrentProcess().Handle, out process, out native)) throw new IOException("Native architecture unavailable."); if (native == 0xAA64) return "arm64"; if (native == 0x8664) return "x64"; } catch (EntryPointNotFoundException) { SystemInfo info; GetNativeSystemInfo(out info); if (info.architecture == 9) return "x64"; } throw new InvalidDataException("Protected updates require native arm64 or x64 Windows."); }
    /// <summary>
    /// The field order must match the native SYSTEM_INFO layout for the P/Invoke to fill it
    /// correctly, although only architecture is read.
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
  internal sealed class CompanyEnrollmentOnlyException : Exception { internal CompanyEnrollmentOnlyException() : base("Halo company name is only for new enrollment. Leave it blank for this existing installation and use Relay administrator review.") { } }
}
