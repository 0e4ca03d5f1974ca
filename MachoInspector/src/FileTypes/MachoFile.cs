/*
 * Parses a Mach-O image from a stream into segments, sections, symbols, dylib references, entry
 * points, imports and exports, and records each recoverable failure in LoadingErrors rather than
 * aborting. Load reads the header, then ParseLoadCommands walks the load commands once, filling
 * the segment, dylib and symbol lists and collecting export-trie locations and chained-fixup binds
 * into lists that Load passes in. ParseImportExport then decodes the bind opcode streams (or,
 * without dyld info, the indirect symbol table), the chained binds and the export tries, and
 * ParseInitTermFuncs adds initializer and terminator entry points. The later stages index
 * MachoSegments and MachoSymbols, so this order must be kept.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MachoInspector.MachoStructs;
using MachoInspector.MachoStructs.Sign;
using ParsersStub;

namespace MachoInspector.FileTypes;

/// <summary>
/// Public collections are read-only wrappers over private lists that Load refills. When a step
/// fails, its list can be partial or empty, and the failure appears in LoadingErrors. Callers
/// should check both LoadSuccess and LoadingErrors.
/// </summary>
public class MachoFile : OsxFile
{
    private const uint CPU_ARCH_ABI64      = 0x01000000;
    /// <summary>
    /// A value in the indirect symbol table that ParseDySymImports reports as a stripped entry with
    /// no library ordinal. ParseImportExport later filters such entries out, so they never reach
    /// Imports.
    /// </summary>
    private const uint INDIRECT_SYMBOL_LOCAL = 0x80000000;
    /// <summary>
    /// Caps per export trie (0x4000, i.e. 16384 entries) and per bind stream (0x10000, i.e. 65536
    /// imports). They stop malformed or looping data from producing unbounded lists.
    /// </summary>
    private const int  MAX_EXPORT_COUNT    = 0x4000;
    private const int  MAX_IMPORT_COUNT    = 0x10000;
    /// <summary>
    /// Names longer than these limits are truncated by ReadString. The bytes past the limit are
    /// still consumed, so the stream stays aligned on the next field.
    /// </summary>
    private const int  MAX_EXPORT_STR_LENGTH = 2000;
    private const int  MAX_IMPORT_STR_LENGTH = 2000;

    public const string DefaultCodeSegmentName = "__TEXT";

    /// <summary>
    /// Set only by an LC_MAIN command. For a file with only LC_UNIXTHREAD, or with no entry command
    /// at all, it keeps its previous value.
    /// </summary>
    public ulong StackSize;
    /// <summary>
    /// Holds the last LC_DYLD_INFO or LC_DYLD_INFO_ONLY command seen. Load resets it to default, so
    /// a CmdSize of zero tells ParseImportExport that no such command existed and that it must fall
    /// back to the DySymTab path.
    /// </summary>
    public DyldInfoCommand Dyld;
    /// <summary>
    /// A non-zero Command.CmdSize marks that an LC_DYSYMTAB was read. ParseImportExport uses its
    /// indirect-symbol fields only when Dyld is empty.
    /// </summary>
    public DySymTabCommand DySymTab;

    /// <summary>
    /// For 32-bit files, Load fills only the Header part of _Header64, so this property works the
    /// same for both widths.
    /// </summary>
    public MachoStructs.Header Header => _Header64.Header;

    private Header64 _Header64;
    /// <summary>
    /// Filled only by ParseChainedFixups. It receives every entry of each chained-fixup import
    /// table, including entries that no bind refers to.
    /// </summary>
    private List<ImportSymbol> ImportSymbols = new();
    private List<MachoEntryPoint> MachoEntryPoints = new();
    private List<ImportInfo> MachoImports = new();
    private List<TrieEntry> MachoExports = new();
    private List<Symbol> MachoSymbols = new();
    private List<SegmentInfo> MachoSegments = new();
    private List<DylibInfo> MachoDylibs = new();
    private List<LCHeader> LoadCommandHeaders = new();

    /// <summary>
    /// Returns the offset of the first DIRECT entry point, which is the one ParseLoadCommands adds
    /// from LC_MAIN or LC_UNIXTHREAD. Returns ulong.MaxValue when neither command produced one.
    /// </summary>
    public ulong EntryPoint => MachoEntryPoints?.FirstOrDefault(x => x.Type == MachoEPType.DIRECT)?.Offset ?? ulong.MaxValue;
    public ReadOnlyCollection<MachoEntryPoint> EntryPoints => MachoEntryPoints.AsReadOnly();
    public bool ExportsCorrupted { get; private set; } = false;
    public ReadOnlyCollection<TrieEntry> Exports => MachoExports.AsReadOnly();
    public ReadOnlyCollection<ImportInfo> Imports =>  MachoImports.AsReadOnly();
    public ReadOnlyCollection<Symbol> Symbols =>  MachoSymbols.AsReadOnly();
    public ReadOnlyCollection<SegmentInfo> Segments => MachoSegments.AsReadOnly();
    public ReadOnlyCollection<DylibInfo> Dylibs => MachoDylibs.AsReadOnly();
    public ReadOnlyCollection<LCHeader> LoadCommands => LoadCommandHeaders.AsReadOnly();
    /// <summary>
    /// Set from the LC_CODE_SIGNATURE command when one is parsed, and stays null otherwise.
    /// </summary>
    private MachoSignature? Sig = null;
    public MachoSignature? SigBlock
    {
        get { return Sig; }
    }
    /// <summary>
    /// Set from the first LC_ID_DYLIB command. ParseLoadCommands falls back to a placeholder named
    /// "&lt;self&gt;", so after loading the commands this is never null.
    /// </summary>
    public DylibInfo? SelfDylib { get; private set; }

    internal MachoFile(Stream file, bool is64Bit, bool isBe, bool leaveOpen) : base(file, is64Bit, isBe, leaveOpen)
    {
    }

    /// <summary>
    /// Runs the parse stages in order inside one try block. Errors caught inside a stage are logged
    /// and parsing continues, while an exception that escapes a stage skips the remaining stages
    /// and leaves LoadSuccess unset.
    /// </summary>
    protected override void Load()
    {
        try
        {
            // ParseLoadCommands replaces the segment, dylib and symbol lists outright, but entry
            // points, imports, exports and load-command headers are appended to. Clearing them
            // keeps a repeated Load from duplicating entries.
            ImportSymbols.Clear();
            MachoEntryPoints.Clear();
            MachoImports.Clear();
            MachoExports.Clear();
            MachoSymbols.Clear();
            MachoSegments.Clear();
            MachoDylibs.Clear();
            LoadCommandHeaders.Clear();
            SelfDylib = null;
            Dyld = default;
            // A 64-bit header is the 32-bit header plus a Reserved field, so both widths share
            // _Header64 and later code reads only its Header part.
            if (Is64bit)
            {
                _Header64 = Reader.ReadStructFast<Header64>();
            }
            else
            {
                _Header64.Header = Reader.ReadStructFast<Header>();
            }

            // Every multi-byte header field goes through Bswap before use, because NCmds and
            // SizeOfCmds drive the load-command loop and CpuType selects the thread-state layout.
            _Header64.Header.CpuType = (MachoCpuType)Bswap((uint)_Header64.Header.CpuType);
            _Header64.Header.CpuSubType = Bswap(_Header64.Header.CpuSubType);
            _Header64.Header.FileType = (MachoFileType)Bswap((uint)_Header64.Header.FileType);
            _Header64.Header.NCmds = Bswap(_Header64.Header.NCmds);
            _Header64.Header.SizeOfCmds = Bswap(_Header64.Header.SizeOfCmds);
            _Header64.Header.Flags = (MachoFlags)Bswap((uint)_Header64.Header.Flags);
            _Header64.Reserved = Bswap(_Header64.Reserved);
            // ParseLoadCommands fills these lists: export-trie locations from LC_DYLD_INFO and
            // LC_DYLD_EXPORTS_TRIE, and chained-fixup binds and rebases. The tries and binds are
            // then handed to ParseImportExport.
            List<LinkeditDataCommand> tries = new();
            List<ChainBindEntry> binds = new();
            List<ChainRebaseEntry> rebases = new();
            // The order matters. Bind opcodes index MachoSegments, ParseDySymImports indexes
            // MachoSymbols, and the init and term lists are read from segment sections, so the
            // load commands must be parsed first.
            ParseLoadCommands(tries, binds, rebases);
            ParseImportExport(tries, binds);
            ParseInitTermFuncs();
            // Reached only when no exception escapes the three stages. Because most failures are
            // caught inside them, LoadSuccess can be true while LoadingErrors is not empty.
            LoadSuccess = true;
        }
        catch (Exception e)
        {
            LoadingErrors.Add(new MachoParsingException("Macho parsing failed", e));
        }
    }

    /// <summary>
    /// True when a segment named __TEXT was parsed. A segment whose command failed its bounds check
    /// is never added to the list, so it does not count.
    /// </summary>
    public bool HasValidCodeSegment()
    {
        return GetSegment(DefaultCodeSegmentName) != null;
    }

    /// <param name="offset">Physical offset</param>
    public SegmentInfo? SegmentByFileOffset(ulong offset)
    {
        // SegmentInfo returns a negative value when the offset is outside a segment's file range.
        // The first segment that maps the offset wins, and the result is null when none does.
        return MachoSegments.FirstOrDefault(x => x.FileOffsetToRVA(offset) >= 0);
    }
    /// <param name="rva">Virtual address</param>
    public SegmentInfo? SegmentByRVA(ulong rva)
    {
        return MachoSegments.FirstOrDefault(x => x.RVAToFileOffset(rva) >= 0);
    }
    /// <param name="offset">Physical offset</param>
    public long FileOffsetToRVA(ulong offset)
    {
        // Returns -1 when no segment covers the file offset, so callers must test for a negative
        // result before using it.
        return SegmentByFileOffset(offset)?.FileOffsetToRVA(offset) ?? -1;
    }
    /// <param name="rva">Virtual address</param>
    public long RVAToFileOffset(ulong rva)
    {
        // Returns -1 when no segment covers the address. The lookup uses the same first-match rule
        // as SegmentByRVA.
        return SegmentByRVA(rva)?.RVAToFileOffset(rva) ?? -1;
    }

    /// <summary>
    /// Reads seg.NSects section headers from the current stream position. ParseLoadCommands leaves
    /// that position right after the segment command struct, which is where the section headers
    /// follow it.
    /// </summary>
    private void ParseSections(SegmentInfo seg)
    {
        try
        {
            for(int i=0; i<seg.NSects; ++i)
            {
                if (Is64bit)
                {
                    // Requires at least one byte of the file to remain after the section header.
                    // Otherwise EndOfStreamException ends the loop, and the catch below keeps the
                    // sections already added to seg.
                    if (Reader.BaseStream.Position + Marshal.SizeOf(typeof(Section64)) >= FileSize)
                    {
                        throw new EndOfStreamException();
                    }
                    Section64 sect = Reader.ReadStructFast<Section64>();
                    sect.Addr = Bswap(sect.Addr);
                    sect.Size = Bswap(sect.Size);
                    sect.Offset = Bswap(sect.Offset);
                    sect.Align = Bswap(sect.Align);
                    sect.RelOff = Bswap(sect.RelOff);
                    sect.NReloc = Bswap(sect.NReloc);
                    sect.Flags = Bswap(sect.Flags);
                    sect.Reserved1 = Bswap(sect.Reserved1);
                    sect.Reserved2 = Bswap(sect.Reserved2);
                    seg.AddSection(sect);
                }
                else
                {
                    if (Reader.BaseStream.Position + Marshal.SizeOf(typeof(Section)) >= FileSize)
                    {
                        throw new EndOfStreamException();
                    }
                    Section sect = Reader.ReadStructFast<Section>();
                    sect.Addr = Bswap(sect.Addr);
                    sect.Size = Bswap(sect.Size);
                    sect.Offset = Bswap(sect.Offset);
                    sect.Align = Bswap(sect.Align);
                    sect.RelOff = Bswap(sect.RelOff);
                    sect.NReloc = Bswap(sect.NReloc);
                    sect.Flags = Bswap(sect.Flags);
                    sect.Reserved1 = Bswap(sect.Reserved1);
                    sect.Reserved2 = Bswap(sect.Reserved2);
                    seg.AddSection(sect);
                }
            }
        }
        catch (Exception e)
        {
            // The failure is recorded here and not rethrown, so the caller still adds the segment
            // with whatever sections were read before it.
            LoadingErrors.Add(new MachoParsingException("Failed reading sections", e));
        }
    }

    /// <summary>
    /// Walks the NCmds load commands in sequence and dispatches on each command type. Results go
    /// into local lists and are published to the fields only after the loop. Export tries, binds
    /// and rebases go into the caller's lists.
    /// </summary>
    private void ParseLoadCommands(List<LinkeditDataCommand> exportTries, List<ChainBindEntry> binds, List<ChainRebaseEntry> rebases)
    {
        List<DylibInfo> dylibs = new List<DylibInfo>();
        List<SegmentInfo> segs = new List<SegmentInfo>();
        List<Symbol> symbols = new List<Symbol>();
        ulong main_entrypoint = ulong.MaxValue;
        ulong unix_entrypoint = ulong.MaxValue;
        MachoSignature? sig = null;
        // The load commands start directly after the header, whose size depends on the width, so
        // the stream is positioned absolutely rather than relying on where the header read left
        // it.
        if (Is64bit)
        {
            Reader.BaseStream.Seek(Marshal.SizeOf(typeof(Header64)), SeekOrigin.Begin);
        }
        else
        {
            Reader.BaseStream.Seek(Marshal.SizeOf(typeof(Header)), SeekOrigin.Begin);
        }
        for (int i = 0; i < _Header64.Header.NCmds; ++i)
        {
            // A command count larger than the file can hold ends parsing with an exception that
            // escapes to Load. The commands read so far are kept only in locals and are not
            // published.
            if (Reader.BaseStream.Position >= FileSize)
            {
                throw new InvalidDataException("File is corrupted: eof reached");
            }
            long startPos = Reader.BaseStream.Position;
            // Reads only the generic command header to learn the type and size, then seeks back to
            // startPos. Each case can then read its full struct from the command's first byte.
            LoadCommand lc = Reader.ReadStructFast<LoadCommand>();
            lc.Cmd = (LoadCommandType)Bswap((uint)lc.Cmd);
            lc.CmdSize = Bswap(lc.CmdSize);
            // An LCHeader is recorded for every command, including types the switch ignores and
            // commands whose parsing fails below.
            LoadCommandHeaders.Add(new LCHeader(this, startPos, lc));
            Reader.BaseStream.Seek(startPos, SeekOrigin.Begin);
            // Each case catches its own exceptions, so one bad command is logged and skipped
            // without stopping the loop. Types not listed here are skipped by the seek after the
            // switch.
            switch (lc.Cmd)
            {
            case LoadCommandType.LC_SEGMENT:
                try
                {
                    Segment t = Reader.ReadStructFast<Segment>();
                    t.VmAddr = Bswap(t.VmAddr);
                    t.VmSize = Bswap(t.VmSize);
                    t.FileOff = Bswap(t.FileOff);
                    t.FileSize = Bswap(t.FileSize);
                    t.MaxProt = Bswap(t.MaxProt);
                    t.InitProt = Bswap(t.InitProt);
                    t.NSects = Bswap(t.NSects);
                    t.Flags = Bswap(t.Flags);
                    // The segment's file range must lie inside the file. For example, with FileOff
                    // 0x8000, FileSize 0x1000 and a 0x8800-byte file, the sum 0x9000 exceeds the
                    // file size, so the segment is logged and left out of Segments.
                    if (t.FileOff + t.FileSize > (ulong)FileSize)
                    {
                        throw new IOException($"File is corrupted in seg {GetString(t.GetSegName())} ({t.FileOff}/{t.FileSize}) ");
                    }
                    // The current position, just past the segment struct, is handed to
                    // SegmentInfo, and ParseSections reads its section headers from that same
                    // position.
                    SegmentInfo seginfo = new SegmentInfo(this, t, Reader.BaseStream.Position);
                    ParseSections(seginfo);
                    segs.Add(seginfo);
                }
                catch(Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Segment parsing failed",e));
                }
                break;
            // The 64-bit segment command is handled like LC_SEGMENT, with the wider segment
            // struct, and goes through the same file-bounds check.
            case LoadCommandType.LC_SEGMENT_64:
                try
                {
                    Segment64 t = Reader.ReadStructFast<Segment64>();
                    t.VmAddr = Bswap(t.VmAddr);
                    t.VmSize = Bswap(t.VmSize);
                    t.FileOff = Bswap(t.FileOff);
                    t.FileSize = Bswap(t.FileSize);
                    t.MaxProt = Bswap(t.MaxProt);
                    t.InitProt = Bswap(t.InitProt);
                    t.NSects = Bswap(t.NSects);
                    t.Flags = Bswap(t.Flags);
                    if (t.FileOff + t.FileSize > (ulong)FileSize)
                    {
                        throw new IOException($"File is corrupted in seg {GetString(t.GetSegName())} ({t.FileOff}/{t.FileSize}) ");
                    }
                    SegmentInfo seginfo = new SegmentInfo(this, t, Reader.BaseStream.Position);
                    ParseSections(seginfo);
                    segs.Add(seginfo);
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Segment parsing failed",e));
                }
                break;
            // Takes the entry point from the program counter in the register state that follows
            // the thread command. This value is an address, which is why it is later added with
            // FromRVA.
            case LoadCommandType.LC_UNIXTHREAD:
                try
                {
                    ThreadCommand t = Reader.ReadStructFast<ThreadCommand>();
                    t.Command.Cmd = (LoadCommandType)Bswap((uint)t.Command.Cmd);
                    t.Command.CmdSize = Bswap(t.Command.CmdSize);
                    t.Flavor = Bswap(t.Flavor);
                    t.Count = Bswap(t.Count);
                    // The register state is whatever follows the fixed thread-command struct. For
                    // example, a CmdSize of 184 with a 16-byte ThreadCommand leaves 168 bytes,
                    // which must be at least the size of the CPU's state struct.
                    long state_size = t.Command.CmdSize - Marshal.SizeOf<ThreadCommand>();
                    // LC_MAIN and LC_UNIXTHREAD share this check, so a second entry command of
                    // either kind is rejected and the first one stays in effect.
                    if (unix_entrypoint != ulong.MaxValue || main_entrypoint != ulong.MaxValue)
                    {
                        throw new InvalidDataException("More than one main entrypoint");
                    }
                    // The layout of the register state depends on the CPU type. Each case reads
                    // its struct and takes the instruction pointer, eip, rip or pc.
                    switch (_Header64.Header.CpuType)
                    {
                        case MachoCpuType.CPU_TYPE_I386:
                            if (state_size >= Marshal.SizeOf<ThreadStateX86>())
                            {
                                unix_entrypoint = Reader.ReadStructFast<ThreadStateX86>().eip;
                            }
                            else throw new IndexOutOfRangeException($"Invalid struct size for {_Header64.Header.CpuType}");
                            break;
                        case MachoCpuType.CPU_TYPE_X86_64:
                            if (state_size >= Marshal.SizeOf<ThreadStateX86_64>())
                            {
                                unix_entrypoint = Reader.ReadStructFast<ThreadStateX86_64>().rip;
                            }
                            else throw new IndexOutOfRangeException($"Invalid struct size for {_Header64.Header.CpuType}");
                            break;
                        case MachoCpuType.CPU_TYPE_ARM:
                            if (state_size >= Marshal.SizeOf<ThreadStateArm>())
                            {
                                unix_entrypoint = Reader.ReadStructFast<ThreadStateArm>().pc;
                            }
                            else throw new IndexOutOfRangeException($"Invalid struct size for {_Header64.Header.CpuType}");
                        break;
                        case MachoCpuType.CPU_TYPE_ARM64:
                            if (state_size >= Marshal.SizeOf<ThreadStateArm64>())
                            {
                                unix_entrypoint = Reader.ReadStructFast<ThreadStateArm64>().pc;
                            }
                            else throw new IndexOutOfRangeException($"Invalid struct size for {_Header64.Header.CpuType}");
                        break;
                        default:
                            // Any other CPU type leaves unix_entrypoint unset. The exception is
                            // logged by the catch below.
                            throw new NotImplementedException($"UnixThread entry for {_Header64.Header.CpuType} not implemented");
                    }
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Unixthread parsing failed", e));
                }
                break;
            // EntryOff is a file offset rather than an address, so it is later added with
            // FromOffset. StackSize is kept as given.
            case LoadCommandType.LC_MAIN:
                try
                {
                    EntryPointCommand ecmd = Reader.ReadStructFast<EntryPointCommand>();
                    if (unix_entrypoint != ulong.MaxValue || main_entrypoint != ulong.MaxValue)
                    {
                        throw new InvalidDataException("More than one main entrypoint");
                    }
                    main_entrypoint = Bswap(ecmd.EntryOff);
                    StackSize = Bswap(ecmd.StackSize);
                }
                catch(Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Main EP parsing failed", e));
                }
                break;
            // All fields are swapped and stored. The indirect-symbol offset and count are used
            // only on the fallback import path in ParseImportExport.
            case LoadCommandType.LC_DYSYMTAB:
                try
                {
                    DySymTabCommand d = Reader.ReadStructFast<DySymTabCommand>();
                    d.Command.Cmd = (LoadCommandType)Bswap((uint)d.Command.Cmd);
                    d.Command.CmdSize = Bswap(d.Command.CmdSize);
                    d.ilocalsym = Bswap(d.ilocalsym);
                    d.nlocalsym = Bswap(d.nlocalsym);
                    d.iextdefsym = Bswap(d.iextdefsym);
                    d.nextdefsym = Bswap(d.nextdefsym);
                    d.iundefsym = Bswap(d.iundefsym);
                    d.nundefsym = Bswap(d.nundefsym);
                    d.tocoff = Bswap(d.tocoff);
                    d.ntoc = Bswap(d.ntoc);
                    d.modtaboff = Bswap(d.modtaboff);
                    d.nmodtab = Bswap(d.nmodtab);
                    d.extrefsymoff = Bswap(d.extrefsymoff);
                    d.nextrefsyms = Bswap(d.nextrefsyms);
                    d.indirectsymoff = Bswap(d.indirectsymoff);
                    d.nindirectsyms = Bswap(d.nindirectsyms);
                    d.extreloff = Bswap(d.extreloff);
                    d.nextrel = Bswap(d.nextrel);
                    d.locreloff = Bswap(d.locreloff);
                    d.nlocrel = Bswap(d.nlocrel);
                    DySymTab = d;
                }
                catch(Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Dysymtab parsing failed", e));
                }
                break;
            // Both command types share one layout. A later one overwrites Dyld, but each one with
            // a non-zero export offset adds its own trie entry.
            case LoadCommandType.LC_DYLD_INFO:
            case LoadCommandType.LC_DYLD_INFO_ONLY:
                try
                {
                    DyldInfoCommand d = Reader.ReadStructFast<DyldInfoCommand>();
                    d.Command.Cmd = (LoadCommandType)Bswap((uint)d.Command.Cmd);
                    d.Command.CmdSize = Bswap(d.Command.CmdSize);
                    d.rebase_off = Bswap(d.rebase_off);
                    d.rebase_size = Bswap(d.rebase_size);
                    d.bind_off = Bswap(d.bind_off);
                    d.bind_size = Bswap(d.bind_size);
                    d.weak_bind_off = Bswap(d.weak_bind_off);
                    d.weak_bind_size = Bswap(d.weak_bind_size);
                    d.lazy_bind_off = Bswap(d.lazy_bind_off);
                    d.lazy_bind_size = Bswap(d.lazy_bind_size);
                    d.export_off = Bswap(d.export_off);
                    d.export_size = Bswap(d.export_size);
                    // An export offset of zero means the command has no export trie. A non-zero
                    // one is wrapped as a LinkeditDataCommand so all tries are read the same way.
                    if (d.export_off != 0)
                    {
                        exportTries.Add(new LinkeditDataCommand()
                        {
                            Command = d.Command,
                            DataOff = d.export_off,
                            DataSize = d.export_size
                        });
                    }
                    Dyld = d;
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Dyld parsing failed", e));
                }
                break;
            // ParseChainedFixups moves the stream around the fixup blob. The seek after the switch
            // returns to the next command.
            case LoadCommandType.LC_DYLD_CHAINED_FIXUPS:
                try
                {
                    LinkeditDataCommand d = Reader.ReadStructFast<LinkeditDataCommand>();
                    d.Command.Cmd = (LoadCommandType)Bswap((uint)d.Command.Cmd);
                    d.Command.CmdSize = Bswap(d.Command.CmdSize);
                    d.DataOff = Bswap(d.DataOff);
                    d.DataSize = Bswap(d.DataSize);
                    (List<ChainBindEntry>? newBinds, List<ChainRebaseEntry>? newRebases) = ParseChainedFixups(d);
                    // ParseChainedFixups always returns non-null lists. The null annotations come
                    // only from its tuple declaration.
                    binds.AddRange(newBinds);
                    rebases.AddRange(newRebases);
                }
                catch(Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Fixup parsing failed", e));
                }
                break;
            // The trie is only queued here. It is read in ParseImportExport once the segments are
            // known.
            case LoadCommandType.LC_DYLD_EXPORTS_TRIE:
                try
                {
                    LinkeditDataCommand d = Reader.ReadStructFast<LinkeditDataCommand>();
                    d.Command.Cmd = (LoadCommandType)Bswap((uint)d.Command.Cmd);
                    d.Command.CmdSize = Bswap(d.Command.CmdSize);
                    d.DataOff = Bswap(d.DataOff);
                    d.DataSize = Bswap(d.DataSize);
                    exportTries.Add(d);
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Export trie parsing failed", e));
                }
                break;
            // LC_LOAD_DYLIB and LC_ID_DYLIB share one struct. startPos is passed along with it so
            // DylibInfo can locate data relative to the command's start.
            case LoadCommandType.LC_LOAD_DYLIB:
            case LoadCommandType.LC_ID_DYLIB:
                try
                {
                    DylibCommand d = Reader.ReadStructFast<DylibCommand>();
                    d.Command.Cmd = (LoadCommandType)Bswap((uint)d.Command.Cmd);
                    d.Command.CmdSize = Bswap(d.Command.CmdSize);
                    d.NameOffs = Bswap(d.NameOffs);
                    d.Timestamp = Bswap(d.Timestamp);
                    d.CurrentVersion = Bswap(d.CurrentVersion);
                    d.CompatibilityVersion = Bswap(d.CompatibilityVersion);
                    DylibInfo dylib = new(this, startPos, d);
                    // Only the first LC_ID_DYLIB becomes SelfDylib, and any later ones are
                    // dropped. Load commands of the other type become dependencies in order, which
                    // is the order the library ordinals refer to.
                    if (lc.Cmd == LoadCommandType.LC_ID_DYLIB)
                    {
                        if (SelfDylib == null)
                            SelfDylib = dylib;
                    }
                    else
                    {
                        dylibs.Add(dylib);
                    }
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Dylib parsing failed",e));
                }
                break;
            case LoadCommandType.LC_SYMTAB:
                {
                    try
                    {
                        SymtabCommand scmd = Reader.ReadStructFast<SymtabCommand>();
                        scmd.Command.Cmd = (LoadCommandType)Bswap((uint)scmd.Command.Cmd);
                        scmd.Command.CmdSize = Bswap(scmd.Command.CmdSize);
                        scmd.SymsOff = Bswap(scmd.SymsOff);
                        scmd.NSyms = Bswap(scmd.NSyms);
                        scmd.StrOff = Bswap(scmd.StrOff);
                        scmd.StrSize = Bswap(scmd.StrSize);
                        // The stream seeks away to the absolute symbol-table offset. This is safe
                        // because the seek after the switch depends only on startPos and CmdSize.
                        Reader.BaseStream.Seek(scmd.SymsOff, SeekOrigin.Begin);
                        for (int s = 0; s < scmd.NSyms; ++s)
                        {
                            NList64 n;
                            if (Is64bit)
                            {
                                n = Reader.ReadStructFast<NList64>();
                                n.NStrx = Bswap(n.NStrx);
                                n.NDesc = (short)Bswap((ushort)n.NDesc);
                                n.NValue = Bswap(n.NValue);
                            }
                            else
                            {
                                // 32-bit nlist entries are widened into NList64, so Symbol handles
                                // one shape. The single-byte type and section fields need no
                                // swapping.
                                NList nold = Reader.ReadStructFast<NList>();
                                n = new NList64();
                                n.NStrx = Bswap(nold.NStrx);
                                n.NType = nold.NType;
                                n.NSect = nold.NSect;
                                n.NDesc = (short)Bswap((ushort)nold.NDesc);
                                n.NValue = Bswap(nold.NValue);
                            }
                            // Each Symbol receives the string table's offset and size so it can
                            // resolve its own name. Symbols are stored in table order, which is
                            // what indirect-symbol indices refer to.
                            Symbol sInfo = new Symbol(this, n, scmd.StrOff, scmd.StrSize);
                            symbols.Add(sInfo);
                        }
                    }
                    catch (Exception e)
                    {
                        LoadingErrors.Add(new MachoParsingException("Symbol parsing failed",e));
                    }
                }
                break;
            case LoadCommandType.LC_CODE_SIGNATURE:
                try
                {
                    LinkeditDataCommand d = Reader.ReadStructFast<LinkeditDataCommand>();
                    d.Command.Cmd = (LoadCommandType)Bswap((uint)d.Command.Cmd);
                    d.Command.CmdSize = Bswap(d.Command.CmdSize);
                    d.DataOff = Bswap(d.DataOff);
                    d.DataSize = Bswap(d.DataSize);
                    // The signature is parsed immediately from its data offset and size. Only the
                    // last LC_CODE_SIGNATURE command parsed reaches Sig.
                    sig = ParseSignature(d);
                }
                catch(Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Dylib parsing failed", e));
                }
                break;
            }
            // Moving by CmdSize from the command's start makes the loop independent of how far
            // each case read or seeked. A CmdSize of zero would re-read the same command, but the
            // loop still ends after NCmds iterations.
            Reader.BaseStream.Seek(startPos + lc.CmdSize, SeekOrigin.Begin);
        }
        // Segments, dylibs and symbols are published only after all commands are read. Until then
        // these fields still hold the lists from before this call.
        MachoSegments = segs;
        MachoDylibs = dylibs;
        MachoSymbols = symbols;
        Sig = sig;
        // LC_MAIN takes priority over LC_UNIXTHREAD, although the duplicate check above means at
        // most one of them is set.
        if (main_entrypoint != ulong.MaxValue)
        {
            MachoEntryPoints.Add(MachoEntryPoint.FromOffset(this, MachoEPType.DIRECT, main_entrypoint));
        }
        else if (unix_entrypoint != ulong.MaxValue)
        {
            MachoEntryPoints.Add(MachoEntryPoint.FromRVA(this, MachoEPType.DIRECT, unix_entrypoint));
        }
        // Gives callers a non-null SelfDylib for files that carry no LC_ID_DYLIB command.
        if (SelfDylib == null)
        {
            SelfDylib = new DylibInfo(this, "<self>");
        }
    }

    /// <summary>
    /// Builds the signature from the command's data range and parses it eagerly. Exceptions from
    /// Parse reach the LC_CODE_SIGNATURE catch in ParseLoadCommands.
    /// </summary>
    private MachoSignature? ParseSignature(LinkeditDataCommand linked)
    {
        MachoSignature ms = new MachoSignature(this, linked.DataOff, linked.DataSize);
        ms.Parse();
        return ms;
    }

    /// <summary>
    /// Formats each byte as two lowercase hex digits. For example, {0x0A, 0xFF} gives "0aff" and an
    /// empty array gives an empty string.
    /// </summary>
    public static string ConvertHash(byte[] hash)
    {
        StringBuilder builder = new StringBuilder(hash.Length * 2);
        for(int i=0; i<hash.Length; ++i)
        {
            builder.AppendFormat("{0:x2}", hash[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Builds the Imports list from one of two sources: the dyld-info bind streams when an
    /// LC_DYLD_INFO command exists, otherwise the indirect symbol table. It then appends the
    /// chained-fixup binds and reads every queued export trie. Each source has its own catch, so
    /// one failure does not stop the others.
    /// </summary>
    private void ParseImportExport(List<LinkeditDataCommand> exportTries, List<ChainBindEntry> binds)
    {
        if (Dyld.Command.CmdSize != 0)
        {
            // The regular, lazy and weak bind streams are parsed independently, and a stream with
            // a zero offset is skipped.
            if (Dyld.bind_off != 0)
            {
                try
                {
                    // A Seek that does not land on the requested offset is treated as an I/O
                    // failure for this stream only.
                    if (Reader.BaseStream.Seek(Dyld.bind_off, SeekOrigin.Begin) != Dyld.bind_off)
                    {
                        throw new IOException();
                    }
                    int cnt = 0;
                    foreach (var imp in ParseBindOpcodes(Dyld.bind_size))
                    {
                        // The first bind that lacks a segment or a library ordinal ends this
                        // stream, as does reaching MAX_IMPORT_COUNT. Imports added before that
                        // point are kept.
                        if (imp.Seg == null || imp.LibraryOrdinal == null || ++cnt > MAX_IMPORT_COUNT)
                        {
                            break;
                        }
                        // Each bind's ordinal, weak flag and name are wrapped into an
                        // ImportSymbol, which ImportInfo pairs with the segment location.
                        ImportSymbol importSymbol = new ImportSymbol(this, imp.LibraryOrdinal, imp.WeakImport, imp.SymbolName);
                        MachoImports.Add(new ImportInfo(this, imp, importSymbol));
                    }
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Import parsing failed",e));
                }
            }
            // Lazy binds use the same stopping rules. ParseLazyBindOpcodes marks every import it
            // yields as lazy.
            if (Dyld.lazy_bind_off != 0)
            {
                try
                {
                    if (Reader.BaseStream.Seek(Dyld.lazy_bind_off, SeekOrigin.Begin) != Dyld.lazy_bind_off)
                    {
                        throw new IOException();
                    }
                    int cnt = 0;
                    foreach (var imp in ParseLazyBindOpcodes(Dyld.lazy_bind_size))
                    {
                        if (imp.Seg == null || imp.LibraryOrdinal == null || ++cnt > MAX_IMPORT_COUNT)
                        {
                            break;
                        }
                        ImportSymbol importSymbol = new ImportSymbol(this, imp.LibraryOrdinal, imp.WeakImport, imp.SymbolName);
                        MachoImports.Add(new ImportInfo(this, imp, importSymbol));
                    }
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Lazy import parsing failed",e));
                }
            }
            // Weak binds follow the same rules. ParseWeakBindOpcodes sets their library ordinal to
            // a fixed value, so they are never dropped for lacking one.
            if (Dyld.weak_bind_off != 0)
            {
                try
                {
                    if (Reader.BaseStream.Seek(Dyld.weak_bind_off, SeekOrigin.Begin) != Dyld.weak_bind_off)
                    {
                        throw new IOException();
                    }
                    int cnt = 0;
                    foreach (var imp in ParseWeakBindOpcodes(Dyld.weak_bind_size))
                    {
                        if (imp.Seg == null || imp.LibraryOrdinal == null || ++cnt > MAX_IMPORT_COUNT)
                        {
                            break;
                        }
                        ImportSymbol importSymbol = new ImportSymbol(this, imp.LibraryOrdinal, imp.WeakImport, imp.SymbolName);
                        MachoImports.Add(new ImportInfo(this, imp, importSymbol));
                    }
                }
                catch (Exception e)
                {
                    LoadingErrors.Add(new MachoParsingException("Weak import parsing failed",e));
                }
            }
        }
        else if (DySymTab.Command.CmdSize != 0)
        {
            try
            {
                if (Reader.BaseStream.Seek(DySymTab.indirectsymoff, SeekOrigin.Begin) != DySymTab.indirectsymoff)
                {
                    throw new IOException();
                }
                // Entries without a segment or an ordinal, such as stripped entries, are removed
                // before the cap is applied. At most 65536 entries remain.
                List<OldImportCommand> imports = ParseDySymImports(DySymTab.nindirectsyms).Where(x => x.Seg != null && x.LibraryOrdinal != null).Take(MAX_IMPORT_COUNT).ToList();
                // DistinctBy keeps one entry per Symbol, so ToDictionary cannot see duplicate
                // keys. The dictionary maps each referenced symbol to its name.
                Dictionary<Symbol, string> oldstyleImportSymbols = imports.Where(x => x.Symbol != null).DistinctBy(x => x.Symbol).OrderBy(x => x.Symbol.NStrx).ToDictionary(x => x.Symbol!, x => x.Symbol!.Name);
                foreach (var imp in imports)
                {
                    // A null Symbol gives a null name, and the ImportSymbol is still created so
                    // the slot location is recorded.
                    string? SymbolName = (imp.Symbol != null && oldstyleImportSymbols.TryGetValue(imp.Symbol, out var sname)) ? sname : null;
                    ImportSymbol importSymbol = new ImportSymbol(this, imp.LibraryOrdinal, imp.WeakImport, SymbolName);
                    MachoImports.Add(new ImportInfo(this, imp.Seg, imp.SegOffset, imp.Type, imp.Addend, imp.Lazy, importSymbol));
                }
            }
            catch (Exception e)
            {
                LoadingErrors.Add(new MachoParsingException("Oldstyle import parsing failed",e));
            }
        }

        // Chained binds from LC_DYLD_CHAINED_FIXUPS are added on top of whichever path ran above.
        // Each bind is handled on its own, so a bad one is logged and skipped.
        foreach(var b in binds)
        {
            try
            {
                // Chain holds the file position the fixup pointer was read from. The owning
                // segment is found by file offset, and the offset inside the segment is derived by
                // subtracting the segment's FileOff.
                ulong off = (ulong)b.Chain;
                SegmentInfo? seg = SegmentByFileOffset(off);
                if (seg == null)
                {
                    throw new InvalidDataException($"Segment not found for bind {off:x8}");
                }
                // Chained binds are recorded with type 0 and as not lazy, because the fixup format
                // carries neither value.
                ImportInfo imp = new ImportInfo(this, seg, off - seg.FileOff, 0, b.Addend, false, b.Symbol);
                MachoImports.Add(imp);
            }
            catch (Exception e)
            {
                LoadingErrors.Add(new MachoParsingException("Bind parsing failed",e));
            }
        }

        // Each trie is read separately. A failure marks ExportsCorrupted but keeps the entries
        // that earlier tries produced.
        foreach (var t in exportTries)
        {
            try
            {
                if (Reader.BaseStream.Seek(t.DataOff, SeekOrigin.Begin) != t.DataOff)
                {
                    throw new IOException();
                }
                // ReadTrie is lazy, so AddRange drives the whole walk. An exception thrown partway
                // through propagates out of AddRange to the catch below.
                MachoExports.AddRange(ReadTrie(t.DataSize));
            }
            catch (Exception e)
            {
                ExportsCorrupted = true;
                LoadingErrors.Add(new MachoParsingException($"Trie parsing from {t.Command.Cmd}({t.DataOff}:{t.DataSize}) failed", e));
            }
        }
    }

    /// <summary>
    /// Decodes a chained-fixup blob: the header, the import table (turned into ImportSymbols), and
    /// the per-segment page starts. It follows each pointer chain, classifying every pointer as a
    /// bind or a rebase. Failures in one segment or one page are logged and the rest continue. Only
    /// the header and table reads can throw out to the caller.
    /// </summary>
    private (List<ChainBindEntry>?, List<ChainRebaseEntry>?) ParseChainedFixups(LinkeditDataCommand le)
    {
        // The size must fit in an int, because later name-length limits are computed from it as an
        // int.
        if (le.DataSize > int.MaxValue)
        {
            throw new InvalidDataException();
        }
        if (Reader.BaseStream.Seek(le.DataOff, SeekOrigin.Begin) != le.DataOff)
        {
            throw new IOException();
        }
        int dataSize = (int)le.DataSize;
        DyldChainedFixupsHeader fixups = Reader.ReadStructFast<DyldChainedFixupsHeader>();
        fixups.fixups_version = Bswap(fixups.fixups_version);
        fixups.starts_offset = Bswap(fixups.starts_offset);
        fixups.imports_offset = Bswap(fixups.imports_offset);
        fixups.symbols_offset = Bswap(fixups.symbols_offset);
        fixups.imports_count = Bswap(fixups.imports_count);
        fixups.imports_format = Bswap(fixups.imports_format);
        fixups.symbols_format = Bswap(fixups.symbols_format);

        // imports table 
        uint off_imports = le.DataOff + fixups.imports_offset;
        // Import-table and symbol-name offsets in the header are relative to the blob's start,
        // DataOff.
        if (Reader.BaseStream.Seek(off_imports, SeekOrigin.Begin) != off_imports)
        {
            throw new IOException();
        }
        // Caps the import count at 1048576 before sizing the two arrays from it.
        if (fixups.imports_count > 1024 * 1024)
        {
            throw new InvalidDataException("Too many imports");
        }
        ImportSymbol?[] symbols = new ImportSymbol[fixups.imports_count];
        uint[] ent32 = new uint[fixups.imports_count];
        // The table is read in one block of 32-bit entries. A short read means the blob is
        // truncated.
        if (Reader.ReadArray(ent32.AsSpan()) != ent32.Length)
        {
            throw new IOException();
        }
        for (int i = 0; i < ent32.Length; ++i)
        {
            uint v = Bswap(ent32[i]);
            // The low byte is the library ordinal. Values above 0xF0 are reinterpreted as signed,
            // so a low byte of 0xFE gives -2 and 0x05 gives 5.
            int libOrdinal = (v & 0xFF) > 0xF0 ? (sbyte)v : (int)v & 0xFF;
            uint weakImport = (v >> 8) & 0x1u;
            // Bit 8 is the weak flag and bits 9 to 31 are the name offset into the symbol-name
            // area. For example, entry 0x00000401 gives ordinal 1, not weak, and name offset 2.
            uint nameOffset = (v >> 9) & 0x7fffffu;

            uint off_symbols = fixups.symbols_offset + nameOffset;
            uint off_symbol_abs = le.DataOff + off_symbols;
            string symbolName = "<inavalid>";
            try
            {
                if (Reader.BaseStream.Seek(off_symbol_abs, SeekOrigin.Begin) != off_symbol_abs)
                {
                    throw new InvalidDataException("Bad symbol name location");
                }
                // The name length is capped at the bytes left in the blob after the name's offset.
                // For example, DataSize 0x200 with off_symbols 0x180 keeps at most 128 characters.
                symbolName = ReadString(Reader, dataSize - (int)off_symbols);
            }
            catch (Exception e)
            {
                // A bad name is logged and the import keeps the placeholder text, so the table
                // indices stay aligned with the bind ordinals.
                LoadingErrors.Add(e);
            }
            symbols[i] = new ImportSymbol(this, libOrdinal, weakImport != 0, symbolName);
        }

        // starts
        uint off_starts = le.DataOff + fixups.starts_offset;
        if (Reader.BaseStream.Seek(off_starts, SeekOrigin.Begin) != off_starts)
        {
            throw new IOException();
        }
        // The starts structure sits at DataOff plus starts_offset and begins with the segment
        // count.
        DyldChainedStartsInImage starts = Reader.ReadStructFast<DyldChainedStartsInImage>();
        starts.seg_count = Bswap(starts.seg_count);

        // Limits the count to 65535 segments before allocating the offset array.
        if (starts.seg_count > 65535)
        {
            throw new InvalidDataException("Too many segments");
        }

        List<ChainBindEntry>? resultBinds = new();
        List<ChainRebaseEntry>? resultRebases = new();
        // One offset per segment follows the count. These offsets are relative to the starts
        // structure, not to the blob.
        uint[] seg_info_offset = new uint[starts.seg_count];
        if (Reader.ReadArray(seg_info_offset.AsSpan()) != seg_info_offset.Length)
        {
            throw new IOException();
        }
        for (int i = 0; i < starts.seg_count; ++i)
        {
            // A zero offset means the segment has no fixups.
            if (seg_info_offset[i] != 0)
            {
                try
                {
                    // The per-segment offset is added to off_starts, the absolute position of the
                    // starts structure.
                    uint offset_in_chains_info = off_starts + Bswap(seg_info_offset[i]);
                    if (Reader.BaseStream.Seek(offset_in_chains_info, SeekOrigin.Begin) != offset_in_chains_info)
                    {
                        throw new IOException();
                    }

                    DyldChainedStartsInSegment seg = Reader.ReadStructFast<DyldChainedStartsInSegment>();

                    seg.size = Bswap(seg.size);
                    seg.page_size = Bswap(seg.page_size);
                    seg.pointer_format = Bswap(seg.pointer_format);
                    seg.segment_offset = Bswap(seg.segment_offset);
                    seg.max_valid_pointer = Bswap(seg.max_valid_pointer);
                    seg.page_count = Bswap(seg.page_count);

                    // load page indexes
                    if (seg.page_count > 65535)
                    {
                        throw new InvalidDataException("Wrong page count in fixup chain");
                    }
                    // One 16-bit start per page gives the first fixup's byte offset within that
                    // page. The page count was capped above before allocation.
                    ushort[] page_start = new ushort[seg.page_count];
                    if (Reader.ReadArray(page_start.AsSpan()) != page_start.Length)
                    {
                        throw new IOException();
                    }

                    for (uint j = 0; j < seg.page_count; ++j)
                    {
                        ushort pageStart = Bswap(page_start[j]);
                        // Pages marked DYLD_CHAINED_PTR_START_NONE have no chain. Each other page
                        // has its own try, so one broken chain does not lose the other pages.
                        if (pageStart != DyldChainedStartsInSegment.DYLD_CHAINED_PTR_START_NONE)
                        {
                            try
                            {
                                // The first pointer's position is segment_offset plus the page's
                                // base plus the start. For example, segment_offset 0x4000,
                                // page_size 0x4000, j = 1 and pageStart 0x10 give 0x8010. The
                                // stream is then sought to this value directly.
                                long offsetOfFirst = (long)seg.segment_offset + pageStart + j * seg.page_size;
                                bool done = false;
                                while (!done)
                                {
                                    DyldChainedPtrType pointerFormat = (DyldChainedPtrType)seg.pointer_format;
                                    // Only the X64 and X64_OFFSET pointer formats are decoded. Any
                                    // other format throws, and the page's catch logs it.
                                    if (pointerFormat == DyldChainedPtrType.X64 || pointerFormat == DyldChainedPtrType.X64_OFFSET)
                                    {
                                        long virtOffset = offsetOfFirst;
                                        if (Reader.BaseStream.Seek(virtOffset, SeekOrigin.Begin) != virtOffset)
                                        {
                                            throw new IOException();
                                        }
                                        ulong rawData = Reader.ReadUInt64();
                                        // Bits 51 to 62 are the distance to the next pointer in
                                        // 4-byte units, and bit 63 selects bind or rebase.
                                        int chainOffs = (int)(rawData >> 51) & 0xFFF;
                                        if (((rawData >> 63) & 0x1) != 0)
                                        {
                                            // bind
                                            int ordinal = (int)(rawData & 0xFFFFFF);
                                            // For a bind, bits 0 to 23 are the import-table index
                                            // and bits 24 to 31 are the addend. An index beyond
                                            // the table gives a null Symbol.
                                            int addend = (int)((rawData >> 24) & 0xFF);
                                            ChainBindEntry entry = new ChainBindEntry()
                                            {
                                                Chain = virtOffset,
                                                Addend = addend,
                                                Symbol = ordinal < symbols.Length ? symbols[ordinal] : null
                                            };
                                            resultBinds.Add(entry);
                                        }
                                        else
                                        {
                                            // rebase
                                            long target = (long)(rawData & 0xFFFFFFFFFul);
                                            // For a rebase, bits 0 to 35 are the target and bits
                                            // 36 to 43 are the high byte, both stored as they are.
                                            int high8 = (int)((rawData >> 36) & 0xFF);
                                            ChainRebaseEntry entry = new ChainRebaseEntry()
                                            {
                                                Chain = virtOffset,
                                                Target = target,
                                                High8 = high8
                                            };
                                            resultRebases.Add(entry);
                                        }
                                        // A zero next-distance ends the chain. Otherwise the walk
                                        // steps forward, so a next value of 2 moves to the pointer
                                        // 8 bytes later.
                                        if (chainOffs == 0)
                                        {
                                            done = true;
                                        }
                                        else
                                        {
                                            offsetOfFirst += chainOffs * 4;
                                        }
                                    }
                                    else
                                    {
                                        throw new NotImplementedException($"Pointer type {pointerFormat} not supported");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Errors from pages and segments are logged without the
                                // MachoParsingException wrapper used elsewhere.
                                LoadingErrors.Add(e);
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    LoadingErrors.Add(e);
                }
            }
        }
        // The whole import table is kept on the instance, whether or not any bind refers to each
        // entry.
        ImportSymbols.AddRange(symbols);
        return (resultBinds, resultRebases);
    }

    /// <summary>
    /// Decodes an unsigned LEB128 value, 7 bits per byte, least significant group first. For
    /// example, bytes E5 8E 26 give 101 + 14·128 + 38·16384 = 624485. On a read error or an
    /// over-long value it logs and returns the bits gathered so far.
    /// </summary>
    ulong ReadULeb128(BinaryReader rdr)
    {
        ulong value = 0;
        int shift = 0;
        try
        {
            byte b;
            do
            {
                b = rdr.ReadByte();
                // The check runs after each byte is read. The tenth byte, at shift 63, is still
                // accepted, and an eleventh continuation byte throws.
                if (shift > 63)
                {
                    throw new InvalidDataException("Uleb128 too long");
                }
                ulong data = (ulong)(b & 0x7F);
                value |= data << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
        }
        catch(Exception e)
        {
            LoadingErrors.Add(new MachoParsingException("Failed reading uleb128", e));
        }
        return value;
    }

    /// <summary>
    /// Decodes a signed LEB128 value the same way. Afterwards, if bit 6 of the last byte is set,
    /// the bits above the final shift are filled with ones.
    /// </summary>
    long ReadSLeb128(BinaryReader rdr)
    {
        long value = 0;
        int shift = 0;
        byte b = 0;
        try
        {
            do
            {
                b = rdr.ReadByte();
                if (shift > 63)
                {
                    throw new InvalidDataException("Uleb128 too long");
                }
                long data = b & 0x7F;
                value |= data << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
        }
        catch (Exception e)
        {
            LoadingErrors.Add(new MachoParsingException("Failed reading uleb128", e));
        }
        // Sign extension uses the last byte read. For example, the single byte 0x7F gives 127, and
        // with bit 6 set it becomes -1.
        if ((b & 0x40) != 0)
        {
            value |= ((-1L) << shift); // sign extend
        }
        return value;
    }

    /// <summary>
    /// Reads a zero-terminated byte string and maps each byte straight to a char, keeping at most
    /// maxSave characters. For example, maxSave 3 on "abcdef\0" returns "abc" and leaves the stream
    /// just past the terminator.
    /// </summary>
    internal static string ReadString(BinaryReader rdr, int maxSave)
    {
        StringBuilder sb = new StringBuilder();
        int ch;
        // ReadByte throws at the end of the stream, so an unterminated string ends with an
        // exception rather than a partial result.
        while((ch=rdr.ReadByte()) > 0)
        {
            if (sb.Length < maxSave)
            {
                sb.Append((char)ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads an export trie of size bytes starting at the current position, bounding all reads with
    /// a BarrierStream. Node errors are collected in localErrs and flushed to LoadingErrors when
    /// the enumeration ends, including when it ends by an exception.
    /// </summary>
    private IEnumerable<TrieEntry> ReadTrie(long size)
    {
        List<Exception> localErrs = new();
        try
        {
            long startpos = Reader.BaseStream.Position;
            using (BarrierStream bar = new BarrierStream(Reader.BaseStream, size))
            using (BinaryReader rdr = new BinaryReader(bar))
            {
                int cnt = 0;
                // Node offsets are sought directly on the barrier stream, so the root is at offset
                // 0. startpos is passed along only for error messages.
                foreach (var x in ReadTrie(rdr, startpos, "", 0, 0, localErrs))
                {
                    yield return x;
                    // Stops after MAX_EXPORT_COUNT entries. The break disposes the readers and
                    // runs the finally block.
                    if (++cnt >= MAX_EXPORT_COUNT)
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            LoadingErrors.AddRange(localErrs);
        }
    }

    /// <summary>
    /// Visits a trie node at localOffs. If the node is terminal, it yields a TrieEntry named by the
    /// accumulated prefix, then recurses into each child with the edge label appended. For example,
    /// a root edge "_" leading to a node with edge "main" yields "_main".
    /// </summary>
    private IEnumerable<TrieEntry> ReadTrie(BinaryReader rdr, long fileOffs,
        string prefix, long localOffs, int level, List<Exception> localErrs)
    {
        const int MaxLevel = 32;
        const int MaxErrs = 10;
        // Nesting beyond 32 levels stops only this branch. After 10 logged errors, the next error
        // throws and aborts the whole walk.
        if (level > MaxLevel)
        {
            if (localErrs.Count < MaxErrs)
            {
                localErrs.Add(new MachoParsingException($"Recursion level in trie at {prefix}:{fileOffs + localOffs} is more than {MaxLevel}"));
            }
            else
            {
                throw new MachoParsingException("Too many errors");
            }
            yield break;
        }

        List<(string text, long offs)> children = new();
        TrieEntry? entry = null;
        try
        {
            if (rdr.BaseStream.Seek(localOffs, SeekOrigin.Begin) != localOffs)
            {
                throw new IOException();
            }
            // A node begins with the size of its terminal info. Zero means the node is not an
            // export and only its children are read.
            int termInfoSize = (int)ReadULeb128(rdr);
            if (termInfoSize > 0)
            {
                // rdr must sit on a BarrierStream, which the outer ReadTrie guarantees. Push and
                // Pop bracket the terminal-info reads on it.
                BarrierStream bar = (BarrierStream)rdr.BaseStream;
                long tistart = rdr.BaseStream.Position;
                ulong flags = 0, imageOffset = 0, ordinal = 0;
                string? libName = null;
                bar.Push(0, termInfoSize);
                try
                {
                    flags = ReadULeb128(rdr);
                    // Re-exports carry a library ordinal and an imported name instead of an
                    // offset. Stub-and-resolver exports carry a second value after the image
                    // offset, which is stored as the ordinal.
                    if ((flags & TrieEntry.EXPORT_SYMBOL_FLAGS_REEXPORT) != 0)
                    {
                        ordinal = ReadULeb128(rdr);
                        libName = ReadString(rdr, MAX_EXPORT_STR_LENGTH);
                    }
                    else
                    {
                        imageOffset = ReadULeb128(rdr);

                        if ((flags & TrieEntry.EXPORT_SYMBOL_FLAGS_STUB_AND_RESOLVER) != 0)
                        {
                            ordinal = ReadULeb128(rdr);
                        }
                    }
                }
                finally
                {
                    bar.Pop();
                }
                entry = new TrieEntry(this, prefix, flags, ordinal, imageOffset, libName);
                // Seeking to the end of the declared terminal-info size places the child count
                // correctly even when the flag fields took fewer bytes than declared.
                if (rdr.BaseStream.Seek(tistart + termInfoSize, SeekOrigin.Begin) != tistart + termInfoSize)
                {
                    throw new IOException();
                }
            }
            
            // The child count is a single byte, so a node has at most 255 children. Each child is
            // an edge label followed by a ULEB offset of the child node.
            byte childCount = rdr.ReadByte();
            for (int child = 0; child < childCount; ++child)
            {
                string text = ReadString(rdr, MAX_EXPORT_STR_LENGTH);
                ulong offs = ReadULeb128(rdr);
                children.Add((text, (long)offs));
            }
        }
        catch (Exception e)
        {
            // A failed node is not yielded. Children whose edges were read before the failure are
            // still visited.
            entry = null;
            if (localErrs.Count < MaxErrs)
            {
                localErrs.Add(new MachoParsingException("Failed reading trie node " + prefix, e));
            }
            else
            {
                throw new MachoParsingException("Too many errors");
            }
        }
        // return item 
        if (entry != null)
        {
            // The node reads all of its own data before yielding or recursing. Because recursive
            // calls share rdr and seek it elsewhere, this order keeps each node's reads intact.
            yield return entry;
        }
        // call children recursively 
        foreach (var p in children)
        {
            // Children are read lazily and depth-first, so entries come out in trie order and the
            // caller's cap can stop the walk early.
            foreach (var x in ReadTrie(rdr, fileOffs, prefix + p.text, p.offs, level + 1, localErrs))
            {
                yield return x;
            }
        }
    }

    /// <summary>
    /// Runs the regular bind opcode stream from the current position, bounded by size bytes. It
    /// keeps the current bind state in ii and yields it at each bind opcode. The loop ends at DONE,
    /// at an unknown opcode, or at the end of the bounded stream.
    /// </summary>
    private IEnumerable<ImportCommand> ParseBindOpcodes(long size)
    {
        using (BarrierStream bar = new BarrierStream(Reader.BaseStream, size))
        using (BinaryReader rdr = new BinaryReader(bar))
        {
            // The pointer size is the implicit stride applied after every bind: 8 bytes for 64-bit
            // files and 4 for 32-bit.
            int pointerSize = Is64bit ? 8 : 4;
            bool done = false;
            // A bind that occurs before any SET_SEGMENT_AND_OFFSET yields a null Seg, which the
            // caller treats as the end of the stream.
            ImportCommand ii = new ImportCommand() { Seg = null, Lazy = false };
            while (!done && bar.Position < bar.Length)
            {
                byte opcodeByte = rdr.ReadByte();
                // The high bits of the opcode byte select the opcode and the low bits carry an
                // immediate operand.
                BindOpcode opcode = (BindOpcode)(opcodeByte & Macros.BIND_OPCODE_MASK);
                byte imm = (byte)(opcodeByte & Macros.BIND_IMMEDIATE_MASK);
                switch (opcode)
                {
                    case BindOpcode.DONE:
                        done = true;
                        break;
                    case BindOpcode.SET_DYLIB_ORDINAL_IMM:
                        ii.LibraryOrdinal = imm;
                        break;
                    case BindOpcode.SET_DYLIB_ORDINAL_ULEB:
                        ii.LibraryOrdinal = (int)ReadULeb128(rdr);
                        break;
                    case BindOpcode.SET_DYLIB_SPECIAL_IMM:
                        if (imm == 0)
                        {
                            ii.LibraryOrdinal = 0;
                        }
                        else
                        {
                            // A non-zero immediate is the low part of a negative special ordinal.
                            // ORing in the opcode-mask bits and casting to sbyte sign-extends it
                            // into a small negative number.
                            ii.LibraryOrdinal = (sbyte)(Macros.BIND_OPCODE_MASK | imm);
                        }
                        break;
                    // The symbol name follows the opcode byte inline as a zero-terminated string.
                    // The weak flag comes from the immediate.
                    case BindOpcode.SET_SYMBOL_TRAILING_FLAGS_IMM:
                        ii.WeakImport = (imm & Macros.BIND_WEAK_IMPORT) != 0;
                        ii.SymbolName = ReadString(rdr, MAX_IMPORT_STR_LENGTH);
                        break;
                    case BindOpcode.SET_TYPE_IMM:
                        ii.Type = imm;
                        break;
                    case BindOpcode.SET_ADDEND_SLEB:
                        ii.Addend = ReadSLeb128(rdr);
                        break;
                    case BindOpcode.SET_SEGMENT_AND_OFFSET_ULEB:
                        // The immediate is a segment index into the segments parsed from the load
                        // commands, and an out-of-range index gives a null Seg.
                        ii.Seg = imm >= MachoSegments.Count ? null : MachoSegments[imm];
                        ii.SegOffset = ReadULeb128(rdr);
                        break;
                    case BindOpcode.ADD_ADDR_ULEB:
                        ii.SegOffset += ReadULeb128(rdr);
                        break;
                    case BindOpcode.DO_BIND:
                        yield return ii;
                        ii.SegOffset += (ulong)pointerSize;
                        break;
                    case BindOpcode.DO_BIND_ADD_ADDR_ULEB:
                        yield return ii;
                        // The extra ULEB is added on top of the pointer stride. For example, a
                        // ULEB of 0x10 on a 64-bit file advances the offset by 24.
                        ii.SegOffset += ReadULeb128(rdr) + (ulong)pointerSize;
                        break;
                    case BindOpcode.DO_BIND_ADD_ADDR_IMM_SCALED:
                        yield return ii;
                        // The immediate counts extra pointers to skip. For example, imm 3 on a
                        // 64-bit file advances by 3·8 + 8 = 32.
                        ii.SegOffset += imm * (ulong)pointerSize + (ulong)pointerSize;
                        break;
                    case BindOpcode.DO_BIND_ULEB_TIMES_SKIPPING_ULEB:
                        {
                            // Binds count times, moving skip plus one pointer each time. For
                            // example, count 3 and skip 8 on a 64-bit file bind at o, o+16 and
                            // o+32 and leave the offset at o+48.
                            uint count = (uint)ReadULeb128(rdr);
                            ulong skip = ReadULeb128(rdr);
                            for (uint i = 0; i < count; ++i)
                            {
                                yield return ii;
                                ii.SegOffset += skip + (ulong)pointerSize;
                            }
                        }
                        break;
                    default:
                        // An unknown opcode is logged and ends the stream. Binds yielded earlier
                        // are kept by the caller.
                        LoadingErrors.Add(new MachoParsingException("Invalid bind opcode"));
                        done = true;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Runs the lazy bind stream with a smaller opcode set, yielding imports marked lazy.
    /// </summary>
    private IEnumerable<ImportCommand> ParseLazyBindOpcodes(long size)
    {
        using (BarrierStream bar = new BarrierStream(Reader.BaseStream, size))
        using (BinaryReader rdr = new BinaryReader(bar))
        {
            int pointerSize = Is64bit ? 8 : 4;
            bool done = false;
            ImportCommand ii;
            ii = new ImportCommand();
            ii.Seg = null;
            ii.Lazy = true;
            while (!done && bar.Position < bar.Length)
            {
                byte opcodeByte = rdr.ReadByte();
                BindOpcode opcode = (BindOpcode)(opcodeByte & Macros.BIND_OPCODE_MASK);
                byte imm = (byte)(opcodeByte & Macros.BIND_IMMEDIATE_MASK);
                switch (opcode)
                {
                    // This stream has no SET_TYPE_IMM, ADD_ADDR or multi-bind cases. Those opcodes
                    // fall to the default case, which logs an error and stops the stream.
                    case BindOpcode.SET_DYLIB_ORDINAL_IMM:
                        ii.LibraryOrdinal = imm;
                        break;
                    case BindOpcode.SET_DYLIB_ORDINAL_ULEB:
                        ii.LibraryOrdinal = (int)ReadULeb128(rdr);
                        break;
                    case BindOpcode.SET_DYLIB_SPECIAL_IMM:
                        if (imm == 0)
                        {
                            ii.LibraryOrdinal = 0;
                        }
                        else
                        {
                            ii.LibraryOrdinal = (sbyte)(Macros.BIND_OPCODE_MASK | imm);
                        }
                        break;
                    case BindOpcode.SET_SYMBOL_TRAILING_FLAGS_IMM:
                        ii.WeakImport = (imm & Macros.BIND_WEAK_IMPORT) != 0;
                        ii.SymbolName = ReadString(rdr, MAX_IMPORT_STR_LENGTH);
                        break;
                    case BindOpcode.SET_ADDEND_SLEB:
                        ii.Addend = ReadSLeb128(rdr);
                        break;
                    case BindOpcode.SET_SEGMENT_AND_OFFSET_ULEB:
                        ii.Seg = imm >= MachoSegments.Count ? null : MachoSegments[imm];
                        ii.SegOffset = ReadULeb128(rdr);
                        break;
                    case BindOpcode.DO_BIND:
                        yield return ii;
                        ii.SegOffset += (ulong)pointerSize;
                        break;
                    // DONE does not end the loop here. Lazy bind info places a DONE after each
                    // symbol's entry, so reading continues until the bounded stream is used up.
                    case BindOpcode.DONE:
                        break;
                    default:
                        LoadingErrors.Add(new MachoParsingException("Invalid bind opcode"));
                        done = true;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Runs the weak bind stream. This stream carries no library ordinal, so the fixed ordinal
    /// below is used for every import.
    /// </summary>
    private IEnumerable<ImportCommand> ParseWeakBindOpcodes(long size)
    {
        using (BarrierStream bar = new BarrierStream(Reader.BaseStream, size))
        using (BinaryReader rdr = new BinaryReader(bar))
        {
            int pointerSize = Is64bit ? 8 : 4;
            bool done = false;
            ImportCommand ii;
            ii = new ImportCommand();
            ii.Seg = null;
            ii.Lazy = false;
            ii.LibraryOrdinal = -3; // weak binds name no library: looked up in all images
            while (!done && bar.Position < bar.Length)
            {
                byte opcodeByte = rdr.ReadByte();
                BindOpcode opcode = (BindOpcode)(opcodeByte & Macros.BIND_OPCODE_MASK);
                byte imm = (byte)(opcodeByte & Macros.BIND_IMMEDIATE_MASK);
                switch (opcode)
                {
                    case BindOpcode.DONE:
                        done = true;
                        break;
                    // The SET_DYLIB opcodes are not handled here. If one appears, it reaches the
                    // default case and ends the stream.
                    case BindOpcode.SET_SYMBOL_TRAILING_FLAGS_IMM:
                        ii.WeakImport = (imm & Macros.BIND_WEAK_IMPORT) != 0;
                        ii.SymbolName = ReadString(rdr, MAX_IMPORT_STR_LENGTH);
                        break;
                    case BindOpcode.SET_TYPE_IMM:
                        ii.Type = imm;
                        break;
                    case BindOpcode.SET_ADDEND_SLEB:
                        ii.Addend = ReadSLeb128(rdr);
                        break;
                    case BindOpcode.SET_SEGMENT_AND_OFFSET_ULEB:
                        ii.Seg = imm >= MachoSegments.Count ? null : MachoSegments[imm];
                        ii.SegOffset = ReadULeb128(rdr);
                        break;
                    case BindOpcode.ADD_ADDR_ULEB:
                        ii.SegOffset += ReadULeb128(rdr);
                        break;
                    case BindOpcode.DO_BIND:
                        yield return ii;
                        ii.SegOffset += (ulong)pointerSize;
                        break;
                    case BindOpcode.DO_BIND_ADD_ADDR_ULEB:
                        yield return ii;
                        ii.SegOffset += ReadULeb128(rdr) + (ulong)pointerSize;
                        break;
                    case BindOpcode.DO_BIND_ADD_ADDR_IMM_SCALED:
                        yield return ii;
                        ii.SegOffset += imm * (ulong)pointerSize + (ulong)pointerSize;
                        break;
                    case BindOpcode.DO_BIND_ULEB_TIMES_SKIPPING_ULEB:
                    {
                        uint count = (uint)ReadULeb128(rdr);
                        ulong skip = ReadULeb128(rdr);
                        for (uint i = 0; i < count; ++i)
                        {
                            yield return ii;
                            ii.SegOffset += skip + (ulong)pointerSize;
                        }
                    }
                    break;
                    default:
                        LoadingErrors.Add(new MachoParsingException("Invalid bind opcode"));
                        done = true;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Maps the indirect symbol table, cnt 4-byte entries starting at the current position, onto
    /// the slots of symbol-pointer and stub sections. Each section's Reserved1 is its first index
    /// into the table. It yields one import per slot that names a symbol or is marked local.
    /// </summary>
    private IEnumerable<OldImportCommand> ParseDySymImports(uint cnt)
    {
        uint pointerSize = (uint)(Is64bit ? 8 : 4);
        // Offsets inside this bounded stream are entry indices times 4, which is how each
        // section's first index is sought below.
        using (BarrierStream bar = new BarrierStream(Reader.BaseStream, cnt * 4))
        using (BinaryReader rdr = new BinaryReader(bar))
        {
            var secs = MachoSegments.SelectMany(x => x.Sections).Where(x => x.SecType == SectionType.S_LAZY_SYMBOL_POINTERS || x.SecType == SectionType.S_NON_LAZY_SYMBOL_POINTERS ||
                x.SecType == SectionType.S_SYMBOL_STUBS);
            foreach (var section in secs)
            {
                // Self-modifying stub sections are processed only for i386 files with 5-byte
                // stubs. All other self-modifying sections are skipped.
                bool symStubIA32 = section.SecType == SectionType.S_SYMBOL_STUBS &&
                                  (section.Flags & Macros.S_ATTR_SELF_MODIFYING_CODE) != 0 &&
                                  section.Reserved2 == 5 &&
                                  Header.CpuType == MachoCpuType.CPU_TYPE_I386;

                if ((section.Flags & Macros.S_ATTR_SELF_MODIFYING_CODE) == 0 || symStubIA32)
                {
                    // For stub sections the element size comes from Reserved2; for pointer
                    // sections it is the pointer size. A zero stub size makes the division throw,
                    // and the caller's catch then drops all old-style imports.
                    uint elementSize = section.SecType == SectionType.S_SYMBOL_STUBS ? section.Reserved2 : pointerSize;
                    int elementCount = (int)(section.Size / elementSize);
                    // The section's index range must fit in the table. The subtraction is computed
                    // as a long, so a large elementCount cannot wrap. For example, with cnt 100,
                    // Reserved1 90 and 20 elements, 90 > 80 and the section is skipped.
                    if (section.Reserved1 > cnt || section.Reserved1 > cnt - elementCount)
                    {
                        continue;
                    }
                    // Slot offsets are relative to the owning segment's start address, matching
                    // the SegOffset used by the bind streams.
                    ulong sectStartInSegment = section.Addr - section.Segment!.VmAddr;
                    bool stop = false;
                    if (rdr.BaseStream.Seek(section.Reserved1 * 4L, SeekOrigin.Begin) != section.Reserved1 * 4L)
                    {
                        throw new IOException();
                    }
                    for (int i = 0; i < elementCount && !stop; ++i)
                    {
                        // Each 4-byte table entry is swapped before comparison.
                        uint idx = Bswap(rdr.ReadUInt32());

                        if (idx == 0x40000000)
                        {
                            continue;
                        }
                        // For example, a section at 0x10004010 in a segment at 0x10004000, with
                        // 8-byte elements, puts slot 3 at 0x10 + 24 = 0x28.
                        ulong imp_offset = sectStartInSegment + (ulong)i * elementSize;
                        if (idx == INDIRECT_SYMBOL_LOCAL)
                        {
                            // Stripped symbols 
                            yield return new OldImportCommand()
                            {
                                Seg = section.Segment,
                                SegOffset = imp_offset,
                                Symbol = null,
                                LibraryOrdinal = null,
                                Lazy = false,
                                WeakImport = false
                            };
                        }
                        else if (idx < MachoSymbols.Count)
                        {
                            // The index refers to the symbol table in load order. Indices past its
                            // end yield nothing.
                            Symbol sym = MachoSymbols[(int)idx];
                            bool lazy = section.SecType == SectionType.S_LAZY_SYMBOL_POINTERS;
                            int libOrd = sym.GetLibraryOrdinal();
                            // An external weak-referenced symbol defined in a section of this
                            // image gets the same fixed ordinal that weak binds use.
                            if (sym.Type == NListType.N_SECT && sym.External && sym.WeakRef)
                            {
                                libOrd = -3;
                            }
                            yield return new OldImportCommand()
                            {
                                Seg = section.Segment,
                                SegOffset = imp_offset,
                                Symbol = sym,
                                LibraryOrdinal = libOrd,
                                WeakImport = sym.WeakRef,
                                Lazy = lazy
                            };
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Reads every pointer-size value from each section's bytes and collects them in one list. A
    /// missing buffer, or a section whose size is not a multiple of the pointer size, throws, so
    /// the caller gets no values at all.
    /// </summary>
    private List<ulong> ParseFunctionListSection(IEnumerable<SectionInfo> sects)
    {
        List<ulong> result = new List<ulong>();
        foreach (var section in sects)
        {
            using (Stream? buf = GetBuffer(section.Offset, (long)section.Size))
            {
                if (buf == null)
                {
                    throw new InvalidDataException("Function list is outside file");
                }
                using (BinaryReader rdr = new(buf))
                {
                    while (buf.Position < buf.Length)
                    {
                        // 32-bit values are widened to ulong after swapping, so both widths
                        // produce the same list type.
                        ulong val = Is64bit ? Bswap(rdr.ReadUInt64()) : Bswap(rdr.ReadUInt32());
                        result.Add(val);
                    }
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Adds an entry point for each address in the initializer sections, then for each address in
    /// the terminator sections. Each group has its own try, so a failure loses only that group.
    /// </summary>
    private void ParseInitTermFuncs()
    {
        try
        {
            // ParseFunctionListSection builds its whole list before AddRange runs, so a failure
            // adds none of that group's entry points.
            MachoEntryPoints.AddRange(ParseFunctionListSection(MachoSegments.SelectMany(x => x.Sections).Where(x => x.SecType == SectionType.S_MOD_INIT_FUNC_POINTERS))
                .Select(x => MachoEntryPoint.FromRVA(this, MachoEPType.INIT_FUNC, x)));
        }
        catch(Exception e)
        {
            LoadingErrors.Add(new MachoParsingException("Failed parsing init funcs", e));
        }
        try
        {
            MachoEntryPoints.AddRange(ParseFunctionListSection(MachoSegments.SelectMany(x => x.Sections).Where(x => x.SecType == SectionType.S_MOD_TERM_FUNC_POINTERS))
                .Select(x => MachoEntryPoint.FromRVA(this, MachoEPType.FINI_FUNC, x)));
        }
        catch(Exception e)
        {
            LoadingErrors.Add(new MachoParsingException("Failed parsing term funcs", e));
        }
    }

    /// <summary>
    /// True when at least one parsed segment is not flagged as corrupted.
    /// </summary>
    public bool HasValidSegments()
    {
        return MachoSegments.Count(x => !x.IsCorrupted) > 0;
    }

    /// <summary>
    /// Collects printable runs from the __TEXT,__cstring section and the whole __LINKEDIT segment.
    /// The cstring results come first, and a missing segment or section simply contributes nothing.
    /// </summary>
    public List<string> GetStrings()
    {
        List<string> result = new List<string>();
        byte[]? c = null;
        byte[]? l = null;
        using (var cseg = GetSegment(DefaultCodeSegmentName)?.GetSection("__cstring")?.GetBuffer())
        {
            if (cseg != null)
            {
                c = new byte[cseg.Length];
                // The bytes are copied out before the buffer is disposed by its using block.
                cseg.Read(c, 0, c.Length);
            }
        }

        using (var lseg = GetSegment("__LINKEDIT")?.GetBuffer())
        {
            if (lseg != null)
            {
                l = new byte[lseg.Length];
                lseg.Read(l, 0, l.Length);
            }
        }
        if (c != null)
        {
            // The bytes are decoded with Encoding.Default and split on NUL. Empty and
            // whitespace-only pieces are dropped.
            result.AddRange(Encoding.Default.GetString(c).Split('\0').Where(s => !string.IsNullOrWhiteSpace(s)).ToList());
        }

        if (l != null)
        {
            result.AddRange(Encoding.Default.GetString(l).Split('\0').Where(s => !string.IsNullOrWhiteSpace(s)).ToList());
        }

        return result;
    }

    public SegmentInfo? GetSegment(string segmentName)
    {
        // Returns the first segment with an exactly matching name, or null when there is none.
        return MachoSegments?.Where(x => x.Name == segmentName).FirstOrDefault();
    }

    public override void Close()
    {
        base.Close();
    }

    public override string ToString()
    {
        // The CPU name has its CPU_TYPE_ prefix removed, so CPU_TYPE_ARM64 shows as ARM64. The
        // text ", load failed" is appended when LoadSuccess is false.
        return $"Macho {Header.FileType} for {Header.CpuType.ToString().Replace("CPU_TYPE_", "")} ({(Is64bit ? "x64" : "x32")}, {(IsBigEndian ? "BE" : "LE")}{(LoadSuccess ? "" : ", load failed")})";
    }
}
