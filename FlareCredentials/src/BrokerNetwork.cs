using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Flare.Credentials {
 /// <summary>
 /// The broker's relay connection. An HTTP error reply is handed back as httpStatus, its JSON body
 /// and a valid Retry-After, the shape ClientAdapter.Decode reads; any other failure throws.
 /// </summary>
 internal sealed class BrokerNetwork : IBrokerNetwork {
  readonly ProofTransport transport;
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 48 };
  internal BrokerNetwork(ProofTransport transport) { this.transport = transport; }
  public byte[] Call(string method, string path, byte[] body, int limit) {
   try { return transport.Execute(method, path, body, limit); }
   catch (WebException error) {
    var response = error.Response as HttpWebResponse;
    // Anything other than an HTTP reply with a 4xx or 5xx status rethrows unchanged, so timeouts,
    // TLS failures and 3xx replies never reach the caller as data.
    if (response == null || (int)response.StatusCode < 400 || (int)response.StatusCode > 599) throw;
    using (response) {
     var reply = new Dictionary<string, object> { {"httpStatus", (int)response.StatusCode} };
     int retry;
     // NumberStyles.None accepts only plain digits, so a Retry-After given as an HTTP date, or
     // with a sign or spaces, is dropped. Values outside 1 to 3600 seconds are dropped too.
     if (int.TryParse(response.Headers["Retry-After"], NumberStyles.None, CultureInfo.InvariantCulture, out retry) && retry >= 1 && retry <= 3600) reply["retryAfterSeconds"] = retry;
     if ((response.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) {
      // A body that is not strict UTF-8, not valid JSON, or not a JSON object is left out. The
      // status reply is still returned.
      try { var parsed = json.DeserializeObject(new UTF8Encoding(false, true).GetString(ProofTransport.Read(response, limit))) as Dictionary<string, object>; if (parsed != null) reply["body"] = parsed; }
      catch (ArgumentException) { } catch (InvalidOperationException) { }
     }
     return Encoding.UTF8.GetBytes(json.Serialize(reply));
    }
   }
  }
 }
}
