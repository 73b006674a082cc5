using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Flare.Credentials;
using Xunit;

// The broker's network path, end to end against the relay stand-in (stubs/FlareRelay) on 127.0.0.1.
public class RelayTests : IClassFixture<RelayTests.Relay> {
 const string Sid = "S-1-5-21-1000-2000-3000-1001";
 public sealed class Relay : IDisposable {
  internal readonly string State = Path.Combine(Path.GetTempPath(), "flare-relay-" + Guid.NewGuid().ToString("N")), EnrollmentKey;
  internal readonly Uri Origin; internal readonly DeviceKey Key; internal readonly PublicConnection Connection;
  readonly Process process;
  public Relay() {
   var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
   string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Relay).Assembly.CodeBase).LocalPath), "FlareRelay.exe"), arguments = port + " \"" + State + "\"";
   // Under Mono the executable is passed to the mono host instead of being started directly.
   bool mono = Type.GetType("Mono.Runtime") != null;
   process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
   // The stand-in prints its first line once it listens. CodeBase, not Location: the runner shadow-copies the tests.
   if (process.StandardOutput.ReadLine() == null) throw new IOException("Relay stand-in did not start.");
   // Trim drops the trailing line break the file may carry.
   Origin = new Uri("http://127.0.0.1:" + port); EnrollmentKey = File.ReadAllText(Path.Combine(State, "enrollment-key.txt")).Trim();
   // One key and connection, enrolled once, are shared by every test in the class.
   Key = NewKey(); Connection = Enroll(this, Key, EnrollmentKey);
  }
  public void Dispose() { Key.Delete(); Key.Dispose(); process.Kill(); process.WaitForExit(); Directory.Delete(State, true); }
 }
 readonly Relay relay; readonly BrokerOperationsTests.Owners owners = new BrokerOperationsTests.Owners(); readonly BrokerOperations operations;
 public RelayTests(Relay relay) { this.relay = relay; operations = Operations(relay.Key, relay.Connection); }
 BrokerOperations Operations(DeviceKey key, PublicConnection connection) { return new BrokerOperations(new BrokerNetwork(new ProofTransport(key, connection)), owners); }
 static DeviceKey NewKey() { return DeviceKey.Create("Flare-Relay-Test-" + Guid.NewGuid().ToString("N"), "software"); }
 static string NewId() { return Guid.NewGuid().ToString("N"); }
 static PublicConnection Enroll(Relay relay, DeviceKey key, string secret) { return EnrollmentBootstrap.Enroll(key, relay.Origin, NewId(), "", secret, "Contoso"); }
 Dictionary<string, object> Call(string operation, Dictionary<string, object> args, byte[] payload = null) { return ClientAdapter.Decode(operations.Execute(Sid, operation, args, payload)); }
 static Dictionary<string, object> Args(string id, params object[] pairs) { var args = new Dictionary<string, object> { { "id", id } }; for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1]; return args; }
 string Sent(string email) {
  Call("register", new Dictionary<string, object> { { "email", email } });
  // Registering first matters: a submit for an unknown requester is refused with 422.
  string id = NewId(); Call("submit", new Dictionary<string, object>(), BrokerOperationsTests.Zip(id, email, "request.json", "report.html", "summary.html"));
  return id;
 }

 [Fact] public void EnrollmentAnswersTheConnectionRecordForTheNewKey() {
  // The finally runs Delete before the using disposes the key.
  using (DeviceKey key = NewKey()) try {
   PublicConnection connection = Enroll(relay, key, relay.EnrollmentKey);
   Assert.Equal(relay.Origin, connection.Origin); Assert.Equal(key.KeyId, connection.KeyId); Assert.Equal(1, connection.Generation);
   // A new enrollment joins the same tenant but gets its own installation.
   Assert.Equal(relay.Connection.Tenant, connection.Tenant); Assert.NotEqual(relay.Connection.Installation, connection.Installation);
  } finally { key.Delete(); }
 }
 [Fact] public void SubmittedFlareIsAcceptedTicketedAndItsReceiptReadBack() {
  Assert.Equal(true, Call("register", new Dictionary<string, object> { { "email", "ada@example.com" } })["registered"]);
  string id = NewId(); var submitted = Call("submit", new Dictionary<string, object>(), BrokerOperationsTests.Zip(id, "ada@example.com", "request.json", "report.html", "summary.html"));
  Assert.Equal(id, submitted["id"]); Assert.Equal("delivered", submitted["state"]); Assert.True(owners.Get(id).accepted);
  var receipt = Call("receipt", Args(id));
  // The receipt must name the ticket that the submit answered.
  Assert.Equal(true, receipt["deliveryConfirmed"]); Assert.Equal(submitted["haloTicketId"], receipt["haloTicketId"]);
 }
 [Fact] public void ContextChoiceFromTheOfferedOptionsIsApplied() {
  string id = Sent("grace@example.com");
  var options = Call("context-options", Args(id));
  // Each offered option is a dictionary whose "id" is an int.
  Func<string, int, int> choice = (list, index) => (int)((Dictionary<string, object>)((System.Collections.IList)options[list])[index])["id"];
  // Index 1 assumes at least two urgency options are offered.
  int impact = choice("impact", 0), urgency = choice("urgency", 1);
  var applied = Call("context", Args(id, "impact", impact, "urgency", urgency));
  Assert.Equal(true, applied["updated"]); Assert.Equal(impact, applied["impact"]); Assert.Equal(urgency, applied["urgency"]);
 }
 [Fact] public void MobileFromRegistrationIsReplacedForTheFlare() {
  Assert.Equal(true, Call("registration-mobile", new Dictionary<string, object> { { "email", "alan@example.com" }, { "mobile", "+44 20 7946 0000" } })["updated"]);
  string id = Sent("alan@example.com");
  Assert.Equal("+44 20 7946 0000", Call("contact-mobile", Args(id))["contactMobile"]);
  Assert.Equal(true, Call("mobile", Args(id, "mobile", "+1 (555) 010-2030"))["updated"]);
  Assert.Equal("+1 (555) 010-2030", Call("contact-mobile", Args(id))["contactMobile"]);
 }
 [Theory]
 [InlineData(false, 422, 0, "requester_not_found")]
 [InlineData(true, 429, 17, "relay_busy")]
 public void RefusedSubmitComesBackAsTheHttpErrorTheClientDecodes(bool busy, int status, int retry, string code) {
  string marker = Path.Combine(relay.State, "busy"), id = NewId();
  if (busy) File.WriteAllText(marker, "17");
  try {
   var error = Assert.Throws<BrokerHttpError>(() => Call("submit", new Dictionary<string, object>(), BrokerOperationsTests.Zip(id, "unknown@example.com", "request.json", "report.html", "summary.html")));
   Assert.Equal(status, error.status); Assert.Equal(retry, error.retryAfterSeconds); Assert.Equal(code, error.body["errorCode"]);
   // A refused submit must leave the flare unaccepted.
   Assert.False(owners.Get(id).accepted);
  } finally { File.Delete(marker); }
 }
}
