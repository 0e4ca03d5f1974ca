/*
 * Checks the Android binary XML and resource table readers: a bare manifest with a UTF-8 string
 * pool and typed attribute values, and a resource table whose references resolve to values per
 * language. LoadApk opens a file from the data folder through ApkParser, while the resource table
 * test feeds its bytes straight to ManifestParser.
 */
using ManifestNet;
using ManifestNet.Components;
using ManifestNet.Resources;
using Xunit;

namespace Security.Tests
{
	public class ManifestTests
	{
		private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

		// As CalrivioApkParser does: resources unpacked, the stream left open.
		private static ApkInfo LoadApk(string name)
		{
			using var fs = File.OpenRead(DataPath(name));
			using var parser = new ApkParser();
			return parser.LoadFromStream(fs, true, true);
		}

		/// <summary>
		/// Casts to RefValue and maps each language tag to its value's text; the default
		/// configuration has the empty tag.
		/// </summary>
		private static Dictionary<string, string> Langs(ResValue? value) =>
			((RefValue)value!).GetAllLangValues(null, null)!.ToDictionary(x => x!.Lang, x => x!.Val.ToString());

		[Fact]
		public void BareManifest_Utf8PoolTypedValuesAndRelativeAliasTarget()
		{
			var apk = LoadApk("manifest-utf8.axml");
			var root = apk.AndroidManifest.Root;
			var typed = root.Children.First(x => x.Name == "typed").Attrs.ToDictionary(x => x.Name, x => x.Value.ToString());

			Assert.Equal("com.example.utf8", apk.Package);
			Assert.Equal("Пример", root.GetAttr("android", "versionName").Value.ToString());
			// Each typed value prints in its own notation: references with @, attributes with ?,
			// colours as #argb or #rgb, and dimensions and fractions with their units.
			Assert.Equal(new Dictionary<string, string>
			{
				["ref"] = "@0x7f010000", ["attr"] = "?0x01010098", ["argb8"] = "#ff00ff00", ["rgb4"] = "#f80",
				["dim"] = "16dip", ["sp"] = "1.5sp", ["frac"] = "50%", ["hex"] = "0x4a0", ["flt"] = "2.5",
			}, typed);
			// android:targetActivity=".Main" names the activity relative to the package.
			var alias = apk.Components.Single(x => x.Type == ComponentType.ACTIVITY_ALIAS);
			// Unproxy resolves the alias to the activity it targets, and ".Main" is prefixed with
			// the package name.
			Assert.Equal("com.example.utf8.Main", apk.Unproxy(alias).Name);
		}

		[Fact]
		public void ResourceTable_SparseOffset16CompactComplexEntriesAndReferenceChain()
		{
			using var parser = new ManifestParser();
			using var ms = new MemoryStream(File.ReadAllBytes(DataPath("variant.arsc")));
			// A bare resource table needs no second argument, so null is passed.
			var res = Assert.IsType<ResourceXml>(parser.LoadFromStream(ms, null!, false));
			var pkg = res.ResPkg;

			Assert.Equal(("com.example.res", 0x7fu), (pkg.Name, pkg.Id));
			// @string/c (default config only) refers to @string/a: a's values in every language.
			var c = new RefValue(0x7f010002, pkg);
			Assert.Equal("@string/c", c.ToString());
			Assert.Equal(new Dictionary<string, string> { [""] = "Hello", ["fr"] = "Bonjour", ["pt-rBR"] = "Olá" }, Langs(c));
			// A resource with no values gives null rather than an empty map.
			Assert.Null(new RefValue(0x7f010001, pkg).GetAllLangValues(null, null));
			// A complex entry prints a reference followed by its attribute/value pairs in braces.
			Assert.Equal(new Dictionary<string, string> { [""] = "@0x01030005 {0x01010098=#ff112233, 0x01010095=16sp}" },
				Langs(new RefValue(0x7f020000, pkg)));
		}
	}
}
