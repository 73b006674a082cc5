using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare.Credentials {
 /// <summary>
 /// First contact with the relay. The enrollment key is sent once, beside the new device key's
 /// public half and a signature by it; the relay answers with the public connection, and from then
 /// on every request is proved by the device key alone.
 /// </summary>
 internal static class EnrollmentBootstrap {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
  const string KeyPattern = @"\A[A-Za-z0-9_-]{32,128}\z";
  internal static void Validate(string machine, string brand, string secret) {
   if (!Regex.IsMatch(machine ?? "", @"\A[a-f0-9]{32}\z") || brand == null || (brand != "" && brand != "none" && !Regex.IsMatch(brand, @"\A[a-z0-9][a-z0-9._-]{0,63}\z")) || !Regex.IsMatch(secret ?? "", KeyPattern)) throw new InvalidDataException("Invalid enrollment input.");
  }
  /// <summary>
  /// Null means no company. Surrounding space is dropped and inner runs of white space become one
  /// space, so the same name typed twice compares equal; control characters and names over 100
  /// characters are refused.
  /// </summary>
  internal static string CompanyName(string value) {
   string name = Regex.Replace((value ?? "").Trim(), @"\s+", " ");
   if (name.Length > 100 || Regex.IsMatch(name, @"\p{C}")) throw new InvalidDataException("Invalid Halo company name.");
   return name;
  }
  /// <summary>
  /// A resumed install keeps the company it recorded; a different one is refused instead of
  /// silently replacing it. An empty side means none was given.
  /// </summary>
  internal static string RetainCompany(string stored, string requested) {
   stored = CompanyName(stored); requested = CompanyName(requested);
   if (stored == "") return requested;
   if (requested != "" && requested != stored) throw new InvalidDataException("Halo company name differs from the pending installation.");
   return stored;
  }
  internal static void RequireNewCompanyEnrollment(bool settingsExist, bool fresh, string company) {
   if (CompanyName(company) != "" && settingsExist && !fresh) throw new CompanyEnrollmentOnlyException();
  }
  /// <summary>
  /// The key comes from standard input so it never shows in a process list; one line is read.
  /// </summary>
  internal static string ReadKey(TextReader input) {
   string key = (input.ReadLine() ?? "").Trim();
   if (!Regex.IsMatch(key, KeyPattern)) throw new InvalidDataException("Invalid enrollment key.");
   return key;
  }
  /// <summary>
  /// Installer company data is the name as base64 of UTF-8, which survives command-line quoting.
  /// </summary>
  internal static string CompanyFromData(string data) {
   if (string.IsNullOrEmpty(data)) return "";
   return CompanyName(new UTF8Encoding(false, true).GetString(Convert.FromBase64String(data)));
  }
  internal static PublicConnection Enroll(DeviceKey key, Uri origin, string machine, string brand, string secret, string company) {
   Validate(machine, brand, secret); company = CompanyName(company);
   string publicKey = key.PublicKey;
   var request = new Dictionary<string, object> { {"enrollmentKey",secret},{"machineId",machine},{"brand",brand},{"publicKey",publicKey},{"signature",key.Sign("Flare-Enroll-v2\n" + machine + "\n" + brand + "\n" + publicKey)} };
   if (company != "") request["haloCompanyName"] = company;
   Uri root = new Uri(origin.GetLeftPart(UriPartial.Authority));
   byte[] response = ProofTransport.Send("POST", new Uri(root, "/v2/enroll"), Encoding.UTF8.GetBytes(Json.Serialize(request)), 65536, sent => { });
   var v = Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(response));
   // The record must be the six public fields, for this relay and for the key just sent.
   if (v == null || v.Count != 6 || !Equals(v["authProtocol"], 2) || !Equals(v["serverUrl"], root.GetLeftPart(UriPartial.Authority)) || !Equals(v["keyId"], key.KeyId) || !(v["keyGeneration"] is int)) throw new InvalidDataException("Enrollment reply does not match this key.");
   return new PublicConnection(root, (string)v["id"], (string)v["installationId"], (string)v["keyId"], (int)v["keyGeneration"]);
  }
 }
}
