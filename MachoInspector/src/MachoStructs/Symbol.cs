/*
 * Represents one nlist symbol table entry. It copies the raw fields and reads the name lazily from
 * the string table region of the Mach-O, starting NStrx bytes into that region. The flag
 * properties decode bits of NType and NDesc.
 */
using MachoInspector.FileTypes;
using System.Text;

namespace MachoInspector.MachoStructs
{
    public class Symbol
    {
        private const ushort N_WEAK_REF = 0x40;

        private MachoFile Macho;
        private uint StrTabOffs;
        private uint StrTabSize;

        public readonly uint NStrx;
        public readonly byte NType;
        public readonly byte NSect;
        public readonly short NDesc;
        public readonly ulong NValue;
        private string _Name;

        /// <summary>
        /// ReadName never returns null, so an empty result from an unreadable table is cached too.
        /// </summary>
        public string Name => _Name ?? (_Name = ReadName());

        public bool External
        {
            get => (NType & 0b1) != 0;
        }

        public bool WeakRef
        {
            get => (NDesc & N_WEAK_REF) != 0;
        }

        public bool IsStab
        {
            // Any of the top three type bits marks a debugging entry.
            get => (NType & 0b1110_0000) != 0;
        }

        public NListType Type
        {
            // Clears bits 0x01 and 0x10 and keeps the rest, including the stab bits.
            get => (NListType)(NType & 0b1110_1110);
        }

        public override string ToString()
        {
            return $"{Type}: {Name}, {NValue:x2}";
        }

        public int GetLibraryOrdinal()
        {
            // Without the two-level namespace header flag, every symbol reports -2.
            if ((Macho.Header.Flags & MachoFlags.TWOLEVEL) == 0)
                return -2;
            // The ordinal is the high byte of NDesc; the mask undoes sign extension, so NDesc
            // 0x0300 gives 3 and 0xFF00 gives 0xff, which maps to -1.
            ushort rawval = (ushort)((NDesc >> 8) & 0xff);
            switch (rawval)
            {
                case 0x00:
                    return 0;
                case 0xfe:
                    return -2;
                case 0xff:
                    return -1;
                default:
                    return rawval;
            }
        }

        internal Symbol(MachoFile file, NList64 nlist, uint strTabOffs, uint strTabSize)
        {
            Macho = file;
            NStrx = nlist.NStrx;
            NType = nlist.NType;
            NSect = nlist.NSect;
            NDesc = nlist.NDesc;
            NValue = nlist.NValue;
            StrTabOffs = strTabOffs;
            StrTabSize = strTabSize;
        }

        private string ReadName()
        {
            using (var buf = Macho.GetBuffer(StrTabOffs, StrTabSize))
            {
                if (buf == null)
                    return "";
                buf.Seek(NStrx, SeekOrigin.Begin);
                StringBuilder builder = new StringBuilder();
                int v;
                // Stops at a zero byte or at the end of the region, where ReadByte returns -1.
                // Each byte becomes one char, so bytes above 0x7F become Latin-1 characters rather
                // than decoded UTF-8.
                while ((v = buf.ReadByte()) > 0)
                {
                    builder.Append((char)v);
                }
                return builder.ToString();
            }
        }
    }
}
