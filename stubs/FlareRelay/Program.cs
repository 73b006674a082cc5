// FlareRelay: a stand-in for the Flare support relay and the help desk behind it, for local runs
// and tests only. It is not the product's server: it binds 127.0.0.1 and keeps its state in a folder.
//   Start:  mono FlareRelay.exe <port> <state folder>
// The enrollment key is <state>/enrollment-key.txt (written on first start when missing), so it
// never shows in a process list. Files an operator may place in the state folder:
//   busy                          every request is answered 429; the file may hold the Retry-After seconds
//   uninstall                     installations are reported disabled and to be uninstalled
//   brands/<name>.json            a branding profile (brands/default.json for the default one)
//   releases/<x64|arm64>/<a.b.c.d>.msi   a release offered by /v1/installation and served by its hash
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FlareRelay {
 public sealed class Installation { public string installationId, publicKey, keyId, machineId, brand, company; public int generation; }
 public sealed class Ticket { public string id, installationId, email, mobile; public int number, impact, urgency; }
 public sealed class State {
  public string tenant; public int lastTicket;
  public Dictionary<string, Installation> installations = new Dictionary<string, Installation>();
  public Dictionary<string, Ticket> flares = new Dictionary<string, Ticket>();
  // Known requesters: lowercase email to mobile ("" when none is known).
  public Dictionary<string, string> requesters = new Dictionary<string, string>();
  // Used proof nonces ("installation:nonce") with their timestamps, kept while they could replay.
  public Dictionary<string, long> nonces = new Dictionary<string, long>();
 }
 sealed class Fail : Exception { internal readonly int status; internal Fail(int status, string code) : base(code) { this.status = status; } }

 static class Program {
  const int Window = 300, MaxBody = 25 * 1024 * 1024;
  const string Hex32 = @"\A[a-f0-9]{32}\z";
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaxBody };
  static readonly string[] BrandFields = { "companyName", "supportLabel", "windowsLaunchKey", "supportPhone", "supportEmail", "logoDataUrl", "appIconDataUrl" };
  static readonly string[] Impacts = { "Whole company", "Several users", "Only me" }, Urgencies = { "High", "Medium", "Low" };
  static string root, origin, enrollmentKey; static State state;

  static int Main(string[] args) {
   int port;
   if (args.Length != 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) { Console.Error.WriteLine("Usage: FlareRelay.exe <port> <state folder>"); return 2; }
   root = Path.GetFullPath(args[1]); Directory.CreateDirectory(root);
   string keyPath = Path.Combine(root, "enrollment-key.txt");
   if (!File.Exists(keyPath)) File.WriteAllText(keyPath, Convert.ToBase64String(Random(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "\n");
   enrollmentKey = File.ReadAllText(keyPath).Trim();
   if (!Regex.IsMatch(enrollmentKey, @"\A[A-Za-z0-9_-]{32,128}\z")) { Console.Error.WriteLine("Invalid enrollment key in " + keyPath); return 2; }
   string statePath = Path.Combine(root, "state.json");
   state = File.Exists(statePath) ? Json.Deserialize<State>(File.ReadAllText(statePath)) : new State { tenant = Hex(Random(16)) };
   origin = "http://127.0.0.1:" + port;
   var listener = new HttpListener(); listener.Prefixes.Add(origin + "/"); listener.Start();
   Console.WriteLine("FlareRelay listening on " + origin + "; enrollment key in " + keyPath); Console.Out.Flush();
   // One request at a time, so the state needs no locking; it is saved after every request.
   while (true) {
    HttpListenerContext context = listener.GetContext();
    int status = 200; object reply;
    try { reply = Handle(context.Request); }
    catch (Fail f) { status = f.status; reply = new Dictionary<string, object> { { "errorCode", f.Message } }; }
    catch (Exception e) {
     // Malformed input (JSON, zip, missing fields) is the caller's fault; anything else is the relay's.
     bool input = e is InvalidDataException || e is ArgumentException || e is InvalidOperationException || e is KeyNotFoundException || e is FormatException;
     status = input ? 400 : 500; reply = new Dictionary<string, object> { { "errorCode", input ? "invalid_request" : "relay_error" } };
     if (!input) Console.Error.WriteLine(e);
    }
    if (status == 429) context.Response.AddHeader("Retry-After", Busy().ToString(CultureInfo.InvariantCulture));
    try { Send(context.Response, status, reply); } catch (Exception e) { Console.Error.WriteLine(e.Message); }
    File.WriteAllText(statePath + ".tmp", Json.Serialize(state)); File.Copy(statePath + ".tmp", statePath, true); File.Delete(statePath + ".tmp");
   }
  }

  static object Handle(HttpListenerRequest request) {
   if (Busy() > 0) throw new Fail(429, "relay_busy");
   if (request.ContentLength64 > MaxBody) throw new Fail(413, "too_large");
   byte[] body; using (var copy = new MemoryStream()) { request.InputStream.CopyTo(copy); body = copy.ToArray(); }
   if (body.Length > MaxBody) throw new Fail(413, "too_large");
   string method = request.HttpMethod, path = request.Url.AbsolutePath; Match m;
   if (method == "POST" && path == "/v2/enroll") return Enroll(Parse(body));
   Installation i = Prove(request, body);
   if (method == "POST" && path == "/v1/installation") return Status(i, Parse(body));
   if (method == "GET" && path == "/v1/config") return Branding(i, request.QueryString["brand"] ?? "");
   if (method == "POST" && path == "/v1/register") { Known(Email(Parse(body)), null); return new { registered = true }; }
   if (method == "POST" && path == "/v1/register/mobile") { var v = Parse(body); Known(Email(v), Mobile(v)); return new { updated = true }; }
   if (method == "POST" && path == "/v1/flares") return Submit(i, body);
   if (method == "POST" && path == "/v1/contact-mobile") { var v = Parse(body); Owned(i, Text(v, "flareId"), Email(v)).mobile = Mobile(v); return new { updated = true }; }
   if ((m = Regex.Match(path, @"\A/v1/flares/([a-f0-9]{32})/(receipt|requester|context-options|context|contact-mobile)\z")).Success && method == (m.Groups[2].Value == "context" ? "POST" : "GET")) {
    Ticket t = Owned(i, m.Groups[1].Value, null);
    switch (m.Groups[2].Value) {
     case "receipt": return Receipt(t);
     case "requester": return new Dictionary<string, object> { { "id", t.id }, { "requester", new { email = t.email } } };
     case "context-options": return new { impact = Options(Impacts), urgency = Options(Urgencies) };
     case "contact-mobile": return Contact(t, new Dictionary<string, object> { { "id", t.id } });
     default:
      var v = Parse(body); Owned(i, t.id, Email(v));
      object impact = v["impact"], urgency = v["urgency"];
      if (!(impact is int) || (int)impact < 1 || (int)impact > Impacts.Length || !(urgency is int) || (int)urgency < 1 || (int)urgency > Urgencies.Length) throw new Fail(422, "invalid_context");
      t.impact = (int)impact; t.urgency = (int)urgency;
      return new { updated = true, impact = t.impact, urgency = t.urgency };
    }
   }
   if (method == "POST" && path == "/v2/auth/rotate") return Rotate(i, Parse(body));
   if (method == "GET" && (m = Regex.Match(path, @"\A/v2/releases/windows/(x64|arm64)/([a-f0-9]{64})\.msi\z")).Success) {
    foreach (string file in Releases(m.Groups[1].Value)) { byte[] bytes = File.ReadAllBytes(file); if (Hash(bytes) == m.Groups[2].Value) return bytes; }
   }
   throw new Fail(404, "not_found");
  }

  /// <summary>
  /// The proof ProofTransport sends: the key id and generation on record, a timestamp within five
  /// minutes, a nonce not used before, and the enrolled key's signature over the request.
  /// </summary>
  static Installation Prove(HttpListenerRequest r, byte[] body) {
   Installation i; long time; long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
   string id = r.Headers["X-Flare-Installation"] ?? "", stamp = r.Headers["X-Flare-Timestamp"], nonce = r.Headers["X-Flare-Nonce"] ?? "";
   if (!state.installations.TryGetValue(id, out i) || r.Headers["X-Flare-Key-Id"] != i.keyId || r.Headers["X-Flare-Key-Generation"] != i.generation.ToString(CultureInfo.InvariantCulture)
    || !long.TryParse(stamp, NumberStyles.None, CultureInfo.InvariantCulture, out time) || Math.Abs(now - time) > Window || !Regex.IsMatch(nonce, Hex32) || state.nonces.ContainsKey(id + ":" + nonce)
    || !Verify(i.publicKey, "Flare-Proof-v2\n" + id + "\n" + i.generation + "\n" + r.HttpMethod + "\n" + r.RawUrl + "\n" + stamp + "\n" + nonce + "\n" + Hash(body), r.Headers["X-Flare-Signature"]))
    throw new Fail(401, "proof_refused");
   // A nonce older than the window cannot come back with a valid timestamp, so it is forgotten.
   foreach (string old in state.nonces.Where(n => n.Value < now - Window).Select(n => n.Key).ToList()) state.nonces.Remove(old);
   state.nonces[id + ":" + nonce] = time;
   return i;
  }

  static object Enroll(Dictionary<string, object> v) {
   string machine = Text(v, "machineId"), brand = Text(v, "brand"), publicKey = Text(v, "publicKey");
   // Compared as hashes, so the time taken says nothing about the key.
   if (Hash(Encoding.UTF8.GetBytes(Text(v, "enrollmentKey"))) != Hash(Encoding.UTF8.GetBytes(enrollmentKey))) throw new Fail(401, "enrollment_refused");
   if (!Regex.IsMatch(machine, Hex32) || !Verify(publicKey, "Flare-Enroll-v2\n" + machine + "\n" + brand + "\n" + publicKey, Text(v, "signature"))) throw new Fail(422, "invalid_enrollment");
   var i = new Installation { installationId = Hex(Random(16)), publicKey = publicKey, keyId = KeyId(publicKey), machineId = machine, brand = brand, generation = 1, company = v.ContainsKey("haloCompanyName") ? Text(v, "haloCompanyName") : "" };
   state.installations[i.installationId] = i;
   return Record(i);
  }

  static object Rotate(Installation i, Dictionary<string, object> v) {
   string publicKey = Text(v, "publicKey");
   if (!Equals(v["expectedGeneration"], i.generation)) throw new Fail(409, "generation_mismatch");
   if (!Verify(publicKey, "Flare-Rotate-v2\n" + i.installationId + "\n" + i.generation + "\n" + publicKey, Text(v, "signature"))) throw new Fail(422, "invalid_rotation");
   i.publicKey = publicKey; i.keyId = KeyId(publicKey); i.generation++;
   return Record(i);
  }

  /// <summary>The six-field public connection record that enrollment and rotation answer.</summary>
  static object Record(Installation i) {
   return new Dictionary<string, object> { { "authProtocol", 2 }, { "serverUrl", origin }, { "id", state.tenant }, { "installationId", i.installationId }, { "keyId", i.keyId }, { "keyGeneration", i.generation } };
  }

  static object Status(Installation i, Dictionary<string, object> v) {
   bool remove = File.Exists(Path.Combine(root, "uninstall"));
   var reply = new Dictionary<string, object> { { "id", state.tenant }, { "installationId", i.installationId }, { "enabled", !remove }, { "uninstall", remove }, { "brand", i.brand } };
   // The newest release for the architecture the caller reports, as the paired update manifest.
   object arch; Version version;
   if (v.TryGetValue("architecture", out arch) && (Equals(arch, "x64") || Equals(arch, "arm64"))) {
    string newest = Releases((string)arch).Where(f => Version.TryParse(Path.GetFileNameWithoutExtension(f), out version) && version.Revision >= 0).OrderBy(f => Version.Parse(Path.GetFileNameWithoutExtension(f))).LastOrDefault();
    if (newest != null) {
     byte[] bytes = File.ReadAllBytes(newest); string sha = Hash(bytes);
     reply["release"] = new Dictionary<string, object> { { "authProtocol", 2 }, { "packageType", "msi" }, { "architecture", arch }, { "version", Path.GetFileNameWithoutExtension(newest) }, { "sha256", sha }, { "size", bytes.Length }, { "path", "/v2/releases/windows/" + arch + "/" + sha + ".msi" } };
    }
   }
   return reply;
  }

  /// <summary>
  /// An installation enrolled under a brand is assigned that brand whatever it asks for; otherwise
  /// the asked brand is served. A named brand with no profile is not found.
  /// </summary>
  static object Branding(Installation i, string asked) {
   if (asked != "" && !Regex.IsMatch(asked, @"\A[a-z0-9][a-z0-9._-]{0,63}\z")) throw new Fail(400, "invalid_brand");
   string name = i.brand != "" && i.brand != "none" ? i.brand : asked, file = Path.Combine(root, "brands", (name == "" ? "default" : name) + ".json");
   var branding = new Dictionary<string, object>();
   if (File.Exists(file)) { var profile = Parse(File.ReadAllBytes(file)); foreach (string field in BrandFields) if (profile.ContainsKey(field)) branding[field] = profile[field]; }
   else if (name != "") throw new Fail(404, "brand_not_found");
   return new Dictionary<string, object> { { "brand", name }, { "assigned", name != asked }, { "branding", branding } };
  }

  /// <summary>
  /// Opens a ticket for the flare's requester. A flare sent again gets its first receipt back.
  /// </summary>
  static object Submit(Installation i, byte[] body) {
   Dictionary<string, object> request;
   using (var zip = new ZipArchive(new MemoryStream(body, false), ZipArchiveMode.Read)) {
    ZipArchiveEntry entry = zip.GetEntry("request.json");
    if (entry == null || zip.GetEntry("report.html") == null || zip.GetEntry("summary.html") == null) throw new Fail(422, "report_incomplete");
    using (var reader = new StreamReader(entry.Open(), new UTF8Encoding(false, true))) request = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
   }
   string id = Text(request, "id"), email = Email(request); Ticket t;
   if (!Regex.IsMatch(id, Hex32)) throw new Fail(422, "invalid_report");
   if (state.flares.TryGetValue(id, out t)) return Receipt(Owned(i, id, email));
   if (!state.requesters.ContainsKey(email.ToLowerInvariant())) throw new Fail(422, "requester_not_found");
   state.flares[id] = t = new Ticket { id = id, installationId = i.installationId, email = email, number = ++state.lastTicket };
   return Receipt(t);
  }

  static object Receipt(Ticket t) { return Contact(t, new Dictionary<string, object> { { "id", t.id }, { "state", "delivered" }, { "deliveryConfirmed", true }, { "haloTicketId", t.number } }); }
  static object Contact(Ticket t, Dictionary<string, object> reply) {
   string mobile = t.mobile ?? state.requesters[t.email.ToLowerInvariant()];
   if (mobile != "") { reply["contactMobile"] = mobile; reply["contactMobilePending"] = false; }
   return reply;
  }
  static object[] Options(string[] names) { return names.Select((name, index) => (object)new { id = index + 1, name }).ToArray(); }

  /// <summary>A flare of this installation; when an email is given it must be the flare's requester.</summary>
  static Ticket Owned(Installation i, string id, string email) {
   Ticket t;
   if (!state.flares.TryGetValue(id, out t) || t.installationId != i.installationId) throw new Fail(404, "flare_not_found");
   if (email != null && !string.Equals(email, t.email, StringComparison.OrdinalIgnoreCase)) throw new Fail(403, "requester_mismatch");
   return t;
  }
  static void Known(string email, string mobile) { string key = email.ToLowerInvariant(), old; state.requesters[key] = mobile ?? (state.requesters.TryGetValue(key, out old) ? old : ""); }
  static IEnumerable<string> Releases(string arch) { string folder = Path.Combine(root, "releases", arch); return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.msi") : new string[0]; }
  static int Busy() {
   string file = Path.Combine(root, "busy"); int seconds;
   if (!File.Exists(file)) return 0;
   return int.TryParse(File.ReadAllText(file).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out seconds) && seconds >= 1 ? seconds : 30;
  }

  static Dictionary<string, object> Parse(byte[] body) { return Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(body)) ?? throw new Fail(400, "invalid_request"); }
  static string Text(Dictionary<string, object> v, string name) { object value; if (!v.TryGetValue(name, out value) || !(value is string)) throw new Fail(400, "invalid_request"); return (string)value; }
  static string Email(Dictionary<string, object> v) { string email = Text(v, "email").Trim(); if (!Regex.IsMatch(email, @"\A[^\s@<>""]+@[^\s@<>""]+\.[^\s@<>""]+\z")) throw new Fail(422, "invalid_email"); return email; }
  static string Mobile(Dictionary<string, object> v) {
   string mobile = Text(v, "mobile").Trim(); int digits = Regex.Replace(mobile, "[^0-9]", "").Length;
   if (!Regex.IsMatch(mobile, @"\A[+0-9 ().-]{1,40}\z") || digits < 7 || digits > 15) throw new Fail(422, "invalid_mobile");
   return mobile;
  }
  static bool Verify(string publicKey, string text, string signature) {
   try {
    using (var rsa = new RSACryptoServiceProvider()) {
     rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
     return rsa.KeySize >= 2048 && rsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
   } catch (Exception e) when (e is CryptographicException || e is FormatException || e is System.Xml.XmlException) { return false; }
  }
  static string KeyId(string publicKey) {
   string id = Hash(Encoding.UTF8.GetBytes(publicKey));
   if (state.installations.Values.Any(i => i.keyId == id)) throw new Fail(409, "key_in_use");
   return id;
  }
  static byte[] Random(int count) { var bytes = new byte[count]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return bytes; }
  static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
  static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
  static void Send(HttpListenerResponse response, int status, object value) {
   byte[] bytes = value as byte[] ?? Encoding.UTF8.GetBytes(Json.Serialize(value));
   response.StatusCode = status; response.ContentType = value is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
   response.ContentLength64 = bytes.Length; response.OutputStream.Write(bytes, 0, bytes.Length); response.Close();
  }
 }
}
