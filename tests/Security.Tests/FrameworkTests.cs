using System.Runtime.Serialization;
using CALRIVIO.Parsers;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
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
    public void FileWithParser_WritesModuleResultAndLocalization()
    {
        var (code, json, loc) = Run(new TestConsole(), "--spec", "1", "--input", Data("fw-ok.tst"), "--ignore-locale");
        Assert.Equal(0, code);
        var module = json!["modules"]!.Single();
        Assert.Equal("Test Info", (string?)module["name"]);
        Assert.Equal("ok", (string?)module["status"]);
        Assert.Equal("hello", (string?)module["data"]!["text"]);
        Assert.NotEmpty(module["log"]!);
        var layout = module["layout"]!;
        Assert.Equal("list", (string?)layout["type"]);
        Assert.Equal("fwtest.Header", (string?)layout["name"]!["locId"]);
        Assert.Equal("fwtest.Header", (string?)layout["navKey"]);
        Assert.Equal("keyValue", (string?)layout["content"]![0]!["type"]);
        Assert.Equal("hello", (string?)layout["content"]![0]!["content"]![0]!["value"]);
        Assert.Equal("Test Header", (string?)loc!["fwtest.Header"]);
        Assert.Equal("Text", (string?)loc["fwtest.Text"]);
    }

    [Theory]
    [InlineData("fw-unknown-format.tst", "notSupported")]
    [InlineData("fw-broken.tst", "failed")]
    public void ParserError_SetsModuleStatus(string input, string status)
    {
        var (code, json, _) = Run(new TestConsole(), "--spec", "1", "--input", Data(input), "--ignore-locale");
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
            Assert.Equal(0, new TestConsole().RunMain(["--spec", "1", "--dump-locale"]));
            var loc = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("Test Header", (string?)loc["fwtest.Header"]);
            Assert.Equal("Text", (string?)loc["fwtest.Text"]);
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

    // A parser for files starting with "TST1"; the rest of the file is its data, and "unknown" and
    // "broken" make it fail.
    class TestConsole : CalrivioNWConsole
    {
        protected override IEnumerable<ParserContext> CreateParsers(CalrivioContext ctx, ICalrivioLogger rootLog) => base.CreateParsers(ctx, rootLog).Append(new TestContext(rootLog));
    }

    class TestContext(ICalrivioLogger log) : ParserContext(log)
    {
        public override string Name => "Test Info";
        public override AbstractParser CreateParser(ICalrivioLogger log) => new TestParser(log);
        public override bool Recognize(ICalrivioLogger log, ScratchPad data) => data.GetHeader(4).SequenceEqual("TST1"u8);
    }

    class TestParser(ICalrivioLogger log) : AbstractParser(log)
    {
        public override KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token)
        {
            s.Seek(4, SeekOrigin.Begin);
            return new StreamReader(s, leaveOpen: leaveOpen).ReadToEnd() switch
            {
                "unknown" => throw new UnknownFormatException("not a test file"),
                "broken" => throw new InvalidDataException("broken test file"),
                var text => new TestData { Text = text },
            };
        }
    }

    [DataContract]
    public class TestData : KRawData
    {
        [DataMember(Name = "text")]
        public string? Text;

        public override KUIVal? ToUI(LocalizationLoader ll)
        {
            var loc = ll.Load<TestLocalization>();
            return new KUIList { Name = loc.Header, Content = [new KUIKeyValue { Content = [new KUIKeyValuePair(loc.Text, Text)] }] }.WithNavKey();
        }
    }

    public class TestLocalization : LocalizationCollection
    {
        public override string Name => "fwtest";
        public readonly KUIPrimitive Header = new("Test Header");
        public readonly KUIPrimitive Text = new("Text");
    }
}
