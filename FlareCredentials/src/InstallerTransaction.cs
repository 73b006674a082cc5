/*
 * Runs the service side of an MSI install, commit, rollback and removal of the credential broker
 * as a transaction chosen by the action string passed to Run. Progress between steps lives in a
 * JSON journal, installer.json, under the private root and a fence file under the public root:
 * prepare writes both, bootstrap installs and confirms, commit publishes and deletes them, and
 * rollback either restores the previous settings or runs from repair copies. Stage records the
 * step reached. Every action requires SYSTEM and exact client and broker paths, and Require raises
 * InvalidDataException when a check fails.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.Principal;
using System.Reflection;

namespace Flare.Credentials {
 internal static class InstallerTransaction {
  internal static readonly string PublicRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Flare");
  internal static readonly string PrivateRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FlareCredential");
  internal static readonly string Client=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Flare", "Flare.exe");
  internal static readonly string Broker=BrokerLocator.Installed;
  /// <summary>
  /// The repair copies let the service and client run from the public root while the installed
  /// files are being replaced.
  /// </summary>
  internal static readonly string RepairRoot=Path.Combine(PublicRoot, "credential-repair");
  internal static readonly string RepairClient=Path.Combine(RepairRoot, "Flare.exe");
  internal static readonly string RepairBroker=BrokerLocator.Recovery(PublicRoot);
  /// <summary>
  /// Static and shared across calls; Run updates it before steps whose failure a caller would want
  /// to place.
  /// </summary>
  internal static string Stage="boundary";
  /// <summary>
  /// Caps input at 64 KiB and nesting at 8 levels for every journal and settings read.
  /// </summary>
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=65536, RecursionLimit=8};
  static string StatePath{get{return Path.Combine(PrivateRoot, "installer.json");}}
  static string SettingsPath{get{return Path.Combine(PrivateRoot, "service.json");}}
  static string FencePath{get{return Path.Combine(PublicRoot, "credential-transition.json");}}
  static void Require(bool ok){ if(!ok) throw new InvalidDataException("Protected MSI transaction boundary differs."); }
  /// <summary>
  /// GetAttributes also succeeds for a directory, so this is true for one too; errors other than
  /// not-found, such as access denied, propagate.
  /// </summary>
  static bool Exists(string path){ try{File.GetAttributes(path); return true;}catch(FileNotFoundException){return false;}catch(DirectoryNotFoundException){return false;} }
  /// <summary>
  /// A valid journal passes the owner check, is at most 64 KiB, has exactly five keys (six with
  /// haloCompanyName) and protocol 2; JavaScriptSerializer yields numbers as boxed int, so Equals
  /// with 2 matches. A company name must be non-empty and already in the form CompanyName returns.
  /// </summary>
  static Dictionary<string, object> State(){
   PrivateOwners.Validate(StatePath, false); Require(new FileInfo(StatePath).Length<=65536);
   Dictionary<string,object> state=Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(StatePath)); Require(state!=null && state.Count==(state.ContainsKey("haloCompanyName")?6:5) && Equals(state["protocol"], 2));
   if(state.ContainsKey("haloCompanyName")) Require(state["haloCompanyName"] is string && EnrollmentBootstrap.CompanyName((string)state["haloCompanyName"])==(string)state["haloCompanyName"] && (string)state["haloCompanyName"]!="");
   return state;
  }
  static void Save(Dictionary<string, object> state){ ServiceSettings.Store(PrivateRoot, "installer.json", state); }
  /// <summary>
  /// While this marker exists, InstallerTasks.Resume refuses to start the resident task.
  /// </summary>
  static void Fence(){
   StateSecurity.Prepare(PublicRoot); BrokerLocator.Write(PublicRoot, FencePath, Encoding.ASCII.GetBytes("{\"authProtocol\":2,\"transition\":true}"));
  }
  static void ClearFence(){ StateSecurity.ValidatePath(PublicRoot, FencePath); if(Exists(FencePath)) File.Delete(FencePath); }
  /// <summary>
  /// Overwrites the destination, then Prepare is applied to the repair root again after the new
  /// file appears.
  /// </summary>
  static void Copy(string source, string destination){ StateSecurity.ValidatePath(Path.GetDirectoryName(source), source); StateSecurity.ValidatePath(RepairRoot, destination); File.Copy(source, destination, true); StateSecurity.Prepare(RepairRoot); }
  /// <summary>
  /// InvalidOperationException, which ServiceController raises for example when the service is not
  /// installed, is swallowed; a 15-second wait timeout is not caught.
  /// </summary>
  static void Stop(){ using(ServiceController service=new ServiceController("FlareCredentialBroker")) { try { service.Refresh(); if(service.Status!=ServiceControllerStatus.Stopped){ service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); } } catch(InvalidOperationException) {} } }
  /// <summary>
  /// A non-zero sc.exe exit fails Require; after 15 seconds the child is killed and IOException
  /// thrown.
  /// </summary>
  static void Sc(string args){ using(Process child=new Process()){child.StartInfo=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"), args){UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true}; child.OutputDataReceived+=delegate(object sender, DataReceivedEventArgs value){}; child.ErrorDataReceived+=delegate(object sender, DataReceivedEventArgs value){}; child.Start(); child.BeginOutputReadLine(); child.BeginErrorReadLine(); if(!child.WaitForExit(15000)){ try{child.Kill();}catch{} throw new IOException("Service transaction timeout.");} Require(child.ExitCode==0);} }
  /// <summary>
  /// Uses config for an existing service and create otherwise; the binary path is wrapped in
  /// escaped quotes so spaces survive, and the DACL gives SYSTEM and Administrators full access and
  /// interactive users only CC and LC rights.
  /// </summary>
  static void Start(string broker){ Require(broker==Broker || broker==RepairBroker); StateSecurity.ValidatePath(Path.GetDirectoryName(broker), broker); bool exists=false; foreach(ServiceController service in ServiceController.GetServices()) using(service) if(service.ServiceName=="FlareCredentialBroker") exists=true; Sc((exists?"config ":"create ")+"FlareCredentialBroker binPath= \"\\\""+broker+"\\\"\" start= auto obj= LocalSystem"); Sc("sdset FlareCredentialBroker O:SYD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;CCLC;;;IU)"); using(ServiceController service=new ServiceController("FlareCredentialBroker")) {service.Refresh(); if(service.Status!=ServiceControllerStatus.Running){service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));}} }
  /// <summary>
  /// Rewrites service.json for the given client and its current hash, keeping key name, protection
  /// and connection; requires six top-level keys with enabled true and a six-key connection with
  /// authProtocol 2.
  /// </summary>
  static ServiceSettings Rebind(string client){
   PrivateOwners.Validate(SettingsPath, false); Require(new FileInfo(SettingsPath).Length<=65536);
   Dictionary<string,object> root=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(SettingsPath)); Require(root!=null && root.Count==6 && Equals(root["enabled"], true));
   Dictionary<string,object> connection=root["connection"] as Dictionary<string,object>; Require(connection!=null && connection.Count==6 && Equals(connection["authProtocol"], 2));
   PublicConnection parsed=new PublicConnection(new Uri((string)connection["serverUrl"]), (string)connection["id"], (string)connection["installationId"], (string)connection["keyId"], (int)connection["keyGeneration"]);
   ServiceSettings result=new ServiceSettings(PrivateRoot, (string)root["keyName"], (string)root["protection"], client, Wire.Hash(File.ReadAllBytes(client)), parsed); result.Save(); return result;
  }
  /// <summary>
  /// Any failure to open the key or probe propagates and aborts the current action.
  /// </summary>
  static void Confirm(ServiceSettings settings){ using(DeviceKey key=DeviceKey.Open(settings.keyName,settings.protection)) CredentialRotation.Probe(key,settings.connection); }
  static string Machine(){
   string path=Path.Combine(PublicRoot, "enrollment-machine-id.txt");
   // An existing identifier must be exactly 32 lowercase hex characters, so it stays the same
   // across reinstalls.
   if(Exists(path)) {StateSecurity.ValidatePath(PublicRoot, path); Require(new FileInfo(path).Length<=128); string result=File.ReadAllText(path).Trim(); Require(Regex.IsMatch(result, @"\A[a-f0-9]{32}\z")); return result;}
   // GUID format "N" gives 32 lowercase hex digits, which matches the pattern checked on later
   // reads.
   string identifier=Guid.NewGuid().ToString("N"); path=Path.Combine(PublicRoot, "enrollment-machine-id.txt"); StateSecurity.ValidatePath(PublicRoot, path); File.WriteAllText(path, identifier, Encoding.ASCII); StateSecurity.Prepare(PublicRoot);
   return identifier;
  }
  /// <summary>
  /// fields holds client path, broker path, server URL, a value passed on to Setup, "tpm" or
  /// "software", and a braced product code such as {12345678-1234-1234-1234-123456789ABC}.
  /// </summary>
  internal static void Run(string action, string[] fields, TextReader secret, string haloCompanyName=null) {
   Stage="boundary";
   Require(WindowsIdentity.GetCurrent().IsSystem && fields.Length==6 && fields[0]==Client && fields[1]==Broker);
   haloCompanyName=EnrollmentBootstrap.CompanyName(haloCompanyName);
   // The PublicConnection is built and discarded, so only exceptions from its constructor about
   // url matter here.
   Uri url=new Uri(fields[2]); new PublicConnection(url, new string('a',32), new string('b',32), new string('c',64), 1); Require((fields[4]=="tpm"||fields[4]=="software") && Regex.IsMatch(fields[5], @"\A\{[A-Fa-f0-9-]{36}\}\z"));
   Stage="protected-roots";
   new PrivateOwners(PrivateRoot); StateSecurity.Prepare(PublicRoot); StateSecurity.EnsureDirectory(PublicRoot, RepairRoot);
   bool newEnrollment=false; Dictionary<string, object> current;
   // With a journal present, newEnrollment comes from its mode and the company name is reconciled
   // with the one stored earlier.
   if(Exists(StatePath)){current=State(); newEnrollment=Equals(current["mode"], "new"); string previousCompany=current.ContainsKey("haloCompanyName")?(string)current["haloCompanyName"]:""; haloCompanyName=EnrollmentBootstrap.RetainCompany(previousCompany, haloCompanyName);}
   if(action=="prepare" || action=="bootstrap") { Stage="company-name-current-install"; EnrollmentBootstrap.RequireNewCompanyEnrollment(Exists(SettingsPath), newEnrollment, haloCompanyName); Stage="protected-roots"; }
   // Does nothing without a journal; otherwise quiesces both client paths and the service, leaving
   // journal and fence in place.
   if(action=="rollback-quiesce"){ if(!Exists(StatePath)) return; InstallerTasks.Pause("FlareCredentialBroker", Client); InstallerTasks.Pause("FlareCredentialBroker", RepairClient); Stop(); return; }
   if(action=="prepare" || action=="remove-prepare") {
    // Only the first prepare writes a journal, so a repeat keeps the original snapshot; v2 mode
    // saves the old settings text plus copies of the previous client and broker for rollback,
    // while new mode requires no connection.json.
    if(!Exists(StatePath)) { string mode="new", previous=""; if(Exists(SettingsPath)){ ServiceSettings old=ServiceSettings.Load(PrivateRoot); Require(old.clientPath==Client || old.clientPath==RepairClient); mode="v2"; previous=File.ReadAllText(SettingsPath); Copy(old.clientPath, Path.Combine(RepairRoot, "previous.exe")); Copy(old.clientPath==Client ? Broker : RepairBroker, Path.Combine(RepairRoot, "previous-broker.exe")); } else Require(!Exists(Path.Combine(PublicRoot,"connection.json"))); Stage="journal"; Dictionary<string, object> prepared=new Dictionary<string, object>(){{"protocol",2},{"mode",mode},{"previous",previous},{"phase","prepared"},{"product",fields[5]}}; if(haloCompanyName!="") prepared["haloCompanyName"]=haloCompanyName; Save(prepared); }
    // The fence goes up before pausing so the resident task cannot be resumed meanwhile; State
    // re-reads the journal to check it is still valid.
    Stage="quiesce"; Fence(); InstallerTasks.Pause("FlareCredentialBroker", Client); InstallerTasks.Pause("FlareCredentialBroker", RepairClient); Stop(); State(); return;
   }
   if(action=="bootstrap"){
    AssemblyName client=AssemblyName.GetAssemblyName(Client), service=AssemblyName.GetAssemblyName(Broker);
    // The installed client and broker must carry the expected assembly names and identical
    // versions.
    Require(client.Name=="Flare" && service.Name=="FlareCredentialBroker" && client.Version==service.Version);
    Dictionary<string, object> state=State();
    // With no settings, phase "enrolling" is saved before Setup so a failure leaves a journal
    // showing enrollment began; "confirmed" is saved only after confirm, service start, task setup
    // and verify have all succeeded.
    Copy(Client, RepairClient); Copy(Broker, RepairBroker); ServiceSettings settings; if(Exists(SettingsPath)) settings=Rebind(Client); else { state["phase"]="enrolling"; Save(state); settings=BootstrapTransaction.Setup(url, Machine(), fields[3], Client, fields[4], PrivateRoot, PublicRoot, EnrollmentBootstrap.ReadKey(secret), haloCompanyName); } Confirm(settings); BrokerLocator.Publish(PublicRoot, Broker); Start(Broker); InstallerTasks.Configure("FlareCredentialBroker", Client); InstallerTasks.Verify("FlareCredentialBroker", Client); state["phase"]="confirmed"; Save(state); return;
   }
   // Fence and journal are deleted before Resume because it returns false while either exists; its
   // result is ignored, so commit does not fail if the task cannot start.
   if(action=="commit"){ Dictionary<string, object> state=State(); Require(Equals(state["phase"], "confirmed")); Stage="commit-confirm"; Confirm(ServiceSettings.Load(PrivateRoot)); Stage="commit-service";Start(Broker); Stage="commit-tasks";InstallerTasks.Configure("FlareCredentialBroker", Client); InstallerTasks.Verify("FlareCredentialBroker", Client); string productPath=Path.Combine(PublicRoot, "msi-product.txt"); BrokerLocator.Write(PublicRoot, productPath, Encoding.ASCII.GetBytes(fields[5])); ClearFence(); File.Delete(StatePath); Stage="commit-resident"; InstallerTasks.Resume("FlareCredentialBroker", Client); return; }
   // Deletes the device key named in the settings, the public connection, broker and product
   // files, the fence and then the whole private root.
   if(action=="remove-commit"){ State(); Stop(); InstallerTasks.Remove("FlareCredentialBroker", Client); if(Exists(SettingsPath)) { PrivateOwners.Validate(SettingsPath,false); Require(new FileInfo(SettingsPath).Length<=65536); Dictionary<string, object> root=Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath)); using(DeviceKey key=DeviceKey.Open((string)root["keyName"],(string)root["protection"])) key.Delete(); } foreach(string name in new string[]{"connection.json","credential-broker.json","msi-product.txt"}){ string path=Path.Combine(PublicRoot,name); StateSecurity.ValidatePath(PublicRoot,path); if(Exists(path)) File.Delete(path);} ClearFence(); PrivateOwners.Validate(PrivateRoot,true); Directory.Delete(PrivateRoot, true); return; }
   if(action=="rollback"){ if(!Exists(StatePath)) return; Dictionary<string, object> state=State(); Stop();
    // A v2 rollback first puts back the repair copies that bootstrap overwrote when the previous
    // install ran from them, then restores the previous settings only when both the client and
    // the broker hash the same as the copies saved at prepare.
    if(Equals(state["mode"], "v2")){ string previous=(string)state["previous"]; Dictionary<string, object> old=Json.Deserialize<Dictionary<string, object>>(previous); string previousClient=(string)old["clientPath"]; Require(previousClient==Client || previousClient==RepairClient); if(previousClient==RepairClient){ Copy(Path.Combine(RepairRoot,"previous.exe"), RepairClient); Copy(Path.Combine(RepairRoot,"previous-broker.exe"), RepairBroker); } Require(Wire.Hash(File.ReadAllBytes(previousClient))==Wire.Hash(File.ReadAllBytes(Path.Combine(RepairRoot,"previous.exe")))); Require(Wire.Hash(File.ReadAllBytes(previousClient==Client ? Broker : RepairBroker))==Wire.Hash(File.ReadAllBytes(Path.Combine(RepairRoot,"previous-broker.exe")))); ServiceSettings.Store(PrivateRoot,"service.json",old); ServiceSettings restored=ServiceSettings.Load(PrivateRoot); Confirm(restored); BrokerLocator.Publish(PublicRoot,previousClient==Client?Broker:RepairBroker); Start(previousClient==Client?Broker:RepairBroker); InstallerTasks.Configure("FlareCredentialBroker", previousClient); ClearFence(); File.Delete(StatePath); return; }
    // Without a v2 snapshot, existing settings are repointed at the repair client, the service
    // runs from the repair broker, and a fence with phase "repair" replaces the transition fence
    // while the journal is kept.
    if(Exists(SettingsPath)) { ServiceSettings settings=Rebind(RepairClient); Confirm(settings); BootstrapTransaction.Publish(PublicRoot, settings.connection); BrokerLocator.Publish(PublicRoot, RepairBroker); Start(RepairBroker); InstallerTasks.Configure("FlareCredentialBroker", RepairClient); BrokerLocator.Write(PublicRoot, FencePath, Encoding.ASCII.GetBytes("{\"authProtocol\":2,\"phase\":\"repair\"}")); return; }
    // Returns here and leaves journal and fence in place when bootstrap.json exists.
    if(Exists(Path.Combine(PrivateRoot,"bootstrap.json"))) return;
    if(Exists(Client)) InstallerTasks.Configure("FlareCredentialBroker", Client);
    // Otherwise the fence and journal are removed, ending the transaction.
    ClearFence(); File.Delete(StatePath); return;
   }
   // Any action string not handled above ends here.
   throw new InvalidDataException("Unsupported protected MSI operation.");
  }
 }
}
