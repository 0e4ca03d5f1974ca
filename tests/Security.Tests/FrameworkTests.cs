using CALRIVIO.Parsers;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout.Model;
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
    static (int Code, JObject? Json, JObject? Loc) Run(CalrivioNWConsole app, params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var code = app.RunMain([.. args, "--output", Path.Combine(dir, "out.json")]);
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
        var (code, json, _) = Run(new CalrivioNWConsole(), "--spec", "1", "--input", Data("fw-unknown.txt"), "--ignore-locale");
        Assert.Equal(1, code);
        Assert.Empty(json!["modules"]!);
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
        Assert.Equal("libt.so", (string?)module["data"]!["summary"]!["soName"]);
        foreach (var list in new[] { "segments", "sections", "symbols", "entryPoints" })
            Assert.NotEmpty(module["data"]![list]!);
        Assert.NotEmpty(module["log"]!);
        var layout = module["layout"]!;
        Assert.Equal("list", (string?)layout["type"]);
        Assert.Equal("elf.InfoHeader", (string?)layout["name"]!["locId"]);
        Assert.Equal("elf.InfoHeader", (string?)layout["navKey"]);
        Assert.Equal("elf.Summary", (string?)layout["content"]![0]!["name"]!["locId"]);
        Assert.Equal("Elf Info", (string?)loc!["elf.InfoHeader"]);
    }

    // The entropy window is at least 128 bytes; a shorter file still gets its map and its report.
    [Fact]
    public void FileUnder128Bytes_GetsReportWithEntropyPoint()
    {
        var small = Path.GetTempFileName();
        File.WriteAllBytes(small, File.ReadAllBytes(Data("libelf64.so"))[..100]);
        var run = Task.Run(() => Run(new CalrivioNWConsole(), "--spec", "1", "--input", small, "--ignore-locale"));
        Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "no report within a minute");
        File.Delete(small);
        var module = run.Result.Json!["modules"]!.Single();
        Assert.Equal("ok", (string?)module["status"]);
        Assert.NotEmpty(module["data"]!["entropyMap"]!);
    }

    // A module error does not change the exit code. ELF magic alone gives no ELF file (failed); an
    // UnknownFormatException (thrown by the APK parser for a zip without manifest) gives notSupported.
    [Theory]
    [InlineData("elf-magic-only.bin", "failed")]
    [InlineData("fw-unknown.txt", "notSupported")]
    public void ParserError_SetsModuleStatus(string input, string status)
    {
        var (code, json, _) = Run(new NotSupportedConsole(), "--spec", "1", "--input", Data(input), "--ignore-locale");
        Assert.Equal(0, code);
        var module = json!["modules"]!.Single();
        Assert.Equal(status, (string?)module["status"]);
        Assert.Null(module["layout"]);
    }

    [Fact]
    public void DumpLocale_WritesEveryKnownKey()
    {
        var file = Path.Combine(Directory.GetCurrentDirectory(), "default.en.json");
        File.Delete(file);
        try
        {
            Assert.Equal(0, new CalrivioNWConsole().RunMain(["--spec", "1", "--dump-locale"]));
            var loc = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("Elf Info", (string?)loc["elf.InfoHeader"]);
            Assert.Equal("SO Name", (string?)loc["elf.SOName"]);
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
        var (code, json, _) = Run(new CalrivioNWConsole(), [.. args, "--input", Data("fw-unknown.txt")]);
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

    // The first commit's registered parsers plus one that takes any file not recognised otherwise
    // (the ELF magic is checked first) and reports an unknown format.
    class NotSupportedConsole : CalrivioNWConsole
    {
        protected override IEnumerable<ParserContext> CreateParsers(CalrivioContext ctx, ICalrivioLogger rootLog) => base.CreateParsers(ctx, rootLog).Append(new AnyContext(rootLog));
    }

    class AnyContext(ICalrivioLogger log) : ParserContext(log)
    {
        public override string Name => "Any";
        public override AbstractParser CreateParser(ICalrivioLogger log) => new UnknownParser(log);
        public override bool Recognize(ICalrivioLogger log, ScratchPad data) => !data.GetHeader(4).SequenceEqual("\u007FELF"u8);
    }

    class UnknownParser(ICalrivioLogger log) : AbstractParser(log)
    {
        public override KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token) => throw new UnknownFormatException("not a known format");
    }
}
