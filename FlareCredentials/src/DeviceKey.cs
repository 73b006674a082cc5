using System;
using System.Security.Cryptography;
using System.Text;

namespace Flare.Credentials {
 /// <summary>
 /// The device's signing key, which never leaves its store. "software" is a non-exportable RSA key
 /// in a machine-level key container; "tpm" is a CNG key in the Platform Crypto Provider, which
 /// only Windows has, so it is refused elsewhere.
 /// </summary>
 internal sealed class DeviceKey : IDisposable {
  const string PlatformProvider = "Microsoft Platform Crypto Provider";
  readonly RSA rsa; readonly CngKey cng;
  DeviceKey(RSA rsa, CngKey cng) { this.rsa = rsa; this.cng = cng; }
  static CspParameters Container(string name, bool existing) {
   // Provider type 24 (RSA with AES) is the one that can sign SHA-256. Mono's file key store can
   // only persist a key it can export, so the Windows CSP alone is asked to keep it non-exportable.
   var csp = new CspParameters(24, null, name) { Flags = CspProviderFlags.UseMachineKeyStore };
   if (Environment.OSVersion.Platform == PlatformID.Win32NT) csp.Flags |= CspProviderFlags.UseNonExportableKey;
   if (existing) csp.Flags |= CspProviderFlags.UseExistingKey;
   return csp;
  }
  static void Tpm() { if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("TPM key protection requires Windows."); }
  static void Name(string name, string protection) { if (string.IsNullOrEmpty(name) || (protection != "software" && protection != "tpm")) throw new CryptographicException("Invalid device key."); }
  /// <summary>
  /// Refuses an existing key of the same name, so a create never adopts a key made by someone else.
  /// </summary>
  internal static DeviceKey Create(string name, string protection) {
   Name(name, protection);
   if (protection == "tpm") { Tpm(); return new DeviceKey(null, CngKey.Create(CngAlgorithm.Rsa, name, new CngKeyCreationParameters { Provider = new CngProvider(PlatformProvider), KeyCreationOptions = CngKeyCreationOptions.MachineKey, ExportPolicy = CngExportPolicies.None, Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) } })); }
   try { using (var found = new RSACryptoServiceProvider(Container(name, true))) { found.PersistKeyInCsp = true; } } catch (CryptographicException) { return new DeviceKey(new RSACryptoServiceProvider(2048, Container(name, false)) { PersistKeyInCsp = true }, null); }
   throw new CryptographicException("Device key already exists.");
  }
  internal static DeviceKey Open(string name, string protection) {
   Name(name, protection);
   if (protection == "tpm") { Tpm(); return new DeviceKey(null, CngKey.Open(name, new CngProvider(PlatformProvider), CngKeyOpenOptions.MachineKey)); }
   return new DeviceKey(new RSACryptoServiceProvider(Container(name, true)) { PersistKeyInCsp = true }, null);
  }
  RSA Rsa { get { return rsa ?? new RSACng(cng); } }
  internal string PublicKey { get { return Rsa.ToXmlString(false); } }
  internal string KeyId { get { return Wire.Hash(Encoding.UTF8.GetBytes(PublicKey)); } }
  /// <summary>
  /// RSA-SHA256 with PKCS#1 v1.5 padding over the UTF-8 text, in base64.
  /// </summary>
  internal string Sign(string text) { return Convert.ToBase64String(Rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)); }
  internal void Delete() {
   if (cng != null) { cng.Delete(); return; }
   var csp = (RSACryptoServiceProvider)rsa; csp.PersistKeyInCsp = false; csp.Clear();
  }
  public void Dispose() { if (rsa != null) rsa.Dispose(); if (cng != null) cng.Dispose(); }
 }
}
