/*
 * Runs the console program in its interactive modes: printing results to stdout, the --ddps loop
 * reading tasks from stdin, and the Unix socket server answering JSON lines. RunConsole swaps the
 * process-wide Console.In and Console.Out for a string reader and writer and restores them in
 * finally. Because those streams are process-wide, the class belongs to a collection that never
 * runs in parallel with other tests. The socket test starts the server on a background task and
 * talks to it over a stream socket.
 */
using System.Net.Sockets;
using System.Text;
using CalrivioNonWindowsParser;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests;

// Console.In/Out are process-wide: the tests that swap them run alone, after the parallel ones.
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection { }

[Collection("Console")]
public class RunModesTests
{
    static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    // Runs the program with stdin fed from a string; gives the exit code and what it printed.
    static (int Code, string[] Out) RunConsole(string stdin, params string[] args)
    {
        // The originals are saved before swapping so finally can restore them even if RunMain
        // throws.
        var (oldIn, oldOut) = (Console.In, Console.Out);
        var output = new StringWriter();
        Console.SetIn(new StringReader(stdin));
        Console.SetOut(output);
        try
        {
            // Output is split on the platform newline so tests can match whole lines.
            return (new CalrivioNWConsole().RunMain(args), output.ToString().Split(Environment.NewLine));
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
    }

    [Fact]
    public void FileModeWithoutOutput_PrintsResult()
    {
        var (code, lines) = RunConsole("", "--spec", "1", "--input", Data("libelf64.so"), "--ignore-locale");
        Assert.Equal(0, code);
        var line = lines.Single(x => x.Contains("[INFO] [Result] "));
        // 9 is the length of "[Result] ", so the slice starts exactly at the JSON.
        var json = JObject.Parse(line[(line.IndexOf("[Result] ") + 9)..]);
        Assert.Equal("ok", (string?)json["modules"]!.Single()["status"]);
    }

    [Fact]
    public void ShippedLocalization_GivesModuleLayout()
    {
        // Without --ignore-locale the shipped localization fills in the layout names.
        var (code, json, loc) = FrameworkTests.Run(new CalrivioNWConsole(), "--spec", "1", "--input", Data("libelf64.so"));
        Assert.Equal(0, code);
        var module = json!["modules"]!.Single();
        Assert.Equal("ok", (string?)module["status"]);
        Assert.Equal("Elf Info", (string?)module["layout"]!["name"]!["val"]);
        Assert.Equal("Elf Info", (string?)loc!["elf.InfoHeader"]);
    }

    [Fact]
    public void Ddps_RunsTasksUntilExit()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var (elf, missing, output) = (Data("libelf64.so"), Path.Combine(dir, "missing.so"), Path.Combine(dir, "out.json"));
            // Each stdin line is one task: a bare input, input:output split at the colon, a
            // drive-letter path whose colon must not split, then $EXIT to end the loop.
            var (code, lines) = RunConsole($"{elf}\n{missing}:{output}\nC:\\missing.so\n$EXIT\n", "--spec", "1", "--ddps", "--ignore-locale");
            Assert.Equal(0, code);
            Assert.Contains("scanner has been initialized", lines);
            // One "*" line per task, three in all.
            Assert.Equal(3, lines.Count(x => x == "*"));
            // The first task prints its log and its result, the second writes its result to the file.
            Assert.Contains($"{elf};Elf loaded", lines);
            var result = lines.Single(x => x.StartsWith(elf + ";{"));
            Assert.Equal("ok", (string?)JObject.Parse(result[(elf.Length + 1)..])["modules"]!.Single()["status"]);
            // A missing input is reported on its own line and gives no result JSON.
            Assert.Contains(lines, x => x.StartsWith($"{missing};Generic error launching modules;System.IO.FileNotFoundException"));
            Assert.DoesNotContain(lines, x => x.StartsWith(missing + ";{"));
            // a drive letter's colon stays in the input path
            Assert.Contains(lines, x => x.StartsWith(@"C:\missing.so;Generic error launching modules"));
            // The output file is still written for the failed task, with no modules.
            Assert.Empty(JObject.Parse(File.ReadAllText(output))["modules"]!);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task UnixSocket_AnswersUntilTerminate()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var sock = Path.Combine(dir, "p.sock");
        var output = Path.Combine(dir, "out.json");
        try
        {
            // RunMain blocks while serving, so it runs on a pool thread and its exit code becomes
            // the task's result.
            var server = Task.Run(() => new CalrivioNWConsole().RunMain(["--spec", "1", "--unix-socket", sock, "--ignore-locale"]));
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            while (true)
            {
                // Connect retries every 100 ms until the socket exists; once the server task has
                // ended, the exception propagates instead of looping forever.
                try { client.Connect(new UnixDomainSocketEndPoint(sock)); break; }
                catch (SocketException) when (!server.IsCompleted) { Thread.Sleep(100); }
            }
            using var stream = new NetworkStream(client);
            using var reader = new StreamReader(stream);
            // Each request is one line, and each reply is read as one line.
            JObject Ask(string line)
            {
                stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
                return JObject.Parse(reader.ReadLine()!);
            }
            // Formatting.None keeps the request on a single line, as the line protocol needs.
            string Scan(string file) => new JObject { ["command"] = "scan", ["arguments"] = new JObject { ["file_path"] = file, ["out_path"] = output, ["scan_timeout"] = 60000 } }.ToString(Newtonsoft.Json.Formatting.None);

            var ping = Ask("""{"sequence_id":7,"command":"ping"}""");
            // The request's sequence id is echoed back in the reply.
            Assert.Equal(("7", "ready"), ((string?)ping["sequence_id"], (string?)ping["status"]));
            Assert.Equal("done", (string?)Ask(Scan(Data("libelf64.so")))["status"]);
            Assert.Equal("ok", (string?)JObject.Parse(File.ReadAllText(output))["modules"]!.Single()["status"]);
            Assert.Equal("parsing failed", (string?)Ask(Scan(Path.Combine(dir, "missing.so")))["message"]);
            var bad = Ask("""{"command":"jump"}""");
            Assert.Equal("failed", (string?)bad["status"]);
            Assert.Contains("unknown command", (string?)bad["message"]);
            Assert.Equal("done", (string?)Ask("""{"command":"terminate"}""")["status"]);
            // terminate makes RunMain return 0; the 30-second wait keeps a hung server from
            // stalling the run.
            Assert.Equal(0, await server.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
