/*
 * Parses a DEX image from a seekable stream into pools of strings, types, prototypes, field ids,
 * method ids and classes, checking every header section against the declared image size. Load runs
 * the section loaders in a fixed order, because each later pool is validated against the counts
 * and names loaded before it. Fatal problems throw a DexException that Load catches into
 * LoadingErrors; minor ones are only appended. All loaders share one Reader and the header fields.
 * GetBytes restores the position it found, but the seeking loaders do not, so a sequential table
 * read must not be interleaved with them. Observations about strings, map order and interface
 * lists go into Facts, which DetectCompiler turns into a compiler name; class-name lookup tables,
 * method code headers and encoded values are produced later, on request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;


using ParsersStub;
using System.Text;
using System.IO;

using DexInspector.DexStructs;
using System.Runtime.InteropServices;
using System.Numerics;

namespace DexInspector
{
    /// <summary>
    /// Disposal goes through Close, which disposes the shared reader. LockReader and Unlock let one
    /// owner at a time take that reader for its own reads.
    /// </summary>
    public class DexFile : ParsedFile, IUsingReader, IDisposable
    {
        /// <summary>
        /// Built from the byte-order flag. Every integer read from the header and tables passes
        /// through it via the Bswap wrappers near the end of the class.
        /// </summary>
        public readonly BSwapper Swap;                // Byte swapping helper
        public readonly int      Version;             // Dex version >= 35
        public readonly bool     IsBigEndian;         // Byte order of the file

        /// <summary>
        /// Taken from the header, not from the stream length. The checksum length and every later
        /// bounds check use it, and it stays 0 until LoadHeader has read it.
        /// </summary>
        public long DexSize { get; private set; }         // Dex file size from the header
        /// <summary>
        /// Set to true only when every stage in Load returns without throwing. Non-fatal problems
        /// can still be listed in LoadingErrors while this is true.
        /// </summary>
        public bool LoadSuccess { get; protected set; }   // Indicates file was loaded without serious errors
        public readonly List<Exception> LoadingErrors;    // Loading errors

        /// <summary>
        /// Observations collected while loading, such as emitter strings, map entry order or empty
        /// interface lists. DetectCompiler reads them and nothing else.
        /// </summary>
        private HashSet<DexFacts> Facts;


        /// <summary>
        /// Built on the first GetClass(string) call with a short name. It holds only descriptors of
        /// at most 256 chars, keyed by ordinal comparison.
        /// </summary>
        private ImmutableSortedDictionary<string, DexClass>        ClassNames;     // Dictionary of all classes by names
        /// <summary>
        /// Built on the first GetClass(string) call. Keys are UTF-16 lengths of type descriptors,
        /// and each list is sorted by name so it can be binary searched.
        /// </summary>
        private ImmutableSortedDictionary<int, List<DexClass>> TypeStrLengths; // maps the lengths of type strings with presorted list of types

        /// <summary>
        /// Holds the object given to LockReader and is null while the reader is free. LoadCode also
        /// checks it before moving the stream back.
        /// </summary>
        private object                   ReaderOwner;               // name of reader's owner to avoid races
        /// <summary>
        /// The pools are filled by the loaders in Load. An index into these arrays is the id that
        /// other tables in the format use. A pool whose loader never ran stays null.
        /// </summary>
        private StringPool               StringPool;                // Strings
        private DexType[]                TypePool;
        private DexProto[]               ProtoPool;
        private DexFieldId[]             FieldPool;
        private DexMethodId[]            MethodPool;
        private DexClass[]               ClassPool;

        // Various sections of the file
        private uint HeaderSize;      // header size
        /// <summary>
        /// Header fields in the order LoadHeader reads them from offset 44. Each section is
        /// described by a count or byte size followed by an absolute offset into the image.
        /// </summary>
        private uint LinkSize,        // statically linked file size
                     LinkOffs,        // offset
                     MapOffs,
                     StringIdsCount,  // String, Type, Proto, Field and Method Ids sections
                     StringIdsOffs,
                     TypeIdsCount,
                     TypeIdsOffs,
                     ProtoIdsCount,
                     ProtoIdsOffs,
                     FieldIdsCount,
                     FieldIdsOffs,
                     MethodIdsCount,
                     MethodIdsOffs,
                     ClassDefsCount,  // Class Defs section
                     ClassDefsOffs,
                     DataSize,        // Data section
                     DataOffs,        // offset
                     ContainerSize,   // >= 41 has dex container
                     HeaderOffset;

        /// <summary>
        /// Computed in long so adding two uint values cannot wrap; e.g. DataOffs 0x70 with DataSize
        /// 0x100 gives an end of 0x170.
        /// </summary>
        private long DataEnd => DataSize + DataOffs;

        /// <summary>
        /// Maps each Compiler value to the text DetectCompiler returns. Every branch of
        /// DetectCompiler ends on a key listed here.
        /// </summary>
        private static Dictionary<Compiler, string> CompilerDictionary = new Dictionary<Compiler, string>()
        {
            { Compiler.UNKNOWN, "unknown" },
            { Compiler.DX, "dx" },
            { Compiler.DEXMERGE, "dexmerge" },
            { Compiler.DEXLIB_2b, "dexlib 2.x beta" },
            { Compiler.DEXLIB_2, "dexlib 2.x" },
            { Compiler.DEXLIB_1, "dexlib 1.x" },
            { Compiler.JACK, "Jack (unknown version)" },
            { Compiler.JACK_3, "Jack 3.x" },
            { Compiler.JACK_4, "Jack 4.x" },
            { Compiler.JACK_4_12, "Jack 4.12" },
            { Compiler.JACK_5, "Jack 5.x" },
        };


        // properties
        public IReadOnlyList<string>       Strings  => StringPool;
        /// <summary>
        /// These views are null until the matching loader has run, so after a failed Load some of
        /// them can still be null.
        /// </summary>
        public IReadOnlyList<DexType>      Types    => TypePool;
        public IReadOnlyList<DexProto>     Protos   => ProtoPool;
        public IReadOnlyList<DexFieldId>   FieldIds => FieldPool;
        public IReadOnlyList<DexMethodId>  MethodIds => MethodPool;
        public IReadOnlyList<DexClass>     Classes  => ClassPool;


        /// <summary>
        /// The container fields follow the 112-byte base header, so they exist only from version 41
        /// with a header of at least 120 bytes. Version 39, or a 112-byte header, gives false.
        /// </summary>
        public bool HasDexContainer()
        {
            if (Version < 41 || HeaderSize < 120)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Goes through the pool's uint indexer. An id too large for int turns negative, and any id
        /// out of range returns null instead of throwing.
        /// </summary>
        public string GetString(uint stringId)
        {
            return StringPool[stringId];
        }

        /// <summary>
        /// These bounds-checked lookups return null past the end. The loaders pass the result's
        /// Name through ?. into validators that treat null as invalid.
        /// </summary>
        public DexType GetType(uint typeId)
        {
            if (typeId >= TypePool.Length)
            {
                return null;
            }
            return TypePool[typeId];
        }

        public DexProto GetProto(uint protoId)
        {
            if (protoId >= ProtoPool.Length)
            {
                return null;
            }
            return ProtoPool[protoId];
        }

        public DexFieldId GetFieldId(uint id)
        {
            if (id >= FieldPool.Length)
            {
                return null;
            }
            return FieldPool[id];
        }

        public DexMethodId GetMethodId(uint id)
        {
            if (id >= MethodPool.Length)
            {
                return null;
            }
            return MethodPool[id];
        }

        /// <summary>
        /// The index is a position in the class_defs table, not a type id; lookup by descriptor
        /// uses the string overload.
        /// </summary>
        public DexClass GetClass(uint id)
        {
            if (id >= ClassPool.Length)
            {
                return null;
            }
            return ClassPool[id];
        }



        // A comparer for binary search by name, does not mind the type of class
        class FindClassByNameComparer : Comparer<DexClass>
        {
            string Name;

            public FindClassByNameComparer(string name)
            {
                Name = name;
            }

            // last search step - if x is null, then y is presented, but x isn't
            public override int Compare(DexClass x, DexClass y)
            {
                // BinarySearch compares list elements with the searched item, which is null here.
                // The null side stands for Name, so either argument order gives
                // element-versus-name ordering with the right sign.
                if (x == default)
                {
                    return Name.CompareTo(y.Type.Name);
                }

                return x.Type.Name.CompareTo(Name);
            }
        }


        // the debatable idea to get class by name
        public DexClass GetClass(string name)
        {
            // the lookup tables are built on demand on the first call:
            // classes grouped by the length of the type string, each group ordered by name
            if (TypeStrLengths == null)
            {
                // Each class is grouped by the UTF-16 length of its descriptor, which GetCharCount
                // gets by decoding the bytes again. Each group is sorted by Name with the default
                // string comparison, the same one the comparer's CompareTo uses.
                TypeStrLengths = ClassPool.Select(x => new { k = x, l = StringPool.GetCharCount((int)x.Type.TypeStringId) }).GroupBy(x => x.l).ToImmutableSortedDictionary(x => x.Key, x => x.Select(y => y.k).OrderBy(i => i.Type.Name).ToList());
            }

            // short names are looked up in a dictionary
            if (name.Length <= 256)
            {
                // Only groups with key 256 or less go in, matching the length test above, so a
                // short name never needs the binary search path.
                if (ClassNames == null)
                {
                    ClassNames = TypeStrLengths.Where(x => x.Key <= 256).SelectMany(x => x.Value).ToImmutableSortedDictionary(x => x.Type.Name, x => x, StringComparer.Ordinal);
                }

                if (!ClassNames.TryGetValue(name, out var r))
                {
                    return null;
                }

                return r;
            }

            // additional search after storing by length
            if (!TypeStrLengths.TryGetValue(name.Length, out var list))
            {
                return null;
            }

            // Only the group whose length equals the name's length is searched; e.g. a 300-char
            // name looks in key 300. A negative index means the name was not found.
            var idx = list.BinarySearch(default, new FindClassByNameComparer(name));

            if (idx < 0)
            {
                return null;
            }

            return list[idx];
        }

        /// <summary>
        /// Facts are tested in a fixed priority: exact Jack versions first, then generic Jack
        /// markers, then the dexlib, dx and dexmerge layout hints. The first match wins, so an
        /// image with both a jack-4.12 emitter string and a dx map order reports Jack 4.12. It
        /// needs Load to have run.
        /// </summary>
        public string DetectCompiler()
        {
            var result = Compiler.UNKNOWN;

            if (Facts.Contains(DexFacts.JACK_4_12))
            {
                result = Compiler.JACK_4_12;
            } else if (Facts.Contains(DexFacts.JACK_3x))
            {
                result = Compiler.JACK_3;
            } else if (Facts.Contains(DexFacts.JACK_4x))
            {
                result = Compiler.JACK_4;
            } else if (Facts.Contains(DexFacts.JACK_5x))
            {
                result = Compiler.JACK_5;
            } else if (Facts.Contains(DexFacts.JACK_ANON_METHODS) || Facts.Contains(DexFacts.JACK_EMITTER)) { 
                result = Compiler.JACK;
            } else if (Facts.Contains(DexFacts.UNSORTED_STRING_TABLE))
            {
                result = Compiler.DEXLIB_1;
            } else if (Facts.Contains(DexFacts.DEXLIB2_MAP_TYPE_ORDER))
            {
                result = Compiler.DEXLIB_2;
            } else if (Facts.Contains(DexFacts.NULL_INTERFACES))
            {
                result = Compiler.DEXLIB_2b;
            } else if (Facts.Contains(DexFacts.DX_MAP_TYPE_ORDER))
            {
                result = Compiler.DX;
            } else if (Facts.Contains(DexFacts.DEXMERGE_MAP_TYPE_ORDER))
            {
                result = Compiler.DEXMERGE;
            }

            return CompilerDictionary[result];
        }



        // Parsing

        internal DexFile(Stream file, bool isBe, int version, bool leaveOpen) : base(file, leaveOpen)
        {
            // The constructor only records the format parameters; no bytes are read until Load
            // runs.
            Version = version;
            IsBigEndian = isBe;
            Swap = new BSwapper(isBe);
            LoadSuccess = false;
            DexSize = 0;
            LoadingErrors = new List<Exception>();
            Facts = new HashSet<DexFacts>();
        }

        /// <summary>
        /// Order matters. LoadHeader fills the offsets every other stage checks. Strings must exist
        /// before types, which are validated by their descriptor strings. Types, protos, fields and
        /// methods must exist before LoadClasses checks indexes into them.
        /// </summary>
        protected override void Load()
        {
            try
            {
                LoadHeader();
                LoadData();
                LoadLinks();
                LoadMap();
                LoadStrings();
                LoadTypes();
                LoadProtos();
                LoadFields();
                LoadMethods();
                LoadClasses();
                LoadSuccess = true;
            }
            catch (Exception eh)
            {
                // Any exception here, including the DexException raised by a fatal Error, skips
                // the remaining stages; pools not yet built stay null.
                LoadingErrors.Add(eh);
                LoadSuccess = false;
            }
        }


        /// <summary>
        /// The stream position is saved and restored, so StringPool can decode a string in the
        /// middle of a loader's sequential read. The result is cut to the number of bytes Read
        /// returned.
        /// </summary>
        public ReadOnlySpan<byte> GetBytes(long offset, Span<byte> bytes)
        {
            var prev = Reader.BaseStream.Position;
            if (Reader.BaseStream.Seek(offset, SeekOrigin.Begin) != offset)
            {
                throw new IOException();
            }

            int bytesRead = Reader.Read(bytes);

            if (Reader.BaseStream.Seek(prev, SeekOrigin.Begin) != prev)
            {
                throw new IOException();
            }

            return bytes.Slice(0, bytesRead);
        }

        /// <summary>
        /// When the read is full the array itself is returned, otherwise a trimmed copy; e.g.
        /// asking for 10 bytes when Read returns 6 yields a 6-byte array.
        /// </summary>
        public byte[] GetBytes(long offset, int length)
        {
            byte[] result = new byte[length];
            var bytesSpan = GetBytes(offset, result);
            return bytesSpan.Length == length ? result : bytesSpan.ToArray();
        }

        /// <summary>
        /// A fatal error throws and ends Load through its catch. A non-fatal one is recorded and
        /// parsing goes on with the value as read.
        /// </summary>
        void Error(DexError err, bool fatal)
        {
            var e = new DexException(err, fatal);

            if (fatal)
            {
                throw e;
            }

            LoadingErrors.Add(e);
        }


        /* ======= */
        // Check and load start section - Header
        void LoadHeader()
        {
            //header
            if (Reader.BaseStream.Seek(32, SeekOrigin.Begin) != 32)
            {
                throw new IOException();
            }

            // file_size and header_size are the uint32 values at offsets 32 and 36.
            DexSize = Bswap(Reader.ReadUInt32());
            HeaderSize = Bswap(Reader.ReadUInt32());
            // A declared size beyond the stream means the image is cut short. This is fatal
            // because every later offset is checked against DexSize.
            if (DexSize > Reader.BaseStream.Length)
            {
                Error(DexError.ERR_CUTTED, true);
            }
            // the minimal header size is 112
            if (HeaderSize < 112)
            {
                Error(DexError.ERR_BAD_HEADER, true);
            }

            if (Reader.BaseStream.Seek(8, SeekOrigin.Begin) != 8)
            {
                throw new IOException();
            }

            // The stored checksum is the uint32 at offset 8.
            uint adler32 = Bswap(Reader.ReadUInt32());

            // The checksum covers everything after its own field up to DexSize, hence start 12 and
            // length DexSize - 12. A mismatch is recorded but does not stop loading.
            uint realAdler32 = GetAdler32(Reader.BaseStream, 12, (int) (DexSize - 12));

            if (adler32 != realAdler32)
            {
                Error(DexError.ERR_BAD_CHECKSUM, false);
            }

            if (Reader.BaseStream.Seek(44, SeekOrigin.Begin) != 44)
            {
                throw new IOException();
            }

            // From offset 44 the header holds seventeen uint32 values, ending with data_off at
            // 108, so after this sequence the stream is at 112.
            LinkSize = Bswap(Reader.ReadUInt32());
            LinkOffs = Bswap(Reader.ReadUInt32());
            MapOffs = Bswap(Reader.ReadUInt32());
            StringIdsCount = Bswap(Reader.ReadUInt32());
            StringIdsOffs = Bswap(Reader.ReadUInt32());
            TypeIdsCount = Bswap(Reader.ReadUInt32());
            TypeIdsOffs = Bswap(Reader.ReadUInt32());
            ProtoIdsCount = Bswap(Reader.ReadUInt32());
            ProtoIdsOffs = Bswap(Reader.ReadUInt32());
            FieldIdsCount = Bswap(Reader.ReadUInt32());
            FieldIdsOffs = Bswap(Reader.ReadUInt32());
            MethodIdsCount = Bswap(Reader.ReadUInt32());
            MethodIdsOffs = Bswap(Reader.ReadUInt32());
            ClassDefsCount = Bswap(Reader.ReadUInt32());
            ClassDefsOffs = Bswap(Reader.ReadUInt32());
            DataSize = Bswap(Reader.ReadUInt32());
            DataOffs = Bswap(Reader.ReadUInt32());

            // Without container fields both values are zeroed and loading continues with the
            // stream at 112.
            if (!HasDexContainer())
            {
                ContainerSize = 0;
                HeaderOffset = 0;
                return;
            }

            // The container size and header offset are the two uint32 values at 112 and 116.
            ContainerSize = Bswap(Reader.ReadUInt32());
            HeaderOffset = Bswap(Reader.ReadUInt32());

            throw new NotImplementedException("Dex 041 with real container is not implemented");
        }


        // Check data section
        void LoadData()
        {

            // An empty data section with a nonzero offset only gets a warning. A non-empty one
            // must start after the header and end within DexSize; e.g. DataOffs 0x200 with
            // DataSize 0x1000 needs DexSize of at least 0x1200.
            if (DataSize == 0)
            {
                if (DataOffs != 0)
                {
                    Error(DexError.ERR_DATA_TOO_BIG, false);
                }
            }
            else
            {
                if (DataOffs < HeaderSize)
                {
                    Error(DexError.ERR_DATA_TOO_SMALL, true);
                }
                if (DataOffs >= DexSize || DataEnd > DexSize)
                {
                    Error(DexError.ERR_DATA_TOO_BIG, true);
                }
            }
        }

        // Check Links section
        void LoadLinks()
        {
            // Same rule as the data section, except that the link offset has no lower bound
            // against the header.
            if (LinkSize == 0)
            {
                if (LinkOffs != 0)
                {
                    Error(DexError.ERR_LINK_TOO_BIG, false);
                }
            }
            else
            {
                if (LinkOffs >= DexSize || (LinkOffs + LinkSize) > DexSize)
                {
                    Error(DexError.ERR_LINK_TOO_BIG, true);
                }
            }
        }



        // Check map offset and map content
        private void LoadMap()
        {
            // A zero map offset is only a warning. The map is then skipped, and none of the
            // map-order facts can be set.
            if (MapOffs == 0)
            {
                Error(DexError.ERR_MAP_TOO_SMALL, false);
                return;
            }

            if (MapOffs < HeaderSize)
            {
                Error(DexError.ERR_MAP_TOO_SMALL, true);
            }
            // The offset must leave room for the 4-byte entry count before DexSize.
            if (MapOffs >= DexSize - 4)
            {
                Error(DexError.ERR_MAP_TOO_BIG, true);
            }

            if (Reader.BaseStream.Seek(MapOffs, SeekOrigin.Begin) != MapOffs)
            {
                throw new IOException();
            }

            // The numeric values of MapTypes make up the set of accepted entry types.
            var validMapTypes = new HashSet<ushort>(Enum.GetValues(typeof(MapTypes)).Cast<int>().Select(x => (ushort) x));

            // Each entry is 12 bytes: a ushort type, an unused ushort, an item count and an
            // offset.
            var count = Bswap(Reader.ReadUInt32());
            for (uint i = 0; i < count; i++)
            {
                var type = Bswap(Reader.ReadUInt16());
                Bswap(Reader.ReadUInt16()); // unused    
                var size = Bswap(Reader.ReadUInt32());
                var offs = Bswap(Reader.ReadUInt32());

                // The section type found at the eighth entry is used as a layout hint about the
                // tool that wrote the image, and stored in Facts for DetectCompiler.
                if (i == 7)
                {
                    if (type == (ushort) MapTypes.TYPE_STRING_DATA_ITEM)
                    {
                        Facts.Add(DexFacts.DEXLIB2_MAP_TYPE_ORDER);
                    } 
                    else if (type == (ushort) MapTypes.TYPE_ANNOTATION_SET_REF_LIST || type == (ushort) MapTypes.TYPE_ANNOTATION_SET_ITEM || type == (ushort) MapTypes.TYPE_CODE_ITEM)
                    {
                        Facts.Add(DexFacts.DX_MAP_TYPE_ORDER);
                    }
                    else if (type == (ushort)MapTypes.TYPE_MAP_LIST)
                    {
                        Facts.Add(DexFacts.DEXMERGE_MAP_TYPE_ORDER);
                    }

                }

                // Entry problems are all non-fatal: an unknown type, an empty entry with a nonzero
                // offset, or an entry reaching DexSize.
                if (!validMapTypes.Contains(type))
                {
                    Error(DexError.ERR_MAP_ENTRY_INVALID_TYPE, false);
                }
                else if (size == 0)
                {
                    if (offs != 0)
                    {
                        Error(DexError.ERR_MAP_ENTRY_INVALID, false);
                    }
                }
                else if (offs >= DexSize || (offs + size) >= DexSize)
                {
                    Error(DexError.ERR_MAP_ENTRY_INVALID, false);
                }
            }
        }




        // Strings
        void LoadStrings()
        {
            // An empty table with a zero offset gives an empty pool. An empty table with an offset
            // is fatal, so First below never sees an empty list.
            if (StringIdsCount == 0)
            {
                if (StringIdsOffs == 0)
                {                  
                    StringPool = new StringPool(this, (int) StringIdsCount);
                    return;
                }

                Error(DexError.ERR_STRING_IDS_TOO_BIG, true);
            }

            if (StringIdsOffs < HeaderSize)
            {
                Error(DexError.ERR_STRING_IDS_TOO_SMALL, true);
            }
            if (StringIdsOffs >= DexSize || (StringIdsOffs + StringIdsCount * 4) > DexSize)
            {
                Error(DexError.ERR_STRING_IDS_TOO_BIG, true);
            }
            if ((StringIdsOffs + StringIdsCount * 4 + 4) > DexSize)
            {
                throw new IndexOutOfRangeException("String IDs table exceeds file size");
            }

            if (Reader.BaseStream.Seek(StringIdsOffs, SeekOrigin.Begin) != StringIdsOffs)
            {
                throw new IOException();
            }
            

            // All ids are read before any string data, so the strings can then be visited in
            // offset order rather than id order.
            var str_ids = new uint[StringIdsCount];
            for (uint i = 0; i < StringIdsCount; i++)
            {
                str_ids[i] = Bswap(Reader.ReadUInt32());
            }

            (uint offs, int idx) maxStrId = str_ids.Select((x, i) => (x, i)).OrderByDescending(x => x.x).First();
            // The string with the highest offset is checked first. Its length prefix is skipped,
            // and a zero terminator must appear before DexSize, otherwise loading stops.
            if (Reader.BaseStream.Seek(maxStrId.offs, SeekOrigin.Begin) != maxStrId.offs)
            {
                throw new IOException();
            }

            SkipStringLength();
            var pos = FindStringEnd();
            if (pos >= DexSize)
            {
                Error(DexError.ERR_BAD_STRING, true);
            }


            // The pool is sized to the id count. Ids whose string is never set keep the default
            // (0, 0) range and decode as empty.
            StringPool = new StringPool(this, (int)StringIdsCount);

            // Guessing of jack-style and javac-style anonymous methods
            byte dexSet0 = 0, dexGet0 = 0, dexWrap0 = 0, javacAcm002 = 0, javacAcm000 = 0, javacAcm100 = 0;

            // Holds the end of the last string actually scanned; it is used to detect strings that
            // start inside an earlier one.
            long prevStrEnd = 0; // sorting issue

            // begin from the left-most string
            foreach ((uint offs, int idx) stringOffset in str_ids.Select((x, i) => (x, i)).OrderBy(x => x.x))
            {
                if (Reader.BaseStream.Seek(stringOffset.offs, SeekOrigin.Begin) != stringOffset.offs)
                {
                    throw new IOException();
                }

                // strBeg is the first byte after the ULEB128 UTF-16 length, so the stored range
                // covers only the string bytes.
                long strBeg = SkipStringLength();
                long strEnd;

                // dexlib seems not to sort the table
                if (strBeg < prevStrEnd)
                {
                    // A string starting inside the previously scanned one shares its tail and
                    // terminator, so that end is reused without scanning. E.g. previous text at
                    // 100..105 and this text starting at 103 gives a 2-byte string.
                    strEnd = prevStrEnd;
                    Facts.Add(DexFacts.OVERLAPPED_STRINGS);
                }
                else
                {
                    strEnd = FindStringEnd();

                    // A start at or past DexSize is reported and the id keeps its default range,
                    // and prevStrEnd is left unchanged.
                    if (strBeg >= DexSize)
                    {
                        Error(DexError.ERR_BAD_STRING, false);
                        continue;
                    }

                    prevStrEnd = strEnd;
                }

                var strSize = (int)(strEnd - strBeg);
                
                try
                {
                    // Only strings under 64 bytes are decoded here, to look for compiler emitter
                    // tags and accessor names. Longer ones stay undecoded until requested.
                    StringPool.SetString(stringOffset.idx, (int)strBeg, strSize);
                    if (strSize < 64)
                    {
                        var str = StringPool.GetString(stringOffset.idx);
                        if (str == "emitter: jack-4.12")
                        {
                            Facts.Add(DexFacts.JACK_4_12);
                        }
                        else if (str.StartsWith("emitter: jack-3."))
                        {
                            Facts.Add(DexFacts.JACK_3x);
                        }
                        else if (str.StartsWith("emitter: jack-4."))
                        {
                            Facts.Add(DexFacts.JACK_4x);
                        }
                        else if (str.StartsWith("emitter: jack-5."))
                        {
                            Facts.Add(DexFacts.JACK_5x);
                        }
                        else if (str.StartsWith("emitter: jack-"))
                        {
                            Facts.Add(DexFacts.JACK_EMITTER);
                        }
                        else if (str == "-set0")
                        {
                            dexSet0 = 1;
                        }
                        else if (str == "-get0")
                        {
                            dexGet0 = 1;
                        }
                        else if (str == "-wrap0")
                        {
                            dexWrap0 = 1;
                        }
                        else if (str == "access$002")
                        {
                            javacAcm002 = 1;
                        }
                        else if (str == "access$000")
                        {
                            javacAcm000 = 1;
                        }
                        else if (str == "access$100")
                        {
                            javacAcm100 = 1;
                        }
                    }
                }
                catch
                {
                    // Any failure while storing or decoding a string is fatal for the whole table.
                    Error(DexError.ERR_BAD_STRING, true);
                }
            }

            // Walks the pool in id order. A string that ends before the previous id's string
            // starts marks the table unsorted; e.g. id 1 at 50..60 after id 0 at offset 80
            // triggers it.
            for (int i = 1; i < StringPool.DexStrings.Length; i++)
            {
                if (StringPool.DexStrings[i].Offset + StringPool.DexStrings[i].Length < StringPool.DexStrings[i - 1].Offset)
                {
                    Facts.Add(DexFacts.UNSORTED_STRING_TABLE);
                    break;
                }
            }

            // At least two of the three Jack-style accessor names must appear, so one chance match
            // sets nothing. The javac access$ names follow the same two-of-three rule.
            if (dexSet0 + dexGet0 + dexWrap0 >= 2)
            {
                Facts.Add(DexFacts.JACK_ANON_METHODS);
            }
            if (javacAcm000 + javacAcm002 + javacAcm100 >= 2)
            {
                Facts.Add(DexFacts.JAVAC_ANON_METHODS);
            }
            
            

        }

        // Skip leb128 string over UTF-16 size
        private long SkipStringLength()
        {
            // Reads bytes while the continuation bit 0x80 is set and stops at DexSize. The
            // returned position is the first byte of string data.
            while (Reader.BaseStream.Position < DexSize)
            {
                if ((Reader.ReadByte() & 0x80) == 0)
                {
                    break;
                }
            }

            return Reader.BaseStream.Position;
        }

        // Find ASCIIZ string end
        private long FindStringEnd()
        {
            // Returns the offset of the zero byte and leaves the stream just past it. If no zero
            // appears before DexSize, the current position is returned and callers compare it with
            // DexSize.
            while (Reader.BaseStream.Position < DexSize)
            {
                if (Reader.ReadByte() == 0)
                {
                    return Reader.BaseStream.Position - 1;
                }
            }

            return Reader.BaseStream.Position;
        }


        // Types
        void LoadTypes()
        {
            if (TypeIdsCount == 0)
            {
                if (TypeIdsOffs == 0)
                {
                    TypePool = new DexType[TypeIdsCount];
                    return;
                }

                Error(DexError.ERR_TYPE_IDS_TOO_BIG, true);
            }
            // Type indexes are read as ushort in field ids, method ids and type lists, so more
            // than 65535 types is fatal.
            if (TypeIdsCount > 65535)
            {
                Error(DexError.ERR_TOO_MANY_TYPES, true);
            }
            if (TypeIdsOffs < HeaderSize)
            {
                Error(DexError.ERR_TYPE_IDS_TOO_SMALL, true);
            }
            if (TypeIdsOffs >= DexSize || (TypeIdsOffs + TypeIdsCount * 4) > DexSize)
            {
                Error(DexError.ERR_TYPE_IDS_TOO_BIG, true);
            }
            if (Reader.BaseStream.Seek(TypeIdsOffs, SeekOrigin.Begin) != TypeIdsOffs)
            {
                throw new IOException();
            }

            TypePool = new DexType[TypeIdsCount];

            for (uint i = 0; i < TypeIdsCount; i++)
            {
                // Each type id is a 4-byte string index. GetString restores the stream position,
                // so this sequential read is not disturbed.
                uint nameIdx = Bswap(Reader.ReadUInt32());

                // A bad descriptor is recorded, but the type is still created so that later
                // indexes stay aligned.
                if (!checkTypeDescriptor(GetString(nameIdx)))
                {
                    Error(DexError.ERR_BAD_TYPE, false);
                }
                TypePool[i] = new DexType(this, nameIdx);
            }
        }

        /// <summary>
        /// Accepts V alone, zero to 255 leading [ followed by one primitive letter, or a descriptor
        /// from L to ;. E.g. "[[I" passes, "[V" fails, and "LFoo;" passes.
        /// </summary>
        private bool checkTypeDescriptor(string type)
        {
            if (type == null || type.Length == 0)
            {
                return false;
            }

            if (type[0] == 'V')
            {
                return type.Length == 1;
            }

            int endOfArrayPos = 0;

            while (endOfArrayPos < type.Length && type[endOfArrayPos] == '[')
            {
                endOfArrayPos++;
            }

            // A descriptor made only of [ characters, or with more than 255 dimensions, is
            // rejected.
            if (endOfArrayPos >= type.Length || endOfArrayPos > 255)
            {
                return false;
            }

            if (endOfArrayPos == type.Length - 1)
            {
                if ("ZBSCIJFD".Contains(type[endOfArrayPos]))
                {
                    return true;
                }

                return false;
            }

            if (type[endOfArrayPos] != 'L' || type[type.Length - 1] != ';')
            {
                return false;
            }

            return true;
        }

        // Protos
        void LoadProtos()
        {

            // Unlike strings and types, an empty table with an offset is only a warning here.
            if (ProtoIdsCount == 0)
            {
                if (ProtoIdsOffs != 0)
                {
                    Error(DexError.ERR_PROTO_IDS_TOO_BIG, false);
                }
                ProtoPool = new DexProto[ProtoIdsCount];
                return;
            }
            if (ProtoIdsCount > 65535)
            {
                Error(DexError.ERR_TOO_MANY_PROTOS, true);
            }
            if (ProtoIdsOffs < HeaderSize)
            {
                Error(DexError.ERR_PROTO_IDS_TOO_SMALL, true);
            }
            if (ProtoIdsOffs >= DexSize || (ProtoIdsOffs + ProtoIdsCount * 12) > DexSize)
            {
                Error(DexError.ERR_PROTO_IDS_TOO_BIG, true);
            }
            if (Reader.BaseStream.Seek(ProtoIdsOffs, SeekOrigin.Begin) != ProtoIdsOffs)
            {
                throw new IOException();
            }

            // Entries are collected first because LoadTypeList seeks to the parameter lists, which
            // would break the sequential read of the 12-byte entries.
            List<(uint, uint, uint)> protos = new List<(uint, uint, uint)>();

            for (uint i = 0; i < ProtoIdsCount; i++)
            {
                uint shortyIdx = Bswap(Reader.ReadUInt32());
                uint returnIdx = Bswap(Reader.ReadUInt32());
                uint paramsOffs = Bswap(Reader.ReadUInt32());
                // A bad return type, a bad shorty index or an invalid shorty is reported, but the
                // entry is still kept.
                if (returnIdx >= TypeIdsCount || shortyIdx >= StringIdsCount || !this.CheckShorty(this.GetString(shortyIdx)))
                {
                    Error(DexError.ERR_BAD_PROTO, false);
                }
                protos.Add((shortyIdx, returnIdx, paramsOffs));
            }

            ProtoPool = new DexProto[ProtoIdsCount];
            for (int i = 0; i < protos.Count; i++)
            {
                ushort[] refTypes = null;

                // A zero offset means no parameters. An unreadable list is reported and becomes
                // empty; a list with out-of-range ids is reported but kept as read.
                if (protos[i].Item3 != 0)
                {
                    refTypes = this.LoadTypeList(protos[i].Item3);
                    if (refTypes == null || refTypes.Any(x => x >= this.TypeIdsCount))
                    {
                        Error(DexError.ERR_BAD_PROTO, false);
                    }
                }

                if (refTypes == null)
                {
                    refTypes = new ushort[0];
                }

                ProtoPool[i] = new DexProto(this, protos[i].Item1, protos[i].Item2, refTypes);
            }

        }
        /// <summary>
        /// Accepts an optional leading V, then only the letters ZBSCIJFDL. E.g. "VIL" passes, "IV"
        /// fails because V is allowed only first, and "V" alone passes.
        /// </summary>
        bool CheckShorty(string type)
        {
            if (type == null || type.Length == 0)
            {
                return false;
            }

            int i = 0;

            if (type[0] == 'V')
            {
                i = 1;
            }

            while (i < type.Length)
            {
                if (!"ZBSCIJFDL".Contains(type[i]))
                {
                    return false;
                }
                i++;
            }

            return true;
        }
        // Helper to check just class type
        bool CheckClassType(string type)
        {
            // The descriptor needs at least L and ;. E.g. "LA;" passes and "[I" fails.
            if (type == null || type.Length < 2)
            {
                return false;
            }
            if (type[0] != 'L' || type[type.Length - 1] != ';')
            {
                return false;
            }

            return true;
        }

        // Check array or class type
        bool CheckRefType(string type)
        {
            // Only the first character is checked, so "[I" and "Lx" both pass.
            if (type == null || type.Length < 2)
            {
                return false;
            }
            if (type[0] != '[' && type[0] != 'L')
            {
                return false;
            }

            return true;
        }

        // Returns array of type ids, refernced from Protos or ClassDefs
        ushort[] LoadTypeList(uint paramOffs)
        {
            // The list must lie in the data section: a 4-byte count, then that many ushort ids.
            // E.g. offset O with count 3 needs O + 10 <= DataEnd. It returns null when out of
            // bounds, and it moves the stream.
            if (paramOffs < DataOffs || paramOffs + 4 > this.DataEnd)
            {
                return null;
            }
            if (Reader.BaseStream.Seek(paramOffs, SeekOrigin.Begin) != paramOffs)
            {
                throw new IOException();
            }
            uint size = Bswap(Reader.ReadUInt32());
            if ((long) paramOffs + 4 + (long) size * 2 > this.DataEnd)
            {
                return null;
            }

            ushort[] result = new ushort[size];
            for (uint i = 0; i < size; i++)
            {
                result[i] = Bswap(Reader.ReadUInt16());
            }

            return result;
        }


        // Fields
        void LoadFields()
        {
            if (FieldIdsCount == 0)
            {
                if (FieldIdsOffs != 0)
                {
                    Error(DexError.ERR_FIELD_IDS_TOO_BIG, false);
                }
                FieldPool = new DexFieldId[FieldIdsCount];
                return;
            }
            if (FieldIdsOffs < HeaderSize)
            {
                Error(DexError.ERR_FIELD_IDS_TOO_SMALL, true);
            }
            if (FieldIdsOffs >= DexSize || (FieldIdsOffs + FieldIdsCount * 8) > DexSize)
            {
                Error(DexError.ERR_FIELD_IDS_TOO_BIG, true);
            }
            if (Reader.BaseStream.Seek(FieldIdsOffs, SeekOrigin.Begin) != FieldIdsOffs)
            {
                throw new IOException();
            }

            this.FieldPool = new DexFieldId[this.FieldIdsCount];
            for (uint i = 0; i < this.FieldIdsCount; i++)
            {
                // Each entry is 8 bytes: class and type indexes as ushort, then the name as a
                // string index. The class must be an array or class descriptor.
                uint classIdx = Bswap(Reader.ReadUInt16());
                uint typeIdx = Bswap(Reader.ReadUInt16());
                uint name = Bswap(Reader.ReadUInt32());
                if (classIdx >= this.TypeIdsCount || typeIdx >= this.TypeIdsCount || name >= this.StringIdsCount || !this.CheckRefType(this.GetType(classIdx)?.Name))
                {
                    Error(DexError.ERR_BAD_FIELD_ID, false);
                }
                // Entries that fail the checks are still stored, so ids remain positional.
                FieldPool[i] = new DexFieldId(this, classIdx, typeIdx, name);
            }
        }

        // Methods
        void LoadMethods()
        {
            if (MethodIdsCount == 0)
            {
                if (MethodIdsOffs != 0)
                {
                    Error(DexError.ERR_METHOD_IDS_TOO_BIG, false);
                }
                MethodPool = new DexMethodId[MethodIdsCount];
                return;
            }
            if (MethodIdsOffs < HeaderSize)
            {
                Error(DexError.ERR_METHOD_IDS_TOO_SMALL, true);
            }
            if (MethodIdsOffs >= DexSize || (MethodIdsOffs + MethodIdsCount * 8) > DexSize)
            {
                Error(DexError.ERR_METHOD_IDS_TOO_BIG, true);
            }
            if (Reader.BaseStream.Seek(MethodIdsOffs, SeekOrigin.Begin) != MethodIdsOffs)
            {
                throw new IOException();
            }

            MethodPool = new DexMethodId[MethodIdsCount];

            for (uint i = 0; i < MethodIdsCount; i++)
            {
                // Each entry is 8 bytes: class index and proto index as ushort, then the name
                // string index, checked the same way as field ids.
                uint typeIdx = Bswap(Reader.ReadUInt16());
                uint protoIdx = Bswap(Reader.ReadUInt16());
                uint name = Bswap(Reader.ReadUInt32());
                if (typeIdx >= TypeIdsCount || protoIdx >= ProtoIdsCount || name >= StringIdsCount || !CheckRefType(GetType(typeIdx)?.Name))
                {
                    Error(DexError.ERR_BAD_METHOD_ID, false);
                }
                MethodPool[i] = new DexMethodId(this, typeIdx, protoIdx, name);
            }
        }

        // Classes
        void LoadClasses()
        {
            if (ClassDefsCount == 0)
            {
                if (ClassDefsOffs != 0)
                {
                    Error(DexError.ERR_CLASS_DEFS_TOO_BIG, false);
                }
                ClassPool = new DexClass[ClassDefsCount];
                return;
            }
            if (ClassDefsOffs < HeaderSize)
            {
                Error(DexError.ERR_CLASS_DEFS_TOO_SMALL, true);
            }
            if (ClassDefsOffs >= DexSize || (ClassDefsOffs + ClassDefsCount * 32) > DexSize)
            {
                Error(DexError.ERR_CLASS_DEFS_TOO_BIG, true);
            }
            if (Reader.BaseStream.Seek(ClassDefsOffs, SeekOrigin.Begin) != ClassDefsOffs)
            {
                throw new IOException();
            }

            // All 32-byte entries are read before any interface list or class data, because
            // reading those seeks elsewhere in the stream.
            var cls_tuples = new (uint, uint, uint, uint, uint, uint, uint, uint)[ClassDefsCount];

            for (uint i = 0; i < ClassDefsCount; i++)
            {
                uint @class = Bswap(Reader.ReadUInt32());
                uint access = Bswap(Reader.ReadUInt32());
                uint super = Bswap(Reader.ReadUInt32());
                uint interfaceList = Bswap(Reader.ReadUInt32());
                uint sourceFile = Bswap(Reader.ReadUInt32());
                uint annotations = Bswap(Reader.ReadUInt32());
                uint classData = Bswap(Reader.ReadUInt32());
                uint staticValues = Bswap(Reader.ReadUInt32());

                if (@class >= TypeIdsCount || !CheckClassType(GetType(@class)?.Name))
                {
                    Error(DexError.ERR_BAD_CLASS_DEF_ID, false);
                }
                // 0xffffffff marks a class without a superclass and skips the check.
                if (super != 0xffffffff)
                {
                    if (super >= TypeIdsCount || !CheckClassType(GetType(super)?.Name))
                    {
                        Error(DexError.ERR_BAD_CLASS_DEF_SUPER_ID, false);
                    }
                }
                
                cls_tuples[i] = (@class, access, super, interfaceList, sourceFile, annotations, classData, staticValues);
            }




            ClassPool = new DexClass[ClassDefsCount];

            for (var i = 0u; i < ClassDefsCount; i++)
            {
                var typeListOff = cls_tuples[i].Item4;
                var classDataOff = cls_tuples[i].Item7;

                ushort[] iface = null;
                if (typeListOff != 0)
                {
                    iface = LoadTypeList(typeListOff);
                    // Every interface must be a known class type. Problems are recorded, but the
                    // list is kept unless it was unreadable.
                    if (iface == null || iface.Any(x => x >= TypeIdsCount || !CheckClassType(GetType(x)?.Name)))
                    {
                        Error(DexError.ERR_BAD_PROTO, false);
                    }


                    // An interface list that is present at a nonzero offset yet empty is recorded
                    // as a fact for DetectCompiler.
                    if (iface != null && iface.Length == 0)
                    {
                        Facts.Add(DexFacts.NULL_INTERFACES);
                    }
                }
                if (iface == null)
                {
                    iface = Array.Empty<ushort>();
                }

                EncodedField[] sf = null;
                EncodedField[] inf = null;
                EncodedMethod[] dm = null;
                EncodedMethod[] vm = null;

                // class_data begins with four ULEB128 counts, followed by static fields, instance
                // fields, direct methods and virtual methods, in that order.
                if (classDataOff != 0)
                {
                    // Class data outside the data section is reported and the class gets empty
                    // member lists.
                    if (classDataOff < DataOffs || classDataOff >= DataEnd)
                    {
                        Error(DexError.ERR_BAD_CLASS_DATA, false);
                    }
                    else
                    {
                        if (Reader.BaseStream.Seek(classDataOff, SeekOrigin.Begin) != classDataOff)
                        {
                            throw new IOException();
                        }

                        try
                        {
                            uint sfSize = ReadULeb128();
                            uint infSize = ReadULeb128();
                            uint dmSize = ReadULeb128();
                            uint vmSize = ReadULeb128();
                            sf = LoadEncFields(sfSize);
                            inf = LoadEncFields(infSize);
                            dm = LoadEncMethods(dmSize);
                            vm = LoadEncMethods(vmSize);

                            if (sf.Any(x => x.FieldId >= FieldIdsCount))
                            {
                                Error(DexError.ERR_BAD_CLASS_DATA_STATIC_FIELD, false);
                            }

                            if (inf.Any(x => x.FieldId >= FieldIdsCount))
                            {
                                Error(DexError.ERR_BAD_CLASS_DATA_INSTANCE_FIELD, false);
                            }

                            if (dm.Any(x => x.MethodId >= MethodIdsCount))
                            {
                                Error(DexError.ERR_BAD_CLASS_DATA_DIRECT_METHOD_ID, false);
                            }

                            // A nonzero code offset must leave room for the 16-byte code header
                            // inside the data section.
                            if (dm.Any(x => x.CodeOffs != 0 && (x.CodeOffs < DataOffs || x.CodeOffs + 16 > DataEnd)))
                            {
                                Error(DexError.ERR_BAD_CLASS_DATA_DIRECT_METHOD_CODE_OFF, false);
                            }

                            if (vm.Any(x => x.MethodId >= MethodIdsCount))
                            {
                                Error(DexError.ERR_BAD_CLASS_DATA_VIRTUAL_METHOD_ID, false);
                            }

                            if (vm.Any(x => x.CodeOffs != 0 && (x.CodeOffs < DataOffs || x.CodeOffs + 16 > DataEnd)))
                            {
                                Error(DexError.ERR_BAD_CLASS_DATA_VIRTUAL_METHOD_CODE_OFF, false);
                            }
                        }
                        catch
                        {
                            // Any read failure, including the size guards in LoadEncFields and
                            // LoadEncMethods, is recorded; arrays already completed are kept.
                            Error(DexError.ERR_BAD_CLASS_DATA, false);
                        }
                    }
                }

                // Missing parts become empty arrays, so DexClass never receives a null member
                // list.
                if (sf == null)
                {
                    sf = Array.Empty<EncodedField>();
                }
                if (inf == null)
                {
                    inf = Array.Empty<EncodedField>();
                }
                if (dm == null)
                {
                    dm = Array.Empty<EncodedMethod>();
                }
                if (vm == null)
                {
                    vm = Array.Empty<EncodedMethod>();
                }

                ClassPool[i] = new DexClass(this, cls_tuples[i].Item1, cls_tuples[i].Item2, cls_tuples[i].Item3, cls_tuples[i].Item5, cls_tuples[i].Item6, iface, cls_tuples[i].Item8, sf, inf, dm, vm);
            }
        }

        /// <summary>
        /// Reads the 16-byte code header for one method on request. It returns null for a method
        /// without code, or when the header would leave the data section.
        /// </summary>
        internal DexCode LoadCode(DexMethod mtd)
        {
            if (mtd.CodeOffs == 0)
            {
                return null;
            }

            if (mtd.CodeOffs < DataOffs || (mtd.CodeOffs + 16) > DataEnd)
            {
                return null;
            }

            var current = Reader.BaseStream.Position;
            if (Reader.BaseStream.Seek(mtd.CodeOffs, SeekOrigin.Begin) != mtd.CodeOffs)
            {
                throw new IOException();
            }

            // Header fields: registers, ins, outs and tries as ushort, then the debug info offset
            // and the instruction count in 16-bit units.
            ushort registers = Bswap(Reader.ReadUInt16());
            ushort ins = Bswap(Reader.ReadUInt16());
            ushort outs = Bswap(Reader.ReadUInt16());
            ushort tries = Bswap(Reader.ReadUInt16());
            uint debugInfoOff = Bswap(Reader.ReadUInt32());
            uint size = Bswap(Reader.ReadUInt32());

            if (ReaderOwner != null && Reader.BaseStream.Seek(current, SeekOrigin.Begin) != current)
            {
                throw new IOException();
            }

            // Bytecode starts right after the header and is size * 2 bytes, clamped to DataEnd.
            // E.g. size 10 at CodeOffs 0x1000 gives 20 bytes from 0x1010 when DataEnd is past
            // 0x1024.
            var bcodeOffs = mtd.CodeOffs + 16;

            var bcodeLength = size * 2;
            var bcodeBound = DataEnd - bcodeOffs;
            var bcodeSize = (int) (bcodeLength > bcodeBound ? (ulong) bcodeBound : bcodeLength);

            // When tries is nonzero this is the absolute offset after the bytecode, plus 2 bytes
            // of padding for an odd count. E.g. CodeOffs 0x1000 and size 3 give 0x1010 + 6 + 2 =
            // 0x1018. It is 0 without tries.
            var optBytesLen = tries == 0 ? 0 : (bcodeOffs + bcodeSize + (size % 2) * 2);

            return new DexCode(mtd, registers, ins, outs, tries, debugInfoOff, size, bcodeOffs, bcodeSize, optBytesLen);
        }

        /// <summary>
        /// Field ids are delta-encoded: each ULEB128 difference is added to a running index, so
        /// deltas 5, 1, 3 give ids 5, 6, 9. Each delta is followed by access flags.
        /// </summary>
        EncodedField[] LoadEncFields(uint count)
        {
            uint i = 0, idx = 0;
            // each encoded field takes at least two bytes
            if (count > (DexSize - Reader.BaseStream.Position) / 2)
            {
                // An impossible count throws before the array is allocated; LoadClasses catches
                // this and records bad class data.
                throw new IOException();
            }
            EncodedField[] ec = new EncodedField[count];
            while (i < count)
            {
                uint dFieldId = ReadULeb128();
                idx += dFieldId;
                uint access = ReadULeb128();
                ec[i++] = new EncodedField {FieldId = idx, Access = access};
            }

            return ec;
        }

        /// <summary>
        /// Method ids use the same running delta as fields. Each is followed by access flags and a
        /// code offset, where 0 means no code, as LoadCode treats it.
        /// </summary>
        EncodedMethod[] LoadEncMethods(uint count)
        {
            uint i = 0, idx = 0;
            // each encoded method takes at least three bytes
            if (count > (DexSize - Reader.BaseStream.Position) / 3)
            {
                throw new IOException();
            }
            EncodedMethod[] ec = new EncodedMethod[count];
            while (i < count)
            {
                uint dMethodId = ReadULeb128();
                idx += dMethodId;
                uint access = ReadULeb128();
                uint codeOffs = ReadULeb128();
                ec[i++] = new EncodedMethod { MethodId = idx, Access = access, CodeOffs = codeOffs};
            }

            return ec;
        }

        /// <summary>
        /// Rebuilds a tree from the flat stream of ParseEncodedArray, using a stack of open
        /// containers indexed by level. With recursive false only level-0 containers are pushed, so
        /// nested arrays and annotations reach the root as empty headers. The result is the bottom
        /// of the stack, the outermost array.
        /// </summary>
        public DecodedArrayValue ParseValues(uint offs, bool recursive)
        {
            if (offs == 0)
            {
                return null;
            }

            var hierarchy = new Stack<DecodedArrayValue>();

            DecodedArrayValue startOfLevel = null;

            foreach (var i in ParseEncodedArray(offs))
            {
                var vtl = i.Item3;

                // An array or annotation of level L sits in the container of level L - 1, a plain value
                // in that of level L; leave the containers this item is not in.
                var depth = vtl.Type is EncodedValueType.VALUE_ARRAY or EncodedValueType.VALUE_ANNOTATION ? i.Item1 : i.Item1 + 1;
                while (hierarchy.Count > depth)
                {
                    hierarchy.Pop();
                }

                // A parent exists only when the stack holds exactly the containers down to this
                // item's level. E.g. a plain value at level 1 needs two entries; when the level-1
                // array was not pushed, the value is dropped.
                var parent = hierarchy.Count > 0 && hierarchy.Count == depth ? hierarchy.Peek() : null;

                if (vtl.Type == EncodedValueType.VALUE_ARRAY)
                {
                    var array = new DecodedArrayValue(vtl.Type, vtl.Value);
                    if (recursive || i.Item1 == 0)
                    {
                        hierarchy.Push(array);
                    }

                    if (startOfLevel == null)
                    {
                        startOfLevel = array;
                    }

                    // In non-recursive mode the root is the only container that accepts children.
                    if ((parent == startOfLevel || recursive) && parent != null)
                    {
                        parent.Data.Add(array);
                    }
                } else if (vtl.Type == EncodedValueType.VALUE_ANNOTATION)
                {
                    var ann = new DecodedAnnotation(vtl.Type, vtl.Value, vtl.AnnotationTypeIdx);
                    if (recursive || i.Item1 == 0)
                    {
                        hierarchy.Push(ann);
                    }

                    if (startOfLevel == null)
                    {
                        startOfLevel = ann;
                    }

                    if ((parent == startOfLevel || recursive) && parent != null)
                    {
                        parent.Data.Add(ann);
                    }
                }
                else
                {
                    if ((parent == startOfLevel || recursive) && parent != null)
                    {
                        parent.Data.Add(new DecodedValue(vtl.Type, vtl.Value));
                    }
                }
            }

            return hierarchy.Last();
        }

        /// <summary>
        /// The seek happens at call time, but the iterator body runs only on enumeration, so
        /// nothing else may move the reader in between. Items are (level, element index, value).
        /// </summary>
        public IEnumerable<(int, int, EncodedValue)> ParseEncodedArray(long offset)
        {
            if (Reader.BaseStream.Seek(offset, SeekOrigin.Begin) != offset)
            {
                throw new IOException($"Cannot seek to {offset}");
            }
            return ParseEncodedArray(0);
        }

        /// <summary>
        /// First yields a header for the array with index -1 and the element count as Value, then
        /// each element's items. The 8-byte buffer is shared by all elements at this level.
        /// </summary>
        private IEnumerable<(int, int, EncodedValue)> ParseEncodedArray(int level)
        {
            var curPos = Reader.BaseStream.Position;
            var size = ReadULeb128();
            byte[] contentBuf = new byte[8];

            yield return (level, -1, new EncodedValue() { Type = EncodedValueType.VALUE_ARRAY, Value = size, Offset = curPos});

            for (int i = 0; i < size; i++)
            {
                foreach (var iv in ParseEncodedValue(contentBuf, level, uint.MaxValue, uint.MaxValue))
                {
                    yield return (iv.Item1, i, iv.Item3);
                }
            }
        }

        /// <summary>
        /// Reads the annotation's type index and element count, yields a header with index -1, then
        /// each name/value element with that type index attached.
        /// </summary>
        private IEnumerable<(int, int, EncodedValue)> ParseEncodedAnnotation(int level)
        {
            var curPos = Reader.BaseStream.Position;
            var typeIdx = ReadULeb128();
            var size = ReadULeb128();
            byte[] contentBuf = new byte[8];

            yield return (level, -1, new EncodedValue() { Type = EncodedValueType.VALUE_ANNOTATION, Value = size, AnnotationTypeIdx = typeIdx, Offset = curPos});

            for (int i = 0; i < size; i++)
            {
                foreach (var ia in ParseAnnotationElement(typeIdx, contentBuf, level))
                { 
                    yield return (ia.Item1, i, ia.Item3);
                }
            }
        }

        /// <summary>
        /// The element's name index is read first and attached to the value that follows it.
        /// </summary>
        private IEnumerable<(int, int, EncodedValue)> ParseAnnotationElement(uint type, byte[] content, int level)
        {
            var nameIdx = ReadULeb128();
            return ParseEncodedValue(content, level, type, nameIdx);
        }

        /// <summary>
        /// The leading byte holds the value type in its low 5 bits and an argument in the top 3,
        /// which for sized types is the byte count minus one. E.g. 0x24 is type 4 with argument 1,
        /// meaning two data bytes.
        /// </summary>
        private IEnumerable<(int, int, EncodedValue)> ParseEncodedValue(byte[] content, int level, uint annotationTypeIdx, uint annotationNameIdx)
        {
            var b = Reader.ReadByte();
            var vtype = (EncodedValueType) unchecked((byte) (b & 0x1f));
            var vargtype = unchecked((byte) ((b >> 5) & 0x7));
            ulong value = 0;
            
            var highestBit = 0;
            bool isFullWidth = true;

            // initial state
            MemoryMarshal.Cast<byte, ulong>(content)[0] = 0;

            switch (vtype)
            {
                case EncodedValueType.VALUE_BYTE:
                   
                    value = Reader.ReadByte();
                    break;
                case EncodedValueType.VALUE_SHORT:
                case EncodedValueType.VALUE_CHAR:
                    // An oversized argument is capped at the type's width, so the read never
                    // exceeds the buffer.
                    if (vargtype > 1)
                        vargtype = 1;
                    isFullWidth = vargtype == 1;

                    var bufSpanShort = content.AsSpan().Slice(0, vargtype + 1);
                    if (Reader.Read(bufSpanShort) != bufSpanShort.Length)
                    {
                        throw new IOException();
                    }

                    // The top bit of the last byte read is kept for the sign extension step below.
                    highestBit = bufSpanShort[vargtype] >> 7;

                    // Unread buffer bytes stay zero, so BitConverter yields the zero-extended
                    // value. On a little-endian host the bytes 0x34 0x12 give 0x1234.
                    value = BitConverter.ToUInt16(content, 0);
                    break;
                case EncodedValueType.VALUE_INT:
                case EncodedValueType.VALUE_FLOAT:
                case EncodedValueType.VALUE_METHOD_TYPE:
                case EncodedValueType.VALUE_METHOD_HANDLE:
                case EncodedValueType.VALUE_STRING:
                case EncodedValueType.VALUE_TYPE:
                case EncodedValueType.VALUE_FIELD:
                case EncodedValueType.VALUE_METHOD:
                case EncodedValueType.VALUE_ENUM:
                    if (vargtype > 3)
                        vargtype = 3;

                    isFullWidth = vargtype == 3;

                    var bufSpanInt = content.AsSpan().Slice(0, vargtype + 1);
                    if (Reader.Read(bufSpanInt) != bufSpanInt.Length)
                    {
                        throw new IOException();
                    }

                    highestBit = bufSpanInt[vargtype] >> 7;

                    value = BitConverter.ToUInt32(content, 0);
                    break;
                case EncodedValueType.VALUE_LONG:
                case EncodedValueType.VALUE_DOUBLE:
                    if (vargtype > 7)
                        vargtype = 7;

                    isFullWidth = vargtype == 7;

                    var bufSpanQuad = content.AsSpan().Slice(0, vargtype + 1);
                    if (Reader.Read(bufSpanQuad) != bufSpanQuad.Length)
                    {
                        throw new IOException();
                    }

                    highestBit = bufSpanQuad[vargtype] >> 7;

                    value = BitConverter.ToUInt64(content, 0);
                    break;
                case EncodedValueType.VALUE_BOOLEAN:
                    // no content
                    highestBit = 0;
                    // A boolean has no data bytes; the argument itself is the value.
                    value = (ulong)(vargtype == 0 ? 0 : 1);
                    break;
            }

            // shortened float and double values are zero-extended to the right
            if (vtype == EncodedValueType.VALUE_FLOAT)
                value <<= (3 - vargtype) * 8;
            else if (vtype == EncodedValueType.VALUE_DOUBLE)
                value <<= (7 - vargtype) * 8;

            // sign extension of shortened signed values
            if (!isFullWidth && highestBit != 0)
            {
                // Every bit above the highest set bit is filled. E.g. a one-byte short 0x80 has 56
                // leading zeros, so the mask is 2^56 - 1 shifted left by 8, giving
                // 0xFFFFFFFFFFFFFF80. Chars, floats and doubles are not extended.
                var leftBits = 0;
                var bits = 0ul;

                switch (vtype)
                {
                    case EncodedValueType.VALUE_SHORT:
                    case EncodedValueType.VALUE_INT:
                    case EncodedValueType.VALUE_LONG:
                        leftBits = BitOperations.LeadingZeroCount(value);
                        bits = ((ulong)(Math.Pow(2, leftBits)) - 1) << (64 - leftBits);

                        value |= bits;
                        break;
                }
            }

            switch (vtype)
            {
                // Nested containers are parsed one level deeper, and their items pass through
                // unchanged.
                case EncodedValueType.VALUE_ARRAY:
                    foreach (var i in ParseEncodedArray(level + 1))
                    {
                        yield return i;
                    }
                    break;
                case EncodedValueType.VALUE_ANNOTATION:
                    foreach (var i in ParseEncodedAnnotation(level + 1))
                    {
                        yield return i;
                    }
                    break;
                default:
                    // A plain value is yielded with index 0 at the current level;
                    // ParseEncodedArray and ParseEncodedAnnotation replace that index with the
                    // element's position.
                    yield return (level, 0, new EncodedValue() { Type = vtype, Value = value, AnnotationNameIdx = annotationNameIdx, AnnotationTypeIdx = annotationTypeIdx });
                    break;
            }
        }

        /// <summary>
        /// Decodes up to five bytes of seven bits each, low group first. E.g. 0xE5 0x8E 0x26 gives
        /// 0x65 | 0x0E &lt;&lt; 7 | 0x26 &lt;&lt; 14 = 624485.
        /// </summary>
        uint ReadULeb128()
        {
            uint result = Reader.ReadByte();
            if (result > 127)
            {
                uint current = Reader.ReadByte();
                result = (result & 0x7f) | ((current & 0x7f) << 7);
                if (current > 127)
                {
                    current = Reader.ReadByte();
                    result |= (current & 0x7f) << 14;
                    if (current > 127)
                    {
                        current = Reader.ReadByte();
                        result |= (current & 0x7f) << 21;
                        if (current > 127)
                        {
                            current = Reader.ReadByte();
                            // The fifth byte is shifted by 28 unmasked; only its low four bits fit
                            // in the 32-bit result.
                            result |= (current << 28);
                        }
                    }
                }
            }

            return result;
        }

        // Byteswapping helpers 
        ushort Bswap(ushort x)
        {
            return Swap.Bswap(x);
        }

        uint Bswap(uint x)
        {
            return Swap.Bswap(x);
        }

        ulong Bswap(ulong x)
        {
            return Swap.Bswap(x);
        }

        /// <summary>
        /// Adler-32: a starts at 1 and b at 0, both reduced mod 65521, and the result is b &lt;&lt;
        /// 16 | a. The single byte 97 gives a = 98 and b = 98, so 0x00620062. Data is read in 16
        /// KiB chunks, and an early end of stream throws.
        /// </summary>
        uint GetAdler32(Stream data, int offs, int len)
        {
            const int ADLER_MOD = 65521;
            uint a = 1, b = 0;
            byte[] buf = new byte[16384];
            if (data.Seek(offs, SeekOrigin.Begin) != offs)
            {
                throw new IOException();
            }

            int total = 0;
            while (total < len)
            {
                int bytes = len - total > buf.Length ? buf.Length : len - total;
                int cnt = data.Read(buf, 0, bytes);
                if (cnt <= 0)
                {
                    throw new IOException();
                }
                total += cnt;
                for (int i = 0; i < cnt; i++)
                {
                    a = (a + buf[i]) % ADLER_MOD;
                    b = (b + a) % ADLER_MOD;
                }
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// Disposes the shared reader, after which nothing more can be read from the image.
        /// </summary>
        public virtual void Close()
        {
            Reader.Dispose();
        }

        #region IDisposable Support
        /// <summary>
        /// disposedValue makes repeated Dispose calls close the reader only once; a direct Close
        /// call does not set it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Close();
                }

                disposedValue = true;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        private bool disposedValue = false; // for IDisposable

        /// <summary>
        /// Hands the shared reader to one owner; a second lock before Unlock throws. A null owner
        /// is rejected because null means free.
        /// </summary>
        public BinaryReader LockReader(object owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            if (this.ReaderOwner != null)
            {
                throw new InvalidOperationException("Reader is occupied");
            }

            ReaderOwner = owner;

            return Reader;
        }

        public void Unlock(object owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            // The owner is compared by reference, so Unlock must receive the same object that was
            // passed to LockReader.
            if (ReaderOwner != owner)
            {
                throw new InvalidOperationException("Reader is occupied");
            }

            ReaderOwner = null;
        }
    }
}
