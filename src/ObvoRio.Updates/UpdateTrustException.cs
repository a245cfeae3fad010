using System;

namespace ObvoRio.Updates
{
    /// <summary>
    /// A registry document failed an integrity check: unknown key, signature
    /// mismatch, wrong envelope format.
    /// </summary>
    public sealed class UpdateTrustException : Exception
    {
        public UpdateTrustException(string message) : base(message) { }
        public UpdateTrustException(string message, Exception inner) : base(message, inner) { }
    }
}
