/*
 * Attribute identifiers; the uint base type is needed because the last value exceeds int range.
 */
namespace ApkVerifier.Structs.ApkSigBlock
{
    public enum AttrId : uint
    {
        PROOF_OF_ROTATION = 1000370060,
        ROTATION_MIN_SDK_VERSION = 1436519170,
        ROTATION_ON_DEV_RELEASE = 3265704890
    }
}
