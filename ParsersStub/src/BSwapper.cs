namespace ParsersStub
{
    /// <summary>
    /// Byte-order swapper: isBe means "the file is big-endian". Values come from BinaryReader
    /// (always little-endian) or host-order struct reads, so the rule is "swap iff IsBe".
    /// The return type matches the argument type.
    /// </summary>
    public class BSwapper
    {
        public BSwapper(bool isBe) { IsBe = isBe; }

        /// <summary>
        /// True when the file is big-endian; picks the register nibble of DEX instructions.
        /// </summary>
        public bool IsBe { get; }

        public ushort Bswap(ushort v) => IsBe ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v;
        public uint Bswap(uint v) => IsBe ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v;
        public ulong Bswap(ulong v) => IsBe ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v;
    }
}
