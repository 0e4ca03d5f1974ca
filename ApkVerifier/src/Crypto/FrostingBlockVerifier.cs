using System;
using System.Linq;
using ApkVerifier.Entities;
using Org.BouncyCastle.Security;

namespace ApkVerifier.Crypto
{
    /// <summary>
    /// Checks the frosting block that the store adds to the signing block: an ECDSA P-256/SHA-256
    /// signature over the block's signed data by one of the store's keys, and the file digest that
    /// the signed data carries.
    /// </summary>
    class FrostingBlockVerifier
    {
        /// <summary>
        /// The store's frosting public keys (X.509 SubjectPublicKeyInfo, base64), comma-separated;
        /// the block names its key by index.
        /// </summary>
        private const string FrostingPublicKeys =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZH2+1+E07dnErAD3L6BbTnaohU0bbXriNlJI7VxJU+LjdSwPyXR5pomARAMoyPkMksLz/gitUPtFuJoPL2ziEw==";

        private readonly ApkVerify _owner;

        public FrostingBlockVerifier(ApkVerify owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Null when there is no frosting block. Otherwise valid only when the entry is enabled, its
        /// key index names a known key, and the signature over the signed data verifies with it.
        /// </summary>
        public FrostingResult? Load(ApkSigBlock block)
        {
            var frosting = block.Frosting;
            if (frosting == null)
                return null;

            var valid = false;
            try
            {
                var keys = FrostingPublicKeys.Split(',');
                if (frosting.DisabledBit == 0 && frosting.KeyIndex < keys.Length)
                {
                    var signer = SignerUtilities.GetSigner("SHA256WITHECDSA");
                    signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(keys[frosting.KeyIndex])));
                    signer.BlockUpdate(frosting.SignedData, 0, frosting.SignedData.Length);
                    valid = signer.VerifySignature(frosting.Signature);
                }
            }
            catch (Exception e)
            {
                _owner.Error("Failed verifying frosting signature", e);
            }

            return new FrostingResult(valid);
        }

        /// <summary>
        /// Null when nothing was loaded. Otherwise valid when the signature verified and the file
        /// digest computed by the hasher equals the one in the signed data.
        /// </summary>
        public FrostingResult? Verify(FrostingResult? loaded, ApkSigBlock block, SlicedApkHasher hasher)
        {
            if (loaded == null)
                return null;

            var fileDigest = hasher.FrostingDigest;
            return new FrostingResult(loaded.Valid && fileDigest != null && block.Frosting != null &&
                                      fileDigest.SequenceEqual(block.Frosting.SHA2));
        }
    }
}
