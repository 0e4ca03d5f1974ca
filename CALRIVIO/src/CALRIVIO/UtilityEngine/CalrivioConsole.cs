using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using CALRIVIO.UtilityEngine.DDPS;
using CALRIVIO.UtilityEngine.FileFormats;
using CALRIVIO.UtilityEngine.Parallel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALRIVIO.UtilityEngine;

/// <summary>
/// Front-end for parsing
/// </summary>
public abstract class CalrivioConsole : IDisposable
{
	/// <summary>
	/// Hard spin limit for the unix threads
	/// </summary>
	public const int MaxUnixClients = 64; // thread spin only
	private const int VersionLength = 4; //major, minor, patch, build
	/// <summary>
	/// Current parser version
	/// </summary>
	public abstract Version ParserVersion { get; }
	/// <summary>
	/// Used to register parsers
	/// </summary>
	/// <param name="ctx"></param>
	/// <returns></returns>
	protected abstract IEnumerable<ParserContext> CreateParsers(CalrivioContext ctx, ICalrivioLogger rootLog);
	/// <summary>
	/// Logging macro
	/// </summary>
	public virtual string Tag => "Main";
	/// <summary>
	/// Get locales
	/// </summary>
	/// <param name="log"></param>
	/// <returns></returns>
	public IEnumerable<Type> KnownLocalizations(ICalrivioLogger log) => RegisteredParsers.Select(x => x.CreateParser(log).GetType().Assembly).Distinct().SelectMany(x => x.GetTypes()).Where(y => y.IsSubclassOf(typeof(LocalizationCollection)));
	/// <summary>
	/// List of product names to their versions
	/// </summary>
	public virtual Dictionary<string, HashSet<string>> KnownProducts => [];
	/// <summary>
	/// Base stream gatherer
	/// </summary>
	/// <param name="input"></param>
	/// <returns></returns>
	protected virtual Stream? OpenInput(string? input) => input == null ? null : new FileInfo(input).OpenRead();
	/// <summary>
	/// Registered parsers
	/// </summary>
	protected List<ParserContext> RegisteredParsers = [];
	/// <summary>
	/// Dispose resources used by parsers
	/// </summary>
	protected void CleanupParsers()
	{
		foreach (var p in RegisteredParsers)
			p.Dispose();
		// Clearing after disposal keeps a second cleanup from disposing the same parsers again.
		RegisteredParsers.Clear();
	}
	/// <summary>
	/// Gets the filename of the bases JSON and a variable from a specified component
	/// </summary>
	/// <param name="basesJsonPath"></param>
	/// <param name="usedComp"></param>
	/// <returns>Bases JSON | ClassName component name</returns>
	/// <exception cref="FileNotFoundException">File not found</exception>
	/// <exception cref="InvalidDataException">Missing data</exception>
	/// <exception cref="NotImplementedException">Invalid bases JSON version</exception>
	protected string ParseBasesJson(string basesJsonPath, string usedComp)
	{
		// JSON that is not an object, such as an array or a literal, is reported as not found too.
		var basesJson = (File.Exists(basesJsonPath) ? JsonConvert.DeserializeObject(File.ReadAllText(basesJsonPath)) : null) as JObject ?? throw new FileNotFoundException($"Bases config '{basesJsonPath}' not found or empty");
		// A missing version reads as 0 and is rejected like any unknown version.
		var basesVersion = basesJson["version"]?.ToObject<int>() ?? 0;
		if (basesVersion != 1)
			throw new NotImplementedException($"Bases config '{basesJsonPath}' has unknown version '{basesVersion}'");
		// Any token under the component key is returned as its text, not only strings.
		if (basesJson["components"] is JObject components && components[usedComp]?.ToString() is string classname)
			return classname;
		else
			throw new InvalidDataException("Bases config '" + basesJsonPath + "' has no component " + usedComp);
	}
	/// <summary>
	/// Register the parsers to be used
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="rootLog"></param>
	public void RegisterParsers(CalrivioContext ctx, ICalrivioLogger rootLog)
	{
		// The previous parsers are disposed before replacement, so registering again does not leak
		// them.
		CleanupParsers();
		RegisteredParsers = [.. CreateParsers(ctx, rootLog)];
	}
	/// <summary>
	/// Parses a product name/version into its corresponding weird format
	/// </summary>
	/// <param name="log"></param>
	/// <param name="pn"></param>
	/// <param name="pv"></param>
	/// <returns></returns>
	/// <exception cref="InvalidDataException"></exception>
	public (string, string) ParseProduct(ICalrivioLogger log, string? pn, string? pv)
	{
		var lpn = pn?.ToLower(CultureInfo.InvariantCulture); //use know data provider keys
		// Null and empty names both become "unknown".
		if (string.IsNullOrEmpty(lpn))
			lpn = "unknown";
		if (!KnownProducts.ContainsKey(lpn))
			log.Warning(Tag, "Unknown product '" + pn + "'");

		string finalPV;
		if (string.IsNullOrEmpty(pv))
		{
			log.Warning(Tag, "Product version not specified for product '" + lpn + "'");
			finalPV = "0.0.0.0";
		}
		else
		{
			var split = pv.Split('.');
			// Checked before padding, because Take would otherwise silently drop a fifth part
			// instead of failing.
			if (split.Length > VersionLength)
				throw new InvalidDataException("Failed to parse product version '" + pv + "'");
			var ver = split.Concat(Enumerable.Repeat("0", VersionLength)).Take(VersionLength).Select(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out var res) ? res : -1).ToArray();
			if (ver.Any(x => x < 0))
				throw new InvalidDataException("Failed to parse product version '" + pv + "'");
			finalPV = string.Join(".", ver);
			if (KnownProducts.TryGetValue(lpn, out var knownVersions) && !knownVersions.Contains(finalPV))
				log.Warning(Tag, "Unknown version '" + pv + "' for product " + lpn);
		}
		return (lpn, finalPV);
	}
	/// <summary>
	/// Save a mutlti-locale result file
	/// </summary>
	/// <param name="localizer"></param>
	/// <param name="outp"></param>
	/// <param name="indent"></param>
	protected void SaveLocale(Localizer localizer, ICalrivioOutput outp, bool indent)
	{
		if (localizer.LoadedLangs == null)
			return;
		foreach (string lang in localizer.LoadedLangs)
			localizer.SaveAllToStream(lang, outp.OpenLocalization(lang), indent);
	}
	/// <summary>
	/// Use for generating a skeleton template for a localization file
	/// </summary>
	/// <param name="log"></param>
	protected void DumpDefaultLocale(ICalrivioLogger log)
	{
		Localizer loc = new(true);
		foreach (var x in KnownLocalizations(log))
			loc.Load(x);
		CalrivioFileOutput outp = new(new("default")); // as a file
		SaveLocale(loc, outp, true);
	}
	private void RunInternal(CalrivioParserSelector parserSelector, Stream fs, Localizer localizer, CalrivioContext ctx, CancellationToken token)
	{
		if (ctx.ScannerPath == "")
			parserSelector.Log.Warning(Tag, "Scanner path not specified");
		var procchainName = $"{ctx.ProductName} v{ctx.ProductVersion} spec {ctx.SpecVersion}";
		parserSelector.Log.Info(Tag, $"Parser verson {ParserVersion} for {procchainName}");
		foreach (var module in parserSelector.Recognize(fs)) //Go through the parsing chain
		{
			KModuleResult modResult = module.Run(fs, localizer, parserSelector.Log.Console, token);
			parserSelector.Log.Root.Modules.Add(modResult);
		}
		// This fails only when Recognize yields no module for the stream.
		if (parserSelector.Log.Root.Modules.Count == 0)
			throw new ParsingNotSupportedException("No suitable parsers for this file");
	}

	/// <summary>
	/// Handles a single input and output
	/// </summary>
	public bool RunSingleInput(Localizer localizer, Func<Stream?> lazyInput, ICalrivioOutput? outFile, CalrivioContext ctx, ICalrivioLogger? console, CancellationToken token)
	{
		bool good = false;
		CalrivioResult kres = new();
		ReportLogger logger = new(kres, LogLevel.ALL, console);
		try
		{
			if (lazyInput == null)
				throw new ArgumentNullException(nameof(lazyInput), "No input file");
			localizer.ResetUsage();
			CalrivioParserSelector parserSelector = new CalrivioParserSelector(logger).Add(RegisteredParsers);
			// The input stream is closed before localization and the result are written.
			using (var s = lazyInput())
			{
				if (s == null)
					throw new IOException("Failed to open input");
				RunInternal(parserSelector, s, localizer, ctx, token);
			}
			// Localization is saved only when there is an output target to attach it to.
			if (outFile != null && localizer.LoadedLangs != null)
			{
				logger.Info(Tag, "Generating localization");
				SaveLocale(localizer, outFile, ctx.Indent);
			}
			good = true;
		}
		catch (ParsingNotSupportedException e)
		{
			logger.Fatal(Tag, "Parsing not supported for this file", e);
		}
		catch (Exception e)
		{
			logger.Fatal(Tag, "Generic error launching modules", e);
		}
		// The catch-all above also swallows cancellation raised inside a parser. Rethrowing here,
		// before serialization, means a cancelled run never writes a result file.
		token.ThrowIfCancellationRequested(); // No orphaned output

		var serializer = new Newtonsoft.Json.JsonSerializer
		{
			Formatting = ctx.Indent ? Formatting.Indented : Formatting.None,
		};
		serializer.Converters.Add(new KUIValConverter());
		serializer.Converters.Add(new KUILocConverter());

		// The result is written even after a fatal error, so the output holds the logged failure.
		// Only the return value tells success apart.
		if (outFile != null)
		{
			logger.Info(Tag, "Generating output file");
			using (var writeRes = outFile.Create())
			using (StreamWriter writer = new(writeRes))
				serializer.Serialize(writer, kres);
		}
		else if (console != null)
		{
			logger.Info(Tag, "Generating output string");
			using StringWriter writer = new();
			serializer.Serialize(writer, kres);
			console.Info("Result", writer.ToString());
		}
		logger.Info(Tag, "Done");

		return good;
	}
	/// <summary>
	/// Runs in DDPS mode
	/// </summary>
	/// <param name="ctx"></param>
	/// <param name="ddps"></param>
	/// <returns></returns>
	/// <exception cref="IOException"></exception>
	private bool DDPSRun(CalrivioContext ctx, IDDPSHandler ddps)
	{
		// One localizer is shared by all tasks. RunSingleInput resets its usage per input.
		Localizer localizer = new(ctx.IgnoreLocale);
		ddps.Greeting();
		while (true)
		{
			// Null means the task source is closed. The throw is outside the per-task try, so it
			// ends DDPS mode.
			string? key = ddps.GetTask();
			if (key == null)
				throw new IOException("Failed reading from console");
			else if (key.ToLower(CultureInfo.InvariantCulture) == "$exit")
				break;
			try
			{
				string? outputFileName = null;
				// key:outputfile; the colon of a drive letter (C:\) splits nothing
				string[] split = Regex.Split(key, @"(?<!(?:^|:)[A-Za-z]):|:(?!\\)");
				DDPSLogger ddpsLog = new(split[0], ddps); // output to only that task
				var inputFile = split[0]; //lambda capturing
				// Only the first two parts are used and any further parts are ignored.
				if (split.Length >= 2)
				{
					outputFileName = split[1];
				}
				CalrivioFileOutput? outputStream = outputFileName == null ? null : new(new FileInfo(outputFileName));
				// The result is not checked, since failures are recorded in the task's own output.
				// TaskEnd follows either way.
				RunSingleInput(localizer, () => OpenInput(inputFile), outputStream, ctx, ddpsLog, CancellationToken.None);
				ddps.TaskEnd();
			}
			catch (Exception e)
			{
				// This catches failures outside RunSingleInput, such as an output path that
				// FileInfo rejects.
				ddps.TaskData(key, "Error " + e.ToString());
				ddps.TaskEnd();
			}
		}
		return true;
	}
	/// <summary>
	/// Runs in unix socket mode
	/// </summary>
	/// <param name="ctx"></param>
	/// <returns></returns>
	/// <exception cref="InvalidOperationException"></exception>
	public bool SocketRun(CalrivioContext ctx, ISocket listener, ICalrivioLogger baseLogger, Func<string, Stream?> lazyInput, Func<string, ICalrivioOutput?> lazyOutput, CancellationToken token)
	{
		bool goodClose = true;
		// Setup
		HashSet<ParserClient> clients = [];
		ThreadSafeLogger unixLog = new(baseLogger);
		try
		{
			listener.Listen(MaxUnixClients);
			// Terminate internal
			using var terminate = CancellationTokenSource.CreateLinkedTokenSource(token);
			// Should be thread safe
			void AfterDeath(ParserClient p)
			{
				bool removed;
				lock (clients)
					removed = clients.Remove(p);
				unixLog.Info(nameof(CalrivioConsole), $"Client '{p?.Id}'{(removed ? "" : " (invalid)")}: disconnected");
			}
			void TriggerTerminate(ParserClient p)
			{
				// We want the threads to still say they are currently alive
				lock (listener)
					terminate.Cancel();
			}
			void Accept(IAsyncResult ar)
			{
				ISocket? acceptedClient = null;
				Exception? acceptError = null;
				// listener is locked to prevent ObjectDisposedException in edge cases
				lock (listener)
				{
					// Start another accept
					try
					{
						try
						{
							acceptedClient = listener.EndAccept(ar);
							// A connection accepted after termination is dropped rather than given
							// a runner.
							terminate.Token.ThrowIfCancellationRequested();
						}
						catch (OperationCanceledException) //cancellation token
						{
							acceptedClient?.Disconnect(false);
							return;
						}
						catch (Exception error)
						{
							acceptError = error;
						}
						// Accept is re-armed even after a failed EndAccept, so one bad connection
						// does not stop listening. On a closed listener this throws
						// ObjectDisposedException and the chain ends.
						listener.BeginAccept(Accept, null);
					}
					catch (ObjectDisposedException)
					{
						//server shutdown
						return;
					}
				}
				// Ok to handle our error
				if (acceptError != null)
					unixLog.Error(nameof(CalrivioConsole), "Failed in accept", acceptError);
				// Handle client
				if (acceptedClient != null)
				{
					var name = Guid.NewGuid().ToString(); //Used for logging. Cant use endpoint
					unixLog.Info(nameof(CalrivioConsole), $"Connected client '{acceptedClient.RemoteEndPoint}': assign id '{name}'");
					ParserClient? runner = null;
					// The count check and the Add share one lock, so concurrent accepts cannot
					// push the client count past MaxUnixClients.
					lock (clients)
					{
						// Prevent overloading the server
						if (clients.Count >= MaxUnixClients)
						{
							unixLog.Info(nameof(CalrivioConsole), $"Client '{name}': rejecting since we have too many clients ({clients.Count} >= {MaxUnixClients})");
							acceptedClient.Disconnect(false);
						}
						else
						{
							runner = new ParserClient(unixLog.Spawn(), this, ctx, lazyInput, lazyOutput, acceptedClient, name);
							runner.OnFinished += AfterDeath;
							runner.OnTermination += TriggerTerminate;
							clients.Add(runner);
						}
					}
					// Started outside the lock, because a client that ends at once runs
					// AfterDeath, which needs the clients lock.
					runner?.Start();
				}
			}

			//Setup cleanup
			listener.BeginAccept(Accept, null); // Calls EndAccept on a thread which means we have to block our thread
			unixLog.Info(nameof(CalrivioConsole), "Unix listener started on " + ctx.SocketName);

			// Wait for shutdown signal. NEVER URGENTLY INTERRUPT THIS
			int currentClients = 0;
			while (true)
			{
				Task[] clientTasks;
				lock (clients) // critical section
				{
					clientTasks = [.. clients.Select(x => x.Runner).Where(x => x != null)!]; //copy current
					currentClients = clients.Count;
				}
				if (terminate.IsCancellationRequested)
				{
					// goodClose also marks that the listener is still open, so it is closed
					// exactly once here or in the finally block.
					if (goodClose) //only run once here
					{
						unixLog.Info(nameof(CalrivioConsole), "Stopping server");
						lock (listener)
							listener.Close();
						goodClose = false;
					}
					// The server exits only after termination was requested and every client has
					// left.
					if (currentClients == 0)
						break; // wait until all clients are closed
				}
				// Delayed cancellation for querying
				using var delayTerminate = CancellationTokenSource.CreateLinkedTokenSource(token);
				// Polls every 100 ms, so new clients and a termination request are noticed even
				// while no client task completes.
				delayTerminate.CancelAfter(100);
				try
				{
					Task.WaitAny(clientTasks, delayTerminate.Token);
				}
				catch (OperationCanceledException)
				{
					// Only the caller's token propagates. The expiring poll timeout is swallowed
					// and the loop goes round again.
					if (token.IsCancellationRequested)
						throw;
				}
			}
			unixLog.Info(nameof(CalrivioConsole), "All clients disconnected, exiting");
		}
		finally
		{
			if (goodClose) //covers exception scenario
			{
				lock (listener)
					listener.Close();
			}
			ParserClient[] currentClients;
			lock (clients) // critical section
			{
				currentClients = [.. clients]; //snapshot
			}
			// The snapshot avoids changing the set while iterating, since stopping a client can
			// remove it through AfterDeath.
			foreach (var c in currentClients) //cancellation handling to prevent forever thread
				c.Stop();
		}
		return true;
	}
	/// <summary>
	/// Unix socket handler
	/// </summary>
	[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
	private bool RunUnixSocket(CalrivioContext ctx)
	{
		if (string.IsNullOrEmpty(ctx.SocketName))
			throw new InvalidOperationException("Unix socket not specified for socket mode");
		var sockEp = new System.Net.Sockets.UnixDomainSocketEndPoint(ctx.SocketName);
		var loggerBase = new CalrivioGenericLogger();
		using CALRIVIO.UtilityEngine.Parallel.SocketWrapper listener = new(new System.Net.Sockets.Socket(sockEp.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP));
		listener.Bind(sockEp);
		//Setup permissions
		UnixFileMode oldMode = File.GetUnixFileMode(ctx.SocketName);
		// Owner and group may read and write, others get no access.
		const UnixFileMode newPerm = UnixFileMode.GroupWrite | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead;
		loggerBase.Info(nameof(CalrivioConsole), $"Update file mode for '{ctx.SocketName}' from ({oldMode}) to ({newPerm})");
		File.SetUnixFileMode(ctx.SocketName, newPerm);

		// There is no external token, so the server stops only when a client triggers termination.
		return SocketRun(ctx, listener, loggerBase, OpenInput, (s) => s == null ? null : new CalrivioFileOutput(new FileInfo(s)), CancellationToken.None);
	}
	/// <summary>
	/// Runs the parser
	/// </summary>
	/// <param name="ctx">Parsed args</param>
	/// <param name="inFile">Input file override</param>
	/// <param name="outFile">Output file override</param>
	/// <returns></returns>
	public bool RunMain(CalrivioContext ctx, FileInfo? inFile, FileInfo? outFile)
	{
		switch (ctx.Mode)
		{
			case OperatingMode.File:
				CalrivioFileOutput? outputStream = outFile == null ? null : new(outFile);
				// A null inFile makes OpenInput return null, which fails as an IOException and
				// returns false.
				return RunSingleInput(new(ctx.IgnoreLocale), () => OpenInput(inFile?.FullName), outputStream, ctx, new CalrivioGenericLogger(), default);
			case OperatingMode.DDPS:
				return DDPSRun(ctx, new DDPSHandler());
			case OperatingMode.UnixSocket:
				// This runtime check backs the platform attribute on RunUnixSocket, which cannot
				// run on Windows.
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					throw new NotImplementedException("Unix sockets are not implemented on windows");
				return RunUnixSocket(ctx);
			default:
				throw new InvalidOperationException("Invalid processing mode " + ctx.Mode.ToString());
		}
	}
	#region IDisposable Support
	/// <summary>
	/// Cleanup after the full object death
	/// </summary>
	/// <param name="disposing"></param>
	protected virtual void Dispose(bool disposing)
	{
		// Later calls do nothing, so Dispose is safe to repeat.
		if (!disposedValue)
		{
			CleanupParsers();
			disposedValue = true;
		}
	}
	private bool disposedValue = false; // To detect redundant calls
	/// <summary>
	/// Public disposable for IDisposable pattern
	/// </summary>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion
}
