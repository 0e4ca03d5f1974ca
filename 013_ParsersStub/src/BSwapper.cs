namespace ParsersStub
{
    /// Byte-order swapper: isBe means "the file is big-endian". Values come from BinaryReader
    /// (always little-endian) or host-order struct reads, so the rule is "swap iff IsBe".
    /// The return type matches the argument type (InstructionReader.cs:368 writes the ushort
    /// result with BitConverter.TryWriteBytes).
    public class BSwapper
    {
        public BSwapper(bool isBe) { IsBe = isBe; }

        /// Read by InstructionReader.cs:792-828 to pick the register nibble.
        public bool IsBe { get; }

        public ushort Bswap(ushort v) => IsBe ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v;
        public uint Bswap(uint v) => IsBe ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v;
        public ulong Bswap(ulong v) => IsBe ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v;
    }
}
