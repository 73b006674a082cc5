/*
 * Declares a store of ReportOwner entries keyed by id, with methods to get or bind an owner and to
 * accept an id with a SID and evidence hash.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Web.Script.Serialization;
namespace Flare.Credentials {
 interface IReportOwners { ReportOwner Get(string id); void Bind(string id,ReportOwner owner); void Accept(string id,string sid,string evidenceHash); }
}
