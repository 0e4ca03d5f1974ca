using System.Collections.Generic;
using System.Linq;
using ApkVerifier.Entities;
using ApkVerifier.Structs.ApkSigBlock;

namespace ApkVerifier {
    /// <summary>
    /// One verified signature under its scheme name ("APKv1", "APKv2", "APKv3").
    /// </summary>
    public class ApkSigEntry {
        public readonly string Scheme;
        public readonly SchemeCheckResult VerifyResult;

        public ApkSigEntry(string scheme, SchemeCheckResult verifyResult) {
            Scheme = scheme;
            VerifyResult = verifyResult;
        }
    }

    /// <summary>
    /// All signatures of an APK by scheme, and the frosting outcome (null when there is no frosting
    /// block).
    /// </summary>
    public class ApkVerifyResult {
        public readonly Dictionary<string, List<ApkSigEntry>> Signatures = new();

        public FrostingResult? Frosting { get; set; }

        public void AddSig(IApkSignature sig, SchemeCheckResult r) {
            AddSig(sig.GetName(), r);
        }

        public void AddSig(string scheme, SchemeCheckResult r) {
            if (!Signatures.TryGetValue(scheme, out var list)) {
                Signatures[scheme] = list = new();
            }
            list.Add(new ApkSigEntry(scheme, r));
        }

        /// <summary>
        /// The first valid signature of the highest scheme that has one; when none is valid, the
        /// first signature of the highest scheme, so that its certificate is still reported.
        /// </summary>
        public ApkSigEntry? BestSig {
            get {
                var schemes = Signatures
                    .OrderByDescending(x => x.Key, System.StringComparer.Ordinal)
                    .Select(x => x.Value)
                    .ToList();
                return schemes.SelectMany(x => x).FirstOrDefault(x => x.VerifyResult.Valid) ??
                       schemes.FirstOrDefault()?.FirstOrDefault();
            }
        }
    }
}
