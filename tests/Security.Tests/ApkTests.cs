using System.IO.Compression;
using CalrivioNonWindowsParser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests;

public class ApkTests
{
    /// <summary>
    /// Test files sit in a data folder next to the test assembly.
    /// </summary>
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    // Runs the program on a file as a user does; gives the exit code and the report JSON.
    static (int Code, JObject Json) Run(string input)
    {
        var (code, json, _) = FrameworkTests.Run(new CalrivioNWConsole(), "--spec", "1", "--input", input, "--ignore-locale");
        return (code, json!);
    }

    // Runs the program on a copy of a test file whose zip entries are changed first (a new zip when
    // baseName is null).
    static (int Code, JObject Json) RunOnZip(string? baseName, Action<ZipArchive> change)
    {
        // GetTempFileName creates an empty file. With no baseName, Update mode then builds a new
        // archive in it.
        var file = Path.GetTempFileName();
        try
        {
            if (baseName != null)
                File.Copy(Data(baseName), file, true);
            // The zip must be disposed before Run so that its central directory is written and the
            // file is unlocked.
            using (var zip = new ZipArchive(File.Open(file, FileMode.Open), ZipArchiveMode.Update))
                change(zip);
            return Run(file);
        }
        finally
        {
            // The copy is deleted even when the run throws.
            File.Delete(file);
        }
    }

    static void Write(ZipArchive zip, string name, byte[] content)
    {
        // Any existing entry is deleted first, because CreateEntry would otherwise add a second
        // entry of the same name.
        zip.GetEntry(name)?.Delete();
        using var s = zip.CreateEntry(name).Open();
        s.Write(content);
    }

    static JToken Module(JObject json, string name)
    {
        // Exactly one module must be reported, and it must be ok.
        var module = json["modules"]!.Single();
        Assert.Equal(name, (string?)module["name"]);
        Assert.Equal("ok", (string?)module["status"]);
        return module;
    }

    [Fact]
    public void SignedApk_GivesSignatureManifestAndBundledExecutables()
    {
        var (code, json) = Run(Data("apk-v12-elf.apk"));
        Assert.Equal(0, code);
        var module = Module(json, "Apk Info");
        var data = module["data"]!;

        var sig = data["signature"]!;
        Assert.True((bool?)sig["valid"]);
        Assert.Equal("CN=Calrivio Test", (string?)sig["subject"]);
        Assert.Equal("305441741", (string?)sig["serial"]);
        Assert.Equal((3, "CN=Calrivio Test", new DateTime(2033, 12, 29)), ((int?)sig["version"], (string?)sig["issuer"], (DateTime?)sig["validTo"]));
        // 40 hex characters are the 20 bytes of a SHA-1 digest.
        Assert.Equal(40, ((string?)sig["thumbprint"])!.Length);

        var man = data["manifest"]!;
        Assert.Equal("com.example.test", (string?)man["summary"]!["package"]);
        var summary = man["summary"]!;
        Assert.Equal((42L, "1.2.3", 21, 34), ((long?)summary["versionCode"], (string?)summary["versionName"], (int?)summary["minSdk"], (int?)summary["targetSdk"]));
        Assert.Equal(["android.permission.INTERNET", "android.permission.CAMERA"], man["permissions"]!.Select(x => (string?)x));
        var comps = man["components"]!.ToDictionary(x => (string)x["name"]!);
        Assert.Equal(["application", "activity", "activity_alias", "service", "receiver", "provider"], comps.Values.Select(x => (string?)x["type"]));
        // labels from resources.arsc in every language; a literal label as it is
        Assert.Equal(("Test App", "Тестовое приложение"), ((string?)comps["com.example.test.App"]["labels"]![""], (string?)comps["com.example.test.App"]["labels"]!["ru"]));
        var main = comps["com.example.test.MainActivity"];
        Assert.Equal((true, "Main"), ((bool?)main["mainActivity"], (string?)main["labels"]![""]));
        // Exactly one component may be marked as the main activity.
        Assert.Single(comps.Values, x => x["mainActivity"] != null);
        // This filter declares priority 5. The receiver below declares none and reports 0.
        Assert.Equal("""[{"actions":["android.intent.action.MAIN"],"categories":["android.intent.category.LAUNCHER"],"priority":5}]""", main["intentFilters"]!.ToString(Formatting.None));
        Assert.Equal("""[{"actions":["android.intent.action.BOOT_COMPLETED"],"categories":[],"priority":0}]""", comps["com.example.test.Recv"]["intentFilters"]!.ToString(Formatting.None));
        Assert.StartsWith("<manifest", (string?)man["xml"]);
        Assert.Contains("<application android:label=\"@string/app_name\"", (string?)man["xml"]);

        var dex = data["bundledFiles"]!["dexs"]!.Single();
        Assert.Equal("classes.dex", (string?)dex["name"]);
        Assert.Equal(2, (int?)dex["file"]!["classes"]);
        var elf = data["bundledFiles"]!["elfs"]!.Single();
        Assert.Equal("lib/x86_64/libelf64.so", (string?)elf["name"]);
        Assert.Equal("libt.so", (string?)elf["file"]!["summary"]!["soName"]);

        // Layout: the certificate block first, then the manifest with the dangerous permission first.
        var sections = module["layout"]!["content"]!;
        Assert.Equal(["apk.Certificate", "apk.Manifest", "apk.BundledExecutables"], sections.Select(x => (string?)x["navKey"]));
        var certPairs = sections[0]!["content"]![0]!["content"]!;
        Assert.Equal("apk.CertSigned", (string?)certPairs[0]!["key"]!["locId"]);
        Assert.True((bool?)certPairs[0]!["value"]);
        Assert.Equal(new DateTime(2024, 1, 1), (DateTime?)certPairs[1]!["value"]!["val"]);
        Assert.Equal("datetime", (string?)certPairs[1]!["value"]!["format"]);
        Assert.Equal("CN=Calrivio Test", (string?)sections[0]!["content"]![1]!["content"]![0]![1]);
        var perms = sections[1]!["content"]!.Single(x => (string?)x["navKey"] == "apk.Permissions")["content"]!;
        Assert.Equal("android.permission.CAMERA", (string?)perms[0]!["val"]);
        Assert.Equal(330, (int?)perms[0]!["controls"]!["severity"]);
    }

    [Fact]
    public void LoneDex_GivesDexInfo()
    {
        var (code, json) = Run(Data("sample.dex"));
        Assert.Equal(0, code);
        var data = Module(json, "Dex Info")["data"]!;
        Assert.Equal(("dx", 2, 3, 1, 568), ((string?)data["detectedCompiler"], (int?)data["classes"], (int?)data["methods"], (int?)data["nativeMethods"], (int?)data["dexSize"]));
        // LSub; extends LHello;, which extends Activity: both are activities
        Assert.Equal(["activity:LHello;", "activity:LSub;"], data["components"]!.Select(x => $"{x["type"]}:{x["name"]}"));
    }

    [Fact]
    public void BrokenDex_IsDroppedAndTheRestIsReported()
    {
        var dex = File.ReadAllBytes(Data("sample.dex"));
        // XOR with 0xFF changes every bit, so the byte always differs. 0x100 lies past the
        // 0x70-byte header and within the 568-byte file.
        dex[0x100] ^= 0xFF; // a data byte: the checksum no longer holds
        var (code, json) = RunOnZip("apk-v12-elf.apk", zip => Write(zip, "classes.dex", dex));
        Assert.Equal(0, code);
        var data = Module(json, "Apk Info")["data"]!;
        // The broken dex leaves an empty list, not a missing one, and the other entries are still
        // read.
        Assert.Empty(data["bundledFiles"]!["dexs"]!);
        Assert.Single(data["bundledFiles"]!["elfs"]!);
        Assert.Equal("com.example.test", (string?)data["manifest"]!["summary"]!["package"]);
    }

    [Fact]
    public void UnsignedApk_HasNoValidSignature()
    {
        var (code, json) = Run(Data("sample.apk"));
        Assert.Equal(0, code);
        var module = Module(json, "Apk Info");
        var sig = (JObject)module["data"]!["signature"]!;
        // With no signature the fields are absent, not false, while the layout shows false.
        Assert.Null(sig["valid"]);
        Assert.Null(sig["subject"]);
        var certBlock = module["layout"]!["content"]![0]!;
        Assert.False((bool?)certBlock["content"]![0]!["content"]![0]!["value"]);
    }

    [Theory]
    [InlineData("readme.txt", "not an apk")]                         // no AndroidManifest.xml
    [InlineData("AndroidManifest.xml", "<manifest package=\"x\"/>")] // a text manifest: no chunk header
    public void ZipThatIsNotAnApk_IsNotClaimed(string entry, string content)
    {
        // A new zip holding only this entry must give exit code 1 and no module.
        var (code, json) = RunOnZip(null, zip => Write(zip, entry, System.Text.Encoding.ASCII.GetBytes(content)));
        Assert.Equal(1, code);
        Assert.Empty(json["modules"]!);
    }
}
