/*
 * Drives the console program end to end against files from the test data folder and checks its
 * exit codes, JSON reports, localization files and argument handling. Run gives every call a fresh
 * temporary folder and adds an --output path inside it. It reads back out.json and out.en.json
 * when they exist and removes the folder afterwards, so calls share no files. The Mach-O and
 * run-mode tests call Run too, so other test classes depend on its return shape.
 */
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UtilityEngine;
using CalrivioNonWindowsParser;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests;

public class FrameworkTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    // Runs the program with --output in a fresh folder; gives the exit code, the result JSON and the
    // English localization file written beside it (null when missing).
    internal static (int Code, JObject? Json, JObject? Loc) Run(CalrivioNWConsole app, params string[] args)
    {
        // The folder is created before the try, so finally only ever deletes a folder that exists;
        // the recursive delete also removes every file the program wrote there.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // --output is appended after the caller's arguments, so every call writes out.json
            // into its own fresh folder.
            var code = app.RunMain([.. args, "--output", Path.Combine(dir, "out.json")]);
            // Gives null for a file the program did not write, which lets the argument-refusal
            // tests assert that no report was produced at all.
            JObject? Read(string f) => File.Exists(Path.Combine(dir, f)) ? JObject.Parse(File.ReadAllText(Path.Combine(dir, f))) : null;
            return (code, Read("out.json"), Read("out.en.json"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void FileWithNoParser_ReportSaysSoAndExits1()
    {
        // a resource table alone is no format the program reads
        var (code, json, _) = Run(new CalrivioNWConsole(), "--spec", "1", "--input", Data("variant.arsc"), "--ignore-locale");
        // Exit code 1 for an unreadable format, while a parser failure on a recognised file still
        // exits 0 (see ParserError_SetsModuleStatus).
        Assert.Equal(1, code);
        Assert.Empty(json!["modules"]!);
        // Single also demands exactly one FATAL entry in the top-level log, not merely at least
        // one.
        var fatal = json["log"]!.Single(x => (string?)x["level"] == "FATAL");
        Assert.Contains("No suitable parsers for this file", (string?)fatal["exception"]);
    }

    [Fact]
    public void ElfFile_WritesModuleResultAndLocalization()
    {
        var (code, json, loc) = Run(new CalrivioNWConsole(), "--spec", "1", "--input", Data("libelf64.so"), "--ignore-locale");
        Assert.Equal(0, code);
        var module = json!["modules"]!.Single();
        Assert.Equal("Elf Info", (string?)module["name"]);
        Assert.Equal("ok", (string?)module["status"]);
        var data = module["data"]!;
        var summary = data["summary"]!;
        // The 17 sections match the count the library-level ELF tests read from the same file.
        Assert.Equal(("libt.so", "X86_64", "DYN", "ELFOSABI_NONE", 17), ((string?)summary["soName"], (string?)summary["machine"], (string?)summary["eType"], (string?)summary["osAbi"], (int?)summary["sectionCount"]));
        Assert.Equal(["PT_LOAD", "PT_LOAD", "PT_DYNAMIC", "PT_GNU_STACK"], data["segments"]!.Select(x => (string?)x["type"]));
        // 4856 is 0x12f8, the address of the second PT_LOAD segment in the list above.
        Assert.Equal(4856L, (long?)data["segments"]![1]!["rva"]);
        // .got.plt and .dynamic end exactly where their segments' file bytes end
        Assert.Equal([9, 6, 1, 0], data["segments"]!.Select(x => (int?)x["sectionsCount"]));
        Assert.Contains(data["sections"]!, x => (string?)x["name"] == ".bss" && (string?)x["type"] == "NOBITS" && (long?)x["offset"] == 0x4d8 && (long?)x["size"] == 8);
        Assert.Equal(["libc.so.6"], data["refdLibs"]!.Select(x => (string?)x));
        Assert.Empty(data["linkers"]!);
        // Addresses here are decimal while the entry offsets below are hex: answer at 725 is 0x2d5
        // (the DIRECT entry) and init_fn at 731 is 0x2db (the INIT entry). A missing address reads
        // as 0.
        Assert.Equal([":0:NOTYPE", "fini_fn:741:FUNC", "init_fn:731:FUNC", "answer:725:FUNC", "counter:5336:OBJECT", "hook:0:NOTYPE"],
            data["symbols"]!.Select(x => $"{x["name"]}:{(long?)x["address"] ?? 0}:{x["type"]}"));
        Assert.Equal(["DIRECT:2d5:.text", "INIT:2db:.text", "FINI:2e5:.text", "INIT_ARRAY:2bc:.text", "INIT_ARRAY:2ca:.text", "FINI_ARRAY:2b0:.text"],
            data["entryPoints"]!.Select(x => $"{x["type"]}:{(long)x["offset"]!:x}:{x["sectionName"]}"));
        Assert.NotEmpty(module["log"]!);
        var layout = module["layout"]!;
        Assert.Equal("list", (string?)layout["type"]);
        Assert.Equal("elf.InfoHeader", (string?)layout["name"]!["locId"]);
        Assert.Equal("elf.InfoHeader", (string?)layout["navKey"]);
        Assert.Equal("elf.Summary", (string?)layout["content"]![0]!["name"]!["locId"]);
        Assert.Equal("Elf Info", (string?)loc!["elf.InfoHeader"]);
    }

    // The entropy window is at least 128 bytes; a shorter file still gets its map and its report.
    [Fact(Timeout = 60000)]
    public async Task FileUnder128Bytes_GetsReportWithEntropyPoint()
    {
        var small = Path.GetTempFileName();
        // Keeps only the first 100 bytes of the ELF file, fewer than the 128 the entropy window
        // needs.
        File.WriteAllBytes(small, File.ReadAllBytes(Data("libelf64.so"))[..100]);
        // xUnit enforces Timeout only on async tests, so the synchronous Run is wrapped in
        // Task.Run and awaited.
        var (_, json, _) = await Task.Run(() => Run(new CalrivioNWConsole(), "--spec", "1", "--input", small, "--ignore-locale"));
        File.Delete(small);
        var module = json!["modules"]!.Single();
        Assert.Equal("ok", (string?)module["status"]);
        Assert.NotEmpty(module["data"]!["entropyMap"]!);
    }

    // A module error does not change the exit code. ELF magic alone gives no ELF file (failed).
    [Fact]
    public void ParserError_SetsModuleStatus()
    {
        var (code, json, _) = Run(new CalrivioNWConsole(), "--spec", "1", "--input", Data("elf-magic-only.bin"), "--ignore-locale");
        Assert.Equal(0, code);
        var module = json!["modules"]!.Single();
        Assert.Equal("failed", (string?)module["status"]);
        // A failed module carries no layout block.
        Assert.Null(module["layout"]);
    }

    [Fact]
    public void DumpLocale_WritesEveryKnownKey()
    {
        var file = Path.Combine(Directory.GetCurrentDirectory(), "default.en.json");
        // The program writes the dump into the current directory; deleting it first stops a file
        // left by an earlier run from satisfying the assertions.
        File.Delete(file);
        try
        {
            Assert.Equal(0, new CalrivioNWConsole().RunMain(["--spec", "1", "--dump-locale"]));
            var loc = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("Elf Info", (string?)loc["elf.InfoHeader"]);
            Assert.Equal("SO Name", (string?)loc["elf.SOName"]);
            // Keys from the APK, DEX and Mach-O parsers show that one dump holds the strings of
            // every parser, not only ELF.
            Assert.Equal(("Apk Info", "Dex Info", "File Type"), ((string?)loc["apk.InfoHeader"], (string?)loc["dex.InfoHeader"], (string?)loc["macho.MachType"]));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Theory]
    [InlineData("--spec", "2")]
    [InlineData("--spec", "one")]
    [InlineData("--spec", "1", "--product-version", "1.2.x")]
    [InlineData("--spec", "1", "--product-version", "1.2.3.4.5")]
    [InlineData("--product", "calrivio")]
    public void BadArguments_AreRefusedBeforeAnyOutput(params string[] args)
    {
        // Each bad argument set still gets a real input file, so only the arguments can cause the
        // refusal; a null report means nothing was written.
        var (code, json, _) = Run(new CalrivioNWConsole(), [.. args, "--input", Data("elf-magic-only.bin")]);
        Assert.NotEqual(0, code);
        Assert.Null(json);
    }

    [Fact]
    public void ParseProduct_NormalisesNameAndVersion()
    {
        var app = new CalrivioNWConsole();
        Assert.Equal(("calrivio", "3.1.0.0"), app.ParseProduct(new CalrivioGenericLogger(), "CALRIVIO", "3.1"));
        Assert.Equal(("unknown", "0.0.0.0"), app.ParseProduct(new CalrivioGenericLogger(), null, null));
    }
}
