using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare.Credentials {
 /// <summary>
 /// The broker's private binding: which device key it uses, which client may call it and the public
 /// connection the key is enrolled under. It lives in service.json under the SYSTEM-only root.
 /// </summary>
 internal sealed class ServiceSettings {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
  internal readonly string root, keyName, protection, clientPath, clientHash; internal readonly PublicConnection connection;
  internal ServiceSettings(string root, string keyName, string protection, string clientPath, string clientHash, PublicConnection connection) {
   if (!Regex.IsMatch(keyName ?? "", @"\A[A-Za-z0-9-]{1,128}\z") || (protection != "tpm" && protection != "software") || string.IsNullOrEmpty(clientPath) || !Regex.IsMatch(clientHash ?? "", @"\A[a-f0-9]{64}\z") || connection == null) throw new InvalidDataException("Invalid service settings.");
   this.root = Path.GetFullPath(root); this.keyName = keyName; this.protection = protection; this.clientPath = Path.GetFullPath(clientPath); this.clientHash = clientHash; this.connection = connection;
  }
  internal void Save() { Store(root, "service.json", new Dictionary<string, object> { {"enabled",true},{"keyName",keyName},{"protection",protection},{"clientPath",clientPath},{"clientHash",clientHash},{"connection",connection.Metadata()} }); }
  /// <summary>
  /// The root and file pass the same SYSTEM-only checks as the owner records; the file must hold
  /// exactly six keys, be enabled and carry a six-field protocol 2 connection.
  /// </summary>
  internal static ServiceSettings Load(string root) {
   new PrivateOwners(root);
   string path = Path.Combine(Path.GetFullPath(root), "service.json"); PrivateOwners.Validate(path, false);
   if (new FileInfo(path).Length > 65536) throw new InvalidDataException("Service settings exceed limit.");
   var v = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
   if (v == null || v.Count != 6 || !Equals(v["enabled"], true)) throw new InvalidDataException("Service settings are not enabled.");
   var c = v["connection"] as Dictionary<string, object>;
   if (c == null || c.Count != 6 || !Equals(c["authProtocol"], 2) || !(c["keyGeneration"] is int)) throw new InvalidDataException("Invalid service connection.");
   return new ServiceSettings(root, (string)v["keyName"], (string)v["protection"], (string)v["clientPath"], (string)v["clientHash"], new PublicConnection(new Uri((string)c["serverUrl"]), (string)c["id"], (string)c["installationId"], (string)c["keyId"], (int)c["keyGeneration"]));
  }
  /// <summary>
  /// Writes one JSON file under the private root the way PrivateOwners writes its records: a fresh
  /// SYSTEM-only temporary file, checked, then swapped into place.
  /// </summary>
  internal static void Store(string root, string name, object value) {
   new PrivateOwners(root);
   if (!Regex.IsMatch(name ?? "", @"\A[a-z]+\.json\z")) throw new InvalidDataException("Invalid private state name.");
   root = Path.GetFullPath(root); string final = Path.Combine(root, name), temp = Path.Combine(root, "pending-" + Guid.NewGuid().ToString("N"));
   byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(value));
   var system = new SecurityIdentifier("S-1-5-18"); var security = new FileSecurity();
   security.SetOwner(system); security.SetAccessRuleProtection(true, false);
   security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
   try {
    using (var stream = new FileStream(temp, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
    PrivateOwners.Validate(temp, false);
    if (File.Exists(final)) { PrivateOwners.Validate(final, false); File.Replace(temp, final, null); } else File.Move(temp, final);
    PrivateOwners.Validate(final, false);
   } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
 }
}
