using ApkVerifier;
using Xunit;

namespace Security.Tests;

public class ApkVerifierTests
{
    static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

    static ApkVerifyResult Check(byte[] apk) => new ApkVerify(null!).CheckSignature(new MemoryStream(apk));

    /// <summary>
    /// Offset of the first four bytes equal to pairId in host byte order, little-endian on the
    /// usual platforms. Throws when nothing matches, so a missing block fails the test at once.
    /// </summary>
    static int IndexOf(byte[] data, uint pairId)
    {
        var id = BitConverter.GetBytes(pairId);
        for (var i = 0; i + 4 <= data.Length; i++)
            if (data.AsSpan(i, 4).SequenceEqual(id))
                return i;
        throw new InvalidDataException("pair not found");
    }

    // Offset of the algorithm id of the first signature record of the v2 signer.
    static int V2SignatureAlgoOffset(byte[] apk)
    {
        var p = IndexOf(apk, 0x7109871A);
        var signedDataLength = BitConverter.ToInt32(apk, p + 12);
        // The id sits at p, the signed-data length at p + 12 and the data at p + 16. After the
        // data come two 4-byte length prefixes, then the algorithm id. With p = 1000 and a length
        // of 500 this gives 1524.
        return p + 16 + signedDataLength + 8;
    }

    static bool Valid(ApkVerifyResult r, string scheme) => r.Signatures[scheme].Single().VerifyResult.Valid;

    [Fact]
    public void V1EcWithSha1DigestsAndDirectoryEntriesIsValid()
    {
        var best = Check(Data("apkv-v1-ec.apk")).BestSig!;
        Assert.Equal("APKv1", best.Scheme);
        Assert.True(best.VerifyResult.Valid);
        Assert.Contains("CN=Test EC", best.VerifyResult.SubjectDN.ToString());
    }

    [Fact]
    public void V1V2V3AreAllValidAndV3IsBest()
    {
        var r = Check(Data("apkv-v123.apk"));
        Assert.True(Valid(r, "APKv1"));
        Assert.True(Valid(r, "APKv2"));
        Assert.True(Valid(r, "APKv3"));
        Assert.Equal("APKv3", r.BestSig!.Scheme);
    }

    [Fact]
    public void ContentChangedAfterSigningFailsTheDigest()
    {
        var apk = Data("apkv-v2-ec.apk");
        apk[10] ^= 1; // first local header's modification time
        var best = Check(apk).BestSig!;
        Assert.Equal("APKv2", best.Scheme);
        Assert.False(best.VerifyResult.Valid);
    }

    [Fact]
    public void FlippedSignatureByteIsInvalid()
    {
        var apk = Data("apkv-v2-ec.apk");
        // +8 passes the algorithm id and the signature's length prefix, so the flipped bit lies 20
        // bytes into the signature itself.
        apk[V2SignatureAlgoOffset(apk) + 8 + 20] ^= 1;
        Assert.False(Valid(Check(apk), "APKv2"));
    }

    [Fact]
    public void UnknownAlgorithmIdGivesNoResult()
    {
        var apk = Data("apkv-v2-ec.apk");
        // Four little-endian bytes replace the algorithm id. An id the verifier does not know
        // drops the signer altogether, unlike a bad signature, which still yields an invalid
        // result.
        BitConverter.TryWriteBytes(apk.AsSpan(V2SignatureAlgoOffset(apk)), 0x0999u);
        var r = Check(apk);
        Assert.Empty(r.Signatures);
        Assert.Null(r.BestSig);
    }

    [Fact]
    public void ForeignFrostingBlockIsInvalidAndLeavesV2V3Valid()
    {
        var apk = Data("apkv-v123.apk");
        // A frosting value of the same 64 bytes: signed data (protobuf, one enabled entry with key
        // index 0 and a file digest), then a well-formed ECDSA signature that no store key made.
        byte[] frosting = [38, 1, 0x08, 35, 34, 0, 0, .. Enumerable.Repeat((byte)0x11, 32),
            25, 23, 0x30, 0x15, 0x02, 0x01, 0x01, 0x02, 0x10, .. Enumerable.Repeat((byte)0x22, 16)];
        // +4 skips the pair id. Writing exactly 64 bytes over the value keeps every length and
        // offset in the block unchanged.
        frosting.CopyTo(apk, IndexOf(apk, 0x2146444E) + 4);

        var r = Check(apk);
        Assert.False(r.Frosting!.Valid);
        Assert.True(Valid(r, "APKv2"));
        Assert.True(Valid(r, "APKv3"));
    }
}
