/*
 * Defines two exception types: one carrying a server-reported name plus optional detail, and one
 * for a failed verification.
 */
using System;

namespace Priredor
{
    public sealed class ServerError : Exception
    {
        public readonly string Name;
        public readonly string Detail;
        public ServerError(string name, string detail = null) : base(name) { Name = name; Detail = detail; }
    }

    public sealed class VerificationError : Exception
    {
        public VerificationError(string what) : base(what) { }
    }
}
