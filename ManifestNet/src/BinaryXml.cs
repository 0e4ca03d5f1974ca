using System;
using System.Globalization;
using System.Xml;
using System.Reflection;
using System.Text;
using System.IO;
using System.Collections.Generic;
using ManifestNet.Resources;
using ParsersStub;
#if !NET35
using System.Linq;
#endif

namespace ManifestNet
{
	public class ManifestException : Exception
	{
		public ManifestException(string str) : base(str)
		{
		}
	}

	public abstract class BinaryXml : ParsedFile
	{
		public ResPackage ResPkg { get; internal set; }
		protected List<string> StringPool = new List<string>();
		public bool BadSigWord = false;
		public bool ChunksBorderViolation = false;

		public abstract System.Xml.Linq.XElement Xml { get; }

		public static ResourceXml SystemResources;
		static BinaryXml()
		{
			SystemResources = new ResourceXml(new MemoryStream(), null, false);
			SystemResources.Packages = new Dictionary<uint, ResPackage>();

			var curPackage = new ResPackage("android", 1, SystemResources);
			SystemResources.Packages[curPackage.Id] = curPackage;


			var curDir = Assembly.GetExecutingAssembly().Location;
			curDir = Path.GetDirectoryName(curDir) ?? ".";
			var sysresFile = Path.Combine(curDir, "public.xml");
			if (File.Exists(sysresFile))
			{
				LoadPackageXml(sysresFile, curPackage);
				return;
			}
			sysresFile = Path.Combine(curDir, "resource_ids.csv");
			if (File.Exists(sysresFile))
				LoadPackageCsv(sysresFile, curPackage);
		}

		public BinaryXml(Stream file, ResPackage pkg, bool leaveOpen) : base(file, leaveOpen)
		{
			this.ResPkg = pkg;
		}

		private static void LoadPackageCsv(string path, ResPackage curPackage)
		{
			foreach (var row in File.ReadLines(path).Select(x => x.Split(';')))
				curPackage.Resources[uint.Parse(row[0], NumberStyles.HexNumber)] = new ResIdx(curPackage, uint.Parse(row[0], NumberStyles.HexNumber), row[2], row[1]);
		}

		private static void LoadPackageXml(string path, ResPackage curPackage)
		{
			var xml = Manifest.ConvertXml(File.ReadAllText(path));

			foreach (var node in xml.SelectNodes("/resources/public"))
			{
				if (!(node is System.Xml.XmlElement xe) || xe.Name != "public")
					continue;
				var nameAttr = xe.Attributes["name"];
				var idAttr = xe.Attributes["id"];
				if (idAttr == null || nameAttr == null) continue;
				var type = xe.Attributes["type"]?.Value;
				var name = nameAttr.Value;
				var id = uint.Parse(idAttr.Value.Replace("0x", ""), NumberStyles.HexNumber);
				curPackage.Resources[id] = new ResIdx(curPackage, id, name, type);
			}
		}

		protected void ProcessStringPool(List<string> pool, ManifestConstants.ResStringPool_header strPoolHead, BinaryReader reader)
		{
			var strChunk = reader.BaseStream.Position - strPoolHead.header.headerSize;
			pool.Clear();
			if (strPoolHead.stringCount == 0)
				return;
			if (strPoolHead.styleCount == 0)
				strPoolHead.stylesStart = 0;
			if (strPoolHead.stringsStart >= strPoolHead.header.size)
				throw new ManifestException("Bad stringsStart");
			if (strPoolHead.stringsStart < strPoolHead.header.headerSize)
				throw new ManifestException("Bad stringsStart");

			var count = strPoolHead.stringCount;
			var strMin = strPoolHead.stringsStart;
			if (strPoolHead.stylesStart != 0 && strPoolHead.stylesStart < strMin) strMin = strPoolHead.stylesStart;
			if (count > (strMin - strPoolHead.header.headerSize) / 4) count = (strMin - strPoolHead.header.headerSize) / 4;
			var strPos = strChunk + strPoolHead.stringsStart;

			var strPtrPos = strChunk + strPoolHead.header.headerSize;
			var strPtrArr = new uint[(int)count];
			//stringsCount* uint index to string pos
			reader.BaseStream.Seek(strPtrPos, SeekOrigin.Begin);
			for (var i = 0; i < count; i++)
				strPtrArr[i] = reader.ReadUInt32();

			//Read all strings
			reader.BaseStream.Seek(strPos, SeekOrigin.Begin);
			var pAllStrings = reader.ReadBytes((int)(strPoolHead.header.size - strPoolHead.stringsStart));

			//Decode strings
			for (int i = 0; i < strPoolHead.stringCount; i++)
			{
				string value;
				if (i >= count)
				{
					value = "<#BADSTR_OUTSIDE_PTRARR#>";
				}
				else
				{
					uint strPtr = strPtrArr[i];
					if (strPtr >= strPoolHead.header.size - strPoolHead.stringsStart || strPtr >= pAllStrings.Length)
					{
						value = "";
					}
					else if ((strPoolHead.flags & ManifestConstants.RES_UTF8_FLAG) == 0)
					{
						//UTF16
						int ptr = (int)strPtr;
						uint len = 0;
						bool badLen = ptr + 1 >= pAllStrings.Length;
						if (!badLen)
						{
							len = (uint)((pAllStrings[ptr + 1] & 0xFF) << 8 | pAllStrings[ptr] & 0xFF);
							if ((len & 0x8000) > 0)
							{
								if (ptr + 3 >= pAllStrings.Length)
									badLen = true;
								else
								{
									var len2 = (uint)(((pAllStrings[ptr + 3] & 0xFF) << 8) + (pAllStrings[ptr + 2] & 0xFF));
									len = ((len & 0x7FFF) << 16) + len2;
									ptr += 2;
								}
							}
							ptr += 2;
						}
						if (badLen || ptr + (long)len * 2 + 1 >= pAllStrings.Length || pAllStrings[ptr + len * 2] != 0 || pAllStrings[ptr + len * 2 + 1] != 0)
							value = "<#BADSTR#>";
						else
						{
							int e = ptr;
							while (e + 1 < pAllStrings.Length && !(pAllStrings[e] == 0 && pAllStrings[e + 1] == 0))
								e += 2;
							if (e + 1 < pAllStrings.Length)
							{
								try
								{
									value = Encoding.Unicode.GetString(pAllStrings, ptr, e - ptr);
								}
								catch
								{
									value = "<#BADSTR#>";
								}
							}
							else
								value = "<#BADSTR#>";
						}
					}
					else
					{
						//UTF8
						int ptr = (int)strPtr;
						ptr += (((pAllStrings[ptr] & 0x80) != 0) ? 2 : 1);
						int len = -1;
						if (ptr < pAllStrings.Length)
						{
							if ((pAllStrings[ptr] & 0x80) != 0)
							{
								if (ptr + 1 < pAllStrings.Length)
									len = (((pAllStrings[ptr] & 0x7F)) << 8 | (pAllStrings[ptr + 1] & 0xFF));
								ptr += 2;
							}
							else
							{
								len = pAllStrings[ptr];
								ptr++;
							}
						}
						if (len < 0 || ptr + len > pAllStrings.Length)
						{
							value = "<#BADBYTE#>";
						}
						else
						{
							try
							{
								value = Encoding.UTF8.GetString(pAllStrings, ptr, len);
							}
							catch
							{
								//fallback
								value = "<#BADBYTE#>";
							}
						}
					}
				}
				pool.Add(value);
			}
		}

		protected ResValue DecodeValue(ManifestConstants.Res_value val)
		{
			var pkg = ResPkg;
			switch ((ManifestConstants.ValType)val.dataType)
			{
				case ManifestConstants.ValType.TYPE_STRING:
					uint strIdx = val.data;
					if (strIdx < StringPool.Count)
						return new StringValue(StringPool[(int)strIdx], false);
					else
						return new StringValue("", true);
				case ManifestConstants.ValType.TYPE_INT_BOOLEAN:
					return new BoolValue(val.data != 0);
				case ManifestConstants.ValType.TYPE_FLOAT:
					return new FloatValue((int)val.data);
				case ManifestConstants.ValType.TYPE_DIMENSION:
					return new DimensionValue((int)val.data);
				case ManifestConstants.ValType.TYPE_FRACTION:
					return new FractionValue((int)val.data);

				case ManifestConstants.ValType.TYPE_FIRST_INT:
					return new IntValue((int)val.data);
				case ManifestConstants.ValType.TYPE_INT_HEX:
					return new IntValue((int)val.data, true);
				case ManifestConstants.ValType.TYPE_REFERENCE:
					return new RefValue(val.data, pkg);
				case ManifestConstants.ValType.TYPE_ATTRIBUTE:
					return new RefValue(val.data, pkg, true);
				case ManifestConstants.ValType.TYPE_DYNAMIC_REFERENCE:
					return new RefValue(val.data, pkg);
				case ManifestConstants.ValType.TYPE_DYNAMIC_ATTRIBUTE:
					return new RefValue(val.data, pkg, true);
				default:
					if (val.dataType >= (byte)ManifestConstants.ValType.TYPE_FIRST_COLOR_INT && val.dataType <= (byte)ManifestConstants.ValType.TYPE_LAST_COLOR_INT)
						return new ColorValue((ManifestConstants.ValType)val.dataType, val.data);
					if (val.dataType >= (byte)ManifestConstants.ValType.TYPE_FIRST_INT && val.dataType <= (byte)ManifestConstants.ValType.TYPE_LAST_INT)
						return new IntValue((int)val.data);
					return new ResValue();
			}
		}

		protected override void Load()
		{
			if (Reader.BaseStream.Length < 8)
				throw new ArgumentException("data size is too small");
		}
	}
}
