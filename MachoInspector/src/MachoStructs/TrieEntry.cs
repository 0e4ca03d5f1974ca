/*
 * Holds one exported-symbol entry decoded from the export trie: its name, flags, extra value,
 * image offset and alternate name. An entry counts as corrupted when a nonzero image offset falls
 * in no segment of the owning file.
 */
using MachoInspector.FileTypes;

namespace MachoInspector.MachoStructs
{
    public class TrieEntry
    {
        public const ulong EXPORT_SYMBOL_FLAGS_REEXPORT = 0x08;
        public const ulong EXPORT_SYMBOL_FLAGS_STUB_AND_RESOLVER = 0x10;

        private readonly MachoFile Macho;

        public readonly string Name;
        public readonly ulong Flags;
        public readonly ulong Other;
        public readonly ulong ImageOffset;
        public readonly string OtherName;

        /// <summary>
        /// A zero offset is never flagged. A nonzero one is checked as a file offset against the
        /// segments' file ranges.
        /// </summary>
        public bool IsCorrupted => ImageOffset != 0 && Macho.SegmentByFileOffset(ImageOffset) == null;


        public TrieEntry(
            MachoFile macho,
            string name,
            ulong flags,
            ulong other,
            ulong imageOffset,
            string otherName)
        {
            Macho = macho;
            Name = name;
            Flags = flags;
            Other = other;
            ImageOffset = imageOffset;
            OtherName = otherName;
        }

        public override string ToString()
        {
            return $"{Name}: {ImageOffset:x2}" + (IsCorrupted ? " (corrupted)" : "");
        }
    }
}
