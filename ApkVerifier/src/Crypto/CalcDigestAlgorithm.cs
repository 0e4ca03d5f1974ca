/*
 * Lists the digest schemes a caller can select; UNKNOWN, the first member, is the enum's default
 * value.
 */
using System.Security.Cryptography;

namespace ApkVerifier.Crypto
{
    public enum CalcDigestAlgorithm
    {
        UNKNOWN,
        CHUNKED_SHA256,
        CHUNKED_SHA512,
        VERITY_CHUNKED_SHA256,
    }
}
