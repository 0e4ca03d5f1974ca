using System.IO;

namespace ApkVerifier.Structs.ZipBlocks
{
    /// <summary>
    /// The zip end of central directory record: signature, disk numbers, entry counts, central
    /// directory size and offset, then a length-prefixed comment.
    /// </summary>
    public struct ZipEndOfCentralDirectoryBlock
    {
        public const uint SignatureConstant = 0x06054B50;

        public ushort NumberOfThisDisk;
        public ushort NumberOfTheDiskWithTheStartOfTheCentralDirectory;
        public ushort NumberOfEntriesInTheCentralDirectoryOnThisDisk;
        public ushort NumberOfEntriesInTheCentralDirectory;
        public uint SizeOfCentralDirectory;
        public uint OffsetOfStartOfCentralDirectoryWithRespectToTheStartingDiskNumber;
        public byte[] ArchiveComment;

        /// <summary>
        /// Reads the record at the reader's position. Returns false, with eocd left default, when
        /// the signature does not match.
        /// </summary>
        public static bool TryReadBlock(BinaryReader reader, out ZipEndOfCentralDirectoryBlock eocd)
        {
            eocd = new ZipEndOfCentralDirectoryBlock();
            if (reader.ReadUInt32() != SignatureConstant)
                return false;

            eocd.NumberOfThisDisk = reader.ReadUInt16();
            eocd.NumberOfTheDiskWithTheStartOfTheCentralDirectory = reader.ReadUInt16();
            eocd.NumberOfEntriesInTheCentralDirectoryOnThisDisk = reader.ReadUInt16();
            eocd.NumberOfEntriesInTheCentralDirectory = reader.ReadUInt16();
            eocd.SizeOfCentralDirectory = reader.ReadUInt32();
            eocd.OffsetOfStartOfCentralDirectoryWithRespectToTheStartingDiskNumber = reader.ReadUInt32();

            var commentLength = reader.ReadUInt16();
            eocd.ArchiveComment = reader.ReadBytes(commentLength);
            return true;
        }
    }
}
