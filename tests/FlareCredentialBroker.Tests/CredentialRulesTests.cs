using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Flare.Credentials;
using Xunit;

public class CredentialRulesTests {
 [Theory]
 [InlineData("http://relay.example")]
 [InlineData("https://relay.example/path")]
 [InlineData("https://user@relay.example")]
 [InlineData("https://relay.example/?q=1")]
 [InlineData("ftp://relay.example")]
 public void PublicConnectionRefusesOriginsThatAreNotABareSecureAuthority(string origin) {
  Assert.Throws<InvalidDataException>(() => new PublicConnection(new Uri(origin), new string('a', 32), new string('b', 32), new string('c', 64), 1));
 }
 [Theory]
 [InlineData("A0000000000000000000000000000000", 1)]
 [InlineData("aaaa", 1)]
 [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", 0)]
 public void PublicConnectionRefusesMalformedIdentity(string tenant, int generation) {
  Assert.Throws<InvalidDataException>(() => new PublicConnection(new Uri("https://relay.example"), tenant, new string('b', 32), new string('c', 64), generation));
  // Plain http is accepted for a loopback address with a port, and serverUrl keeps it without a
  // trailing slash.
  Assert.Equal("http://127.0.0.1:8080", new PublicConnection(new Uri("http://127.0.0.1:8080"), new string('a', 32), new string('b', 32), new string('c', 64), 1).Metadata()["serverUrl"]);
 }
 [Theory]
 [InlineData(null, "")]
 [InlineData("  Contoso   Dental\tLtd ", "Contoso Dental Ltd")]
 public void CompanyNamesAreNormalised(string input, string expected) { Assert.Equal(expected, EnrollmentBootstrap.CompanyName(input)); }
 [Fact] public void CompanyRulesKeepTheRecordedNameAndRefuseItForExistingInstallations() {
  // Control characters and names longer than 100 characters are refused.
  Assert.Throws<InvalidDataException>(() => EnrollmentBootstrap.CompanyName("Bad\u0007Name"));
  Assert.Throws<InvalidDataException>(() => EnrollmentBootstrap.CompanyName(new string('x', 101)));
  // A blank new name keeps the recorded one, a blank record takes the trimmed new name, and two
  // differing names are refused.
  Assert.Equal("Contoso", EnrollmentBootstrap.RetainCompany("Contoso", ""));
  Assert.Equal("Contoso", EnrollmentBootstrap.RetainCompany("", " Contoso "));
  Assert.Throws<InvalidDataException>(() => EnrollmentBootstrap.RetainCompany("Contoso", "Fabrikam"));
  // Only true/false with a non-empty company throws; every other combination passes.
  Assert.Throws<CompanyEnrollmentOnlyException>(() => EnrollmentBootstrap.RequireNewCompanyEnrollment(true, false, "Contoso"));
  EnrollmentBootstrap.RequireNewCompanyEnrollment(true, true, "Contoso");
  EnrollmentBootstrap.RequireNewCompanyEnrollment(false, false, "Contoso");
  EnrollmentBootstrap.RequireNewCompanyEnrollment(true, false, "");
  Assert.Equal("Contoso Dental", EnrollmentBootstrap.CompanyFromData(Convert.ToBase64String(Encoding.UTF8.GetBytes("Contoso  Dental"))));
 }
 [Theory]
 [InlineData("")]
 [InlineData("short-key")]
 [InlineData("key with spaces key with spaces key with spaces")]
 public void ReadKeyRefusesEmptyOrMalformedKeys(string line) {
  Assert.Throws<InvalidDataException>(() => EnrollmentBootstrap.ReadKey(new StringReader(line)));
  // Only the first line is read as the key.
  Assert.Equal(new string('k', 40), EnrollmentBootstrap.ReadKey(new StringReader(new string('k', 40) + "\nnext")));
 }
 static Dictionary<string, object> Manifest(string hash, int size, string version = "2.0.0.0") {
  return new Dictionary<string, object> { {"authProtocol",2},{"packageType","msi"},{"architecture","x64"},{"version",version},{"sha256",hash},{"size",size},{"path","/v2/releases/windows/x64/" + hash + ".msi"} };
 }
 [Fact] public void PairedUpdateManifestVerifiesHashSizeAndMsiHeader() {
  // 600 bytes that start with the MSI header; Verify checks the header as well as the hash and
  // size.
  byte[] msi = new byte[600]; new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(msi, 0);
  var manifest = new PairedUpdateManifest(Manifest(Wire.Hash(msi), msi.Length), "x64");
  manifest.Verify(msi);
  // Changing the last byte alone breaks the hash.
  byte[] changed = (byte[])msi.Clone(); changed[599] = 1;
  Assert.Throws<InvalidDataException>(() => manifest.Verify(changed));
  // The hash and size match, but without the header the package is still refused.
  byte[] plain = new byte[600]; Assert.Throws<InvalidDataException>(() => new PairedUpdateManifest(Manifest(Wire.Hash(plain), 600), "x64").Verify(plain));
 }
 /// <summary>
 /// Versions need four numeric parts, each no higher than 65535 and without leading zeros. 511
 /// bytes is too small, 25165825 is one byte over 24 MiB, and the architecture must match.
 /// </summary>
 [Theory]
 [InlineData("2.0.0", 600, "x64")]
 [InlineData("2.0.0.65536", 600, "x64")]
 [InlineData("2.01.0.0", 600, "x64")]
 [InlineData("2.0.0.0", 511, "x64")]
 [InlineData("2.0.0.0", 25165825, "x64")]
 [InlineData("2.0.0.0", 600, "x86")]
 public void PairedUpdateManifestRefusesOutOfBoundsVersionsSizesAndArchitectures(string version, int size, string architecture) {
  Assert.Throws<InvalidDataException>(() => new PairedUpdateManifest(Manifest(new string('a', 64), size, version), architecture));
 }
 [Fact] public void PairedUpdateManifestRefusesAnotherPathOrAnExtraKey() {
  // The path must name the manifest's own hash.
  var moved = Manifest(new string('a', 64), 600); moved["path"] = "/v2/releases/windows/x64/" + new string('b', 64) + ".msi";
  Assert.Throws<InvalidDataException>(() => new PairedUpdateManifest(moved, "x64"));
  var extra = Manifest(new string('a', 64), 600); extra["url"] = "https://elsewhere.example/";
  Assert.Throws<InvalidDataException>(() => new PairedUpdateManifest(extra, "x64"));
 }
 [Fact] public void SoftwareDeviceKeyIsCreatedSignsReopensAndIsDeleted() {
  // A unique name keeps runs from colliding with a key left behind earlier.
  string name = "Flare-Credential-v2-" + Guid.NewGuid().ToString("N"); string keyId, publicKey, signature;
  using (var key = DeviceKey.Create(name, "software")) { keyId = key.KeyId; publicKey = key.PublicKey; signature = key.Sign("hello"); }
  // Creating a name that already exists throws instead of reusing the key.
  Assert.Throws<CryptographicException>(() => DeviceKey.Create(name, "software"));
  using (var key = DeviceKey.Open(name, "software")) {
   // KeyId is the hash of the UTF-8 public key XML.
   Assert.Equal(keyId, key.KeyId); Assert.Equal(publicKey, key.PublicKey); Assert.Equal(Wire.Hash(Encoding.UTF8.GetBytes(publicKey)), keyId);
   // The signature is Base64 RSA over the UTF-8 text with SHA-256.
   using (var verifier = new RSACryptoServiceProvider()) { verifier.FromXmlString(publicKey); Assert.True(verifier.VerifyData(Encoding.UTF8.GetBytes("hello"), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature))); }
   key.Delete();
  }
  Assert.Throws<CryptographicException>(() => DeviceKey.Open(name, "software"));
 }
}
