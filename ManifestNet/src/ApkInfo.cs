using ManifestNet.Components;
using System;
using System.Text;
using System.IO;
using CommonZip.Zip;
using ManifestNet.Resources;
using System.Collections.Generic;
#if !NET35
using System.Linq;
#endif
using ParsersStub;

namespace ManifestNet
{
	public class ApkInfo : ParsedFile
	{
		public string Package { get; protected set; }
		public ManifestXml AndroidManifest { get; private set; }
		public Component AppComp;
		public readonly List<Component> Components = new List<Component>();
		public readonly List<string> Permissions = new List<string>();
		public ResourceXml Resources { get; private set; }
		public bool ResourcesCorrupted { get; private set; }

		private Dictionary<Component, Component> Aliases = new Dictionary<Component, Component>();		 

		private bool UnpackRes;
		private bool IsXml;

		public ApkInfo(Stream f, ResourceXml externalRes, bool unpackRes, bool isXml, bool leaveOpen) : base(f, leaveOpen)
		{
			UnpackRes = unpackRes;
			Resources = externalRes;
			IsXml = isXml;
			Package = null;
		}

		protected byte[] ReadToEnd(Stream mnfStream)
		{
			using (var ms = new MemoryStream((int)mnfStream.Length))
			{
				mnfStream.CopyTo(ms);
				return ms.ToArray();
			}
		}

		private ResourceXml LoadResources(byte[] res)
		{
			ParsedFile pf = null;
			try
			{
				using (var parser = new ManifestParser())
				using (var ms = new MemoryStream(res))
					pf = parser.LoadFromStream(ms, null, false);
				return pf as ResourceXml;
			}
			catch
			{
				pf?.Dispose();
				return null;
			}
		}

		private void LoadFromManifest(byte[] mnfBytes)
		{
			if (AndroidManifest != null) throw new Exception("Can't load apkinfo twice");
			try{
				this.Components.Clear();

				var src = Resources?.ResPkg;
				BinaryXml aXml;
				using (var parser = new ManifestParser())
				using (var ms = new MemoryStream(mnfBytes))
					aXml = parser.LoadFromStream(ms, src, false);

				AndroidManifest = aXml as ManifestXml;
				if (AndroidManifest == null) throw new Exception("Expected manifest");

				var root = AndroidManifest.Root;
				if (root.Name != "manifest") throw new Exception("Expected 'manifest' tag in root");

				var app = root.GetAttr(null, "package");
				Package = app != null ? app.Value.ToString() : null;

				//Parse uses-permissions
				foreach (var x in root.Children)
				{
					if (x.Name != "uses-permission")
						continue;
					var p = x.GetAttr("android", "name");
					if (p == null)
						continue;
					Permissions.Add(p.Value.ToString());
				}

				//Load components
				var applic = root.GetChildren("application").FirstOrDefault();
				if (applic == null) return;

				var applicName = applic.GetAttr("android", "name");
				var appMeta = ParseMeta(applic);
				if ( applicName != null )
					AppComp = CreateComponent(ComponentType.APPLICATION, BuildClassName(Package ?? "", applicName.Value.ToString()), applic, appMeta);
				else
					AppComp = CreateComponent(ComponentType.APPLICATION, "android.app.Application", applic, appMeta);

				this.Components.Add(AppComp);

				for (int t = 0; t < applic.Children.Count; t++)
				{
					var child = applic.Children[t];
					var com = ParseComponent(child, Package ?? "");
					if (com == null)
						continue;
					this.Components.Add(com);
				}

				//Convert aliases
				foreach (var comp in Components.Where(x => x.Type == ComponentType.ACTIVITY_ALIAS))
				{
					var a = comp.Node?.GetAttr("android", "targetActivity");
					var targetClass = a?.Value.ToString();
					if (string.IsNullOrEmpty(targetClass))
						continue;
					var targetActivity = Components.Where(x => x.Name == BuildClassName(Package ?? "", targetClass)).FirstOrDefault();
					if (targetActivity == null)
						continue;
					Aliases[comp] = targetActivity;
				}
			}
			finally
			{
				AndroidManifest?.Close();
			}
		}

		protected virtual bool NeededFile(ZipArchiveEntry entry)
		{
			return entry.FullName == "AndroidManifest.xml";
		}

		protected virtual void ProcessUnpackedFile(ZipArchiveEntry entry, Stream data)
		{
			if (entry.FullName == "AndroidManifest.xml" && AndroidManifest == null)
				LoadFromManifest(ReadToEnd(data));
		}

		protected override void Load()
		{
			try
			{
				if (IsXml)
				{
					LoadFromManifest(ReadToEnd(Reader.BaseStream));
					return;
				}
				//Open ZIP-archive
				using (var za = new ZipArchive(Reader.BaseStream, ZipArchiveMode.Read, true, Encoding.UTF8))
				{
					//Load resources
					if (UnpackRes)
					{
						var resFile = za.GetEntry("resources.arsc");
						if (resFile != null)
						{
							using (var sres = new ZipEntryStream(resFile))
							{
								Resources = LoadResources(ReadToEnd(sres));
								ResourcesCorrupted = (Resources == null);
							}
						}
					}

					//Enumerate and load files
					foreach (var entry in za.Entries)
					{
						if (!NeededFile(entry))
							continue;

						using (var stream = new ZipEntryStream(entry))
							ProcessUnpackedFile(entry, stream);
					}
				}
			}
			finally
			{
				base.Close();
			}
		}

		protected virtual Component CreateComponent(ComponentType type, string name, ManifestNode node, Dictionary<string, MetaData> meta)
		{
			return new Component(type, name, node, meta);
		}

		public string DecodeClassName(string name)
		{
			if (name == null)
				return null;
			if (Package == null)
				return name;
			var checkStr = Package + "/";
			if (!name.StartsWith(checkStr))
				return name;

			return BuildClassName(name.Substring(Package.Length + 1));
		}

		public string BuildClassName(string name)
		{
			return BuildClassName(Package ?? "", name);
		}

		private bool IsMainActivityInternal(Component c)
		{
#pragma warning disable IDE0066 // Convert switch statement to expression
			switch (c.Type)
			{
				case ComponentType.ACTIVITY:
				case ComponentType.ACTIVITY_ALIAS:
					break;
				default:
					return false;
			}
#pragma warning restore IDE0066 // Convert switch statement to expression

			return c.IntentFilters.Any(x =>
				x.Acts.Contains(ActionMAIN) &&
				(x.Cats.Contains(CategoryLAUNCHER) || x.Cats.Contains(CategoryINFO))
			);
		}

		public bool IsRefdByMainActivity(Component c)
		{
			if (IsMainActivityInternal(c))
				return true;
			//if it's an alias check the aliased activity
			if (Aliases.Any(x => x.Value == c && IsMainActivityInternal(x.Key)))
				return true;

			return false;
		}

		public bool IsMainActivity(Component c)
		{
			return IsMainActivityInternal(c);
		}
		
		public IEnumerable<Component> MainActivities
		{
			get
			{
				return Components.Where(x => IsMainActivity(x));
			}
		}

		public IEnumerable<Component> ComponentsByAction(string act)
		{
			return Components.Where(comp => comp.IntentFilters.Any(x => x.Acts.Contains(act)));
		}

		public Component Unproxy(Component c)
		{
			if (Aliases.ContainsKey(c))
				return Aliases[c];
			return c;
		}

		public static string BuildClassName(string pkg, string cls)
		{
			if (cls == null || cls.Length <= 0)
				throw new Exception("Empty class name in package " + pkg);
			if (cls[0] == '.')
				return pkg + cls;
			if (cls.IndexOf('.') < 0)
			{
				var b = new StringBuilder(pkg);
				b.Append('.');
				b.Append(cls);
				return b.ToString();
			}
			return cls;
		}

		public static string DotToDescriptor(string class_name)
		{
			var sd = class_name.Replace('.', '/');
			if (sd.Length > 0 && sd[0] != '[')
				sd = "L" + sd + ";";
			return sd;
		}

		public static string DescriptorToDot(string descriptor)
		{
			int length = descriptor.Length;
			if (length > 1)
			{
				if (descriptor[0] == 'L' && descriptor[length - 1] == ';')
				{
					return descriptor.Substring(1, length - 2).Replace('/', '.');
				}
				return descriptor.Replace('/', '.');
			}
			return descriptor;
		}

		private Dictionary<string, MetaData> ParseMeta(ManifestNode child)
		{
			var Meta = new Dictionary<string, MetaData>();
			//Don't process meta attributes if there are no children nodes
			if (child.Children.Count == 0)
				return Meta;
			var metas = child.GetChildren("meta-data").ToList();
			for (int k = 0; k < metas.Count; k++)
			{
				var mnode = metas[k];
				var nameAttr = mnode.GetAttr("android", "name");
				if (nameAttr == null)
					continue;
				var name = nameAttr.Value.ToString();
				string value = null;
				string res = null;
				var resourceAttr = mnode.GetAttr("android", "resource");
				if (resourceAttr != null)
					res = resourceAttr.Value.ToString();
				var valueAttr = mnode.GetAttr("android", "value");
				if (valueAttr != null)
					value = valueAttr.Value.ToString();
				Meta[name] = new MetaData(res, value);
			}
			return Meta;
		}

		private const string ActionMAIN = "android.intent.action.MAIN";
		private const string CategoryLAUNCHER = "android.intent.category.LAUNCHER";
		private const string CategoryINFO = "android.intent.category.INFO";
		
		private Component ParseComponent(ManifestNode child, string package)
		{
			var tag = child.Name;
			var name = child.GetAttr("android", "name")?.Value.ToString();
			ComponentType type;
			if (tag == "activity")
				type = ComponentType.ACTIVITY;
			else if (tag == "receiver")
				type = ComponentType.RECEIVER;
			else if (tag == "service")
				type = ComponentType.SERVICE;
			else if (tag == "provider")
				type = ComponentType.PROVIDER;
			else if (tag == "activity-alias")
				type = ComponentType.ACTIVITY_ALIAS;
			else return null;
			if (name == null || name.Length == 0)
				return null;
			var meta = ParseMeta(child);
			var comp = CreateComponent(type, BuildClassName(package, name), child, meta);
			//Don't process intent-filters if there are no children nodes
			if (child.Children.Count > 0)
			{
				var intentFilters = child.GetChildren("intent-filter").ToList();
				for (int j = 0; j < intentFilters.Count; j++)
				{
					var inode = intentFilters[j];
					if (inode.Children.Count == 0)
						continue;
					int prio = 0;
					var prioAttr = inode.GetAttr("android", "priority");
					if (prioAttr != null)
					{
						var val = prioAttr.Value as IntValue;
						if (val != null)
							prio = val.Val;
					}
					var intf = new IntentFilter(prio);
					for (int k = 0; k < inode.Children.Count; k++)
					{
						var child2 = inode.Children[k];
						var nameAttr = child2.GetAttr("android", "name");
						if (nameAttr == null)
							continue;
						if (child2.Name == "action")
							intf.Acts.Add(nameAttr.Value.ToString());
						else if (child2.Name == "category")
							intf.Cats.Add(nameAttr.Value.ToString());
					}
					comp.IntentFilters.Add(intf);
				}
			}

			return comp;
		}
	}
}
