using System.Runtime.InteropServices;

namespace MachoInspector.MachoStructs.Sign
{
    /// Blob magics of the embedded code signature; all blob fields are big-endian.
    public enum CSMagic : uint
    {
        REQUIREMENT = 0xfade0c00,
        REQUIREMENTS = 0xfade0c01,
        CODEDIRECTORY = 0xfade0c02,
        EMBEDDED_SIGNATURE = 0xfade0cc0,
        EMBEDDED_SIGNATURE_OLD = 0xfade0b02,
        DETACHED_SIGNATURE = 0xfade0cc1,
        /// XML plist
        ENTITLEMENTS = 0xfade7171,
        ENTITLEMENTS_DER = 0xfade7172,
        /// CSMAGIC_BLOBWRAPPER holding the CMS signature
        SIGNEDDATA = 0xfade0b01,
    }

    /// CodeDirectory hashType.
    public enum CSHashType : byte
    {
        NONE = 0,
        SHA1 = 1,
        SHA256 = 2,
        SHA256_TRUNCATED = 3,
        SHA384 = 4,
        SHA512 = 5,
    }

    /// CS_SuperBlob header, 12 bytes; Count CSBlobIndex entries follow.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SCSuperBlob
    {
        public CSMagic Magic;
        public uint Length;
        public uint Count;
    }

    /// CS_BlobIndex, 8 bytes; Offset counts from the superblob start.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CSBlobIndex
    {
        public uint Type;
        public uint Offset;
    }

    /// CS_GenericBlob header, 8 bytes; Length includes the header.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CSBlobBase
    {
        public CSMagic Magic;
        public uint Length;
    }

    /// CS_CodeDirectory up to spare2, 44 bytes (the fields of later versions are not read).
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CSCodeDirectory
    {
        public CSBlobBase Blob;
        public uint version;
        public uint flags;
        public uint hashOffset;
        public uint identOffset;
        public uint nSpecialSlots;
        public uint nCodeSlots;
        public uint codeLimit;
        public byte hashSize;
        public CSHashType hashType;
        public byte platform;
        /// log2 of the page size
        public byte pageSize;
        public uint spare2;
    }
}
