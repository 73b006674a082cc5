using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Flare.Credentials {
 /// <summary>
 /// The public half of an enrollment: where the relay is and which tenant, installation and key
 /// generation this device holds. It carries no credential, so it may be published to users.
 /// </summary>
 internal sealed class PublicConnection {
  internal readonly Uri Origin; internal readonly string Tenant, Installation, KeyId; internal readonly int Generation;
  internal PublicConnection(Uri origin, string tenant, string installation, string keyId, int generation) {
   // Only an authority is accepted: https, or plain http to a loopback host. Any path, query,
   // fragment or user information is refused rather than dropped.
   if (origin == null || !origin.IsAbsoluteUri || (origin.Scheme != Uri.UriSchemeHttps && !(origin.Scheme == Uri.UriSchemeHttp && origin.IsLoopback)) || origin.UserInfo != "" || origin.AbsolutePath != "/" || origin.Query != "" || origin.Fragment != "") throw new InvalidDataException("Invalid relay origin.");
   if (!Regex.IsMatch(tenant ?? "", @"\A[a-f0-9]{32}\z") || !Regex.IsMatch(installation ?? "", @"\A[a-f0-9]{32}\z") || !Regex.IsMatch(keyId ?? "", @"\A[a-f0-9]{64}\z") || generation < 1) throw new InvalidDataException("Invalid public connection.");
   Origin = new Uri(origin.GetLeftPart(UriPartial.Authority)); Tenant = tenant; Installation = installation; KeyId = keyId; Generation = generation;
  }
  /// <summary>
  /// Names the installation, not the key, so it stays the same when the key rotates.
  /// </summary>
  internal string StableId { get { return Wire.Hash(Encoding.UTF8.GetBytes(Origin.GetLeftPart(UriPartial.Authority) + "\n" + Tenant + "\n" + Installation)).Substring(0, 32); } }
  /// <summary>
  /// The six fields that ClientAdapter.Open and CredentialRotation accept.
  /// </summary>
  internal Dictionary<string, object> Metadata() { return new Dictionary<string, object> { {"authProtocol",2},{"serverUrl",Origin.GetLeftPart(UriPartial.Authority)},{"id",Tenant},{"installationId",Installation},{"keyId",KeyId},{"keyGeneration",Generation} }; }
 }
}
