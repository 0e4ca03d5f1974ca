using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ApkVerifier.Parser;

namespace ApkVerifier.Crypto
{
    /// <summary>
    /// Computes the content digests of an APK over its three signed sections: the entries before
    /// the signing block, the central directory, and the end record whose central directory offset
    /// points at the signing block.
    /// </summary>
    class SlicedApkHasher
    {
        private readonly Dictionary<CalcDigestAlgorithm, byte[]> _digests = new Dictionary<CalcDigestAlgorithm, byte[]>();

        /// <summary>
        /// SHA-256 over the entries, the v2 block pair, the central directory and the end record;
        /// null unless a v2 block was passed to Calculate.
        /// </summary>
        public byte[]? FrostingDigest { get; private set; }

        /// <summary>
        /// Hashes the sections once per algorithm, and the frosting digest when frostingV2Block is
        /// not null (an empty array stands for an APK without a v2 block). The stream is left open.
        /// </summary>
        public void Calculate(Stream apk, CalcDigestAlgorithm[] algs, int sigBlockOffset, int cdOffset,
            int eocdOffset, byte[]? frostingV2Block)
        {
            if (algs.Length == 0 && frostingV2Block == null)
                return;

            var sliced = new SliceApk(apk, sigBlockOffset, cdOffset, eocdOffset);

            foreach (var alg in algs)
            {
                if (alg == CalcDigestAlgorithm.VERITY_CHUNKED_SHA256)
                {
                    using (var verity = new VerityTreeBuilderStream(sliced.BeforeSignedBytes.Length,
                               sliced.CentralDirectory.Length, sliced.Eocd.Length))
                    {
                        verity.TransformBlock(sliced.BeforeSignedBytes);
                        verity.TransformBlock(sliced.CentralDirectory);
                        verity.TransformBlock(sliced.Eocd);
                        _digests[alg] = verity.TransformFinal();
                    }
                }
                else
                {
                    _digests[alg] = new ApkDigestsCalc().GetContentDigests(sliced, alg);
                }
            }

            if (frostingV2Block != null)
            {
                using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    sha.AppendData(sliced.BeforeSignedBytes);
                    sha.AppendData(frostingV2Block);
                    sha.AppendData(sliced.CentralDirectory);
                    sha.AppendData(sliced.Eocd);
                    FrostingDigest = sha.GetHashAndReset();
                }
            }
        }

        public byte[]? GetDigest(CalcDigestAlgorithm alg)
        {
            return _digests.TryGetValue(alg, out var digest) ? digest : null;
        }
    }
}
