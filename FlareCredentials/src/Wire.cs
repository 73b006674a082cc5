using System;
using System.Security.Cryptography;

namespace Flare.Credentials {
 internal static class Wire {
  /// <summary>
  /// Lowercase hex SHA-256, the form every stored sha256 value and hash-named file uses.
  /// </summary>
  internal static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
 }
}
