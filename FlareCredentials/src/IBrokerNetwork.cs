/*
 * Declares one broker call, which takes a method, a path, a body and an int limit and returns
 * bytes.
 */
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Principal;
using System.ServiceProcess;

namespace Flare.Credentials {
 interface IBrokerNetwork { byte[] Call(string method,string path,byte[] body,int limit); }
}
