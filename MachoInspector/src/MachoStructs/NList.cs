/*
 * Declares packed layouts of the 32- and 64-bit symbol table entries, which differ only in the
 * width of NValue.
 */
using System.Runtime.InteropServices;

namespace MachoInspector.MachoStructs
{
    /// nlist (mach-o/nlist.h), 12 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NList
    {
        /// <summary>
        /// Byte offset of the symbol's name in the string table; 0 means the name is empty.
        /// </summary>
        public uint NStrx;
        /// <summary>
        /// Masked with 0x0e, this yields an NListType.
        /// </summary>
        public byte NType;
        public byte NSect;
        public short NDesc;
        public uint NValue;
    }

    /// nlist_64, 16 bytes.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NList64
    {
        public uint NStrx;
        public byte NType;
        public byte NSect;
        public short NDesc;
        public ulong NValue;
    }
}
