/*
 * Each nested struct mirrors one fixed-size record of the binary XML and resource table formats.
 * Its static Read takes exactly that record's fields, in order, from the reader's current position
 * and leaves the reader just after them. Larger records nest: their Read starts with
 * ResChunk_header.Read or another struct's Read and then appends its own fields. The caller
 * positions the reader, and ReadAndAdjust then moves it to the chunk's declared header end.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ManifestNet
{
	/// <summary>
	/// The chunk structures and constants of Android's ResourceTypes.h, little-endian, with the
	/// standard field order and widths. ResStringPool_ref's index is named idx here.
	/// </summary>
	public static class ManifestConstants
	{
		/// <summary>
		/// Set in ResStringPool_header.flags when the pool's strings are UTF-8; without it they are
		/// UTF-16.
		/// </summary>
		public const uint RES_UTF8_FLAG = 0x100;

		public enum ResType : ushort
		{
			RES_NULL_TYPE = 0x0000,
			RES_STRING_POOL_TYPE = 0x0001,
			RES_TABLE_TYPE = 0x0002,
			RES_XML_TYPE = 0x0003,
			/// <summary>
			/// FIRST and LAST bound the XML node chunk types, 0x0100 to 0x017f, so FIRST shares its
			/// value with START_NAMESPACE.
			/// </summary>
			RES_XML_FIRST_CHUNK_TYPE = 0x0100,
			RES_XML_START_NAMESPACE_TYPE = 0x0100,
			RES_XML_END_NAMESPACE_TYPE = 0x0101,
			RES_XML_START_ELEMENT_TYPE = 0x0102,
			RES_XML_END_ELEMENT_TYPE = 0x0103,
			RES_XML_CDATA_TYPE = 0x0104,
			RES_XML_LAST_CHUNK_TYPE = 0x017f,
			RES_XML_RESOURCE_MAP_TYPE = 0x0180,
			RES_TABLE_PACKAGE_TYPE = 0x0200,
			RES_TABLE_TYPE_TYPE = 0x0201,
			RES_TABLE_TYPE_SPEC_TYPE = 0x0202,
			RES_TABLE_LIBRARY_TYPE = 0x0203,
			RES_TABLE_OVERLAYABLE_TYPE = 0x0204,
			RES_TABLE_OVERLAYABLE_POLICY_TYPE = 0x0205,
			RES_TABLE_STAGED_ALIAS_TYPE = 0x0206,
		}

		public enum ValType : byte
		{
			TYPE_NULL = 0x00,
			TYPE_REFERENCE = 0x01,
			TYPE_ATTRIBUTE = 0x02,
			TYPE_STRING = 0x03,
			TYPE_FLOAT = 0x04,
			TYPE_DIMENSION = 0x05,
			TYPE_FRACTION = 0x06,
			TYPE_DYNAMIC_REFERENCE = 0x07,
			TYPE_DYNAMIC_ATTRIBUTE = 0x08,
			/// <summary>
			/// FIRST_INT and LAST_INT bound the integer types 0x10 to 0x1f, a range that also holds
			/// the four color types 0x1c to 0x1f.
			/// </summary>
			TYPE_FIRST_INT = 0x10,
			TYPE_INT_DEC = 0x10,
			TYPE_INT_HEX = 0x11,
			TYPE_INT_BOOLEAN = 0x12,
			TYPE_FIRST_COLOR_INT = 0x1c,
			TYPE_INT_COLOR_ARGB8 = 0x1c,
			TYPE_INT_COLOR_RGB8 = 0x1d,
			TYPE_INT_COLOR_ARGB4 = 0x1e,
			TYPE_INT_COLOR_RGB4 = 0x1f,
			TYPE_LAST_COLOR_INT = 0x1f,
			TYPE_LAST_INT = 0x1f,
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResChunk_header
		{
			/// <summary>
			/// size spans the whole chunk including this header; headerSize spans the header alone,
			/// so the body starts at headerSize and the next chunk at size.
			/// </summary>
			public ushort type;
			public ushort headerSize;
			public uint size;

			public static ResChunk_header Read(BinaryReader reader)
			{
				ResChunk_header h;
				h.type = reader.ReadUInt16();
				h.headerSize = reader.ReadUInt16();
				h.size = reader.ReadUInt32();
				return h;
			}

			/// <summary>
			/// Called right after the 8-byte header of a chunk was read: reads the chunk's full
			/// header struct from the chunk start and leaves the reader at chunk start + headerSize.
			/// </summary>
			public static T ReadAndAdjust<T>(Func<BinaryReader, T> read, ResChunk_header header, BinaryReader reader)
			{
				// Marshal.SizeOf gives 8 here (two ushorts and a uint, no padding under Pack = 1),
				// so this seeks back to the chunk start. Example: a string pool header read at 100
				// leaves the reader at 108; start becomes 100, the 28-byte ResStringPool_header is
				// read from there, and the seek below lands at 100 + headerSize.
				var start = reader.BaseStream.Seek(-Marshal.SizeOf<ResChunk_header>(), SeekOrigin.Current);
				var result = read(reader);
				// Seeking by headerSize rather than staying where read stopped skips header fields
				// the struct does not cover, and moves back when the declared header is shorter
				// than the struct.
				reader.BaseStream.Seek(start + header.headerSize, SeekOrigin.Begin);
				return result;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResStringPool_ref
		{
			/// <summary>
			/// Index into a string pool; the format uses 0xFFFFFFFF for no string.
			/// </summary>
			public uint idx;

			public static ResStringPool_ref Read(BinaryReader reader)
			{
				ResStringPool_ref r;
				r.idx = reader.ReadUInt32();
				return r;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResStringPool_header
		{
			public ResChunk_header header;
			public uint stringCount;
			public uint styleCount;
			public uint flags;
			/// <summary>
			/// stringsStart and stylesStart count from the start of this chunk, not from the end of
			/// its header.
			/// </summary>
			public uint stringsStart;
			public uint stylesStart;

			public static ResStringPool_header Read(BinaryReader reader)
			{
				ResStringPool_header h;
				h.header = ResChunk_header.Read(reader);
				h.stringCount = reader.ReadUInt32();
				h.styleCount = reader.ReadUInt32();
				h.flags = reader.ReadUInt32();
				h.stringsStart = reader.ReadUInt32();
				h.stylesStart = reader.ReadUInt32();
				return h;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct Res_value
		{
			/// <summary>
			/// size is the struct's own length, 8; dataType is a ValType that decides how data is
			/// read, and the format sets res0 to zero.
			/// </summary>
			public ushort size;
			public byte res0;
			public byte dataType;
			public uint data;

			public static Res_value Read(BinaryReader reader)
			{
				Res_value v;
				v.size = reader.ReadUInt16();
				v.res0 = reader.ReadByte();
				v.dataType = reader.ReadByte();
				v.data = reader.ReadUInt32();
				return v;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResXMLTree_node
		{
			public ResChunk_header header;
			public uint lineNumber;
			public ResStringPool_ref comment;

			public static ResXMLTree_node Read(BinaryReader reader)
			{
				ResXMLTree_node n;
				n.header = ResChunk_header.Read(reader);
				n.lineNumber = reader.ReadUInt32();
				n.comment = ResStringPool_ref.Read(reader);
				return n;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResXMLTree_namespaceExt
		{
			public ResStringPool_ref prefix;
			public ResStringPool_ref uri;

			public static ResXMLTree_namespaceExt Read(BinaryReader reader)
			{
				ResXMLTree_namespaceExt n;
				n.prefix = ResStringPool_ref.Read(reader);
				n.uri = ResStringPool_ref.Read(reader);
				return n;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResXMLTree_endElementExt
		{
			public ResStringPool_ref ns;
			public ResStringPool_ref name;

			public static ResXMLTree_endElementExt Read(BinaryReader reader)
			{
				ResXMLTree_endElementExt e;
				e.ns = ResStringPool_ref.Read(reader);
				e.name = ResStringPool_ref.Read(reader);
				return e;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResXMLTree_attrExt
		{
			public ResStringPool_ref ns;
			public ResStringPool_ref name;
			/// <summary>
			/// attributeStart counts from the start of this extension, and attributeSize is the
			/// size of each attribute record (20 bytes here). The three index fields are 1-based
			/// positions of the id, class and style attributes, with 0 meaning absent.
			/// </summary>
			public ushort attributeStart;
			public ushort attributeSize;
			public ushort attributeCount;
			public ushort idIndex;
			public ushort classIndex;
			public ushort styleIndex;

			public static ResXMLTree_attrExt Read(BinaryReader reader)
			{
				ResXMLTree_attrExt a;
				a.ns = ResStringPool_ref.Read(reader);
				a.name = ResStringPool_ref.Read(reader);
				a.attributeStart = reader.ReadUInt16();
				a.attributeSize = reader.ReadUInt16();
				a.attributeCount = reader.ReadUInt16();
				a.idIndex = reader.ReadUInt16();
				a.classIndex = reader.ReadUInt16();
				a.styleIndex = reader.ReadUInt16();
				return a;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResXMLTree_attribute
		{
			public ResStringPool_ref ns;
			public ResStringPool_ref name;
			/// <summary>
			/// rawValue is the attribute's original text or no string; typedValue is its parsed
			/// form. The record totals 20 bytes.
			/// </summary>
			public ResStringPool_ref rawValue;
			public Res_value typedValue;

			public static ResXMLTree_attribute Read(BinaryReader reader)
			{
				ResXMLTree_attribute a;
				a.ns = ResStringPool_ref.Read(reader);
				a.name = ResStringPool_ref.Read(reader);
				a.rawValue = ResStringPool_ref.Read(reader);
				a.typedValue = Res_value.Read(reader);
				return a;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResTable_header
		{
			public ResChunk_header header;
			public uint packageCount;

			public static ResTable_header Read(BinaryReader reader)
			{
				ResTable_header h;
				h.header = ResChunk_header.Read(reader);
				h.packageCount = reader.ReadUInt32();
				return h;
			}
		}

		/// <summary>
		/// name is char16_t[128]; typeIdOffset is absent from older tables (headerSize 284) and
		/// then read as 0.
		/// </summary>
		public struct ResTable_package
		{
			public ResChunk_header header;
			public uint id;
			public string name;
			public uint typeStrings;
			public uint lastPublicType;
			public uint keyStrings;
			public uint lastPublicKey;
			public uint typeIdOffset;

			public static ResTable_package Read(BinaryReader reader)
			{
				ResTable_package p;
				p.header = ResChunk_header.Read(reader);
				p.id = reader.ReadUInt32();
				// The name is 128 UTF-16 code units, 256 bytes. Decoding with Encoding.Unicode and
				// keeping the text before the first NUL gives all 128 units when there is no NUL,
				// and an empty name when the first unit is NUL.
				var name = reader.ReadBytes(256);
				p.name = System.Text.Encoding.Unicode.GetString(name).Split('\0')[0];
				p.typeStrings = reader.ReadUInt32();
				p.lastPublicType = reader.ReadUInt32();
				p.keyStrings = reader.ReadUInt32();
				p.lastPublicKey = reader.ReadUInt32();
				// The fixed fields end at 8 + 4 + 256 + 16 = 284 bytes, so typeIdOffset is present
				// only when headerSize reaches 288; otherwise nothing is read and it stays 0.
				p.typeIdOffset = p.header.headerSize >= 288 ? reader.ReadUInt32() : 0;
				return p;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResTable_typeSpec
		{
			public ResChunk_header header;
			/// <summary>
			/// id is the 1-based type index; entryCount uint32 flag words follow the 16-byte
			/// header.
			/// </summary>
			public byte id;
			public byte res0;
			public ushort res1;
			public uint entryCount;

			public static ResTable_typeSpec Read(BinaryReader reader)
			{
				ResTable_typeSpec s;
				s.header = ResChunk_header.Read(reader);
				s.id = reader.ReadByte();
				s.res0 = reader.ReadByte();
				s.res1 = reader.ReadUInt16();
				s.entryCount = reader.ReadUInt32();
				return s;
			}
		}

		/// <summary>
		/// Only the leading fields of ResTable_config that name a language are kept: size, imsi
		/// (mcc, mnc), then language[2] and country[2] at offsets 8 to 11.
		/// </summary>
		public struct ResTable_config
		{
			public uint size;
			public ushort mcc;
			public ushort mnc;
			public byte[] language;
			public byte[] country;

			public static ResTable_config Read(BinaryReader reader)
			{
				ResTable_config c;
				c.size = reader.ReadUInt32();
				// size counts this struct's own bytes, the size field included: 8 bytes reach mcc
				// and mnc, and 12 reach language and country. Missing fields become zero, and a
				// zero first language byte means no language. Fields past country are never read,
				// so the reader stops mid-config whenever size exceeds 12.
				c.mcc = c.size >= 8 ? reader.ReadUInt16() : (ushort)0;
				c.mnc = c.size >= 8 ? reader.ReadUInt16() : (ushort)0;
				c.language = c.size >= 12 ? reader.ReadBytes(2) : new byte[2];
				c.country = c.size >= 12 ? reader.ReadBytes(2) : new byte[2];
				return c;
			}
		}

		public struct ResTable_type
		{
			/// <summary>
			/// With FLAG_SPARSE the offset array holds (entry index, offset / 4) pairs. With
			/// FLAG_OFFSET16 it holds 16-bit offsets in 4-byte units, where 0xFFFF means none.
			/// NO_ENTRY marks an absent entry among plain 32-bit offsets.
			/// </summary>
			public const byte FLAG_SPARSE = 0x01;
			public const byte FLAG_OFFSET16 = 0x02;
			public const uint NO_ENTRY = 0xFFFFFFFF;

			public ResChunk_header header;
			public byte id;
			public byte flags;
			public ushort reserved;
			public uint entryCount;
			/// <summary>
			/// entriesStart counts from the chunk start; the entryCount offsets sit between the
			/// header and it.
			/// </summary>
			public uint entriesStart;
			/// <summary>
			/// config has a variable length, so Read leaves the reader wherever
			/// ResTable_config.Read stopped; only ReadAndAdjust reaches the offsets at headerSize.
			/// </summary>
			public ResTable_config config;

			public static ResTable_type Read(BinaryReader reader)
			{
				ResTable_type t;
				t.header = ResChunk_header.Read(reader);
				t.id = reader.ReadByte();
				t.flags = reader.ReadByte();
				t.reserved = reader.ReadUInt16();
				t.entryCount = reader.ReadUInt32();
				t.entriesStart = reader.ReadUInt32();
				t.config = ResTable_config.Read(reader);
				return t;
			}
		}

		/// <summary>
		/// A compact entry (FLAG_COMPACT) reuses the fields: size holds the key index, the high
		/// byte of flags the value's data type and key the value's data.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResTable_entry
		{
			public const ushort FLAG_COMPLEX = 0x0001;
			public const ushort FLAG_PUBLIC = 0x0002;
			public const ushort FLAG_WEAK = 0x0004;
			public const ushort FLAG_COMPACT = 0x0008;

			/// <summary>
			/// size is this header's length, 8 for a simple entry and 16 for a map entry; the value
			/// or the map items start at entry start + size.
			/// </summary>
			public ushort size;
			public ushort flags;
			public ResStringPool_ref key;

			public static ResTable_entry Read(BinaryReader reader)
			{
				ResTable_entry e;
				e.size = reader.ReadUInt16();
				e.flags = reader.ReadUInt16();
				e.key = ResStringPool_ref.Read(reader);
				return e;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResTable_map_entry
		{
			public ResTable_entry entry;
			/// <summary>
			/// parent is the id of the bag this one extends, 0 for none; count ResTable_map items
			/// follow at entry start + entry.size.
			/// </summary>
			public uint parent;
			public uint count;

			public static ResTable_map_entry Read(BinaryReader reader)
			{
				ResTable_map_entry m;
				m.entry = ResTable_entry.Read(reader);
				m.parent = reader.ReadUInt32();
				m.count = reader.ReadUInt32();
				return m;
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct ResTable_map
		{
			/// <summary>
			/// name is the resource id that keys the item, such as an attribute id in a style; each
			/// item is 12 bytes.
			/// </summary>
			public uint name;
			public Res_value value;

			public static ResTable_map Read(BinaryReader reader)
			{
				ResTable_map m;
				m.name = reader.ReadUInt32();
				m.value = Res_value.Read(reader);
				return m;
			}
		}
	}
}
