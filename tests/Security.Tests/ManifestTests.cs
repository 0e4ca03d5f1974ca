using System.IO.Compression;
using ManifestNet;
using ManifestNet.Components;
using ManifestNet.Resources;
using Xunit;

namespace Security.Tests
{
	public class ManifestTests
	{
		private const string A = "http://schemas.android.com/apk/res/android";

		private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

		// As CalrivioApkParser does: resources unpacked, the stream left open.
		private static ApkInfo LoadApk(Stream s)
		{
			using var parser = new ApkParser();
			return parser.LoadFromStream(s, true, true);
		}

		private static ApkInfo LoadApk(string name)
		{
			using var fs = File.OpenRead(DataPath(name));
			return LoadApk(fs);
		}

		private static Dictionary<string, string> Langs(ResValue? value) =>
			((RefValue)value!).GetAllLangValues(null, null)!.ToDictionary(x => x!.Lang, x => x!.Val.ToString());

		[Fact]
		public void Apk_ManifestSummaryComponentsFiltersAndMainActivity()
		{
			var apk = LoadApk("sample.apk");
			var root = apk.AndroidManifest.Root;
			var sdk = root.Children.First(x => x.Name == "uses-sdk");

			Assert.Equal("com.example.test", apk.Package);
			Assert.Equal(42, ((IntValue)root.GetAttr("android", "versionCode").Value).Val);
			Assert.Equal("1.2.3", root.GetAttr("android", "versionName").Value.ToString());
			Assert.Equal(21, ((IntValue)sdk.GetAttr(null!, "minSdkVersion").Value).Val);
			Assert.Equal(34, ((IntValue)sdk.GetAttr(null!, "targetSdkVersion").Value).Val);
			Assert.Equal(new[] { "android.permission.INTERNET", "android.permission.CAMERA" }, apk.Permissions);
			Assert.Equal(new[]
			{
				"APPLICATION com.example.test.App", "ACTIVITY com.example.test.MainActivity",
				"ACTIVITY_ALIAS com.example.test.Alias", "SERVICE com.example.test.Svc",
				"RECEIVER com.example.test.Recv", "PROVIDER com.example.test.Prov",
			}, apk.Components.Select(x => $"{x.Type} {x.Name}"));

			var main = Assert.Single(apk.Components, apk.IsMainActivity);
			Assert.Equal("com.example.test.MainActivity", main.Name);
			var filter = Assert.Single(main.IntentFilters);
			Assert.Equal((5, "android.intent.action.MAIN", "android.intent.category.LAUNCHER"), (filter.Priority, filter.Acts.Single(), filter.Cats.Single()));
			filter = Assert.Single(apk.Components.Single(x => x.Type == ComponentType.RECEIVER).IntentFilters);
			Assert.Equal((0, "android.intent.action.BOOT_COMPLETED"), (filter.Priority, filter.Acts.Single()));

			var xml = apk.AndroidManifest.Xml;
			Assert.Equal("com.example.test", (string?)xml.Attribute("package"));
			Assert.Equal("@string/app_name", (string?)xml.Element("application")!.Attribute(System.Xml.Linq.XName.Get("label", A)));
		}

		[Fact]
		public void Apk_LabelsFromResourcesInEveryLanguage()
		{
			var apk = LoadApk("sample.apk");

			Assert.False(apk.ResourcesCorrupted);
			Assert.Equal(new Dictionary<string, string> { [""] = "Test App", ["ru"] = "Тестовое приложение" },
				Langs(apk.AppComp.Node!.GetAttr("android", "label").Value));
			var mainLabel = apk.Components[1].Node!.GetAttr("android", "label").Value;
			Assert.Equal("Main", Assert.IsType<StringValue>(mainLabel).Str);
		}

		[Fact]
		public void BareManifest_Utf8PoolTypedValuesAndRelativeAliasTarget()
		{
			var apk = LoadApk("manifest-utf8.axml");
			var root = apk.AndroidManifest.Root;
			var typed = root.Children.First(x => x.Name == "typed").Attrs.ToDictionary(x => x.Name, x => x.Value.ToString());

			Assert.Equal("com.example.utf8", apk.Package);
			Assert.Equal("Пример", root.GetAttr("android", "versionName").Value.ToString());
			Assert.Equal(new Dictionary<string, string>
			{
				["ref"] = "@0x7f010000", ["attr"] = "?0x01010098", ["argb8"] = "#ff00ff00", ["rgb4"] = "#f80",
				["dim"] = "16dip", ["sp"] = "1.5sp", ["frac"] = "50%", ["hex"] = "0x4a0", ["flt"] = "2.5",
			}, typed);
			// android:targetActivity=".Main" names the activity relative to the package.
			var alias = apk.Components.Single(x => x.Type == ComponentType.ACTIVITY_ALIAS);
			Assert.Equal("com.example.utf8.Main", apk.Unproxy(alias).Name);
		}

		[Fact]
		public void ResourceTable_SparseOffset16CompactComplexEntriesAndReferenceChain()
		{
			using var parser = new ManifestParser();
			using var ms = new MemoryStream(File.ReadAllBytes(DataPath("variant.arsc")));
			var res = Assert.IsType<ResourceXml>(parser.LoadFromStream(ms, null!, false));
			var pkg = res.ResPkg;

			Assert.Equal(("com.example.res", 0x7fu), (pkg.Name, pkg.Id));
			// @string/c (default config only) refers to @string/a: a's values in every language.
			var c = new RefValue(0x7f010002, pkg);
			Assert.Equal("@string/c", c.ToString());
			Assert.Equal(new Dictionary<string, string> { [""] = "Hello", ["fr"] = "Bonjour", ["pt-rBR"] = "Olá" }, Langs(c));
			Assert.Null(new RefValue(0x7f010001, pkg).GetAllLangValues(null, null));
			Assert.Equal(new Dictionary<string, string> { [""] = "@0x01030005 {0x01010098=#ff112233, 0x01010095=16sp}" },
				Langs(new RefValue(0x7f020000, pkg)));
		}

		[Fact]
		public void ZipWithoutManifest_HasNoManifest()
		{
			using var ms = new MemoryStream();
			using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
			using (var w = new StreamWriter(zip.CreateEntry("classes.dex").Open()))
				w.Write("dex\n035\0");
			ms.Position = 0;

			Assert.Null(LoadApk(ms).AndroidManifest);
		}
	}
}
