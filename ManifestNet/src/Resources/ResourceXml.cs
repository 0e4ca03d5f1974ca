using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using static ManifestNet.ManifestConstants;

namespace ManifestNet.Resources
{
	/// <summary>
	/// A compiled resource table (resources.arsc): the global value string pool, then packages
	/// with their type and key string pools, type specs and types (one per configuration) holding
	/// the entries. After loading, ResPkg is the application package (id 0x7f, else the first).
	/// </summary>
	public class ResourceXml : BinaryXml
	{
		private const uint AppPackageId = 0x7f;

		public Dictionary<uint, ResPackage> Packages { get; set; } = new Dictionary<uint, ResPackage>();

		public ResourceXml(Stream file, ResPackage? pkg, bool leaveOpen) : base(file, pkg, leaveOpen)
		{
		}

		public override XElement Xml
		{
			get
			{
				var root = new XElement("resources");
				foreach (var pkg in Packages.Values)
				{
					var pkgNode = new XElement("package", new XAttribute("id", "0x" + pkg.Id.ToString("x2")), new XAttribute("name", pkg.Name));
					foreach (var res in pkg.Resources.Values)
						foreach (var v in res.Values)
						{
							var resNode = new XElement("res", new XAttribute("id", "0x" + res.Id.ToString("x8")), new XAttribute("type", res.Type ?? ""), new XAttribute("name", res.Name), v.Val.ToString());
							if (v.Lang != "")
								resNode.Add(new XAttribute("lang", v.Lang));
							pkgNode.Add(resNode);
						}
					root.Add(pkgNode);
				}
				return root;
			}
		}

		protected override void Load()
		{
			base.Load();
			try
			{
				Reader.BaseStream.Seek(0, SeekOrigin.Begin);
				var chunk = ResChunk_header.Read(Reader);
				if (chunk.type != (ushort)ResType.RES_TABLE_TYPE)
					throw new ManifestException("Not a resource table");
				ResChunk_header.ReadAndAdjust<ResTable_header>(ResTable_header.Read, chunk, Reader);
				ReadChunks(chunk.headerSize, Math.Min(chunk.size, Reader.BaseStream.Length), (sub, start) =>
				{
					switch ((ResType)sub.type)
					{
						case ResType.RES_STRING_POOL_TYPE:
							// The table's own pool holds the string values of every package.
							ProcessStringPool(StringPool, ResChunk_header.ReadAndAdjust<ResStringPool_header>(ResStringPool_header.Read, sub, Reader), Reader);
							break;
						case ResType.RES_TABLE_PACKAGE_TYPE:
							LoadPackage(sub, start);
							break;
					}
				});
				ResPkg = Packages.TryGetValue(AppPackageId, out var app) ? app : Packages.Values.FirstOrDefault() ?? ResPkg;
			}
			finally
			{
				Close();
			}
		}

		/// <summary>Calls handle for each chunk in [start, end), the reader just past its 8-byte header.</summary>
		private void ReadChunks(long start, long end, Action<ResChunk_header, long> handle)
		{
			var pos = start;
			while (pos + 8 <= end)
			{
				Reader.BaseStream.Seek(pos, SeekOrigin.Begin);
				var chunk = ResChunk_header.Read(Reader);
				var next = pos + Math.Max(chunk.size, chunk.headerSize);
				if (next <= pos)
					throw new InvalidDataException("Data loop detected");
				handle(chunk, pos);
				pos = next;
			}
		}

		private void ReadPool(long pos, List<string> pool)
		{
			Reader.BaseStream.Seek(pos, SeekOrigin.Begin);
			var chunk = ResChunk_header.Read(Reader);
			ProcessStringPool(pool, ResChunk_header.ReadAndAdjust<ResStringPool_header>(ResStringPool_header.Read, chunk, Reader), Reader);
		}

		private void LoadPackage(ResChunk_header chunk, long start)
		{
			var head = ResChunk_header.ReadAndAdjust<ResTable_package>(ResTable_package.Read, chunk, Reader);
			if (!Packages.TryGetValue(head.id, out var pkg))
			{
				pkg = new ResPackage(head.name, head.id, this);
				Packages[head.id] = pkg;
			}
			// References among the values below belong to this package.
			ResPkg = pkg;

			var typeNames = new List<string>();
			var keyNames = new List<string>();
			ReadPool(start + head.typeStrings, typeNames);
			ReadPool(start + head.keyStrings, keyNames);

			// The type and key pools were read above; type specs only flag which configurations
			// change an entry, and library chunks map shared-library package ids: neither is needed.
			ReadChunks(start + chunk.headerSize, start + chunk.size, (sub, subStart) =>
			{
				if (sub.type == (ushort)ResType.RES_TABLE_TYPE_TYPE)
					LoadType(pkg, head, ResChunk_header.ReadAndAdjust<ResTable_type>(ResTable_type.Read, sub, Reader), subStart, typeNames, keyNames);
			});
		}

		private void LoadType(ResPackage pkg, ResTable_package head, ResTable_type type, long start, List<string> typeNames, List<string> keyNames)
		{
			var lang = LangOf(type.config);
			var typeIndex = (long)type.id - 1 - head.typeIdOffset;
			var typeName = typeIndex >= 0 && typeIndex < typeNames.Count ? typeNames[(int)typeIndex] : null;

			// The offsets follow the header: uint32 each, uint16 (in 4-byte units) with
			// FLAG_OFFSET16, or (entry index, offset in 4-byte units) pairs with FLAG_SPARSE.
			var entries = new List<(uint idx, long offset)>();
			for (uint i = 0; i < type.entryCount; i++)
			{
				if ((type.flags & ResTable_type.FLAG_SPARSE) != 0)
				{
					var idx = Reader.ReadUInt16();
					entries.Add((idx, Reader.ReadUInt16() * 4L));
				}
				else if ((type.flags & ResTable_type.FLAG_OFFSET16) != 0)
				{
					var offset = Reader.ReadUInt16();
					if (offset != 0xFFFF)
						entries.Add((i, offset * 4L));
				}
				else
				{
					var offset = Reader.ReadUInt32();
					if (offset != ResTable_type.NO_ENTRY)
						entries.Add((i, offset));
				}
			}

			foreach (var (idx, offset) in entries)
			{
				var entryPos = start + type.entriesStart + offset;
				Reader.BaseStream.Seek(entryPos, SeekOrigin.Begin);
				var entry = ResTable_entry.Read(Reader);
				uint key = entry.key.idx;
				ResValue value;
				if ((entry.flags & ResTable_entry.FLAG_COMPACT) != 0)
				{
					key = entry.size;
					value = DecodeValue(new Res_value { size = 8, dataType = (byte)(entry.flags >> 8), data = entry.key.idx });
				}
				else if ((entry.flags & ResTable_entry.FLAG_COMPLEX) != 0)
				{
					Reader.BaseStream.Seek(entryPos, SeekOrigin.Begin);
					var map = ResTable_map_entry.Read(Reader);
					Reader.BaseStream.Seek(entryPos + entry.size, SeekOrigin.Begin);
					var complex = new ComplexValue(map.parent != 0 ? new RefValue(map.parent, pkg) : null);
					for (uint i = 0; i < map.count; i++)
					{
						var item = ResTable_map.Read(Reader);
						complex.Items.Add(new KeyValuePair<uint, ResValue>(item.name, DecodeValue(item.value)));
					}
					value = complex;
				}
				else
				{
					Reader.BaseStream.Seek(entryPos + entry.size, SeekOrigin.Begin);
					value = DecodeValue(Res_value.Read(Reader));
				}

				var id = pkg.Id << 24 | (uint)type.id << 16 | idx;
				if (!pkg.Resources.TryGetValue(id, out var res))
				{
					res = new ResIdx(pkg, id, key < keyNames.Count ? keyNames[(int)key] : "", typeName);
					pkg.Resources[id] = res;
				}
				res.Values.Add(new LangValue(lang, value));
			}
		}

		/// <summary>The language qualifier of a configuration: "", "en" or "en-rUS".</summary>
		private static string LangOf(ResTable_config config)
		{
			var lang = Unpack(config.language, 'a');
			if (lang == "")
				return "";
			var country = Unpack(config.country, '0');
			return country == "" ? lang : lang + "-r" + country;
		}

		/// <summary>
		/// Two ASCII letters, or with the top bit set three letters of 5 bits each counted from
		/// 'a' (languages) or '0' (regions).
		/// </summary>
		private static string Unpack(byte[] code, char first)
		{
			if (code[0] == 0)
				return "";
			if ((code[0] & 0x80) == 0)
				return Encoding.ASCII.GetString(code);
			var c1 = code[1] & 0x1f;
			var c2 = ((code[1] & 0xe0) >> 5) | ((code[0] & 0x03) << 3);
			var c3 = (code[0] & 0x7c) >> 2;
			return new string(new[] { (char)(first + c1), (char)(first + c2), (char)(first + c3) });
		}
	}
}
