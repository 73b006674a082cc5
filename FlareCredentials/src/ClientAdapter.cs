/*
 * Client side of the broker pipe. Open reads the public connection file, accepts it only for a
 * key-protected installation, and finds the broker executable through BrokerLocator. The
 * constructor hashes that executable, and every Call passes the path and hash to BrokerPipe.Call.
 * Post turns app endpoints into broker operations, and Decode turns the reply into a dictionary or
 * an exception.
 */
namespace Flare.Credentials{using System;using System.Collections.Generic;using System.IO;using System.Reflection;using System.Text;using System.Text.RegularExpressions;using System.Web.Script.Serialization;
internal sealed class ClientAdapter{internal readonly PublicConnection connection;readonly string serverPath;readonly string serverHash;readonly string pipeName;readonly JavaScriptSerializer json=new JavaScriptSerializer(){MaxJsonLength=4*1024*1024,RecursionLimit=48};
/// <summary>
/// The hash is taken once at construction, so each later Call passes the value from that moment.
/// </summary>
internal ClientAdapter(PublicConnection connection,string serverPath,string pipeName="Flare-Credential-v2"){this.connection=connection;this.serverPath=Path.GetFullPath(serverPath);this.pipeName=pipeName;StateSecurity.ValidatePath(Path.GetDirectoryName(this.serverPath),this.serverPath);serverHash=Wire.Hash(File.ReadAllBytes(this.serverPath));}
/// <summary>
/// The file is rejected above 65536 bytes before it is read. It needs exactly six keys, an int
/// authProtocol equal to 2, and an int keyGeneration. For example, seven keys or authProtocol 1
/// both give the same error.
/// </summary>
internal static ClientAdapter Open(string path=null){path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"Flare","connection.json");StateSecurity.ValidatePath(Path.GetDirectoryName(path),path);if(new FileInfo(path).Length>65536)throw new InvalidDataException("Invalid public connection size.");Dictionary<string,object> v=new JavaScriptSerializer(){MaxJsonLength=65536}.Deserialize<Dictionary<string,object>>(File.ReadAllText(path));if(v==null||v.Count!=6||!v.ContainsKey("authProtocol")||!(v["authProtocol"] is int)||(int)v["authProtocol"]!=2||!(v["keyGeneration"] is int))throw new InvalidDataException("Key-protected installation required.");PublicConnection connection=new PublicConnection(new Uri((string)v["serverUrl"]),(string)v["id"],(string)v["installationId"],(string)v["keyId"],(int)v["keyGeneration"]);return new ClientAdapter(connection,BrokerLocator.Read(Path.GetDirectoryName(path)),"Flare-Credential-v2");}
internal Dictionary<string,object> Call(string operation,Dictionary<string,object> args,byte[] payload=null){byte[] response=BrokerPipe.Call(pipeName,serverPath,serverHash,operation,args,payload,connection.StableId);return Decode(response);}
/// <summary>
/// Strict UTF-8 decoding throws on invalid bytes. If httpStatus is present, it must be an int from
/// 400 to 599. retryAfterSeconds defaults to 0 and, when present, must be 1 to 3600. For example,
/// {"httpStatus":429,"retryAfterSeconds":30} throws BrokerHttpError(429, null, 30). A body that is
/// not an object is passed as null.
/// </summary>
internal static Dictionary<string,object> Decode(byte[] bytes){Dictionary<string,object> v=new JavaScriptSerializer(){MaxJsonLength=4*1024*1024,RecursionLimit=48}.Deserialize<Dictionary<string,object>>(new UTF8Encoding(false,true).GetString(bytes));if(v==null||v.ContainsKey("brokerError")) throw new IOException("Credential broker unavailable; report remains saved.");object status;if(v.TryGetValue("httpStatus",out status)){if(!(status is int)||(int)status<400||(int)status>599)throw new InvalidDataException("Invalid broker HTTP error.");object retryValue;int retry=0;if(v.TryGetValue("retryAfterSeconds",out retryValue)){if(!(retryValue is int)||(int)retryValue<1||(int)retryValue>3600)throw new InvalidDataException("Invalid broker retry delay.");retry=(int)retryValue;}throw new BrokerHttpError((int)status,v.ContainsKey("body")?(v["body"] as Dictionary<string,object>):null,retry);}return v;}
/// <summary>
/// The value is round-tripped through JSON to get a dictionary, and null becomes an empty one.
/// Three endpoints are fixed. For any other endpoint, the regex needs a 32-character lowercase hex
/// id, and the suffix becomes the operation name, so ".../receipt" sends "receipt" with only the
/// id. Only "context" also copies impact and urgency.
/// </summary>
internal Dictionary<string,object> Post(string endpoint,object value){Dictionary<string,object> data=value==null?new Dictionary<string,object>():json.Deserialize<Dictionary<string,object>>(json.Serialize(value));Dictionary<string,object> arguments=new Dictionary<string,object>();string operation;if(endpoint=="/v1/register"){operation="register";arguments["email"]=data["email"];}else if(endpoint=="/v1/register/mobile"){operation="registration-mobile";arguments["email"]=data["email"];arguments["mobile"]=data["mobile"];}else if(endpoint=="/v1/contact-mobile"){operation="mobile";arguments["id"]=data["flareId"];arguments["mobile"]=data["mobile"];}else{Match matched=Regex.Match(endpoint??"","\\A/v1/flares/([0-9a-f]{32})/(context-options|context|receipt|requester|contact-mobile)\\z");if(!matched.Success)throw new InvalidDataException("Unsupported app operation.");arguments["id"]=matched.Groups[1].Value;operation=matched.Groups[2].Value;if(operation=="context"){arguments["impact"]=data["impact"];arguments["urgency"]=data["urgency"];}}return Call(operation,arguments);}
}
}
