using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Flare.Credentials {
 /// <summary>
 /// Sends one request to the relay, signed by the device key. The signature covers the method, the
 /// path with its query, the timestamp, a fresh nonce and the body's hash, so the relay can refuse a
 /// replayed or altered request. A non-2xx reply surfaces as the WebException HttpWebRequest throws.
 /// </summary>
 internal sealed class ProofTransport {
  readonly DeviceKey key; readonly PublicConnection connection;
  internal ProofTransport(DeviceKey key, PublicConnection connection) { this.key = key; this.connection = connection; }
  internal byte[] Execute(string method, string path, byte[] body, int limit) {
   Uri url = new Uri(connection.Origin, path);
   if (url.GetLeftPart(UriPartial.Authority) != connection.Origin.GetLeftPart(UriPartial.Authority)) throw new InvalidDataException("Relay path leaves the origin.");
   string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
   byte[] nonce = new byte[16]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
   string nonceHex = BitConverter.ToString(nonce).Replace("-", "").ToLowerInvariant();
   string proof = key.Sign("Flare-Proof-v2\n" + connection.Installation + "\n" + connection.Generation + "\n" + method + "\n" + url.PathAndQuery + "\n" + timestamp + "\n" + nonceHex + "\n" + Wire.Hash(body ?? new byte[0]));
   return Send(method, url, body, limit, request => {
    request.Headers["X-Flare-Installation"] = connection.Installation; request.Headers["X-Flare-Key-Id"] = key.KeyId;
    request.Headers["X-Flare-Key-Generation"] = connection.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture);
    request.Headers["X-Flare-Timestamp"] = timestamp; request.Headers["X-Flare-Nonce"] = nonceHex; request.Headers["X-Flare-Signature"] = proof;
   });
  }
  /// <summary>
  /// Redirects are not followed, so a reply can only come from the origin that was asked.
  /// </summary>
  internal static byte[] Send(string method, Uri url, byte[] body, int limit, Action<HttpWebRequest> sign) {
   var request = (HttpWebRequest)WebRequest.Create(url);
   request.Method = method; request.AllowAutoRedirect = false; request.Timeout = 60000; request.ReadWriteTimeout = 60000; request.Accept = "application/json";
   sign(request);
   if (body != null) {
    request.ContentType = url.AbsolutePath == "/v1/flares" ? "application/zip" : "application/json"; request.ContentLength = body.Length;
    using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
   }
   using (var response = (HttpWebResponse)request.GetResponse()) {
    // With redirects off a 3xx reply does not throw by itself; it is no answer either.
    if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299) throw new WebException("Relay reply was not 2xx.", WebExceptionStatus.ProtocolError);
    return Read(response, limit);
   }
  }
  /// <summary>
  /// Reads one byte past the limit so an oversized reply is refused instead of cut short.
  /// </summary>
  internal static byte[] Read(HttpWebResponse response, int limit) {
   using (Stream input = response.GetResponseStream()) using (var copy = new MemoryStream()) {
    byte[] buffer = new byte[65536]; int read;
    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { copy.Write(buffer, 0, read); if (copy.Length > limit) throw new InvalidDataException("Relay response exceeds limit."); }
    return copy.ToArray();
   }
  }
 }
}
