/*
 * Loads a DEX file from a stream with the DexInspector parser and turns it into a KDexRawData
 * summary: detected compiler, counts of classes, methods and native methods, file and DEX sizes,
 * and the classes recognized as Android components. A class counts as a component when walking up
 * its superclass chain reaches one of the framework base types in CompTypes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DexInspector;
using DexInspector.DexStructs;
using CALRIVIO.Parsers.Android.Model;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout.Model;

namespace CALRIVIO.Parsers.Android;
public class CalrivioDexParser : AbstractParser
{
	const string Tag = nameof(CalrivioDexParser);

	/// <summary>
	/// Keys are DEX type descriptors, so a match needs the exact "L...;" form; the value is the
	/// component kind reported.
	/// </summary>
	Dictionary<string, string> CompTypes = new()
	{
		{ "Landroid/app/Activity;", "activity" },
		{ "Landroid/app/Service;", "service" },
		{ "Landroid/content/BroadcastReceiver;", "receiver" },
		{ "Landroid/app/Application;", "application" },
	};
	internal const int MaxDexSize = 256 * 1024 * 1024;

	public CalrivioDexParser(ICalrivioLogger log) : base(log) { }

	public override KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token)
	{
		KDexRawData res = null;
		Log.Info(Tag, $"Loading dex");
		using (DexParser parser = new())
		{
			using (DexFile dex = parser.LoadFromStream(s, leaveOpen))
			{
				// A DEX that loads with any recorded error is rejected as a whole, and no partial
				// summary is returned.
				if (dex is null || dex.LoadingErrors.Count > 0)
				{
					Log.Error(Tag, $"Dex loading error");
					throw new InvalidDataException("Dex file is invalid");
				}
				Log.Info(Tag, $"Dex loaded");
				res = DexRawData(dex, s.Length);
				Log.Info(Tag, $"Dex data built");
			}
		}
		// Cancellation is checked only once, after parsing and disposal, so a cancelled token
		// throws away a finished result rather than stopping the parse.
		token.ThrowIfCancellationRequested();
		return res;
	}

	string ComponentType(DexType type, HashSet<string> visited)
	{
		// exit criteria
		if (type is null)
			return null;
		if (CompTypes.ContainsKey(type.Name))
			return CompTypes[type.Name];
		// The visited set stops the walk on a cyclic superclass chain; base types are matched
		// before this check, so they still return.
		if (visited.Contains(type.Name))
			return null;
		visited.Add(type.Name);

		// get type name and recurse on the parent type
		DexClass dexClass = type.Dex.GetClass(type.Name);
		// A parent defined outside this DEX ends the walk, e.g. a class extending a library
		// activity absent from the file is not reported.
		if (dexClass is null)
			return null;
		return ComponentType(dexClass.Super, visited);
	}

	IEnumerable<KDexComponent> DexComponents(DexFile dex)
	{
		// Each class gets a fresh visited set, so names seen in one chain never block another.
		var types = dex.Classes?.Select(x => (x.Type, ComponentType(x.Type, new HashSet<string>())))
			.Where(x => x.Item2 is not null);
		return types?.Select(x => new KDexComponent(x.Item2, x.Type.Name));
	}

	KDexRawData DexRawData(DexFile dex, long fileSize)
	{
		if (dex is not null)
		{
			string compiler = dex.DetectCompiler();
			long? classes = dex.Classes?.Count;
			long? methods = dex.Classes?.SelectMany(x => x.Methods).Count();
			long? nativeMethods = dex.Classes?
				.SelectMany(x => x.Methods)
				.Where(x => x.Access.HasFlag(AccessFlagsMethod.Native))
				.Count();
			var components = DexComponents(dex)?.ToList();
			return new(compiler, classes, methods, nativeMethods, components, fileSize, dex.DexSize);
		}
		return null;
	}
}
