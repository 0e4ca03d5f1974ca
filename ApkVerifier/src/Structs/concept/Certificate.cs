using Org.BouncyCastle.X509;

namespace ApkVerifier.Structs.concept
{
    /// <summary>
    /// A DER X.509 certificate from the signed data. It is parsed only when X509 is first read,
    /// so the constructor never throws.
    /// </summary>
    public class Certificate
    {
        public readonly byte[] Data;
        private X509Certificate? _x509;

        public Certificate(byte[] der)
        {
            Data = der;
        }

        public X509Certificate X509 => _x509 ??= new X509CertificateParser().ReadCertificate(Data);
    }
}
