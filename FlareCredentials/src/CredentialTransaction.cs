/*
 * Enrolls a device key with a server, rotates that key, and records which broker executable may be
 * run. Setup and rotation each write a journal into the private state tree before any network
 * step, so an interrupted run can resume with the same key name and request. The journal is
 * deleted or marked committed only after the new settings are saved and the connection metadata is
 * published. Public files are written in full to a pending file with a fixed ACL and only then
 * moved onto their published name. The private tree holds key names and service settings; the
 * public tree holds connection metadata, the machine id and the broker locator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Flare.Credentials {
 /// <summary>
 /// Runs first enrollment as a resumable transaction and publishes the resulting connection
 /// metadata into the public tree.
 /// </summary>
 internal static class BootstrapTransaction {
  /// <summary>
  /// Caps parsed JSON at 65536 characters and nesting depth 8; the journal readers also check file
  /// size against 65536 before parsing.
  /// </summary>
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
  /// <summary>
  /// Can be rerun after a failure: the branches below pick up a committed binding, a pending
  /// journal or a fresh start, and the first two reuse the key name already recorded rather than
  /// creating another key.
  /// </summary>
  internal static ServiceSettings Setup(Uri origin, string machine, string brand, string client, string protection, string privateRoot, string publicRoot, string secret, string haloCompanyName = null) {
   if (!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException("Setup requires SYSTEM.");
   EnrollmentBootstrap.Validate(machine, brand, secret);
   haloCompanyName = EnrollmentBootstrap.CompanyName(haloCompanyName);
   // Full paths with the trailing separator removed keep the overlap test below from being fooled
   // by relative forms or a trailing backslash.
   privateRoot = Path.GetFullPath(privateRoot).TrimEnd(Path.DirectorySeparatorChar);
   publicRoot = Path.GetFullPath(publicRoot).TrimEnd(Path.DirectorySeparatorChar);
   // Rejects equal roots or either root nested in the other, ignoring case; appending the
   // separator keeps a sibling such as C:\StateX from counting as inside C:\State.
   if (privateRoot.Equals(publicRoot, StringComparison.OrdinalIgnoreCase) || privateRoot.StartsWith(publicRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || publicRoot.StartsWith(privateRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Private and public state must be separate trees.");
   // The instance is discarded, so this line matters only for what its constructor checks or does
   // with origin, before any state is touched.
   new PublicConnection(origin, new string('a',32), new string('b',32), new string('c',64), 1);
   new PrivateOwners(privateRoot);
   StateSecurity.Prepare(publicRoot);
   // The client executable is validated inside its own directory; its bytes are hashed later into
   // the settings.
   StateSecurity.ValidatePath(Path.GetDirectoryName(client), client);
   // Refuse before enrollment or key churn when a published connection exists
   // without a committed private service binding; a true no-state reinstall
   // remains supported.
   if (File.Exists(Path.Combine(publicRoot, "connection.json")) && !File.Exists(Path.Combine(privateRoot, "service.json"))) throw new InvalidDataException("Remove the previous test installation before fresh setup.");
   var journalPath = Path.Combine(privateRoot, "bootstrap.json"); string protectedKey;
   // Compares origin by scheme, host and port only, plus full client path and protection; machine
   // and brand are not compared here, and enrollment reruns with the stored key.
   if (File.Exists(Path.Combine(privateRoot, "service.json"))) { var existing = ServiceSettings.Load(privateRoot); if (existing.connection.Origin.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority) || existing.clientPath != Path.GetFullPath(client) || existing.protection != protection) throw new InvalidDataException("Existing service binding differs."); protectedKey = existing.keyName; }
   else if (File.Exists(journalPath)) {
    // Owner check, then the size limit, then parsing, so an oversized or foreign journal is never
    // read.
    PrivateOwners.Validate(journalPath, false);
    if (new FileInfo(journalPath).Length > 65536) throw new InvalidDataException("Bootstrap journal exceeds limit.");
    var j = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(journalPath));
    var retainedCompany = j.ContainsKey("haloCompanyName") ? (string)j["haloCompanyName"] : "";
    if (j.ContainsKey("haloCompanyName") && retainedCompany == "") throw new InvalidDataException("Invalid retained Halo company name.");
    haloCompanyName = EnrollmentBootstrap.RetainCompany(retainedCompany, haloCompanyName);
    if (j.Count != (j.ContainsKey("haloCompanyName") ? 7 : 6) || retainedCompany != haloCompanyName || !object.Equals(j["origin"],origin.GetLeftPart(UriPartial.Authority)) || !object.Equals(j["machine"],machine) || !object.Equals(j["brand"],brand) || !object.Equals(j["client"],Path.GetFullPath(client)) || !object.Equals(j["protection"],protection)) throw new InvalidDataException("Pending bootstrap differs; privileged repair required.");
    protectedKey = (string)j["keyName"];
   } else {
    // Format "N" gives 32 hex digits without hyphens, so each fresh attempt gets a distinct key
    // name.
    protectedKey = "Flare-Credential-v2-" + Guid.NewGuid().ToString("N");
    // If storing the journal fails, the just-created key is deleted before rethrowing, so no key
    // is left that no journal names.
    using (var created = DeviceKey.Create(protectedKey, protection)) { try { var intent = new Dictionary<string, object> { {"origin",origin.GetLeftPart(UriPartial.Authority)},{"machine",machine},{"brand",brand},{"client",Path.GetFullPath(client)},{"protection",protection},{"keyName",protectedKey} }; if (haloCompanyName != "") intent["haloCompanyName"] = haloCompanyName; ServiceSettings.Store(privateRoot,"bootstrap.json",intent); } catch { created.Delete(); throw; } }
   }
   using (var key = DeviceKey.Open(protectedKey, protection)) {
    var connection = EnrollmentBootstrap.Enroll(key, origin, machine, brand, secret, haloCompanyName);
    var settings = new ServiceSettings(privateRoot, protectedKey, protection, client, Wire.Hash(File.ReadAllBytes(client)), connection); settings.Save();
    Publish(publicRoot,connection);
    var idPath=Path.Combine(publicRoot,"enrollment-machine-id.txt");
    // Written only when absent, so a later run keeps the first recorded machine id.
    if (!File.Exists(idPath)) { StateSecurity.ValidatePath(publicRoot,idPath); File.WriteAllText(idPath,machine,System.Text.Encoding.ASCII); StateSecurity.Prepare(publicRoot); }
    // Deleted last; a crash before this leaves service.json present, so the next run takes the
    // existing-binding branch and the journal is not read.
    if (File.Exists(journalPath)) File.Delete(journalPath);
    return settings;
   }
  }
  internal static void Publish(string root, PublicConnection connection) {
   StateSecurity.Prepare(root); var path=Path.Combine(root,"connection.json"); var pending=Path.Combine(root,"connection-"+Guid.NewGuid().ToString("N")+".pending");
   StateSecurity.ValidatePath(root,path); StateSecurity.ValidatePath(root,pending);
   var bytes=System.Text.Encoding.UTF8.GetBytes(Json.Serialize(connection.Metadata()));
   // Owner is BUILTIN\Administrators; protecting the rule set without keeping inherited rules
   // leaves exactly the rules added below: SYSTEM and Administrators full control, Users read and
   // execute.
   var acl=new System.Security.AccessControl.FileSecurity(); acl.SetOwner(new System.Security.Principal.SecurityIdentifier("S-1-5-32-544")); acl.SetAccessRuleProtection(true,false);
   foreach(var sid in new[]{"S-1-5-18","S-1-5-32-544"}) acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid),System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
   acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier("S-1-5-32-545"),System.Security.AccessControl.FileSystemRights.ReadAndExecute,System.Security.AccessControl.AccessControlType.Allow));
   try {
    // CreateNew fails rather than overwrite a file with the same GUID name; Flush(true) pushes the
    // bytes to disk before the rename.
    using(var stream=new FileStream(pending,FileMode.CreateNew,System.Security.AccessControl.FileSystemRights.Write,FileShare.None,4096,FileOptions.None,acl)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
    // File.Replace swaps over an existing target and File.Move covers the first publish; both
    // paths are validated before and after the swap.
    StateSecurity.ValidatePath(root,pending); if(File.Exists(path)) File.Replace(pending,path,null); else File.Move(pending,path); StateSecurity.ValidatePath(root,path);
   } finally { if(File.Exists(pending)) File.Delete(pending); }
  }
 }
 /// <summary>
 /// Rotates the device key: journal first, then a request signed with both keys, a strict check of
 /// the reply, and a commit through Resume.
 /// </summary>
 internal static class CredentialRotation {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
  /// <summary>
  /// Keeps origin, tenant and installation and takes the new key id; generation 4 becomes 5, and
  /// checked makes int.MaxValue throw OverflowException instead of wrapping negative.
  /// </summary>
  static PublicConnection Next(PublicConnection old, DeviceKey key) { return new PublicConnection(old.Origin, old.Tenant, old.Installation, key.KeyId, checked(old.Generation + 1)); }
  /// <summary>
  /// The pending journal is stored before the request goes out; the returned settings are not saved
  /// here, and Resume is the path that saves, publishes and marks the journal committed.
  /// </summary>
  internal static ServiceSettings Begin(ServiceSettings old, string newKeyName, string newProtection) {
   using(var newKey=DeviceKey.Open(newKeyName,newProtection)) {
    ServiceSettings.Store(old.root, "rotation.json", new{oldKeyName=old.keyName,oldProtection=old.protection,newKeyName,newProtection,connection=old.connection.Metadata(),phase="pending"});
    return Send(old,newKey,newKeyName,newProtection);
   }
  }
  static ServiceSettings Send(ServiceSettings old, DeviceKey next, string name, string protection) {
   // The transport is built on the old key and old connection while the new key signs the body,
   // covering installation id, current generation and the new public key, each separated by a
   // newline.
   using(var oldKey=DeviceKey.Open(old.keyName,old.protection)) { var transport=new ProofTransport(oldKey,old.connection);
   var body=Json.Serialize(new{publicKey=next.PublicKey,expectedGeneration=old.connection.Generation,signature=next.Sign("Flare-Rotate-v2\n"+old.connection.Installation+"\n"+old.connection.Generation+"\n"+next.PublicKey)});
   var response=transport.Execute("POST","/v2/auth/rotate",System.Text.Encoding.UTF8.GetBytes(body),65536); var reply=Json.Deserialize<Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(response));
   var expected=Next(old.connection,next);
   // The reply must have exactly six entries, each equal to the expected next connection; for an
   // old generation of 4, keyGeneration must be 5.
   if(reply==null||reply.Count!=6||!object.Equals(reply["authProtocol"],2)||!object.Equals(reply["serverUrl"],expected.Origin.GetLeftPart(UriPartial.Authority))||!object.Equals(reply["id"],expected.Tenant)||!object.Equals(reply["installationId"],expected.Installation)||!object.Equals(reply["keyId"],expected.KeyId)||!object.Equals(reply["keyGeneration"],expected.Generation)) throw new InvalidDataException("Rotation binding mismatch.");
   return new ServiceSettings(old.root,name,protection,old.clientPath,old.clientHash,expected);
   }
  }
  /// <summary>
  /// Succeeds only when the server reports the same tenant and installation ids; other reply fields
  /// are ignored.
  /// </summary>
  internal static void Probe(DeviceKey key, PublicConnection connection) {
   var transport=new ProofTransport(key,connection);
   var body=Json.Serialize(new{deviceName=Environment.MachineName,agentVersion=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),architecture=NativeArchitecture.Get()});
   var response=transport.Execute("POST","/v1/installation",System.Text.Encoding.UTF8.GetBytes(body),65536);
   var connected=Json.Deserialize<Dictionary<string,object>>(System.Text.Encoding.UTF8.GetString(response));
   if(connected==null||!object.Equals(connected["id"],connection.Tenant)||!object.Equals(connected["installationId"],connection.Installation)) throw new InvalidDataException("Recovered installation differs.");
  }
  internal static ServiceSettings Resume(string root,string publicRoot) {
   new PrivateOwners(root);
   var path=Path.Combine(root,"rotation.json"); PrivateOwners.Validate(path,false);
   if(new FileInfo(path).Length>65536) throw new InvalidDataException("Rotation journal exceeds limit."); var j=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
   // Exactly six entries are allowed; pending and committed journals are replayed the same way.
   if(j.Count!=6||(!object.Equals(j["phase"],"pending")&&!object.Equals(j["phase"],"committed"))) throw new InvalidDataException("Invalid rotation journal.");
   var c=j["connection"] as Dictionary<string,object>; if(c==null||c.Count!=6||!object.Equals(c["authProtocol"],2)) throw new InvalidDataException("Invalid rotation identity.");
   // The pre-rotation connection comes from the journal, not the current settings, because after a
   // commit the settings already hold the new key.
   var old=new PublicConnection(new Uri((string)c["serverUrl"]),(string)c["id"],(string)c["installationId"],(string)c["keyId"],(int)c["keyGeneration"]); var current=ServiceSettings.Load(root);
   // Ties the journal to the installation in the current settings; a different installation stops
   // the replay.
   if(current.connection.StableId!=old.StableId) throw new InvalidDataException("Rotation installation changed.");
   var oldSettings=new ServiceSettings(root,(string)j["oldKeyName"],(string)j["oldProtection"],current.clientPath,current.clientHash,old);
   var newName=(string)j["newKeyName"]; var newProtection=(string)j["newProtection"];
   using(var newKey=DeviceKey.Open(newName,newProtection)) {
    var next=Next(old,newKey);
    // A 401 for the new key means the rotation has not taken effect: the old key is probed, the
    // rotation resent, the new key probed again, and the server-confirmed connection used. Any
    // other failure, including a 401 on the old-key probe, propagates with the journal unchanged.
    try { Probe(newKey,next); }
    catch(System.Net.WebException x) { var h=x.Response as System.Net.HttpWebResponse; if(h==null||h.StatusCode!=System.Net.HttpStatusCode.Unauthorized) throw; h.Dispose(); using(var oldKey=DeviceKey.Open(oldSettings.keyName,oldSettings.protection)) Probe(oldKey,old); var committed=Send(oldSettings,newKey,newName,newProtection); Probe(newKey,committed.connection); next=committed.connection; }
    // Saves, publishes, then marks committed; the journal keeps the old connection so a rerun
    // rebuilds the same next generation.
    var settings=new ServiceSettings(root,newName,newProtection,current.clientPath,current.clientHash,next); settings.Save(); BootstrapTransaction.Publish(publicRoot,next); ServiceSettings.Store(root,"rotation.json",new{oldKeyName=oldSettings.keyName,oldProtection=oldSettings.protection,newKeyName=newName,newProtection=newProtection,connection=old.Metadata(),phase="committed"}); return settings;
   }
  }
  internal static Dictionary<string,object> RecoveryProof(DeviceKey replacement,string installation) {
   // \A and \z anchor the whole string, so a trailing newline is refused; only 32 lowercase hex
   // digits pass.
   if(!Regex.IsMatch(installation,"\\A[a-f0-9]{32}\\z")) throw new InvalidDataException("Invalid recovery identity.");
   return new Dictionary<string,object> { {"installationId",installation},{"publicKey",replacement.PublicKey},{"signature",replacement.Sign("Flare-Recover-v2\n"+installation+"\n"+replacement.PublicKey)} };
  }
 }

 /// <summary>
 /// Resolves which broker executable may run and publishes that choice with a hash of its bytes.
 /// </summary>
 internal static class BrokerLocator {
  // The protected locator may only name one of the fixed broker paths, and
  // only SYSTEM may publish it.
  internal static string Installed { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Flare","FlareCredentialBroker.exe"); } }
  internal static string Recovery(string publicRoot) { return Path.Combine(publicRoot,"credential-repair","FlareCredentialBroker.exe"); }
  /// <summary>
  /// Without a locator the installed path is returned with no hash check; a present locator must be
  /// at most 2048 bytes, hold exactly two string fields, name one fixed path and match its file
  /// hash.
  /// </summary>
  internal static string Read(string publicRoot) {
   var path=Path.Combine(publicRoot,"credential-broker.json");
   if(!File.Exists(path)) return Installed; StateSecurity.ValidatePath(publicRoot,path);
   if(new FileInfo(path).Length>2048) throw new InvalidDataException("Invalid protected broker locator.");
   var j=new JavaScriptSerializer{MaxJsonLength=2048}.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));
   if(j==null||j.Count!=2||!(j["path"] is string)||!(j["sha256"] is string)) throw new InvalidDataException("Invalid protected broker locator.");
   // String inequality is ordinal and case-sensitive, so a path differing only in case is refused.
   var broker=(string)j["path"]; if(broker!=Installed&&broker!=Recovery(publicRoot)) throw new InvalidDataException("Broker locator is outside fixed package paths.");
   StateSecurity.ValidatePath(Path.GetDirectoryName(broker),broker);
   if(Wire.Hash(File.ReadAllBytes(broker))!=(string)j["sha256"]) throw new InvalidDataException("Protected broker locator hash differs.");
   return broker;
  }
  /// <summary>
  /// The hash is taken now, so any later change to the broker file makes Read throw until it is
  /// published again.
  /// </summary>
  internal static void Publish(string publicRoot, string broker) {
   if(!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem||(broker!=Installed&&broker!=Recovery(publicRoot))) throw new UnauthorizedAccessException();
   StateSecurity.Prepare(publicRoot); StateSecurity.ValidatePath(Path.GetDirectoryName(broker),broker);
   var path=Path.Combine(publicRoot,"credential-broker.json"); StateSecurity.ValidatePath(publicRoot,path);
   Write(publicRoot,path,System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new{path=broker,sha256=Wire.Hash(File.ReadAllBytes(broker))})));
  }
  /// <summary>
  /// Same pending-file swap and ACL as BootstrapTransaction.Publish, but requires SYSTEM and
  /// validates the target before creating the pending file.
  /// </summary>
  internal static void Write(string publicRoot, string path, byte[] bytes) {
   if(!System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem) throw new UnauthorizedAccessException();
   StateSecurity.ValidatePath(publicRoot,path);
   var pending=Path.Combine(publicRoot,"installer-"+Guid.NewGuid().ToString("N")+".pending");
   var acl=new System.Security.AccessControl.FileSecurity(); acl.SetOwner(new System.Security.Principal.SecurityIdentifier("S-1-5-32-544")); acl.SetAccessRuleProtection(true,false);
   foreach(var sid in new[]{"S-1-5-18","S-1-5-32-544"}) acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(sid),System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
   acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier("S-1-5-32-545"),System.Security.AccessControl.FileSystemRights.ReadAndExecute,System.Security.AccessControl.AccessControlType.Allow));
   try {
    using(var stream=new FileStream(pending,FileMode.CreateNew,System.Security.AccessControl.FileSystemRights.Write,FileShare.None,4096,FileOptions.None,acl)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
    StateSecurity.ValidatePath(publicRoot,pending); if(File.Exists(path)) File.Replace(pending,path,null); else File.Move(pending,path); StateSecurity.ValidatePath(publicRoot,path);
   } finally { if(File.Exists(pending)) File.Delete(pending); }
  }
 }
}
