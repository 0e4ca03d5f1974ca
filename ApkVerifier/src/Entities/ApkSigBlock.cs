using System.Collections.Generic;
using ApkVerifier.Structs.ApkSigBlock;
using ApkVerifier.Structs.FrostingBlock;

namespace ApkVerifier.Entities
{
    /// <summary>
    /// The parsed APK Signing Block: the v2 and v3 blocks and the frosting block when present, and
    /// the whole block's size from its first size field to the end of its magic.
    /// </summary>
    public class ApkSigBlock
    {
        public readonly ApkSignatureV2? ApkSignatureV2;
        public readonly ApkSignatureV3? ApkSignatureV3;
        public readonly int SigBlockSize;
        public readonly FrostingBlock? Frosting;

        public ApkSigBlock(ApkSignatureV2? v2, ApkSignatureV3? v3, int sigBlockSize, FrostingBlock? frosting)
        {
            ApkSignatureV2 = v2;
            ApkSignatureV3 = v3;
            SigBlockSize = sigBlockSize;
            Frosting = frosting;
        }

        public IEnumerable<IApkSignature> AllSigs
        {
            get
            {
                if (ApkSignatureV2 != null)
                    yield return ApkSignatureV2;
                if (ApkSignatureV3 != null)
                    yield return ApkSignatureV3;
            }
        }
    }
}
