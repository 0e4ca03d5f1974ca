/*
 * Exercises the Mach-O library directly and through the console program: code signatures, import
 * sources (dyld info, the indirect symbol table, weak binds, chained fixups), fat headers and the
 * JSON report. Most tests patch a copy of a data file in memory with BinaryPrimitives at offsets
 * of the 64-bit Mach-O header and its load commands, then parse the bytes through Load.
 * FindCommand locates a command by walking the load command list, so patches follow the command
 * wherever the file places it. The report tests go through FrameworkTests.Run and expect a single
 * "Macho Info" module.
 */
using System.Buffers.Binary;
using MachoInspector;
using MachoInspector.FileTypes;
using MachoInspector.MachoStructs;
using CalrivioNonWindowsParser;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests;

// Library level, through MachoParser as CalrivioMachoParser (CALRIVIO.Parsers.Osx) calls it.
public class MachoTests
{
    /// <summary>
    /// The only dylib the signed test binary links, so every expected import names it.
    /// </summary>
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";

    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

    private static OsxFile? Load(byte[] data)
    {
        // The parser is disposed when Load returns; each test disposes the returned file object
        // itself.
        using var mp = new MachoParser();
        return mp.LoadFromStream(new MemoryStream(data), false);
    }

    // (lib, name) pairs, as CALRIVIO.Parsers.Osx reports them
    private static string[] Imports(MachoFile mf) =>
        mf.Imports.Where(x => x.Symbol != null).Select(x => $"{x.Symbol!.Library?.Name}|{x.Symbol.SymbolName}").Distinct().OrderBy(x => x).ToArray();

    // file offset of the first load command of this type
    private static int FindCommand(byte[] f, uint cmd)
    {
        // ncmds is read at offset 16 and commands start at 32, just past the 64-bit header; each
        // step adds the current command's cmdsize, read at off + 4.
        for (int i = 0, off = 32; i < BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(16)); i++, off += BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(off + 4)))
            if (BinaryPrimitives.ReadUInt32LittleEndian(f.AsSpan(off)) == cmd)
                return off;
        // Throws rather than returning a sentinel, so a test never writes a patch at a wrong
        // offset.
        throw new InvalidDataException($"no command {cmd:x}");
    }

    [Fact]
    public void ChangedByteBreaksSignature()
    {
        byte[] f = Data("macho_x86_64_signed");
        // The entry point is 0x800 (2048), so byte 0x801 lies in code the signature covers;
        // flipping one bit breaks the signature but leaves the certificates verifiable.
        f[0x801] ^= 1; // __text
        using var mf = (MachoFile)Load(f)!;
        var chain = Assert.Single(mf.SigBlock!.Signatures);
        Assert.False(chain.Valid);
        Assert.All(chain.Chain, x => Assert.True(x.Valid)); // the certificates themselves still verify
    }

    [Fact]
    public void AdHocSignature()
    {
        using var mf = (MachoFile)Load(Data("macho_arm64_chained"))!;
        Assert.Equal(MachoCpuType.CPU_TYPE_ARM64, mf.Header.CpuType);
        // An ad hoc signature has no certificate chain, so Signatures is empty and no entitlements
        // are read.
        Assert.Empty(mf.SigBlock!.Signatures);
        Assert.Null(mf.SigBlock.Entitlements);
    }

    [Fact]
    public void DySymTabImportsWithoutDyldInfo()
    {
        // Without dyld info the imports come from the indirect symbol table: __got (reserved1 0)
        // and __la_symbol_ptr (reserved1 2).
        byte[] f = Data("macho_x86_64_signed");
        // Only the cmd field is overwritten and cmdsize stays intact, so the parser can still step
        // over a command it no longer recognises.
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(FindCommand(f, 0x80000022)), 0x7fffffff); // LC_DYLD_INFO_ONLY -> unknown
        using var mf = (MachoFile)Load(f)!;
        Assert.Equal(new[] { $"{LibSystem}|_printf", $"{LibSystem}|_weak_hook", $"{LibSystem}|dyld_stub_binder" }, Imports(mf));

        // __cstring made two 6-byte symbol stubs (S_SYMBOL_STUBS, reserved2 6) on indirect entries 1-2,
        // symbols that __got[1] and __la_symbol_ptr[0] name too: five imports
        int cs = f.AsSpan().IndexOf("__cstring"u8);
        // In section_64 the size sits at +40 (12, two 6-byte stubs), flags at +64 (8, the stub
        // type), reserved1 at +68 (first indirect entry 1) and reserved2 at +72 (stub size 6).
        // IndexOf finds the name inside the section header itself.
        BinaryPrimitives.WriteUInt64LittleEndian(f.AsSpan(cs + 40), 12);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(cs + 64), 8);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(cs + 68), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(cs + 72), 6);
        using var stubs = (MachoFile)Load(f)!;
        // Count is taken without Distinct, so the two stub imports add to the three pointer
        // imports even though they name the same symbols: 3 + 2 = 5.
        Assert.Equal(5, stubs.Imports.Count);
    }

    [Fact]
    public void WeakBindImports()
    {
        // A weak bind table (as C++ code has for operator delete) names no library: weak lookup.
        byte[] f = Data("macho_x86_64_signed");
        // These opcode bytes are appended after the file's last byte, so no existing data has to
        // move.
        byte[] weak = [0x40, .. "__ZdlPv\0"u8, 0x51, 0x72, 0x00, 0x90, 0x00];
        int lc = FindCommand(f, 0x80000022);
        // dyld_info_command keeps weak_bind_off at +24 and weak_bind_size at +28; the offset is
        // the old file length, exactly where the appended table begins.
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(lc + 24), f.Length); // weak_bind_off, weak_bind_size
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(lc + 28), weak.Length);
        using var mf = (MachoFile)Load([.. f, .. weak])!;
        // A weak bind names no library, hence the empty text before the bar.
        Assert.Equal(new[] { $"{LibSystem}|_printf", $"{LibSystem}|_weak_hook", $"{LibSystem}|dyld_stub_binder", "|__ZdlPv" }, Imports(mf));
    }

    [Fact]
    public void ChainedFixupImports()
    {
        // dyld_chained_import: lib_ordinal 8 bits, weak 1 bit, name_offset 23 bits. Import 0 (_printf)
        // is moved to the 17th library, import 1 (weak) to a name 2^19 bytes into a grown pool.
        byte[] f = Data("macho_arm64_chained");
        // sizeofcmds at offset 20 plus the 32-byte header gives the end of the load commands,
        // where the new commands are written.
        int lcEnd = 32 + BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(20));
        // Sixteen 32-byte LC_LOAD_DYLIB commands named lib02 to lib17 take ordinals 2 to 17 after
        // the file's first dylib; the loop writes into the bytes that follow the existing
        // commands.
        for (int i = 2; i <= 17; i++, lcEnd += 32)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(lcEnd), 0xc); // LC_LOAD_DYLIB, cmdsize 32, name at 24
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(lcEnd + 4), 32);
            BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(lcEnd + 8), 24);
            $"lib{i:d2}".Select(c => (byte)c).ToArray().CopyTo(f, lcEnd + 24);
        }
        // ncmds grows by the 16 added commands and sizeofcmds becomes the new end minus the
        // header.
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(16), BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(16)) + 16);
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(20), lcEnd - 32);

        int lc = FindCommand(f, 0x80000034);
        // The command's dataoff gives the file offset of the fixups header, whose imports and
        // symbols offsets at +8 and +12 are relative to that header.
        int fixups = BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(lc + 8));
        int imports = fixups + BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(fixups + 8));
        int symbols = fixups + BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(fixups + 12));
        // 0x80001 is 2^19 + 1, an offset needing 20 of the 23 name_offset bits, so a reader that
        // kept fewer bits would miss the name.
        int farName = symbols + 0x80001;
        // The low byte of import 0 is its library ordinal: 17 points at lib17.
        f[imports] = 17;
        // Import 1 becomes ordinal 1 (the first dylib) with the weak bit 8 set and the name offset
        // shifted to bit 9.
        BinaryPrimitives.WriteUInt32LittleEndian(f.AsSpan(imports + 4), 1u | 1u << 8 | (uint)(farName - symbols) << 9);
        // Zero padding runs up to farName, where "_far" and its terminator are placed, so the pool
        // grows past the file's former end.
        f = f.Concat(new byte[farName - f.Length]).Concat("_far\0"u8.ToArray()).ToArray();
        // datasize is widened to reach the new end of file, so the far name lies inside the fixups
        // data.
        BinaryPrimitives.WriteInt32LittleEndian(f.AsSpan(lc + 12), f.Length - fixups); // the pool ends the fixups data

        using var mf = (MachoFile)Load(f)!;
        Assert.Contains("lib17|_printf", Imports(mf));
        Assert.Contains($"{LibSystem}|_far", Imports(mf));
    }

    [Fact]
    public void JavaClassFileIsNotFat()
    {
        // A Java class file shares the magic 0xcafebabe; its version stands where nfat_arch does.
        Assert.Null(Load(new byte[] { 0xca, 0xfe, 0xba, 0xbe, 0, 0, 0, 52, 0, 0 }));
    }

    [Fact]
    public void Fat64Header()
    {
        // The same slices, described by FAT_MAGIC_64 and fat_arch_64 entries.
        byte[] fat = Data("macho_fat.o");
        byte[] fat64 = (byte[])fat.Clone();
        // The clone gets FAT_MAGIC_64; the 8-byte fat header keeps its slice count.
        BinaryPrimitives.WriteUInt32BigEndian(fat64, 0xcafebabf);
        for (int i = 0; i < 2; i++)
        {
            // Entries are read from the untouched original because the 32-byte entries written
            // into the clone overrun the 20-byte ones they replace.
            var e = fat.AsSpan(8 + 20 * i);
            var e64 = fat64.AsSpan(8 + 32 * i);
            e.Slice(0, 8).CopyTo(e64);
            // offset and size widen from 32 to 64 bits; cputype and cpusubtype were copied
            // unchanged.
            BinaryPrimitives.WriteUInt64BigEndian(e64.Slice(8), BinaryPrimitives.ReadUInt32BigEndian(e.Slice(8)));
            BinaryPrimitives.WriteUInt64BigEndian(e64.Slice(16), BinaryPrimitives.ReadUInt32BigEndian(e.Slice(12)));
            // Shifting align left by 32 and writing big-endian puts align in bytes 24-27 and a
            // zero reserved field in 28-31.
            BinaryPrimitives.WriteUInt64BigEndian(e64.Slice(24), (ulong)BinaryPrimitives.ReadUInt32BigEndian(e.Slice(16)) << 32);
        }
        using var ff = Assert.IsType<FatFile>(Load(fat64));
        Assert.True(ff.Is64bit);
        Assert.Equal(new[] { MachoCpuType.CPU_TYPE_X86_64, MachoCpuType.CPU_TYPE_ARM64 },
            ff.Children.Select(x => Assert.IsType<MachoFile>(x.File).Header.CpuType));
    }

    // The Mach-O job through the program: the "Macho Info" module of the JSON report.
    private static JToken RunProgram(string name)
    {
        // Reuses FrameworkTests.Run, so the report is written to and read back from a temporary
        // folder.
        var (code, json, _) = FrameworkTests.Run(new CalrivioNWConsole(), "--spec", "1", "--input", Path.Combine(AppContext.BaseDirectory, "data", name), "--ignore-locale");
        Assert.Equal(0, code);
        var module = json!["modules"]!.Single();
        Assert.Equal(("Macho Info", "ok"), ((string?)module["name"], (string?)module["status"]));
        return module;
    }

    [Fact]
    public void SignedThinExecutableReport()
    {
        var module = RunProgram("macho_x86_64_signed");
        var data = module["data"]!;
        // The entry point 2048 is 0x800, the same address _main has in the exports.
        Assert.Equal(("EXECUTE", "X86_64", 2048L, 24880L), ((string?)data["summary"]!["type"], (string?)data["summary"]!["arch"], (long)data["summary"]!["entrypoint"]!, (long)data["summary"]!["fileSize"]!));
        Assert.Equal(new[] { "NOUNDEFS", "DYLDLINK", "TWOLEVEL", "PIE" }, data["summary"]!["flags"]!.Select(x => (string?)x));
        Assert.Equal(new[] { "__PAGEZERO", "__TEXT", "__DATA", "__LINKEDIT" }, data["segments"]!.Select(x => (string?)x["name"]));
        Assert.Equal(new[] { LibSystem }, data["refdLibs"]!.Select(x => (string?)x));
        Assert.Equal("LC_CODE_SIGNATURE", (string?)data["loadCommands"]!.Last()["cmd"]);
        var sig = data["signature"]!;
        Assert.Contains("<key>com.example.security.sandbox</key>", (string?)sig["entitlements"]);
        var signed = sig["signatures"]!.Single();
        Assert.True((bool)signed["signed"]!);
        Assert.Equal(new[] { "Test Signer: Example|False|True", "Test Root CA|True|True" }, signed["chain"]!.Select(x => $"{x["shortName"]}|{(bool?)x["selfSigned"] ?? false}|{(bool?)x["valid"]}"));
        Assert.Equal(new[] { $"{LibSystem}|_printf", $"{LibSystem}|_weak_hook", $"{LibSystem}|dyld_stub_binder" }, data["imports"]!.Select(x => $"{x["lib"]}|{x["name"]}").Order());
        Assert.Equal(new[] { "__mh_execute_header|0", "_main|2048", "_add|2056" }, data["exports"]!.Select(x => $"{x["name"]}|{x["Address"]}"));
        Assert.Contains(data["sections"]!, x => (string?)x["name"] == "__text" && (double)x["entropy"]! > 0);

        // UI blocks in order, the summary's values and the entropy chart with its section markers
        var blocks = module["layout"]!["content"]!;
        Assert.Equal(new[] { "Summary", "SignatureBlock", "Segments", "Sections", "RefdLibs", "LoadCommands", "Imports", "Exports", "EntropyMap" },
            blocks.Select(x => ((string?)x["name"]!["locId"])!.Replace("macho.", "")));
        // The summary shows the entry point as six hex digits: 2048 becomes "000800".
        Assert.Contains(blocks[0]!["content"]![0]!["content"]!, x => (string?)x["key"]!["locId"] == "macho.EntryPoint" && (string?)x["value"] == "000800");
        // The entropy chart is the ninth block in the order asserted just above.
        var chart = blocks[8]!["content"]!.Single();
        Assert.Equal(data["entropyMap"]!.Count(), chart["points"]!.Count());
        // The __text marker sits at 2048, the same offset as the entry point.
        Assert.Contains(chart["pivots"]!, x => (string?)x["name"] == "start __text" && (double)x["value"]! == 2048);
    }

    [Fact]
    public void FatFileReportHasOneEntryPerSlice()
    {
        var module = RunProgram("macho_fat.o");
        var machs = module["data"]!["machs"]!;
        Assert.Equal(new[] { "OBJECT|X86_64", "OBJECT|ARM64" }, machs.Select(x => $"{x["summary"]!["type"]}|{x["summary"]!["arch"]}"));
        Assert.All(machs, x => Assert.Null(x["signature"]));
        Assert.All(machs, x => Assert.Equal(new[] { "__text", "__cstring" }, x["sections"]!.Take(2).Select(s => (string?)s["name"])));
        // The layout holds one block whose children are named after each slice's architecture.
        Assert.Equal(new[] { "X86_64", "ARM64" }, module["layout"]!["content"]!.Single()["content"]!.Select(x => (string?)x["name"]));
    }
}
