/*
 * Bit masks that split bind opcode bytes and section flag words into their parts.
 */
namespace MachoInspector.MachoStructs
{
    /// Masks and flags from mach-o/loader.h.
    public static class Macros
    {
        public const byte BIND_OPCODE_MASK = 0xF0;
        public const byte BIND_IMMEDIATE_MASK = 0x0F;
        /// BIND_SYMBOL_FLAGS_WEAK_IMPORT
        public const byte BIND_WEAK_IMPORT = 0x1;
        public const uint SECTION_TYPE = 0x000000ff;
        /// <summary>
        /// An attribute bit that lies above the SECTION_TYPE byte.
        /// </summary>
        public const uint S_ATTR_SELF_MODIFYING_CODE = 0x04000000;
    }
}
