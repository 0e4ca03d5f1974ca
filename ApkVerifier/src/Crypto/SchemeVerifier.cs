using System;
using System.Collections.Generic;
using System.Linq;
using ApkVerifier.Entities;
using ApkVerifier.Exceptions;
using ApkVerifier.Structs.ApkSigBlock;
using Org.BouncyCastle.Security;

namespace ApkVerifier.Crypto
{
    /// <summary>
    /// Checks the signatures of one v2/v3 signer, then matches each against the computed content
    /// digests.
    /// </summary>
    class SchemeVerifier
    {
        private readonly ApkVerify _owner;

        public SchemeVerifier(ApkVerify owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// One result per signature record with a known algorithm id, reported with the first
        /// certificate. A record is valid when its signature over the signed data verifies with the
        /// signer's public key, that key is the first certificate's key, and the signed data holds a
        /// digest of the same algorithm id.
        /// </summary>
        public List<SchemeCheckResult> Verify(SignedData signedData, Signature signatures, byte[] publicKey)
        {
            var results = new List<SchemeCheckResult>();
            var cert = signedData.Certificates.FirstOrDefault()?.X509;
            if (cert == null)
                throw new ApkVerifierException("Signer has no certificate");

            var certKeyMatches = cert.CertificateStructure.SubjectPublicKeyInfo.GetEncoded().SequenceEqual(publicKey);

            foreach (var sig in signatures.Hashes)
            {
                var algorithm = ApkSignatureAlgorithm.FromId((int)sig.AlgorithmId);
                if (algorithm.SignerName == null)
                {
                    _owner.WriteLine("Unknown signature algorithm 0x" + sig.AlgorithmId.ToString("x4"));
                    continue;
                }

                var digest = signedData.Digests.FirstOrDefault(x => x.AlgorithmId == sig.AlgorithmId);

                var valid = false;
                try
                {
                    var signer = SignerUtilities.GetSigner(algorithm.SignerName);
                    signer.Init(false, PublicKeyFactory.CreateKey(publicKey));
                    var content = signedData.SignedContent();
                    signer.BlockUpdate(content, 0, content.Length);
                    valid = signer.VerifySignature(sig.Signature);
                }
                catch (Exception e)
                {
                    _owner.Error("Failed verifying signature 0x" + sig.AlgorithmId.ToString("x4"), e);
                }

                results.Add(new SchemeCheckResult(cert, algorithm.Id, digest?.Value,
                    valid && certKeyMatches && digest != null));
            }

            return results;
        }

        /// <summary>
        /// A verified signature stays valid only when the content digest computed for its algorithm
        /// equals the one it signed; where no digest was computed it is invalid.
        /// </summary>
        public SchemeCheckResult MatchOn(SchemeCheckResult result, SlicedApkHasher hasher)
        {
            var computed = hasher.GetDigest(result.Algorithm.ContentDigestAlgorithm);
            var matches = result.Valid && computed != null && result.ExpectedDigest != null &&
                          computed.SequenceEqual(result.ExpectedDigest);
            return new SchemeCheckResult(result.Certificate, result.Algorithm.Id, result.ExpectedDigest, matches);
        }
    }
}
