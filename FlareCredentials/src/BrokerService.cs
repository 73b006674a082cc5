/*
 * Runs the credential broker as a Windows service. StartCore must run as SYSTEM and throws if a
 * pipe is already set. It loads settings from root, opens the device key, and builds the chain
 * ProofTransport, BrokerNetwork, BrokerOperations and a per-connection owners store into a
 * BrokerPipe, then starts it. StopCore disposes the pipe first and then the key.
 */
namespace Flare.Credentials{using System;using System.IO;using System.ServiceProcess;using System.Security.Principal;using System.Threading;
internal sealed class BrokerService:ServiceBase{internal const string PipeName="Flare-Credential-v2";
internal const string ServiceId="FlareCredentialBroker";
readonly string root;readonly string pipeName;DeviceKey key;BrokerPipe pipe;internal BrokerService(string root,string serviceId=ServiceId,string pipeName=PipeName){this.root=root;this.pipeName=pipeName;ServiceName=serviceId;CanStop=true;AutoLog=false;}
/// <summary>
/// If any step fails, the catch calls StopCore before rethrowing, so a key that was already opened
/// is disposed.
/// </summary>
internal void StartCore(){if(!WindowsIdentity.GetCurrent().IsSystem)throw new UnauthorizedAccessException("Broker requires SYSTEM.");if(pipe!=null)throw new InvalidOperationException("Broker already started.");ServiceSettings settings=ServiceSettings.Load(root);try{key=DeviceKey.Open(settings.keyName,settings.protection);ProofTransport tokens=new ProofTransport(key,settings.connection);PrivateOwners owners=new PrivateOwners(Path.Combine(root,"owners-"+settings.connection.StableId));pipe=new BrokerPipe(pipeName,settings.clientPath,settings.clientHash,new BrokerOperations(new BrokerNetwork(tokens),owners),settings.connection.StableId);pipe.Start();}catch{StopCore();throw;}}
/// <summary>
/// Each field is set to null after disposal, so a second call does nothing and StartCore can run
/// again.
/// </summary>
internal void StopCore(){if(pipe!=null){pipe.Dispose();pipe=null;}if(key!=null){key.Dispose();key=null;}}
protected override void OnStart(string[] args){StartCore();}protected override void OnStop(){StopCore();}protected override void Dispose(bool disposing){if(disposing)StopCore();base.Dispose(disposing);}
}
}
