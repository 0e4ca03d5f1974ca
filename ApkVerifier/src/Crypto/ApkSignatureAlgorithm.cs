namespace ApkVerifier.Crypto
{
    /// <summary>
    /// A signature algorithm id of the v2/v3 signing block: the BouncyCastle signer that checks the
    /// signed data, and the content digest (ContentDigestAlgorithm) that the signed data carries for it.
    /// Unknown ids, and -1 for the JAR scheme, have no signer and an UNKNOWN digest.
    /// </summary>
    public class ApkSignatureAlgorithm
    {
        public readonly int Id;
        public readonly string? SignerName;
        public readonly CalcDigestAlgorithm ContentDigestAlgorithm;

        private ApkSignatureAlgorithm(int id, string? signerName, CalcDigestAlgorithm contentDigestAlgorithm)
        {
            Id = id;
            SignerName = signerName;
            ContentDigestAlgorithm = contentDigestAlgorithm;
        }

        public static ApkSignatureAlgorithm FromId(int id)
        {
            switch (id)
            {
                // RSASSA-PSS, MGF1 with the same digest, salt as long as the digest
                case 0x0101: return new ApkSignatureAlgorithm(id, "SHA256WITHRSAANDMGF1", CalcDigestAlgorithm.CHUNKED_SHA256);
                case 0x0102: return new ApkSignatureAlgorithm(id, "SHA512WITHRSAANDMGF1", CalcDigestAlgorithm.CHUNKED_SHA512);
                // RSASSA-PKCS1-v1_5
                case 0x0103: return new ApkSignatureAlgorithm(id, "SHA256WITHRSA", CalcDigestAlgorithm.CHUNKED_SHA256);
                case 0x0104: return new ApkSignatureAlgorithm(id, "SHA512WITHRSA", CalcDigestAlgorithm.CHUNKED_SHA512);
                case 0x0201: return new ApkSignatureAlgorithm(id, "SHA256WITHECDSA", CalcDigestAlgorithm.CHUNKED_SHA256);
                case 0x0202: return new ApkSignatureAlgorithm(id, "SHA512WITHECDSA", CalcDigestAlgorithm.CHUNKED_SHA512);
                case 0x0301: return new ApkSignatureAlgorithm(id, "SHA256WITHDSA", CalcDigestAlgorithm.CHUNKED_SHA256);
                // The same signatures over a verity root hash instead of a chunked digest
                case 0x0421: return new ApkSignatureAlgorithm(id, "SHA256WITHRSA", CalcDigestAlgorithm.VERITY_CHUNKED_SHA256);
                case 0x0423: return new ApkSignatureAlgorithm(id, "SHA256WITHECDSA", CalcDigestAlgorithm.VERITY_CHUNKED_SHA256);
                case 0x0425: return new ApkSignatureAlgorithm(id, "SHA256WITHDSA", CalcDigestAlgorithm.VERITY_CHUNKED_SHA256);
                default: return new ApkSignatureAlgorithm(id, null, CalcDigestAlgorithm.UNKNOWN);
            }
        }
    }
}
