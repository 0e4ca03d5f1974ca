using ElfInspector;
using Xunit;
using static ElfInspector.ElfStructs.ElfConstants;

namespace Security.Tests
{
    public class ElfTests
    {
        static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

        // The framework hands the stream over wherever its recogniser left it (after the 4-byte magic).
        static ElfFile? Load(byte[] bytes) => new ElfParser().LoadFromStream(new MemoryStream(bytes) { Position = 4 }, false);

        // Entry points as CALRIVIO.Parsers.Linux reports them: type, file offset and the section holding it.
        static string[] Entries(ElfFile elf) => elf.EntryPoints
            .Select(e => $"{e.Type}:{e.Offs:x}:{elf.Sections.FirstOrDefault(s => (ulong)e.Offs >= s.H.sh_offset && (ulong)e.Offs < s.H.sh_offset + s.H.sh_size)?.Name}")
            .ToArray();

        static string[] Syms(ElfFile elf) => elf.Symbols.Select(s => $"{s.Name}:{s.Value:x}:{s.Type}").ToArray();

        static readonly string[] Entries64 =
        [
            "ELF_EPT_DIRECT:2d5:.text", "ELF_EPT_INIT:2db:.text", "ELF_EPT_FINI:2e5:.text",
            "ELF_EPT_INIT_ARRAY:2bc:.text", "ELF_EPT_INIT_ARRAY:2ca:.text", "ELF_EPT_FINI_ARRAY:2b0:.text"
        ];

        [Fact]
        public void InitArrayEntriesComeFromRelocations()
        {
            // As lld links it: the array words hold 0 and only R_X86_64_RELATIVE addends give the values.
            var bytes = Data("libelf64.so");
            Array.Clear(bytes, 0x2f8, 0x18);        // .init_array (16 bytes) and .fini_array (8 bytes)

            using var elf = Load(bytes)!;

            Assert.Equal(Entries64, Entries(elf));
        }

        [Fact]
        public void ReadsBigEndianFile()
        {
            var le = Load(Data("libelf64.so"))!;
            using var elf = Load(Data("libelf64be.so"))!;

            Assert.True(elf.LoadSuccess);
            Assert.True(elf.IsElfBE);
            Assert.Equal((le.Machine, le.EType, le.SoName), (elf.Machine, elf.EType, elf.SoName));
            Assert.Equal(le.Sections.Select(s => (s.Name, s.SHType, s.H.sh_offset)), elf.Sections.Select(s => (s.Name, s.SHType, s.H.sh_offset)));
            Assert.Equal(le.Segments.Select(s => s.H), elf.Segments.Select(s => s.H));
            Assert.Equal(le.Needed, elf.Needed);
            Assert.Equal(Syms(le), Syms(elf));
            // its array words are 0: the 64-bit big-endian RELA addends give the values
            Assert.Equal(Entries64, Entries(elf));
        }

        [Fact]
        public void Reads32BitFileAlsoWithoutSectionHeaders()
        {
            var bytes = Data("libelf32.so");
            using var elf = Load(bytes)!;

            Assert.True(elf.LoadSuccess);
            Assert.False(elf.IsElf64);
            Assert.Equal(Machine.EM_386, elf.Machine);
            Assert.Equal("libt.so", elf.SoName);
            Assert.Equal(17, elf.Sections.Count());
            var syms = new[] { ":0:STT_NOTYPE", "init_fn:217:STT_FUNC", "counter:1334:STT_OBJECT", "hook:0:STT_NOTYPE",
                               "answer:211:STT_FUNC", "fini_fn:22a:STT_FUNC" };
            Assert.Equal(syms, Syms(elf));
            Assert.Equal(new[] { "ELF_EPT_DIRECT:211:.text", "ELF_EPT_INIT:217:.text", "ELF_EPT_FINI:22a:.text",
                                 "ELF_EPT_INIT_ARRAY:1e6:.text", "ELF_EPT_INIT_ARRAY:1fd:.text", "ELF_EPT_FINI_ARRAY:1c0:.text" }, Entries(elf));

            // e_shoff = 0: the symbol count now comes from the DT_HASH table alone (nchain)
            Array.Clear(bytes, 32, 4);
            using var bare = Load(bytes)!;
            Assert.Empty(bare.Sections);
            Assert.Equal(syms, Syms(bare));
        }

        [Fact]
        public void TruncatedFileLoadsPartially()
        {
            // the program headers run past the end
            using var elf = Load(Data("libelf64.so")[..100])!;

            Assert.False(elf.LoadSuccess);
            Assert.NotEmpty(elf.LoadingErrors);
            Assert.Equal(Machine.EM_X86_64, elf.Machine);
            Assert.Empty(elf.Segments);
            Assert.Empty(elf.Sections);
            Assert.Empty(elf.Symbols);
            Assert.Empty(elf.Needed);
            Assert.Empty(elf.Linkers);
            Assert.Empty(elf.EntryPoints);
        }

        [Fact]
        public void RefusesWhatIsNotElf()
        {
            var bytes = Data("libelf64.so");
            Assert.Null(Load(bytes[..60]));         // shorter than the ELF64 header
            bytes[4] = 3;                           // no such EI_CLASS
            Assert.Null(Load(bytes));
            Assert.Null(Load("MZ\x90\0\x03\0\0\0\x04\0\0\0\xff\xff\0\0"u8.ToArray()));
        }
    }
}
