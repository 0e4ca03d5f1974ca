using System;
using ApkVerifier.Crypto;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace ApkVerifier.Entities
{
    /// <summary>
    /// One signature's outcome with a view of its signer certificate. For v2/v3 signatures
    /// ExpectedDigest is the content digest from the signed data; the JAR scheme passes -1 and null.
    /// </summary>
    public class SchemeCheckResult
    {
        public readonly X509Certificate Certificate;
        public readonly ApkSignatureAlgorithm Algorithm;
        public readonly byte[]? ExpectedDigest;
        public readonly bool Valid;

        public SchemeCheckResult(X509Certificate cert, int algorithmId, byte[]? expectedDigest, bool valid)
        {
            Certificate = cert;
            Algorithm = ApkSignatureAlgorithm.FromId(algorithmId);
            ExpectedDigest = expectedDigest;
            Valid = valid;
        }

        public int Version => Certificate.Version;
        public DateTime NotBefore => Certificate.NotBefore;
        public DateTime NotAfter => Certificate.NotAfter;
        public string SerialNumber => Certificate.SerialNumber.ToString();
        public X509Name SubjectDN => Certificate.SubjectDN;
        public X509Name IssuerDN => Certificate.IssuerDN;

        public byte[] GetEncoded()
        {
            return Certificate.GetEncoded();
        }
    }
}
