/*
 * Parses a 32- or 64-bit ELF image of either byte order from a seekable stream into header,
 * segment, section, dynamic, symbol, relocation and entry-point lists. Every raw structure is read
 * in its own class layout, passed through BSwap and widened into the 64-bit form, so later code
 * handles a single shape. Load runs the readers in a fixed order: program and section headers
 * first, then dynamic entries, which drive the string table, symbols, needed libraries, SONAME and
 * relocations, and finally entry points. Most readers map virtual addresses to file offsets with
 * AddrToOffs, and all of them share one Reader whose position each moves by seeking. Bad offsets
 * or sizes usually skip a step or set an IsCorrupted flag; thrown exceptions are stored in
 * LoadingErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using static ElfInspector.ElfStructs.ElfConstants;
using ElfInspector.ElfStructs;
using ParsersStub;


namespace ElfInspector
{
    public class ElfFile : ParsedFile
    {
        /// <summary>
        /// Always holds the 64-bit header layout; ReadHeader widens the 32-bit fields into it, so
        /// the getters below work for both classes.
        /// </summary>
        private Elf64_Ehdr m_elfHdr;
        /// <summary>
        /// Filled in program-header order by ReadProgramHeaders; FindSegment and AddrToOffs return
        /// the first match in this order.
        /// </summary>
        private List<Elf64Phdr> m_elfSegms;
        /// <summary>
        /// Filled in section-header order, so e_shstrndx and the index tests in ReadStringTable
        /// refer to positions in this list.
        /// </summary>
        private List<Elf64Shdr> m_elfSects;
        /// <summary>
        /// Dynamic entries in file order up to, but not including, the first DT_NULL; GetDynEntry
        /// returns the first entry with a matching tag.
        /// </summary>
        private List<Elf64_Dyn> m_elfDynEnts;
        /// <summary>
        /// Raw symbols in table order; ParseSymbols keeps that order, so relocation symbol indexes
        /// line up with Symbols.
        /// </summary>
        private List<Elf64_Sym> m_elfSyms;
        private List<ElfEntryPoint> m_elfEntrys;

        public List<string> Needed { get; private set; }        // Section: .dynamic
        public List<string> Linkers { get; private set; }       // Segment: p_type = 0x3
        public List<Symbol> Symbols { get; private set; }       // From .dynsym, .symtab
        public List<Reloc> Relocs { get; private set; }         // .rel.dyn relocs
        public string SoName { get; private set; }              // .dynamic DT_SONAME
        public StringTable SectionNames { get; private set; }   // Section: .shstrtab, id = e_shstrndx
        public StringTable StrTable { get; private set; }       // Section: .dynstr

        public readonly bool IsElf64;
        public readonly bool IsElfBE;

        public ElfConstants.Machine Machine { get => (ElfConstants.Machine) m_elfHdr.e_machine; }
        public ElfConstants.EType EType { get => (ElfConstants.EType) m_elfHdr.e_type; }
        public ElfConstants.OSABI OsAbi { get => (ElfConstants.OSABI) m_elfHdr.e_ident.EI_OSABI; }

        public IEnumerable<ElfEntryPoint> EntryPoints { get => m_elfEntrys; }
        public IEnumerable<Elf64Phdr> Segments { get => m_elfSegms; }
        public IEnumerable<Elf64Shdr> Sections { get => m_elfSects; }

        // Set during loading
        public bool ETypeCorrupted { get; private set; }
        public List<Exception> LoadingErrors { get; private set; }
        public bool LoadSuccess { get; private set; }

        private BSwapper Swap;
        /// <summary>
        /// The three overloads route every multi-byte field through the BSwapper built from IsElfBE
        /// in the constructor; single bytes such as st_info are not passed through it.
        /// </summary>
        internal UInt16 BSwap(UInt16 v) => Swap.Bswap(v);
        internal UInt32 BSwap(UInt32 v) => Swap.Bswap(v);
        internal UInt64 BSwap(UInt64 v) => Swap.Bswap(v);

        /// <summary>
        /// Reads the class-sized header in one block and unmarshals the ident bytes and the header
        /// fields from that same buffer. The stream has to be positioned at the header start before
        /// the call.
        /// </summary>
        private void ReadHeader(BinaryReader br)
        {
            int hdrSize = IsElf64 ? Elf64_Ehdr.SizeOf() : Elf32_Ehdr.SizeOf();
            var bytes = br.ReadBytes(hdrSize);

            m_elfHdr.e_ident = BinaryReaderExt.UnmarshallFast<Elf_Ident>(bytes);
            if(IsElf64 == false)
            {
                var e32 = BinaryReaderExt.UnmarshallFast<Elf32_Ehdr>(bytes);
                m_elfHdr.e_type = BSwap(e32.e_type);
                m_elfHdr.e_machine = BSwap(e32.e_machine);
                m_elfHdr.e_version = BSwap(e32.e_version);
                m_elfHdr.e_entry = BSwap(e32.e_entry);
                m_elfHdr.e_phoff = BSwap(e32.e_phoff);
                m_elfHdr.e_shoff = BSwap(e32.e_shoff);
                m_elfHdr.e_flags = BSwap(e32.e_flags);
                m_elfHdr.e_ehsize = BSwap(e32.e_ehsize);
                m_elfHdr.e_phentsize = BSwap(e32.e_phentsize);
                m_elfHdr.e_phnum = BSwap(e32.e_phnum);
                m_elfHdr.e_shentsize = BSwap(e32.e_shentsize);
                m_elfHdr.e_shnum = BSwap(e32.e_shnum);
                m_elfHdr.e_shstrndx = BSwap(e32.e_shstrndx);
            }
            else
            {
                var e64 = BinaryReaderExt.UnmarshallFast<Elf64_Ehdr>(bytes);
                m_elfHdr.e_type = BSwap(e64.e_type);
                m_elfHdr.e_machine = BSwap(e64.e_machine);
                m_elfHdr.e_version = BSwap(e64.e_version);
                m_elfHdr.e_entry = BSwap(e64.e_entry);
                m_elfHdr.e_phoff = BSwap(e64.e_phoff);
                m_elfHdr.e_shoff = BSwap(e64.e_shoff);
                m_elfHdr.e_flags = BSwap(e64.e_flags);
                m_elfHdr.e_ehsize = BSwap(e64.e_ehsize);
                m_elfHdr.e_phentsize = BSwap(e64.e_phentsize);
                m_elfHdr.e_phnum = BSwap(e64.e_phnum);
                m_elfHdr.e_shentsize = BSwap(e64.e_shentsize);
                m_elfHdr.e_shnum = BSwap(e64.e_shnum);
                m_elfHdr.e_shstrndx = BSwap(e64.e_shstrndx);
            }
        }

        /// <summary>
        /// Leaves the list empty when the header has no program headers or the table offset is
        /// zero, negative or past the end of the file. A seek that lands elsewhere throws, and Load
        /// records that exception.
        /// </summary>
        private void ReadProgramHeaders()
        {
            m_elfSegms = new List<Elf64Phdr>();

            ushort phNum = m_elfHdr.e_phnum;
            long phOffs = (long)m_elfHdr.e_phoff;

            // e_phoff is unsigned, so a value above long.MaxValue turns negative in the cast and
            // fails the phOffs <= 0 test.
            if (phNum == 0 || phOffs <= 0 || phOffs >= FileSize)
                return;

            if (Reader.BaseStream.Seek(phOffs, SeekOrigin.Begin) != phOffs)
                throw new Exception("Segments outside file");

            var hdrSize = IsElf64 ? Elf64_Phdr.SizeOf() : Elf32_Phdr.SizeOf();

            // Headers are read back to back at the class entry size, so each ReadBytes continues
            // from where the previous one stopped.
            for (uint i = 0; i < phNum; i++)
            {
                var tmpSegm = new Elf64Phdr();
                var bytes = Reader.ReadBytes(hdrSize);

                if (!IsElf64)   // 32-bit
                {
                    var head = BinaryReaderExt.UnmarshallFast<Elf32_Phdr>(bytes);
                    tmpSegm.H.p_type = BSwap(head.p_type);
                    tmpSegm.H.p_offset = BSwap(head.p_offset);
                    tmpSegm.H.p_vaddr = BSwap(head.p_vaddr);
                    tmpSegm.H.p_paddr = BSwap(head.p_paddr);
                    tmpSegm.H.p_filesz = BSwap(head.p_filesz);
                    tmpSegm.H.p_memsz = BSwap(head.p_memsz);
                    tmpSegm.H.p_flags = BSwap(head.p_flags);
                    tmpSegm.H.p_align = BSwap(head.p_align);
                }
                else
                {
                    var head = BinaryReaderExt.UnmarshallFast<Elf64_Phdr>(bytes);
                    tmpSegm.H.p_type = BSwap(head.p_type);
                    tmpSegm.H.p_offset = BSwap(head.p_offset);
                    tmpSegm.H.p_vaddr = BSwap(head.p_vaddr);
                    tmpSegm.H.p_paddr = BSwap(head.p_paddr);
                    tmpSegm.H.p_filesz = BSwap(head.p_filesz);
                    tmpSegm.H.p_memsz = BSwap(head.p_memsz);
                    tmpSegm.H.p_flags = BSwap(head.p_flags);
                    tmpSegm.H.p_align = BSwap(head.p_align);
                }
                // A segment whose data would start past the end of the file is kept but flagged;
                // segments with no file bytes, such as pure memory ones, are never flagged.
                if ((long)tmpSegm.H.p_offset >= FileSize && tmpSegm.H.p_filesz != 0)
                    tmpSegm.IsCorrupted = true;

                m_elfSegms.Add(tmpSegm);
            }
        }

        /// <summary>
        /// Reads every section header and then names each one from the section-name string table.
        /// When the whole header table doesn't fit inside the file, no section is read and
        /// SectionNames stays null.
        /// </summary>
        private void ReadSectionHeaders()
        {
            m_elfSects = new List<Elf64Shdr>();

            uint sNum = m_elfHdr.e_shnum;
            long sOffs = (long)m_elfHdr.e_shoff;

            if (sNum == 0 || sOffs <= 0 || sOffs >= FileSize)
                return;

            var hdrSize = IsElf64 ? Elf64_Shdr.SizeOf() : Elf32_Shdr.SizeOf();
            // Total table size, for example 30 headers of 64 bytes give 1920 bytes; if e_shoff +
            // 1920 goes past FileSize the method returns before reading.
            var size = hdrSize * sNum;

            if (size >= FileSize || (sOffs + size) > FileSize)
                return;

            if (Reader.BaseStream.Seek(sOffs, SeekOrigin.Begin) != sOffs)
                throw new Exception("Sections outside file");

            for (uint i = 0; i < sNum; i++)
            {
                var tmpSect = new Elf64Shdr();
                var bytes = Reader.ReadBytes(hdrSize);
                if (!IsElf64)   // 32-bit
                {
                    var head = BinaryReaderExt.UnmarshallFast<Elf32_Shdr>(bytes);
                    tmpSect.H.sh_name = BSwap(head.sh_name);
                    tmpSect.H.sh_type = BSwap(head.sh_type);
                    tmpSect.H.sh_flags = BSwap(head.sh_flags);
                    tmpSect.H.sh_addr = BSwap(head.sh_addr);
                    tmpSect.H.sh_offset = BSwap(head.sh_offset);
                    tmpSect.H.sh_size = BSwap(head.sh_size);
                    tmpSect.H.sh_link = BSwap(head.sh_link);
                    tmpSect.H.sh_info = BSwap(head.sh_info);
                    tmpSect.H.sh_addralign = BSwap(head.sh_addralign);
                    tmpSect.H.sh_entsize = BSwap(head.sh_entsize);
                }
                else
                {
                    var head = BinaryReaderExt.UnmarshallFast<Elf64_Shdr>(bytes);
                    tmpSect.H.sh_name = BSwap(head.sh_name);
                    tmpSect.H.sh_type = BSwap(head.sh_type);
                    tmpSect.H.sh_flags = BSwap(head.sh_flags);
                    tmpSect.H.sh_addr = BSwap(head.sh_addr);
                    tmpSect.H.sh_offset = BSwap(head.sh_offset);
                    tmpSect.H.sh_size = BSwap(head.sh_size);
                    tmpSect.H.sh_link = BSwap(head.sh_link);
                    tmpSect.H.sh_info = BSwap(head.sh_info);
                    tmpSect.H.sh_addralign = BSwap(head.sh_addralign);
                    tmpSect.H.sh_entsize = BSwap(head.sh_entsize);
                }
                // Same rule as for segments: only sections that claim bytes beyond the end of the
                // file are flagged.
                if ((long)tmpSect.H.sh_offset >= FileSize && tmpSect.H.sh_size != 0)
                    tmpSect.IsCorrupted = true;

                m_elfSects.Add(tmpSect);
            }

            // Index 0 or an index outside the list means there is no name table; sections then
            // keep their default names.
            var sstrndx = m_elfHdr.e_shstrndx;
            if (sstrndx == 0 || sstrndx >= sNum)
                return;

            var nSec = m_elfSects[sstrndx];

            var stblOffs = (long) nSec.H.sh_offset;
            var stblSize = (long) nSec.H.sh_size;

            // The name table must lie fully inside the file and be at most 32768 bytes; otherwise
            // names are not resolved.
            if (stblOffs <= 0 || stblOffs >= FileSize || stblSize <= 0 || stblSize > 32768 || (stblOffs + stblSize) > FileSize)
                return;

            if (stblSize > Int32.MaxValue - 2)
                return;

            int rSize;
            if ((stblOffs + stblSize) > FileSize)
                rSize = (int) (FileSize - stblOffs);
            else
                rSize = (int) stblSize;

            // The table is created with room for one extra byte, which is set to zero here so a
            // name scan always meets a terminator.
            SectionNames = new StringTable(rSize, 1, (int) stblSize);
            SectionNames.Content[stblSize] = 0;

            // A failed seek or a short read keeps the table but flags it; names are then still
            // built from whatever bytes it holds.
            if (Reader.BaseStream.Seek(stblOffs, SeekOrigin.Begin) != stblOffs)
            {
                SectionNames.IsCorrupted = true;
            }
            else if (Reader.BaseStream.Read(SectionNames.Content, 0, rSize) != rSize)
            {
                SectionNames.IsCorrupted = true;
            }

            foreach (var s in m_elfSects)
            {
                // sh_name is a byte offset into the name table; an offset at or past its length
                // leaves that section unnamed.
                var idx = s.H.sh_name;
                if (idx >= SectionNames.Length)
                    continue;

                int end = (int)idx;
                // Scans to the next NUL or to the end of the table, for example offset 11 in
                // "\0.text\0.data\0" stops at index 16 and gives ".data".
                while (end < SectionNames.Length && SectionNames.Content[end] != 0)
                    end++;

                s.Name = Encoding.UTF8.GetString(SectionNames.Content, (int)idx, end - (int)idx);
            }
        }

        /// <summary>
        /// Uses the first PT_DYNAMIC segment only. A missing or flagged segment, or one smaller
        /// than a single entry, leaves the list empty.
        /// </summary>
        private void ReadDynamicEntries()
        {
            m_elfDynEnts = new List<Elf64_Dyn>();

            var segm = m_elfSegms.Where(x => x.PType == PT.PT_DYNAMIC).FirstOrDefault();
            if (segm == null || segm.IsCorrupted)
                return;

            long offs = (long)segm.H.p_offset;
            long size = (long)segm.H.p_filesz;

            var entrySize = IsElf64 ? Elf64_Dyn.SizeOf() : Elf32_Dyn.SizeOf();

            // The segment has to start inside the file, hold at least one entry and end no later
            // than FileSize.
            if (offs <= 0 || offs >= FileSize || size < entrySize || size >= FileSize || (offs + size) > FileSize)
                return;

            if (Reader.BaseStream.Seek(offs, SeekOrigin.Begin) != offs)
                throw new Exception("Can't seek to dyn");

            long endOffs = offs + size;
            // Steps one entry at a time; the check below stops before reading a partial entry when
            // the segment size isn't a multiple of the entry size.
            for (long o = offs; o < endOffs; o += entrySize)
            {
                if (o + entrySize > endOffs)        // Shouldn't happen, but why not
                    break;

                var bytes = Reader.ReadBytes(entrySize);
                if (bytes.Length != entrySize)
                    throw new Exception("Failed reading dyn entry");

                var dyn = new Elf64_Dyn();
                if (!IsElf64)
                {
                    // In the 32-bit form the tag and value are 4-byte words at offsets 0 and 4;
                    // the 64-bit form uses 8-byte words at 0 and 8.
                    dyn.d_tag = (int)BSwap(BitConverter.ToUInt32(bytes, 0));
                    dyn.d_un_val_ptr = BSwap(BitConverter.ToUInt32(bytes, 4));
                }
                else
                {
                    dyn.d_tag = (long)BSwap(BitConverter.ToUInt64(bytes, 0));
                    dyn.d_un_val_ptr = BSwap(BitConverter.ToUInt64(bytes, 8));
                }
                // DT_NULL closes the dynamic array, so anything after it is ignored and the
                // terminator itself is not stored.
                if (dyn.d_tag == (long) DT.DT_NULL)
                    break;

                m_elfDynEnts.Add(dyn);
            }
        }

        /// <summary>
        /// Returns the first segment whose memory range [p_vaddr, p_vaddr + p_memsz) contains vaddr
        /// and whose file offset lies inside the file, or null.
        /// </summary>
        public Elf64Phdr FindSegment(UInt64 vaddr)
        {
            foreach (var s in m_elfSegms)
            {
                if (vaddr >= s.H.p_vaddr && vaddr < (s.H.p_vaddr + s.H.p_memsz) && (long) s.H.p_offset < FileSize)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Maps a virtual address to a file offset through the first containing segment that has
        /// file bytes for it, and returns -1 when none matches. For a segment at vaddr 0x400000,
        /// offset 0x1000, filesz 0x200 and memsz 0x300, address 0x400100 gives 0x1100, while
        /// 0x400250 lies in memory only and is skipped.
        /// </summary>
        public Int64 AddrToOffs(UInt64 addr)
        {
            foreach (var s in m_elfSegms)
            {
                if (addr < s.H.p_vaddr || addr >= (s.H.p_vaddr + s.H.p_memsz) || (long) s.H.p_offset >= FileSize)
                    continue;

                long maxLen = FileSize - (long) s.H.p_offset;
                // The usable length is the smaller of memsz and filesz, cut again to what remains
                // in the file after p_offset.
                long segSize = (long) Math.Min(s.H.p_memsz, s.H.p_filesz);
                if (segSize > maxLen)
                    segSize = maxLen;

                long dataOffs = (long)(addr - s.H.p_vaddr);
                if (dataOffs >= segSize)
                    continue;

                return (long)s.H.p_offset + dataOffs;
            }
            return -1;
        }

        /// <summary>
        /// Writes the value of the first entry with the given tag; returns false and leaves pvalue
        /// at 0 when the tag is absent.
        /// </summary>
        public bool GetDynEntry(DT tag, out UInt64 pvalue)
        {
            pvalue = 0;

            if (m_elfDynEnts.Count == 0)
                return false;

            for (int i = 0; i < m_elfDynEnts.Count; i++)
            {
                if (m_elfDynEnts[i].d_tag != (uint) tag)
                    continue;

                pvalue = m_elfDynEnts[i].d_un_val_ptr;
                return true;
            }
            return false;
        }

        private (UInt64, int) ApplyRelocs_386(List<Reloc> relocs, UInt64 addr, UInt64 value)
        {
            return (value, relocs.Count);
        }

        /// <summary>
        /// Folds the relocations of one group into a value read from the file at addr, in the order
        /// the group was sorted.
        /// </summary>
        private (UInt64, int) ApplyRelocs_X86_64(List<Reloc> relocs, UInt64 addr, UInt64 value)
        {
            int performed = 0;
            foreach(var r in relocs)
            {
                /// not 0 - means it doesn't refers to passed address, relocated_section + offs
                if ((byte)(r.Address - addr) != 0 || r.Symbol != null && r.Symbol.Type != ELF32_ST_TYPE.STT_NOTYPE)
                {
                    performed++;
                    continue;
                }

                var resultAbsAddr = value;

                // R_386_32 adds the addend to the full value, R_386_RELATIVE replaces it with the
                // addend, and the other two cases change only the low 32 bits. For example value
                // 0x1FFFFFFF0 with addend 0x20 gives low bits 0x10 with the upper word kept, so
                // 0x100000010.
                switch((RelocType) r.RelocType)
                {
                    case RelocType.R_386_32:
                        resultAbsAddr += r.Addend;
                        break;

                    case RelocType.R_386_PC32:
                    {
                        // PC32 first makes the value relative to the slot address, then adds the
                        // addend in the low 32 bits the same way as below.
                        resultAbsAddr -= addr;

                        uint newVal = (uint)r.Addend + (uint)resultAbsAddr;
                        resultAbsAddr = (resultAbsAddr & 0xFFFFFFFF00000000) | newVal;
                        break;
                    }

                    case RelocType.R_386_RELATIVE:
                        resultAbsAddr = r.Addend;
                        break;

                    case RelocType.R_386_JMP_SLOT:
                    case RelocType.R_386_GLOB_DAT:
                    {
                        uint newVal = (uint)r.Addend + (uint)resultAbsAddr;
                        resultAbsAddr = (resultAbsAddr & 0xFFFFFFFF00000000) | newVal;
                        break;
                    }
                }

                value = resultAbsAddr;
            }
            return (value, performed);
        }

        private (UInt64, int) ApplyRelocs_AARCH64(List<Reloc> relocs, UInt64 addr, UInt64 value)
        {
            int performed = 0;
            foreach (var r in relocs)
            {
                /// not 0 - means it doesn't refers to passed address, relocated_section + offs
                if ((byte)(r.Address - addr) != 0 || r.Symbol != null && r.Symbol.Type != ELF32_ST_TYPE.STT_NOTYPE)
                {
                    performed++;
                    continue;
                }

                var resultAbsAddr = value;

                // GLOB_DAT, JUMP_SLOT and RELATIVE all add the addend to the value; every other
                // type leaves it as it is.
                switch ((RelocType_AARCH64) r.RelocType)
                {
                    case RelocType_AARCH64.R_AARCH64_GLOB_DAT:
                    case RelocType_AARCH64.R_AARCH64_JUMP_SLOT:
                    case RelocType_AARCH64.R_AARCH64_RELATIVE:
                    {
                        resultAbsAddr += r.Addend;
                        break;
                    }
                }

                value = resultAbsAddr;
            }
            return (value, performed);
        }

        private (UInt64, int) ApplyRelocs_Unsupported(List<Reloc> relocs, UInt64 addr, UInt64 value)
        {            
            return (value, relocs.Count);
        }

        /// <summary>
        /// Looks up relocations for the 8-byte-aligned slot containing addr and hands them to the
        /// machine-specific routine. For example addr 0x601013 uses the group stored under
        /// 0x601010. With no group, the value comes back unchanged with a count of 0.
        /// </summary>
        private (UInt64, int) ApplySimpleRelocs(Dictionary<UInt64, List<Reloc>> relocs, UInt64 addr, UInt64 value)
        {
            var saddr = addr & ~7UL;

            if (!relocs.TryGetValue(saddr, out var relocsa) || relocsa.Count == 0)
                return (value, 0);

            // EM_MIPS and every machine not listed take the unsupported routine.
            switch (Machine)
            {
                case ElfConstants.Machine.EM_386:
                case ElfConstants.Machine.EM_486:
                    return ApplyRelocs_386(relocsa, addr, value);
                case ElfConstants.Machine.EM_X86_64:
                    return ApplyRelocs_X86_64(relocsa, addr, value);
                case ElfConstants.Machine.EM_AARCH64:
                    return ApplyRelocs_AARCH64(relocsa, addr, value);
                case ElfConstants.Machine.EM_MIPS:
                default:
                    return ApplyRelocs_Unsupported(relocsa, addr, value);
            }
        }

        /// <summary>
        /// Collects entry points from e_entry, DT_INIT and DT_FINI, and every pointer in the init
        /// and fini arrays. It reads Relocs, so it must run after ReadRelocs.
        /// </summary>
        private void ReadEntryPoints()
        {
            // Groups relocations by 8-byte-aligned address and sorts each group by address; these
            // are the keys ApplySimpleRelocs looks up.
            var relRelocs = Relocs.GroupBy(x => x.Address & ~7UL).
                ToDictionary(x => x.Key, x => x.OrderBy(y => y.Address).ToList());

            m_elfEntrys = new List<ElfEntryPoint>();

            // A zero e_entry adds no direct entry; a non-zero one is kept even when AddrToOffs
            // returns -1 for it.
            if (m_elfHdr.e_entry != 0)
            {
                var entry = new ElfEntryPoint()
                {
                    Addr = m_elfHdr.e_entry,
                    Offs = AddrToOffs(m_elfHdr.e_entry),
                    Type = ElfEPType.ELF_EPT_DIRECT
                };
                m_elfEntrys.Add(entry);
            }

            if (m_elfDynEnts.Count > 0)
            {
                var ids = new DT[] { DT.DT_INIT, DT.DT_FINI };
                var types = new ElfEPType[] { ElfEPType.ELF_EPT_INIT, ElfEPType.ELF_EPT_FINI };
                for (int i = 0; i < ids.Length; i++)
                {
                    // Index i pairs each tag with its entry type, so the ids and types arrays must
                    // stay in the same order.
                    if (!GetDynEntry(ids[i], out var dAddr) || dAddr == 0)
                        continue;

                    var entry = new ElfEntryPoint()
                    {
                        Addr = dAddr,
                        Offs = AddrToOffs(dAddr),
                        Type = types[i]
                    };
                    m_elfEntrys.Add(entry);
                }
            }

            if (m_elfDynEnts.Count > 0)
            {
                var ids = new DT[] { DT.DT_INIT_ARRAY, DT.DT_FINI_ARRAY };
                var szs = new DT[] { DT.DT_INIT_ARRAYSZ, DT.DT_FINI_ARRAYSZ };
                var types = new ElfEPType[] { ElfEPType.ELF_EPT_INIT_ARRAY, ElfEPType.ELF_EPT_FINI_ARRAY };
                var ptrSz = (ulong) (IsElf64 ? 8 : 4);
                for (int i = 0; i < ids.Length; i++)
                {
                    if (!GetDynEntry(ids[i], out var dAddr) || dAddr == 0)
                        continue;

                    // The array size is in bytes and must cover at least one pointer; for example
                    // DT_INIT_ARRAYSZ of 24 in a 64-bit file walks 3 pointers.
                    if (!GetDynEntry(szs[i], out var dSize) || dSize < ptrSz)
                        continue;

                    long fOffs = AddrToOffs(dAddr);
                    // The array is read from its file offset; an address that maps to no file
                    // byte, or a failed seek, skips that array.
                    if (fOffs <= 0 || fOffs != Reader.BaseStream.Seek(fOffs, SeekOrigin.Begin))
                        continue;

                    ulong eAddr = dAddr + dSize;

                    ulong curAddr = dAddr;
                    while (curAddr < eAddr)
                    {
                        // Each read moves on one pointer; AddrToOffs and ApplySimpleRelocs don't
                        // touch Reader, so the reads stay sequential.
                        ulong cAddr = 0;
                        if (!IsElf64)
                            cAddr = BSwap(Reader.ReadUInt32());
                        else
                            cAddr = BSwap(Reader.ReadUInt64());

                        var (tAddr, rps) = ApplySimpleRelocs(relRelocs, curAddr, cAddr);
                        cAddr = tAddr;

                        // In a 32-bit file only the low 32 bits are tested, so 0xFFFFFFFF counts
                        // as all-ones.
                        var isMinusOne = (IsElf64 ? cAddr == UInt64.MaxValue : (uint)cAddr == UInt32.MaxValue);
                        // Zero and all-ones values are dropped unless the relocation step reported
                        // a count, in which case the slot is recorded with HaveReloc set.
                        if (rps != 0 || (cAddr != 0 && !isMinusOne))
                        {
                            var entry = new ElfEntryPoint()
                            {
                                Addr = cAddr,
                                Offs = AddrToOffs(cAddr),
                                Type = types[i],
                                HaveReloc = rps > 0
                            };
                            m_elfEntrys.Add(entry);
                        }
                        curAddr += ptrSz;
                    }
                }
            }
        }

        /// <summary>
        /// Reports the dynamic string table as a file offset and size taken from DT_STRTAB and
        /// DT_STRSZ; the offset stays -1 when either entry is missing or zero, when the address has
        /// no file offset, or when the table would pass the end of the file.
        /// </summary>
        private void FindDynStringTable(out long strTblOffs, out long strTblSize)
        {
            strTblOffs = -1;
            strTblSize = 0;

            if (!GetDynEntry(DT.DT_STRTAB, out var dAddr) || dAddr == 0)
                return;

            var offs = AddrToOffs(dAddr);
            if (offs <= 0 || offs > FileSize)
                return;

            if (!GetDynEntry(DT.DT_STRSZ, out dAddr) || dAddr == 0)
                return;

            var size = (long)dAddr;
            if (size >= Int32.MaxValue || (offs + size) > FileSize)
                return;

            strTblOffs = offs;
            strTblSize = size;
        }

        /// <summary>
        /// Prefers the dynamic string table and falls back to the first SHT_STRTAB section that
        /// isn't the section-name table. StrTable is never null afterwards: it starts as an empty
        /// table and is replaced only when an offset passes the checks.
        /// </summary>
        private void ReadStringTable()
        {
            StrTable = new StringTable(0, 0, 0);

            long tblOffs = -1;
            long tblSize = 0;
            if (m_elfDynEnts.Count != 0)
                FindDynStringTable(out tblOffs, out tblSize);

            if (tblOffs < 0)
            {
                int shId = ( m_elfHdr.e_shstrndx != 0 && m_elfHdr.e_shstrndx < m_elfSects.Count
                              ? m_elfHdr.e_shstrndx : -1 );

                // The two-argument Where overload exposes each section's index, so the name table
                // at shId is skipped.
                var strSec = m_elfSects.Where((x, i) => (i != shId && x.SHType == SHT.SHT_STRTAB)).FirstOrDefault();
                if (strSec == null)
                    return;

                tblOffs = (long)strSec.H.sh_offset;
                tblSize = (long)strSec.H.sh_size;
            }

            if (tblOffs <= 0 || tblOffs > FileSize)
                return;

            if (tblSize > Int32.MaxValue - 2)
                return;

            int rSize;
            // A table that runs past the file is truncated, for example FileSize 1000 with offset
            // 900 and size 200 gives rSize 100.
            if ((tblOffs + tblSize) > FileSize)
                rSize = (int) (FileSize - tblOffs);
            else
                rSize = (int) tblSize;

            StrTable = new StringTable(rSize, 1, (int) tblSize);
            // Writes a terminating zero at rSize in the table created one byte larger, so lookups
            // in a truncated table still stop.
            StrTable.Content[rSize] = 0;

            if (Reader.BaseStream.Seek(tblOffs, SeekOrigin.Begin) != tblOffs)
            {
                StrTable.IsCorrupted = true;
                return;
            }
            // A read shorter than rSize flags the table but keeps the bytes that were read.
            if (rSize != Reader.BaseStream.Read(StrTable.Content, 0, StrTable.Length))
            {
                StrTable.IsCorrupted = true;
            }
        }

        /// <summary>
        /// Finds the dynamic symbol table through DT_SYMTAB and takes a symbol count from the hash
        /// table named by DT_HASH, or by DT_GNU_HASH when DT_HASH is absent.
        /// </summary>
        private void FindDynSymTable(BinaryReader br, out long symTblOffs, out uint numSyms)
        {
            symTblOffs = -1;
            numSyms = 0;

            bool gnuHash = false;
            if (!GetDynEntry(DT.DT_HASH, out var ptr) || ptr == 0)
            {
                if (!GetDynEntry(DT.DT_GNU_HASH, out ptr) || ptr == 0)
                    return;
                gnuHash = true;
            }

            var hTblOffs = AddrToOffs(ptr);
            if (hTblOffs <= 0 || hTblOffs >= FileSize)
                return;

            if (!GetDynEntry(DT.DT_SYMTAB, out ptr) || ptr == 0)
                return;

            var sTblOffs = AddrToOffs(ptr);
            if (sTblOffs <= 0 || sTblOffs >= FileSize)
                return;

            // A DT_HASH table begins with nbucket and nchain, and nchain equals the number of
            // symbol entries, so the second word is read; for DT_GNU_HASH the first word is read.
            var numEntriesOffs = hTblOffs + (gnuHash ? 0 : 4);
            if (numEntriesOffs == br.BaseStream.Seek(numEntriesOffs, SeekOrigin.Begin))
            {
                numSyms = BSwap(br.ReadUInt32());
            }
            // The offset is returned even when the count couldn't be read; numSyms is then 0 and
            // the caller takes the count from the section list.
            symTblOffs = sTblOffs;
        }

        /// <summary>
        /// Reads raw symbols from the dynamic table or, failing that, from the first SHT_SYMTAB
        /// section. The count is the larger of the hash-table count and the count that fits between
        /// the table start and the end of its enclosing section.
        /// </summary>
        private void ReadSymbolsTable()
        {
            m_elfSyms = new List<Elf64_Sym>();

            var symEntrySize = (uint) (IsElf64 ? Elf64_Sym.SizeOf() : Elf32_Sym.SizeOf());

            long symTblOffs = -1;
            uint numSyms = 0;
            if (m_elfDynEnts.Count != 0)
                FindDynSymTable(Reader, out symTblOffs, out numSyms);

            if (symTblOffs < 0)
            {
                numSyms = 0;
                var sec = m_elfSects.Where(x => x.SHType == SHT.SHT_SYMTAB).FirstOrDefault();
                if (sec == null || (long) sec.H.sh_offset >= FileSize)
                    return;

                symTblOffs = (long)sec.H.sh_offset;
            }

            if (symTblOffs < 0)
                return;

            uint numSectSyms = 0;
            foreach(var s in m_elfSects)
            {
                if ((ulong)symTblOffs >= s.H.sh_offset && (ulong)symTblOffs < (s.H.sh_offset + s.H.sh_size))
                {
                    // Counts whole entries from the table start to the end of the section holding
                    // it; for example a section at 0x200 of size 0x180 with 24-byte entries gives
                    // 16 symbols.
                    numSectSyms = (uint) ((ulong)((long)s.H.sh_size - (symTblOffs - (long)s.H.sh_offset)) / symEntrySize);
                    break;
                }
            }

            if (numSyms < numSectSyms)
                numSyms = numSectSyms;

            // No symbols are read when the count is 0, or when the table would exceed Int32 range
            // or pass the end of the file.
            if (numSyms == 0 || numSyms >= Int32.MaxValue)
                return;

            var symTblSize = numSyms * symEntrySize;
            if (symTblSize >= Int32.MaxValue || (symTblOffs + symTblSize) > FileSize)
                return;

            if (symTblOffs != Reader.BaseStream.Seek(symTblOffs, SeekOrigin.Begin))
                throw new Exception("Can't seek to symbols table");

            for (uint i = 0; i < numSyms; i++)
            {
                var bytes = Reader.ReadBytes((int)symEntrySize);

                var sym = new Elf64_Sym();
                if (!IsElf64)
                {
                    var head = BinaryReaderExt.UnmarshallFast<Elf32_Sym>(bytes);
                    sym.st_name = BSwap(head.st_name);
                    // st_info and st_other are single bytes, so they are copied without byte
                    // swapping.
                    sym.st_info = head.st_info;
                    sym.st_other = head.st_other;
                    sym.st_shndx = BSwap(head.st_shndx);
                    sym.st_value = BSwap(head.st_value);
                    sym.st_size = BSwap(head.st_size);
                }
                else
                {
                    var head = BinaryReaderExt.UnmarshallFast<Elf64_Sym>(bytes);
                    sym.st_name = BSwap(head.st_name);
                    sym.st_info = head.st_info;
                    sym.st_other = head.st_other;
                    sym.st_shndx = BSwap(head.st_shndx);
                    sym.st_value = BSwap(head.st_value);
                    sym.st_size = BSwap(head.st_size);
                }
                m_elfSyms.Add(sym);
            }
        }

        /// <summary>
        /// Returns the NUL-terminated UTF-8 string at offset in StrTable, or the
        /// "&lt;#CORRUPTED#&gt;" marker when the offset lies at or past its length.
        /// </summary>
        private string GetStringFromTable(UInt64 offset)
        {
            if (offset >= (ulong)StrTable.Length)
                return "<#CORRUPTED#>";

            var idx = (int)offset;
            int end = idx;
            while (end < StrTable.Length && StrTable.Content[end] != 0)
                end++;

            return Encoding.UTF8.GetString(StrTable.Content, idx, end - idx);
        }

        private void ReadNeeded()
        {
            Needed = new List<string>();
            if (m_elfDynEnts.Count == 0)
                return;

            // Each DT_NEEDED value is a StrTable offset; entries keep dynamic-array order, and
            // out-of-range offsets become the corrupted marker.
            var neededEnts = m_elfDynEnts.Where(x => x.d_tag == (long) DT.DT_NEEDED);
            foreach (var e in neededEnts)
                Needed.Add(GetStringFromTable(e.d_un_val_ptr));
        }

        /// <summary>
        /// Adds one string per PT_INTERP segment, in segment order. A flagged segment, a size of 0
        /// or over 32767 bytes, or an address with no file offset adds the corrupted marker
        /// instead.
        /// </summary>
        private void ReadLinkers()
        {
            Linkers = new List<string>();

            var interpSegs = m_elfSegms.Where(x => x.PType == PT.PT_INTERP);
            foreach (var seg in interpSegs)
            {
                if (seg.IsCorrupted || seg.H.p_filesz > 32767 || seg.H.p_filesz == 0)
                {
                    Linkers.Add("<#CORRUPTED#>");
                    continue;
                }

                // The path is found by mapping p_vaddr through AddrToOffs and not by using
                // p_offset directly.
                var offs = AddrToOffs(seg.H.p_vaddr);
                if (offs < 0 || Reader.BaseStream.Seek(offs, SeekOrigin.Begin) != offs)
                {
                    Linkers.Add("<#CORRUPTED#>");
                    continue;
                }

                var b = Reader.ReadBytes((int) seg.H.p_filesz);
                int sz = b.Length;
                // Trailing NUL bytes are trimmed, so a stored path ending in a terminator converts
                // without it.
                while (sz > 0 && b[sz - 1] == 0)
                    sz--;
                Linkers.Add(Encoding.UTF8.GetString(b, 0, sz));
            }
        }

        /// <summary>
        /// Turns raw symbols into Symbol objects in the same order, which keeps relocation symbol
        /// indexes valid.
        /// </summary>
        private void ParseSymbols()
        {
            Symbols = new List<Symbol>();

            foreach (var s in m_elfSyms)
            {
                var name = GetStringFromTable(s.st_name);

                var sym = new Symbol()
                {
                    Name = name,
                    Value = s.st_value,
                    Size = s.st_size,
                    Bind = (ELF32_ST_BIND) ((s.st_info & 0xF0) >> 4),
                    Type = (ELF32_ST_TYPE) (s.st_info & 0x0F),
                    Index = s.st_shndx
                };
                Symbols.Add(sym);
            }
        }

        /// <summary>
        /// SoName stays null when DT_SONAME is missing or its offset is 0; otherwise it is looked
        /// up in StrTable.
        /// </summary>
        private void ReadSoName()
        {
            SoName = null;

            if (!GetDynEntry(DT.DT_SONAME, out var soNameOffs) || soNameOffs == 0)
                return;

            SoName = GetStringFromTable(soNameOffs);
        }

        /// <summary>
        /// Reads relocation entries at a file offset and appends them to Relocs; ptr is -1 when
        /// AddrToOffs found no mapping, and such a table is skipped. It looks symbols up in
        /// Symbols, so ParseSymbols has to run first.
        /// </summary>
        private void ReadReloc(int entrySize, int tableSize, long ptr)
        {
            // Entries smaller than the REL form of this class are rejected; larger entries are
            // read as RELA and carry an addend.
            var minSize = IsElf64 ? 16 : 8;
            if (entrySize < minSize)
                return;

            if (ptr < 0 || (ptr + tableSize) > FileSize)
                return;

            if (Reader.BaseStream.Seek(ptr, SeekOrigin.Begin) != ptr)
                return;

            for (long o = ptr; o < ptr + tableSize; o += entrySize)
            {
                var bytes = Reader.ReadBytes(entrySize);

                UInt64 addr;
                UInt64 addend = 0;
                UInt32 sym;
                UInt32 type;
                if (!IsElf64)
                {
                    addr = BSwap(BitConverter.ToUInt32(bytes, 0));
                    var rto = BSwap(BitConverter.ToUInt32(bytes, 4));
                    if (entrySize > 8)
                        addend = BSwap(BitConverter.ToUInt32(bytes, 8));

                    // The 32-bit r_info keeps the symbol index in the upper 24 bits and the type
                    // in the low 8, for example 0x00000507 gives symbol 5 and type 7.
                    sym = rto >> 8;
                    type = rto & 0xFF;
                }
                else
                {
                    addr = BSwap(BitConverter.ToUInt64(bytes, 0));
                    var rto = BSwap(BitConverter.ToUInt64(bytes, 8));
                    if (entrySize > 16)
                        addend = BSwap(BitConverter.ToUInt64(bytes, 16));

                    // The 64-bit r_info splits evenly: 0x0000000500000007 gives symbol 5 and type
                    // 7.
                    sym = (uint) (rto >> 32);
                    type = (uint) (rto & 0xFFFFFFFF);
                }

                // An index past the end of Symbols leaves Symbol null instead of throwing.
                var symIdx = sym < (ulong) Symbols.Count ? (int) sym : -1;
                var rel = new Reloc()
                {
                    Address = addr,
                    Addend = addend,
                    RelocType = type,
                    Symbol = symIdx >= 0 ? Symbols[symIdx] : null
                };
                Relocs.Add(rel);
            }
        }

        /// <summary>
        /// Reads one REL or RELA table, which needs its address, entry size and byte size from the
        /// dynamic array, all present and non-zero.
        /// </summary>
        private void ReadRel(DT rl, DT ent, DT sz)
        {
            if (!GetDynEntry(rl, out var relRel) || relRel == 0)
                return;

            if (!GetDynEntry(ent, out var relEnt) || relEnt == 0)
                return;

            if (!GetDynEntry(sz, out var relSz) || relSz == 0)
                return;

            // Caps the entry size at 128 bytes and the table size at Int32 range before the casts
            // below.
            if (relEnt > 128 || relSz > Int32.MaxValue)
                return;

            var offs = AddrToOffs(relRel);

            ReadReloc((int) relEnt, (int) relSz, offs);
        }

        private void ReadPltRel()
        {
            if (!GetDynEntry(DT.DT_JMPREL, out var pltRel) || pltRel == 0)
                return;

            if (!GetDynEntry(DT.DT_PLTREL, out var pltType) || pltType == 0)
                return;

            if (!GetDynEntry(DT.DT_PLTRELSZ, out var pltRelSz) || pltRelSz == 0)
                return;

            if (pltRelSz > Int32.MaxValue)
                return;

            // DT_PLTREL tells whether PLT entries are RELA or REL; the sizes are the standard
            // entry sizes for each class, and any other value skips the table.
            int eSz;
            switch ((int) pltType)
            {
                case (int) DT.DT_RELA:
                    eSz = IsElf64 ? 24 : 12;
                    break;
                case (int) DT.DT_REL:
                    eSz = IsElf64 ? 16 : 8;
                    break;
                default:
                    return;
            }

            var offs = AddrToOffs(pltRel);
            ReadReloc(eSz, (int) pltRelSz, offs);
        }

        /// <summary>
        /// Fills Relocs in a fixed order: PLT relocations, then DT_REL, then DT_RELA, all appended
        /// to the same list.
        /// </summary>
        private void ReadRelocs()
        {
            Relocs = new List<Reloc>();

            ReadPltRel();
            ReadRel(DT.DT_REL, DT.DT_RELENT, DT.DT_RELSZ);
            ReadRel(DT.DT_RELA, DT.DT_RELAENT, DT.DT_RELASZ);
        }

        /// <summary>
        /// Fixes class and byte order before any read and builds the BSwapper that every BSwap call
        /// uses. All list properties are created empty here, so they are non-null even when Load
        /// stops early; SectionNames and StrTable are set only by their readers.
        /// </summary>
        internal ElfFile(Stream file, bool isBE, bool is64, bool leaveOpen)
              : base(file, leaveOpen)
        {
            ElfInspector.ElfStructs.ElfConstants.Check();

            IsElfBE = isBE;
            IsElf64 = is64;

            LoadingErrors = new List<Exception>();
            LoadSuccess = false;

            // Left as they are when loading stops early
            m_elfSegms = new List<Elf64Phdr>();
            m_elfSects = new List<Elf64Shdr>();
            m_elfDynEnts = new List<Elf64_Dyn>();
            m_elfSyms = new List<Elf64_Sym>();
            m_elfEntrys = new List<ElfEntryPoint>();
            Needed = new List<string>();
            Linkers = new List<string>();
            Symbols = new List<Symbol>();
            Relocs = new List<Reloc>();

            Swap = new BSwapper(IsElfBE);
        }

        /// <summary>
        /// Runs the readers in order; each later step depends on state set by earlier ones, so
        /// reordering breaks them. Any exception stops loading, goes into LoadingErrors and leaves
        /// LoadSuccess false, with the parts read so far kept.
        /// </summary>
        protected override void Load()
        {
            try
            {
                LoadSuccess = false;

                ReadHeader(Reader);

                var et = (ElfConstants.EType)m_elfHdr.e_type;
                // An e_type outside ET_REL to ET_CORE only sets ETypeCorrupted; parsing carries
                // on.
                if (et >= ElfConstants.EType.ET_REL && et <= ElfConstants.EType.ET_CORE)
                {
                    ETypeCorrupted = false;
                }
                else
                {
                    ETypeCorrupted = true;
                }

                ReadProgramHeaders();
                ReadSectionHeaders();

                // Rest are dynamic ELFs related
                ReadDynamicEntries();
                ReadStringTable();
                ReadSymbolsTable();
                ReadLinkers();
                ReadSoName();
                ReadNeeded();               // Loaded dynamic libs
                ParseSymbols();             // Symbol names
                ReadRelocs();               // .rel.dyn (.rela.plt) - thunk names
                ReadEntryPoints();          // Addendas: Should be after symbols and relative relocs

                LoadSuccess = true;
            }
            catch (Exception e)
            {
                LoadingErrors.Add(e);       // Keep it
            }
        }

        public override string ToString()
        {
            // SoName is null for files without DT_SONAME and then appears as empty quotes.
            return $"{EType} '{SoName}' for {Machine} ({(IsElf64 ? "x64" : "x32")}, {(IsElfBE ? "BE" : "LE")}, ABI {OsAbi})";
        }
    }
}
