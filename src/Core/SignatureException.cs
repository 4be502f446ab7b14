using System;

namespace BelleVel.Core
{
    /// <summary>A manifest's signature is missing or does not verify with the configured key.</summary>
    public sealed class SignatureException : Exception
    {
        public SignatureException(string message) : base(message) { }
    }
}
