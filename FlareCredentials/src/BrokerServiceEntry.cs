namespace Flare.Credentials{using System;using System.IO;using System.ServiceProcess;using System.Security.Principal;using System.Threading;
/// <summary>
/// Every mode requires SYSTEM and any failure collapses to exit code 1 with one generic message;
/// arguments are matched by exact count, so an extra or missing argument falls through and ends in
/// exit code 1 rather than starting the service. The optional last argument of bootstrap and enroll
/// carries company data, otherwise null is passed.
/// </summary>
internal static class BrokerServiceEntry{static int Main(string[] args){if(!WindowsIdentity.GetCurrent().IsSystem)return 1;try{string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FlareCredential");if(args.Length==2&&args[0]=="--remove-msi")return CredentialMaintenance.RemoveInstalled(args[1]);if(args.Length==4&&args[0]=="--apply-msi")return CredentialMaintenance.ApplyStaged(args[1],args[2],args[3]); if((args.Length==7||args.Length==8)&&args[0]=="--msi-bootstrap"){string[] copy=new string[6];Array.Copy(args,1,copy,0,6);InstallerTransaction.Run("bootstrap",copy,Console.In,args.Length==8?EnrollmentBootstrap.CompanyFromData(args[7]):null);return 0;}if((args.Length==8||args.Length==9)&&args[0]=="--enroll"){BootstrapTransaction.Setup(new Uri(args[1]),args[2],args[3],args[4],args[5],args[6],args[7],EnrollmentBootstrap.ReadKey(Console.In),args.Length==9?EnrollmentBootstrap.CompanyFromData(args[8]):null);Console.WriteLine("Key-protected enrollment confirmed; public metadata contains no reusable credential.");return 0;}if(args.Length==2&&args[0]=="--smoke"){BrokerService smoke=new BrokerService(args[1]);try{smoke.StartCore();smoke.StopCore();}finally{smoke.Dispose();}Console.WriteLine("PASS isolated service core startup/stop");return 0;}if(args.Length!=0)return 1;ServiceBase.Run(new BrokerService(root));return 0;}
catch{Console.Error.WriteLine("Credential broker unavailable; privileged repair required.");return 1;}}}
/// <summary>
/// Carries the relay HTTP status, an optional body and a retry delay in seconds, where zero means
/// no delay was given.
/// </summary>
internal sealed class BrokerHttpError:Exception{internal readonly int status;internal readonly int retryAfterSeconds;internal readonly System.Collections.Generic.Dictionary<string,object> body;internal BrokerHttpError(int status,System.Collections.Generic.Dictionary<string,object> body,int retryAfterSeconds=0):base("Relay operation was not confirmed."){this.status=status;this.body=body;this.retryAfterSeconds=retryAfterSeconds;}}
}
