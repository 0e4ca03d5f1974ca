using System;

namespace ApkVerifier.Exceptions
{
    /// <summary>
    /// Raised for APK signature data that cannot be verified at all.
    /// </summary>
    public class ApkVerifierException : Exception
    {
        public ApkVerifierException(string message) : base(message)
        {
        }
    }
}
