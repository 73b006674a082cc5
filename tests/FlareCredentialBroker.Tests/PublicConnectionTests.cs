using System;
using System.IO;
using Flare.Credentials;
using Xunit;

public class PublicConnectionTests {
 static readonly string Tenant = new string('1', 32), Installation = new string('2', 32), Key = new string('3', 64);
 [Fact] public void MetadataHoldsExactlyTheSixFieldsAndStableIdSurvivesRotation() {
  var first = new PublicConnection(new Uri("https://relay.example"), Tenant, Installation, Key, 1);
  // Rotation changes only the key and its generation; tenant and installation stay, so the stable
  // id must too.
  var rotated = new PublicConnection(new Uri("https://relay.example"), Tenant, Installation, new string('4', 64), 2);
  var metadata = first.Metadata();
  Assert.Equal(new[] { "authProtocol", "serverUrl", "id", "installationId", "keyId", "keyGeneration" }, metadata.Keys);
  Assert.Equal(2, metadata["authProtocol"]); Assert.Equal("https://relay.example", metadata["serverUrl"]);
  Assert.Equal(first.StableId, rotated.StableId);
  // A different installation alone must give a different stable id.
  Assert.NotEqual(first.StableId, new PublicConnection(new Uri("https://relay.example"), Tenant, new string('5', 32), Key, 1).StableId);
 }
}
