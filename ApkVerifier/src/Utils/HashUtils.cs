using System.Security.Cryptography;
using ApkVerifier.Crypto;
using ApkVerifier.Exceptions;

namespace ApkVerifier.Utils
{
    public static class HashUtils
    {
        /// <summary>
        /// The message digest behind a content digest algorithm: SHA-256 for the chunked and verity
        /// SHA-256 schemes, SHA-512 for the chunked SHA-512 scheme.
        /// </summary>
        public static byte[] CalcHash(byte[] data, CalcDigestAlgorithm alg)
        {
            switch (alg)
            {
                case CalcDigestAlgorithm.CHUNKED_SHA256:
                case CalcDigestAlgorithm.VERITY_CHUNKED_SHA256:
                    return SHA256.HashData(data);
                case CalcDigestAlgorithm.CHUNKED_SHA512:
                    return SHA512.HashData(data);
                default:
                    throw new ApkVerifierException("Unknown digest algorithm " + alg);
            }
        }
    }
}
