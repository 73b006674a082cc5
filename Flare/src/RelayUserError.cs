/*
 * An exception that carries a code string next to its message, stored as given.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Flare
{
    internal sealed class RelayUserError : Exception
    {
        internal readonly string code;
        internal RelayUserError(string code, string message) : base(message) { this.code = code; }
    }
}
