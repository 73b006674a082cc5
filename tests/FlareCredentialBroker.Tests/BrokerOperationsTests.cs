using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using Flare.Credentials;
using Xunit;

public class BrokerOperationsTests {
 const string Sid = "S-1-5-21-1000-2000-3000-1001", Id = "0123456789abcdef0123456789abcdef";
 /// <summary>
 /// In-memory owners: Bind keeps the first owner recorded for an id, and Accept only sets the flag.
 /// </summary>
 internal sealed class Owners : IReportOwners {
  internal readonly Dictionary<string, ReportOwner> records = new Dictionary<string, ReportOwner>();
  public ReportOwner Get(string id) { ReportOwner owner; return records.TryGetValue(id, out owner) ? owner : null; }
  public void Bind(string id, ReportOwner owner) { if (!records.ContainsKey(id)) records[id] = owner; }
  public void Accept(string id, string sid, string evidenceHash) { records[id].accepted = true; }
 }
 internal sealed class Network : IBrokerNetwork {
  /// <summary>
  /// bound lets a test check owner state at the moment each network call is made.
  /// </summary>
  internal string reply = "{}"; internal readonly List<string> calls = new List<string>(); internal Func<bool> bound = () => true;
  /// <summary>
  /// Each call is logged as "METHOD path body" for exact comparison.
  /// </summary>
  public byte[] Call(string method, string path, byte[] body, int limit) { Assert.True(bound()); calls.Add(method + " " + path + " " + (body == null ? "" : Encoding.UTF8.GetString(body))); return Encoding.UTF8.GetBytes(reply); }
 }
 static Dictionary<string, object> Args(params object[] pairs) { var args = new Dictionary<string, object>(); for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1]; return args; }
 internal static byte[] Zip(string id, string email, params string[] names) {
  using (var stream = new MemoryStream()) {
   // request.json carries the id and email; every other entry is a small HTML body.
   using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) foreach (string name in names) using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name == "request.json" ? new JavaScriptSerializer().Serialize(new { id, email }) : "<p>" + name + "</p>");
   return stream.ToArray();
  }
 }
 static byte[] Report(string email = "user@example.com") { return Zip(Id, email, "request.json", "report.html", "summary.html"); }

 [Fact] public void SubmitBindsTheOwnerBeforeTheCallAndAcceptsOnlyAnEchoOfTheId() {
  var owners = new Owners(); var network = new Network { reply = "{\"id\":\"" + Id + "\",\"ticket\":7}" };
  // When the POST goes out, the owner must already be bound to this SID and must not yet be
  // accepted.
  network.bound = () => owners.Get(Id) != null && owners.Get(Id).sid == Sid && !owners.Get(Id).accepted;
  var operations = new BrokerOperations(network, owners);
  operations.Execute(Sid, "submit", new Dictionary<string, object>(), Report());
  Assert.StartsWith("POST /v1/flares ", network.calls[0]);
  // The evidence hash is 64 lowercase hex characters.
  Assert.True(owners.Get(Id).accepted); Assert.Equal("user@example.com", owners.Get(Id).email); Assert.Matches("^[a-f0-9]{64}$", owners.Get(Id).evidenceHash);
  network.reply = "{\"status\":\"delivered\"}"; network.bound = () => true;
  operations.Execute(Sid, "receipt", Args("id", Id), null);
  Assert.Equal("GET /v1/flares/" + Id + "/receipt ", network.calls[1]);
 }
 /// <summary>
 /// An error status alongside the id, a different id, or no id at all leaves the owner unaccepted,
 /// so follow-ups are refused.
 /// </summary>
 [Theory]
 [InlineData("{\"id\":\"0123456789abcdef0123456789abcdef\",\"httpStatus\":422}")]
 [InlineData("{\"id\":\"ffffffffffffffffffffffffffffffff\"}")]
 [InlineData("{}")]
 public void SubmitLeavesTheOwnerUnacceptedWithoutAPlainEcho(string reply) {
  var owners = new Owners(); var operations = new BrokerOperations(new Network { reply = reply }, owners);
  operations.Execute(Sid, "submit", new Dictionary<string, object>(), Report());
  Assert.False(owners.Get(Id).accepted);
  Assert.Throws<UnauthorizedAccessException>(() => operations.Execute(Sid, "receipt", Args("id", Id), null));
 }
 [Fact] public void FollowUpsRefuseAnotherCallerAndUnknownReports() {
  var owners = new Owners(); owners.records[Id] = new ReportOwner { sid = Sid, email = "user@example.com", evidenceHash = new string('a', 64), accepted = true };
  var network = new Network(); var operations = new BrokerOperations(network, owners);
  // Follow-ups need the bound SID and a known id.
  Assert.Throws<UnauthorizedAccessException>(() => operations.Execute("S-1-5-21-9-9-9-500", "context-options", Args("id", Id), null));
  Assert.Throws<UnauthorizedAccessException>(() => operations.Execute(Sid, "requester", Args("id", new string('e', 32)), null));
  operations.Execute(Sid, "context", Args("id", Id, "impact", 2, "urgency", 3), null);
  operations.Execute(Sid, "mobile", Args("id", Id, "mobile", "+1 (555) 010-2030"), null);
  // The body carries the stored owner's email, not one the caller passes in.
  Assert.Equal("POST /v1/flares/" + Id + "/context {\"email\":\"user@example.com\",\"impact\":2,\"urgency\":3}", network.calls[0]);
  Assert.Equal("POST /v1/contact-mobile {\"email\":\"user@example.com\",\"mobile\":\"+1 (555) 010-2030\",\"flareId\":\"" + Id + "\"}", network.calls[1]);
 }
 /// <summary>
 /// Each case breaks one rule: missing or extra arguments, a bad email or mobile, an unexpected
 /// payload, an impact out of range or not an integer, an uppercase id, or a non-account or null
 /// SID.
 /// </summary>
 public static IEnumerable<object[]> Refused() {
  yield return new object[] { Sid, "register", Args(), null };
  yield return new object[] { Sid, "register", Args("email", "user@example.com", "extra", "x"), null };
  yield return new object[] { Sid, "register", Args("email", "not-an-email"), null };
  yield return new object[] { Sid, "register", Args("email", "user@example.com"), new byte[] { 1 } };
  yield return new object[] { Sid, "submit", Args(), null };
  yield return new object[] { Sid, "branding", Args("brand", "Bad Brand"), null };
  yield return new object[] { Sid, "registration-mobile", Args("email", "user@example.com", "mobile", "12-34"), null };
  yield return new object[] { Sid, "context", Args("id", Id, "impact", 0, "urgency", 1), null };
  yield return new object[] { Sid, "context", Args("id", Id, "impact", "2", "urgency", 1), null };
  yield return new object[] { Sid, "receipt", Args("id", Id.ToUpperInvariant()), null };
  yield return new object[] { Sid, "delete", Args(), null };
  yield return new object[] { "S-1-1-0", "register", Args("email", "user@example.com"), null };
  yield return new object[] { null, "register", Args("email", "user@example.com"), null };
 }
 [Theory, MemberData(nameof(Refused))]
 public void ArgumentsPayloadsAndCallersOutsideTheRulesAreRefusedBeforeTheNetwork(string sid, string operation, Dictionary<string, object> args, byte[] payload) {
  var owners = new Owners(); owners.records[Id] = new ReportOwner { sid = Sid, accepted = true, email = "user@example.com" };
  var network = new Network(); var operations = new BrokerOperations(network, owners);
  Assert.ThrowsAny<Exception>(() => operations.Execute(sid, operation, args, payload));
  Assert.Empty(network.calls);
 }
 [Theory]
 [InlineData("{\"deviceToken\":\"x\"}")]
 [InlineData("{\"a\":[{\"b\":{\"PrivateKey\":1}}]}")]
 [InlineData("{\"Authorization\":null}")]
 public void RepliesCarryingACredentialNameAtAnyDepthAreRefused(string reply) {
  var operations = new BrokerOperations(new Network { reply = reply }, new Owners());
  Assert.Throws<InvalidDataException>(() => operations.Execute(Sid, "register", Args("email", "user@example.com"), null));
 }
 [Theory]
 [InlineData("request.json", "report.html")]
 [InlineData("request.json", "report.html", "notes.txt")]
 [InlineData("request.json", "report.html", "data.json")]
 public void IncompleteOrForeignArchivesAreRefusedBeforeBinding(params string[] names) {
  var owners = new Owners(); var network = new Network();
  Assert.Throws<InvalidDataException>(() => new BrokerOperations(network, owners).Execute(Sid, "submit", new Dictionary<string, object>(), Zip(Id, "user@example.com", names)));
  Assert.Empty(owners.records); Assert.Empty(network.calls);
 }
}
