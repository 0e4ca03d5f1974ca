/*
 * Validates a byte array as an Android DEX file and gathers hints about which tool produced it.
 * Each check call clears all state, then runs checkHeader first, which reads the endian tag,
 * checksum and the section counts and offsets into fields. The later checks bound each table
 * against fileSize or dataEnd and cross-check the indices between tables. checkStrings builds a
 * lazily decoded StringPool, and checkTypes resolves descriptors through it into dexTypes, which
 * the proto, field, method and class checks then rely on. Along the way the checks add DexFacts to
 * result, which DexInfo.detectCompiler turns into a compiler name when the caller asks for one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace DexInspector
{
    /// <summary>
    /// One instance can be reused, because check calls Reset before parsing; anything read from an
    /// earlier file is dropped at that point.
    /// </summary>
    public class DexChecker
    {
        /// <summary>
        /// The array passed to check; every getter reads from it, and StringPool decodes string
        /// slices from it on demand, so it must stay unchanged while strings are still being read.
        /// </summary>
        private byte[] dexData;
        /// <summary>
        /// Set by checkHeader from the endian tag; when true, getUint16 and getUint32 reverse the
        /// byte order of every value they return.
        /// </summary>
        private bool needSwap;

        /// <summary>
        /// Taken from the header rather than from the array length, and may be smaller than the
        /// array; every section bound below is checked against this value.
        /// </summary>
        private uint fileSize;
        /// <summary>
        /// Lower bound for every table offset: no table may start inside the header.
        /// </summary>
        private uint headerSize;
        private uint linkSize;
        private uint linkOffs;
        private uint mapOffs;
        private uint stringIdsCount;
        private uint stringIdsOffs;
        private uint typeIdsCount;
        private uint typeIdsOffs;
        private uint protoIdsCount;
        private uint protoIdsOffs;
        private uint fieldIdsCount;
        private uint fieldIdsOffs;
        private uint methodIdsCount;
        private uint methodIdsOffs;
        private uint classDefsCount;
        private uint classDefsOffs;
        private uint dataSize;
        private uint dataOffs;
        /// <summary>
        /// Exclusive end of the data section (dataOffs + dataSize), used to bound type lists, code
        /// items and class data.
        /// </summary>
        private uint dataEnd;
        /// <summary>
        /// Maps a type id to the string id of its descriptor; filled by checkTypes.
        /// </summary>
        private uint[] dexTypes;
        /// <summary>
        /// One DexClass per class_def in file order; filled by checkClasses.
        /// </summary>
        private DexClass[] dexClasses;
        private StringPool Strings;
        public IReadOnlyList<string> DexStrings => Strings;
        /// <summary>
        /// Returns UInt32.MaxValue for an unknown type id so that GetTypeString can turn it into
        /// null instead of throwing.
        /// </summary>
        public uint GetTypeStringId(uint typeId)
        {
            if (typeId >= dexTypes.Length) return UInt32.MaxValue;
            return dexTypes[typeId];
        }
        /// <summary>
        /// For example, typeId 5 in a file with 3 types gives UInt32.MaxValue from GetTypeStringId,
        /// which is at least Strings.Count, so null is returned.
        /// </summary>
        public string GetTypeString(uint typeId)
        {
            var sid = GetTypeStringId(typeId);
            if (sid >= Strings.Count) return null;
            return Strings[sid];
        }
        /// <summary>
        /// Same classes keyed by type id; built together with _classesMap in BuildClassDict.
        /// </summary>
        private IReadOnlyDictionary<uint, DexClass> _classesIdMap;
        private IReadOnlyDictionary<string, DexClass> _classesMap;
        /// <summary>
        /// Builds the dictionaries on first use, so it needs a finished check that filled
        /// dexClasses; Reset clears _classesMap, which forces a rebuild for the next file.
        /// </summary>
        public IReadOnlyDictionary<string, DexClass> DexClasses {
            get {
                if (_classesMap == null)
                {
                    BuildClassDict();
                }
                return _classesMap;
            }
        }
        /// <summary>
        /// ToDictionary throws if two classes share a name or a type id, so a file with duplicate
        /// class definitions cannot be indexed this way.
        /// </summary>
        public void BuildClassDict()
        {
            _classesMap = dexClasses.ToDictionary(x => x.Name);
            _classesIdMap = dexClasses.ToDictionary(x => x.TypeId);
        }
        /// <summary>
        /// Display name for each Compiler value, looked up by DexInfo.detectCompiler.
        /// </summary>
        private static Dictionary<Compiler, string> compilerDictionary = new Dictionary<Compiler, string>
        {
            {Compiler.UNKNOWN, "unknown"},
            {Compiler.DX, "dx" },
            {Compiler.DEXMERGE, "dexmerge" },
            {Compiler.DEXLIB_2b, "dexlib 2.x beta" },
            {Compiler.DEXLIB_2, "dexlib 2.x" },
            {Compiler.DEXLIB_1, "dexlib 1.x" },
            {Compiler.JACK, "Jack (unknown version)" },
            {Compiler.JACK_3, "Jack 3.x" },
            {Compiler.JACK_4, "Jack 4.x" },
            {Compiler.JACK_4_12, "Jack 4.12" },
            {Compiler.JACK_5, "Jack 5.x" },
        };

        /// <summary>
        /// Result of one check run: the error that ended or marked the run, the index details for
        /// that error, and the facts gathered on the way.
        /// </summary>
        public class DexInfo
        {
            public DexError error;
            /// <summary>
            /// Usually the index of the failing table entry (string, type, proto, class or map
            /// entry); for a checksum failure it holds the checksum stored in the header.
            /// </summary>
            public int errorCode;
            /// <summary>
            /// Extra detail: the bad map type, the computed checksum, or the position inside an
            /// encoded field or method list.
            /// </summary>
            public int errorSubCode;
            public HashSet<DexFacts> dexFacts = new HashSet<DexFacts>();
            public Compiler compilerId;
            public string compiler;

            /// <summary>
            /// Not called by check; the caller invokes it after a run to turn the gathered facts
            /// into compilerId and a name.
            /// </summary>
            public string detectCompiler()
            {
                
                // The tests run from most specific to least: an exact Jack version wins over the
                // generic Jack markers, and any Jack marker wins over the string-order and
                // map-order hints. For example, a file with both JACK_4x and DX_MAP_TYPE_ORDER is
                // reported as Jack 4.x.
                if (dexFacts.Contains(DexFacts.JACK_4_12))
                {
                    compilerId = Compiler.JACK_4_12;
                }
                else if (dexFacts.Contains(DexFacts.JACK_3x))
                {
                    compilerId = Compiler.JACK_3;
                }
                else if (dexFacts.Contains(DexFacts.JACK_4x))
                {
                    compilerId = Compiler.JACK_4;
                }
                else if (dexFacts.Contains(DexFacts.JACK_5x))
                {
                    compilerId = Compiler.JACK_5;
                }
                else if (dexFacts.Contains(DexFacts.JACK_ANON_METHODS) || dexFacts.Contains(DexFacts.JACK_EMITTER))
                {
                    compilerId = Compiler.JACK;
                }
                else if (dexFacts.Contains(DexFacts.UNSORTED_STRING_TABLE))
                {
                    compilerId = Compiler.DEXLIB_1;
                }
                else if (dexFacts.Contains(DexFacts.DEXLIB2_MAP_TYPE_ORDER))
                {
                    compilerId = Compiler.DEXLIB_2;
                }
                else if (dexFacts.Contains(DexFacts.NULL_INTERFACES))
                {
                    compilerId = Compiler.DEXLIB_2b;
                }
                else if (dexFacts.Contains(DexFacts.DX_MAP_TYPE_ORDER))
                {
                    compilerId = Compiler.DX;
                }
                else if (dexFacts.Contains(DexFacts.DEXMERGE_MAP_TYPE_ORDER))
                {
                    compilerId = Compiler.DEXMERGE;
                }

                // When no fact matched, compilerId keeps whatever value it already had, and that
                // value is the one looked up here.
                compiler=compilerDictionary[compilerId];
                return compiler;
            }
        }
        #region StringPool class
        /// <summary>
        /// Holds the (start, byte length) of every string and decodes each one from dexData only
        /// when it is first read.
        /// </summary>
        class StringPool : IReadOnlyList<string>
        {
            DexChecker Owner;
            /// <summary>
            /// Indexed by string id; checkStrings also scans it in id order to detect an unsorted
            /// table.
            /// </summary>
            public readonly (int, int)[] dexStrings;
            string[] dexStringCache;
            /// <summary>
            /// Total bytes decoded since the cache was last emptied; it keeps the cache to about
            /// one file's worth of text.
            /// </summary>
            long cacheSize;
            public StringPool(DexChecker owner, int count)
            {
                Owner = owner;
                dexStrings = new (int, int)[count];
                dexStringCache = new string[count];
                cacheSize = 0;
            }
            /// <summary>
            /// The tuple holds (start, byte length); GetString reads Item2 as the length.
            /// </summary>
            public void SetString(int id, int start, int length)
            {
                dexStrings[id] = (start, length);
                dexStringCache[id] = null;
            }
            /// <summary>
            /// Returns null rather than throwing for an out-of-range id, which the type and proto
            /// checkers then reject as a bad descriptor or shorty.
            /// </summary>
            public string GetString(int id)
            {
                if (id < 0 || id >= dexStrings.Length)
                    return null; // index outofbounds
                if (dexStringCache[id] == null)
                {
                    int size = dexStrings[id].Item2;
                    // When the next decode would push the total past the file length, the whole
                    // cache is dropped and counting restarts. For example, with a 1000-byte file,
                    // 990 bytes cached and a 20-byte string requested, every cached entry is
                    // cleared and only this string is kept.
                    if (cacheSize + size > Owner.dexData.Length)
                    {
                        dexStringCache = new string[dexStrings.Length];
                        cacheSize = 0;
                    }
                    dexStringCache[id] = System.Text.Encoding.UTF8.GetString(
                        Owner.dexData, dexStrings[id].Item1, size);
                    cacheSize += size;
                }
                return dexStringCache[id];
            }

            public string this[int index] => GetString(index);
            /// <summary>
            /// The cast wraps large values to negatives, so UInt32.MaxValue becomes -1 and yields
            /// null through GetString's range check.
            /// </summary>
            public string this[uint index] => GetString((int)index);

            public int Count => dexStrings.Length;

            /// <summary>
            /// Decodes every string in id order, so enumerating a large pool may empty the cache
            /// repeatedly.
            /// </summary>
            public IEnumerator<string> GetEnumerator()
            {
                for (int i = 0; i < dexStrings.Length; i++)
                    yield return GetString(i);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
        #endregion

        #region DexClass class
        /// <summary>
        /// A class_def reduced to its own type id and superclass type id; the name is resolved
        /// through the owning DexChecker each time it is read.
        /// </summary>
        public class DexClass
        {
            DexChecker dex;
            private uint typeId;
            private uint superId;

            public uint TypeId => typeId;
            /// <summary>
            /// 0xFFFFFFFF when the class_def names no superclass.
            /// </summary>
            public uint SuperId => superId;
            public DexChecker Dex => dex;
            public DexClass(DexChecker di, uint nid, uint sid)
            {
                dex = di;
                typeId = nid;
                superId = sid;
            }
            public string Name => dex.GetTypeString(typeId);
        }
        #endregion

        // Defines
        public static readonly byte[] dexHead = System.Text.Encoding.UTF8.GetBytes("dex\n");
        /// <summary>
        /// Largest prime below 65536, the modulus of Adler-32.
        /// </summary>
        private const int MOD_ADLER = 65521;

        /// <summary>
        /// Every value of the MapTypes enum as a ushort; checkMap rejects any map entry whose type
        /// is not in this set.
        /// </summary>
        HashSet<ushort> mapTypes = new HashSet<ushort>(
            Enum.GetValues(typeof(MapTypes)).Cast<int>()
            .Select(x=>(ushort)x));

        private Func<DexError>[] checksArray;
        public DexChecker()
        {
            Reset();
            // The order matters: checkHeader fills the fields every other check reads,
            // checkStrings creates Strings before checkTypes resolves descriptors, and checkTypes
            // fills dexTypes before the proto, field, method and class checks index it.
            checksArray = new Func<DexError>[] { checkHeader, checkData, checkLinks,
                checkMap, checkStrings, checkTypes, checkProtos, checkFields,
                checkMethods, checkClasses };
        }

        /// <summary>
        /// Configuration rather than parsed state, so Reset leaves it unchanged.
        /// </summary>
        private bool skipChecksumCheck;

        public DexChecker(bool skipChecksum) : this()
        {
            skipChecksumCheck = skipChecksum;
        }

        /// <summary>
        /// Clears the parsed data and header fields so that no value from a previous file can
        /// satisfy a later bound check.
        /// </summary>
        public void Reset()
        {
            dexData = null;
            Strings = null;
            dexTypes = null;
            result = null;
            dexClasses = null;
            _classesMap = null;

            linkSize = 0;
            linkOffs = 0;
            mapOffs = 0;
            stringIdsCount = 0;
            stringIdsOffs = 0;
            typeIdsCount = 0;
            typeIdsOffs = 0;
            protoIdsCount = 0;
            protoIdsOffs = 0;
            fieldIdsCount = 0;
            fieldIdsOffs = 0;
            methodIdsCount = 0;
            methodIdsOffs = 0;
            classDefsCount = 0;
            classDefsOffs = 0;
            dataSize = 0;
            dataOffs = 0;
            dataEnd = 0;
            fileSize = 0;
            headerSize = 0;

            needSwap = false;
        }

        public DexInfo result;

        /// <summary>
        /// Stops at the first failing check.
        /// </summary>
        public DexInfo check(byte[] origData)
        {
            return check(origData, true);
        }

        /// <summary>
        /// With exit true, the first failure ends the run. With exit false, every check runs and
        /// result.error holds the last failure. Any exception, including one from a check that
        /// relies on state an earlier failed check never built, ends the run as ERR_GENERIC.
        /// </summary>
        public DexInfo check(byte[] origData, bool exit)
        {
            Reset();
            dexData = origData;
            result = new DexInfo();
            try
            {
                if (dexData == null)
                {
                    result.error = DexError.ERR_NO_DATA;
                    return result;
                }

                foreach (var check in checksArray)
                {
                    var cr = check();
                    if (exit)
                    {
                        if (cr != DexError.ERR_NONE)
                        {
                            result.error = cr;
                            break;
                        }
                    }
                    else
                    {
                        if (cr != DexError.ERR_NONE)
                            result.error = cr;
                    }
                }
            }
            catch (Exception)
            {
                // Replaces any error recorded earlier, so a throw always surfaces as ERR_GENERIC.
                result.error = DexError.ERR_GENERIC;
            }
            return result;
        }

        #region Getters
        /// <summary>
        /// Decodes an unsigned LEB128 value of up to five bytes, low 7 bits first, and moves offs
        /// past the bytes it read. For example, E5 8E 26 gives 0x65 | 0x0E &lt;&lt; 7 | 0x26
        /// &lt;&lt; 14 = 624485, and offs advances by 3.
        /// </summary>
        private uint readULeb128(ref uint offs)
        {
            uint r = dexData[offs++];

            if (r > 127)
            {
                uint t = dexData[offs++];
                r = (r & 0x7f) | ((t & 0x7f) << 7);
                if (t > 127)
                {
                    t = dexData[offs++];
                    r |= (t & 0x7f) << 14;
                    if (t > 127)
                    {
                        t = dexData[offs++];
                        r |= (t & 0x7f) << 21;
                        if (t > 127)
                        {
                            t = dexData[offs++];
                            // The fifth byte supplies bits 28 and up, unmasked; bits that do not
                            // fit in 32 bits are lost in the shift.
                            r |= t << 28;
                        }
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Reads two bytes little-endian, then swaps them when the file is big-endian; the bound is
        /// checked in ulong so an offset near UInt32.MaxValue cannot wrap past it.
        /// </summary>
        private ushort getUint16(uint offs)
        {
            if ((ulong)offs + 2 > (ulong)dexData.Length)
                throw new IndexOutOfRangeException("Offset outside dex data");
            ushort r = (ushort)(dexData[offs + 0] | dexData[offs + 1] << 8);
            return needSwap ? (ushort)(r >> 8 | r << 8) : r;
        }

        /// <summary>
        /// The bound is checked against the array, not fileSize; callers compare with fileSize
        /// themselves.
        /// </summary>
        private uint getUint32(uint offs)
        {
            if ((ulong)offs + 4 > (ulong)dexData.Length)
                throw new IndexOutOfRangeException("Offset outside dex data");

            uint r = (uint)dexData[offs + 0] | (uint)dexData[offs + 1] << 8 |
                (uint)dexData[offs + 2] << 16 | (uint)dexData[offs + 3] << 24;

            if (needSwap)
            {
                // Byte reversal in two steps: swap the halves, then swap the bytes within each
                // half. For example, bytes 00 00 01 00 read as 0x00010000, become 0x00000001, then
                // 0x00000100, which is the big-endian value 256.
                r = r >> 16 | r << 16;
                r = ((r & 0xff00ff00) >> 8) | (r & 0x00ff00ff) << 8;
            }

            return r;
        }
        #endregion

        #region Checkers
        /// <summary>
        /// An empty data section must have offset 0; a non-empty one must start after the header
        /// and end within fileSize.
        /// </summary>
        private DexError checkData()
        {
            if (dataSize == 0)
            {
                if (dataOffs != 0)
                    return DexError.ERR_DATA_TOO_BIG;
                return DexError.ERR_NONE;
            }

            if (dataOffs < headerSize)
                return DexError.ERR_DATA_TOO_SMALL;

            if (dataOffs >= fileSize || (ulong)dataOffs + dataSize > fileSize)
                return DexError.ERR_DATA_TOO_BIG;

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// Same rule as checkData, except that no lower bound against the header is applied.
        /// </summary>
        private DexError checkLinks()
        {
            if (linkSize == 0)
            {
                if (linkOffs != 0)
                    return DexError.ERR_LINK_TOO_BIG;
                return DexError.ERR_NONE;
            }

            if (linkOffs >= fileSize || (ulong)linkOffs + linkSize > fileSize)
                return DexError.ERR_LINK_TOO_BIG;

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// The map list is a uint32 entry count followed by 12-byte entries of type (u16), unused
        /// (u16), size (u32) and offset (u32).
        /// </summary>
        private DexError checkMap()
        {
            if (mapOffs == 0)
                return DexError.ERR_MAP_TOO_SMALL;

            if (mapOffs < headerSize)
                return DexError.ERR_MAP_TOO_SMALL;

            // Requires room for the count word plus at least one more byte.
            if ((ulong)mapOffs + 4 >= fileSize)
                return DexError.ERR_MAP_TOO_BIG;

            uint nentries = getUint32(mapOffs);
            // For example, mapOffs 0x100 with 3 entries needs 0x100 + 4 + 36 = 0x128 bytes within
            // fileSize.
            if ((ulong)mapOffs + 4 + (ulong)nentries * 12 > fileSize)
                return DexError.ERR_MAP_TOO_BIG;
            for (uint i = 0; i < nentries; i++)
            {
                ushort type = getUint16(mapOffs + 4 + i * 12 + 0);
                uint size = getUint32(mapOffs + 4 + i * 12 + 4);
                uint offs = getUint32(mapOffs + 4 + i * 12 + 8);

                // The type of the eighth entry is a hint about the tool that wrote the map, since
                // each tool emits its sections in its own order.
                if (i == 7)
                {
                    if (type == (int)MapTypes.TYPE_STRING_DATA_ITEM)
                    {
                        result.dexFacts.Add(DexFacts.DEXLIB2_MAP_TYPE_ORDER);
                    }
                    else if (type == (int)MapTypes.TYPE_ANNOTATION_SET_REF_LIST
                        || type == (int)MapTypes.TYPE_ANNOTATION_SET_ITEM
                        || type == (int)MapTypes.TYPE_CODE_ITEM)
                    {
                        result.dexFacts.Add(DexFacts.DX_MAP_TYPE_ORDER);
                    }
                    else if (type == (int)MapTypes.TYPE_MAP_LIST)
                    {
                        result.dexFacts.Add(DexFacts.DEXMERGE_MAP_TYPE_ORDER);
                    }
                }

                // Records the entry index and the unknown type before failing.
                if (!mapTypes.Contains(type))
                {
                    result.errorCode = (int)i;
                    result.errorSubCode = type;
                    return DexError.ERR_MAP_ENTRY_INVALID_TYPE;
                }

                // A zero-size entry must have offset 0, and a non-empty one must start and end
                // strictly before fileSize.
                if (size == 0)
                {
                    if (offs != 0)
                    {
                        result.errorCode = (int)i;
                        return DexError.ERR_MAP_ENTRY_INVALID;
                    }
                }
                else if (offs >= fileSize || (ulong)offs + size >= fileSize)
                {
                    result.errorCode = (int)i;
                    return DexError.ERR_MAP_ENTRY_INVALID;
                }
            }

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// Steps over the ULEB128 length prefix by finding the first byte without the high bit and
        /// returning the offset after it. For example, 85 01 moves the offset by 2. If no such byte
        /// appears, the result is fileSize + 1.
        /// </summary>
        private uint SkipStringLength(uint strOffs)
        {
            for (; strOffs < fileSize; strOffs++)
                if (((dexData[strOffs]) & 0x80) == 0x00)
                    break;

            strOffs++;

            return strOffs;
        }

        /// <summary>
        /// Returns the offset of the first zero byte at or after strOffs, or fileSize if none is
        /// found.
        /// </summary>
        private uint FindStringEnd(uint strOffs)
        {
            uint strEnd;
            for (strEnd = strOffs; strEnd < fileSize; strEnd++)
                if (dexData[strEnd] == 0)
                    break;
            return strEnd;
        }

        /// <summary>
        /// Reads the string offset table, checks that the string at the highest offset ends before
        /// fileSize, then walks the strings in offset order to record each one's start and length.
        /// During that walk it also spots the marker strings used for compiler hints.
        /// </summary>
        private DexError checkStrings()
        {
            // An empty table still gets an empty pool, so later lookups return null instead of
            // failing on a missing Strings.
            if (stringIdsCount == 0)
            {
                if (stringIdsOffs == 0)
                {
                    Strings = new StringPool(this, (int)stringIdsCount);
                    return DexError.ERR_NONE;
                }
                return DexError.ERR_STRING_IDS_TOO_BIG;
            }

            if (stringIdsOffs < headerSize)
                return DexError.ERR_STRING_IDS_TOO_SMALL;

            if (stringIdsOffs >= fileSize || (ulong)stringIdsOffs + (ulong)stringIdsCount * 4 > fileSize)
                return DexError.ERR_STRING_IDS_TOO_BIG;

            // A table that ends within four bytes of the array end throws here, and check reports
            // that as ERR_GENERIC.
            if ((ulong)stringIdsOffs + (ulong)stringIdsCount * 4 + 4 > (ulong)dexData.Length)
                throw new IndexOutOfRangeException("String IDs table exceeds file size");

            var stringOffs = new uint[stringIdsCount];
            for (uint i = 0; i < stringIdsCount; i++)
                stringOffs[i] = getUint32(stringIdsOffs + i * 4);

            // Find biggest string offset and just check if it is not exceeds file
            var so = stringOffs.Select((x, i) => (x, i)).OrderByDescending(x => x.Item1).First();
            // Because offsets are checked in descending order, only the last string in the file
            // needs its terminator checked against fileSize; every earlier string then ends by
            // that point.
            if (FindStringEnd(SkipStringLength(so.Item1)) >= fileSize)
            {
                result.errorCode = so.Item2;
                return DexError.ERR_BAD_STRING;
            }
            // Created only after the tables pass their bound checks, so a failed string check
            // leaves Strings null.
            Strings = new StringPool(this, (int)stringIdsCount);

            // Each flag is 0 or 1, so the sums below count how many distinct markers of a group
            // were seen.
            byte dexSet0 = 0,
                dexGet0 = 0,
                dexWrap0 = 0,    // Jack anon methods
                javacAcm002 = 0,
                javacAcm000 = 0,
                javacAcm100 = 0; // javac anon methods

            // End of the string most recently scanned in offset order; a start before it means
            // this string lies inside that one.
            uint nextBorder = 0;
            foreach (var (s, i) in
                stringOffs.Select((x, i) => (x, i)).OrderBy(x => x.Item1))
            {
                uint start = SkipStringLength(s);
                uint end;
                // For an overlapping string, the earlier string's end is reused instead of
                // searching again. For example, one string spanning 100..120 and another starting
                // at 110 make the second end at 120.
                if (start < nextBorder)
                {
                    end = nextBorder;
                    result.dexFacts.Add(DexFacts.OVERLAPPED_STRINGS);
                }
                else
                {
                    end = FindStringEnd(start);
                    if (start >= fileSize)
                    {
                        result.errorCode = i;
                        return DexError.ERR_BAD_STRING;
                    }
                    nextBorder = end;
                }

                // The byte length between the length prefix and the zero terminator, neither of
                // which is included.
                int size = (int)(end - start);
                try
                {
                    Strings.SetString(i, (int)start, size);
                    // Only short strings are decoded here; every marker compared below is shorter
                    // than 64 bytes, so decoding the long ones would only cost time.
                    if (size < 64)
                    {
                        string str = Strings.GetString(i);
                        // The exact 4.12 match must come before the "jack-4." prefix, or that
                        // version would be reported as the generic 4.x.
                        if (str == "emitter: jack-4.12")
                        {
                            result.dexFacts.Add(DexFacts.JACK_4_12);
                        }
                        else if (str.StartsWith("emitter: jack-3."))
                        {
                            result.dexFacts.Add(DexFacts.JACK_3x);
                        }
                        else if (str.StartsWith("emitter: jack-4."))
                        {
                            result.dexFacts.Add(DexFacts.JACK_4x);
                        }
                        else if (str.StartsWith("emitter: jack-5."))
                        {
                            result.dexFacts.Add(DexFacts.JACK_5x);
                        }
                        else if (str.StartsWith("emitter: jack-"))
                        {
                            result.dexFacts.Add(DexFacts.JACK_EMITTER);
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
                catch { return DexError.ERR_BAD_STRING; }
            }
            // Compares the strings in id order: if string i ends before string i-1 starts, the ids
            // are not in file order. For example, id 0 at 500 and id 1 at 200 with length 10 ends
            // at 210, which is below 500, so the fact is added.
            for (int i = 1; i < Strings.dexStrings.Length; i++)
            {
                int end = Strings.dexStrings[i].Item1 + Strings.dexStrings[i].Item2;
                int prevStart = Strings.dexStrings[i - 1].Item1;
                if (end < prevStart)
                {
                    result.dexFacts.Add(DexFacts.UNSORTED_STRING_TABLE);
                    break;
                }

            }
            // At least two of the three markers are required, so a single matching name does not
            // mark the file.
            if (dexSet0 + dexGet0 + dexWrap0 >= 2)
            {
                result.dexFacts.Add(DexFacts.JACK_ANON_METHODS);
            }
            if (javacAcm002 + javacAcm000 + javacAcm100 >= 2)
            {
                result.dexFacts.Add(DexFacts.JAVAC_ANON_METHODS);
            }

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// Accepts "V" alone, or up to 255 '[' prefixes followed by either one primitive letter or
        /// an L...; class name. For example, "[[I" gives dim 2, the last char 'I' is primitive, so
        /// it is accepted; "[V" is rejected because 'V' is not in the primitive set.
        /// </summary>
        bool checkTypeDescriptor(string type)
        {
            if (type == null || type.Length == 0)
                return false;

            if (type[0] == 'V')
                return type.Length == 1;

            int dim;
            for (dim = 0; dim < type.Length && type[dim] == '['; dim++)
                ;
            if (dim >= type.Length || dim > 255)
                return false;

            if (dim == type.Length - 1)
            {
                if ("ZBSCIJFD".Contains(type[dim]))
                    return true;
                return false;
            }

            if (type[dim] != 'L' || type[type.Length - 1] != ';')
                return false;

            return true;
        }

        /// <summary>
        /// Checks that every type id names a valid descriptor string and records its string id in
        /// dexTypes.
        /// </summary>
        private DexError checkTypes()
        {
            if (typeIdsCount == 0)
            {
                if (typeIdsOffs == 0)
                {
                    dexTypes = new uint[typeIdsCount];
                    return DexError.ERR_NONE;
                }
                return DexError.ERR_TYPE_IDS_TOO_BIG;
            }

            // Limited to 65535 because field ids and type lists refer to types through 16-bit
            // indices.
            if (typeIdsCount > 65535)
                return DexError.ERR_TOO_MANY_TYPES;

            if (typeIdsOffs < headerSize)
                return DexError.ERR_TYPE_IDS_TOO_SMALL;

            if (typeIdsOffs >= fileSize || (ulong)typeIdsOffs + (ulong)typeIdsCount * 4 > fileSize)
                return DexError.ERR_TYPE_IDS_TOO_BIG;

            dexTypes = new uint[typeIdsCount];
            for (uint i = 0; i < typeIdsCount; i++)
            {
                uint offs = typeIdsOffs + (i * 4);
                uint typeStrId = getUint32(offs);
                // The string id is bounded before indexing so that Strings never sees an id past
                // the table.
                if (typeStrId >= stringIdsCount || !checkTypeDescriptor(Strings[typeStrId]))
                {
                    result.errorCode = (int)i;
                    return DexError.ERR_BAD_TYPE;
                }
                dexTypes[i] = typeStrId;
            }

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// An optional leading 'V' followed only by primitive letters or 'L'; "V" alone is
        /// accepted, while a 'V' after the first character is not.
        /// </summary>
        private bool checkShorty(string type)
        {
            if (type == null || type.Length == 0)
                return false;

            int off = 0;

            if (type[0] == 'V') off = 1;

            while (off < type.Length)
            {
                if (!"ZBSCIJFDL".Contains(type[off]))
                    return false;
                off++;
            }
            return true;

        }
        /// <summary>
        /// Requires at least "L" plus ";", so an array or primitive descriptor is rejected.
        /// </summary>
        private bool checkClassType(string type)
        {
            if (type == null || type.Length < 2 || type[0] != 'L' || type[type.Length - 1] != ';')
                return false;

            return true;
        }
        /// <summary>
        /// Accepts array or class descriptors of at least two characters, the kinds a field or
        /// method may belong to.
        /// </summary>
        private bool checkRefType(string type)
        {
            if (type == null || type.Length < 2)
                return false;

            if (type[0] != '[' && type[0] != 'L')
                return false;

            return true;
        }
        /// <summary>
        /// A type list is a uint32 count followed by count 16-bit type ids and must lie inside the
        /// data section. When checkType is true, every entry must name a class type, which is the
        /// rule applied to interface lists.
        /// </summary>
        private bool checkTypeList(uint paramOffs, bool checkType)
        {
            if (paramOffs < dataOffs || (ulong)paramOffs + 4 > dataEnd)
                return false;

            uint count = getUint32(paramOffs);
            // For example, a count of 3 needs paramOffs + 4 + 6 bytes up to dataEnd.
            if ((ulong)paramOffs + 4 + (ulong)count * 2 > dataEnd)
                return false;

            for (uint i = 0; i < count; i++)
            {
                uint offs = paramOffs + 4 + i * 2;
                ushort typeId = getUint16(offs);
                if (typeId >= typeIdsCount)
                    return false;
                if (checkType && !checkClassType(Strings[dexTypes[typeId]]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Each proto_id is 12 bytes: shorty string id, return type id and parameter list offset,
        /// where an offset of 0 means no parameters.
        /// </summary>
        private DexError checkProtos()
        {
            if (protoIdsCount == 0)
            {
                if (protoIdsOffs != 0)
                    return DexError.ERR_PROTO_IDS_TOO_BIG;
                return DexError.ERR_NONE;
            }
            // Limited to 65535 because method ids refer to protos through a 16-bit index.
            if (protoIdsCount > 65535)
                return DexError.ERR_TOO_MANY_PROTOS;

            if (protoIdsOffs < headerSize)
                return DexError.ERR_PROTO_IDS_TOO_SMALL;

            if (protoIdsOffs >= fileSize || (ulong)protoIdsOffs + (ulong)protoIdsCount * 12 > fileSize)
                return DexError.ERR_PROTO_IDS_TOO_BIG;

            for (uint i = 0; i < protoIdsCount; i++)
            {
                uint offs = protoIdsOffs + (i * 12);

                uint shortyStrId = getUint32(offs);
                uint retTypeId = getUint32(offs + 4);
                uint paramListOffs = getUint32(offs + 8);

                if (retTypeId >= typeIdsCount ||
                shortyStrId >= stringIdsCount ||
                !checkShorty(Strings[shortyStrId]) ||
                (paramListOffs != 0 && !checkTypeList(paramListOffs, false)))
                {
                    result.errorCode = (int)i;
                    return DexError.ERR_BAD_PROTO;
                }
            }

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// Each field_id is 8 bytes: class type id (u16), field type id (u16) and name string id
        /// (u32).
        /// </summary>
        private DexError checkFields()
        {
            if (fieldIdsCount == 0)
            {
                if (fieldIdsOffs != 0)
                    return DexError.ERR_FIELD_IDS_TOO_BIG;
                return DexError.ERR_NONE;
            }

            if (fieldIdsOffs < headerSize)
                return DexError.ERR_FIELD_IDS_TOO_SMALL;

            if (fieldIdsOffs >= fileSize || (ulong)fieldIdsOffs + (ulong)fieldIdsCount * 8 > fileSize)
                return DexError.ERR_FIELD_IDS_TOO_BIG;

            for (uint i = 0; i < fieldIdsCount; i++)
            {
                uint offs = fieldIdsOffs + (i * 8);
                uint classId = getUint16(offs);
                uint typeId = getUint16(offs + 2);
                uint nameId = getUint32(offs + 4);

                // The owning type must be a class or array descriptor; the field's own type is
                // only bounded against the type count.
                if (classId >= typeIdsCount || typeId >= typeIdsCount || nameId >= stringIdsCount
                    || !checkRefType(Strings[dexTypes[classId]]))
                {
                    result.errorCode = (int)i;
                    return DexError.ERR_BAD_FIELD_ID;
                }
            }

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// Each method_id is 8 bytes: class type id (u16), proto id (u16) and name string id (u32).
        /// </summary>
        private DexError checkMethods()
        {
            if (methodIdsCount == 0)
            {
                if (methodIdsOffs != 0)
                    return DexError.ERR_METHOD_IDS_TOO_BIG;
                return DexError.ERR_NONE;
            }

            if (methodIdsOffs < headerSize)
                return DexError.ERR_METHOD_IDS_TOO_SMALL;

            if (methodIdsOffs >= fileSize || (ulong)methodIdsOffs + (ulong)methodIdsCount * 8 > fileSize)
                return DexError.ERR_METHOD_IDS_TOO_BIG;

            for (uint i = 0; i < methodIdsCount; i++)
            {
                uint offs = methodIdsOffs + (i * 8);
                uint classId = getUint16(offs);
                uint protoId = getUint16(offs + 2);
                uint nameId = getUint32(offs + 4);

                if (classId >= typeIdsCount || protoId >= protoIdsCount || nameId >= stringIdsCount
                        || !checkRefType(Strings[dexTypes[classId]]))
                {
                    result.errorCode = (int)i;
                    return DexError.ERR_BAD_METHOD_ID;
                }
            }

            return DexError.ERR_NONE;
        }

        /// <summary>
        /// Each encoded field is a ULEB128 index delta followed by ULEB128 access flags. The index
        /// restarts at 0 for every list, so the first delta is absolute. On failure, errorSubCode
        /// receives the position in the list.
        /// </summary>
        private bool checkEncFields(ref uint classDataOffs, uint count)
        {
            int i;
            uint dataFieldIdx;

            for (i = 0, dataFieldIdx = 0; i < count; i++)
            {
                uint fieldIdDiff = readULeb128(ref classDataOffs);

                // For example, deltas 3 and 2 give field indices 3 and 5, and each must be below
                // fieldIdsCount.
                dataFieldIdx += fieldIdDiff;
                // The access flags are read only to advance past them.
                readULeb128(ref classDataOffs);

                // Disallow field refs beyond end of section.
                if (dataFieldIdx >= fieldIdsCount)
                {
                    result.errorSubCode = i;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each encoded method is a ULEB128 index delta, ULEB128 access flags and a ULEB128 code
        /// offset. The same error codes are returned for both the direct and the virtual list, so
        /// only the class index in errorCode and the position in errorSubCode tell the entries
        /// apart.
        /// </summary>
        private DexError checkEncMethods(ref uint classDataOffs, uint count)
        {
            uint i;
            uint dataMethodIdx;

            for (i = 0, dataMethodIdx = 0; i < count; i++)
            {
                uint methodIdDiff = readULeb128(ref classDataOffs);

                dataMethodIdx += methodIdDiff;
                readULeb128(ref classDataOffs);
                uint codeOff = readULeb128(ref classDataOffs);

                // Disallow method refs beyond end of section.
                if (dataMethodIdx >= methodIdsCount)
                {
                    result.errorSubCode = (int)i;
                    return DexError.ERR_BAD_CLASS_DATA_DIRECT_METHOD_ID;
                }

                if (codeOff != 0)
                {
                    // A nonzero code offset must point into the data section with room for the
                    // 16-byte code item header.
                    if (codeOff < dataOffs || (ulong)codeOff + 16 > dataEnd)
                    {
                        result.errorSubCode = (int)i;
                        return DexError.ERR_BAD_CLASS_DATA_DIRECT_METHOD_CODE_OFF;
                    }
                    uint triesSize = getUint32(codeOff + 12);
                    // The 32-bit count at +12 is taken as a number of 16-bit units after the
                    // header. For example, codeOff 0x2000 with a count of 10 needs 0x2000 + 16 +
                    // 20 within dataEnd.
                    if ((ulong)codeOff + 16 + (ulong)triesSize * 2 > dataEnd)
                    {
                        result.errorSubCode = (int)i;
                        return DexError.ERR_BAD_CLASS_DATA_DIRECT_METHOD_CODE_SIZE;
                    }

                    uint registersSize = getUint16(codeOff);


                    // ins_size at +2 must not exceed registers_size at +0; a code item failing this is
                    // reported as bad code.
                    if (getUint16(codeOff + 2) > registersSize)
                    {
                        result.errorSubCode = (int)i;
                        return DexError.ERR_BAD_CLASS_DATA_DIRECT_METHOD_CODE;
                    }
                }
            }
            return DexError.ERR_NONE;
        }

        /// <summary>
        /// Each class_def is 32 bytes: class type id at +0, superclass at +8, interfaces offset at
        /// +12 and class data offset at +24. Each def is checked in turn, and its DexClass is
        /// recorded before its interfaces and class data are examined.
        /// </summary>
        private DexError checkClasses()
        {
            if (classDefsCount == 0)
            {
                if (classDefsOffs == 0)
                {
                    dexClasses = new DexClass[classDefsCount];
                    return DexError.ERR_NONE;
                }
                return DexError.ERR_CLASS_DEFS_TOO_BIG;
            }

            if (classDefsOffs < headerSize)
                return DexError.ERR_CLASS_DEFS_TOO_SMALL;

            if (classDefsOffs >= fileSize || (ulong)classDefsOffs + (ulong)classDefsCount * 32 > fileSize)
                return DexError.ERR_CLASS_DEFS_TOO_BIG;

            dexClasses = new DexClass[classDefsCount];
            for (uint i = 0; i < classDefsCount; i++)
            {
                uint offs = classDefsOffs + (i * 32);
                uint defTypeId = getUint32(offs);
                if (defTypeId >= typeIdsCount || !checkClassType(Strings[dexTypes[defTypeId]]))
                {
                    result.errorCode = (int)i;
                    return DexError.ERR_BAD_CLASS_DEF_ID;
                }

                uint suptypeId = getUint32(offs + 8);
                // 0xFFFFFFFF marks a class with no superclass; any other value must name a class
                // descriptor.
                if (suptypeId != 0xFFFFFFFF)
                {
                    if (suptypeId >= typeIdsCount || !checkClassType(Strings[dexTypes[suptypeId]]))
                    {
                        result.errorCode = (int)i;
                        return DexError.ERR_BAD_CLASS_DEF_SUPER_ID;
                    }
                }
                // Stored before the interface and class data checks, so a failure later in this
                // loop leaves this class recorded and the later slots null.
                dexClasses[i] = new DexClass(this, defTypeId, suptypeId);

                uint interfacesOffs = getUint32(offs + 12);
                if (interfacesOffs != 0)
                {
                    if (!checkTypeList(interfacesOffs, true))
                    {
                        result.errorCode = (int)i;
                        return DexError.ERR_BAD_CLASS_DEF_INTERFACES;
                    }
                    // An interface list that exists but holds zero entries is recorded as a fact,
                    // since some tools emit one.
                    if (getUint32(interfacesOffs) == 0)
                    {
                        result.dexFacts.Add(DexFacts.NULL_INTERFACES);
                    }
                }

                uint classDataOffs = getUint32(offs + 24);
                if (classDataOffs != 0)
                {
                    // Only the start of the class data is bounded here; the reads that follow are
                    // guarded by the catch below.
                    if (classDataOffs < dataOffs || classDataOffs >= dataEnd)
                    {
                        result.errorCode = (int)i;
                        return DexError.ERR_BAD_CLASS_DATA;
                    }
                    {
                        try
                        {
                            // The class data header holds four ULEB128 counts, for static fields,
                            // instance fields, direct methods and virtual methods.
                            uint iStaticFields = readULeb128(ref classDataOffs),
                                iInstanceFields = readULeb128(ref classDataOffs),
                                iDirectMethods = readULeb128(ref classDataOffs),
                                iVirtualMethods = readULeb128(ref classDataOffs);

                            if (!checkEncFields(ref classDataOffs, iStaticFields))
                            {
                                result.errorCode = (int)i;
                                return DexError.ERR_BAD_CLASS_DATA_STATIC_FIELD;
                            }
                            if (!checkEncFields(ref classDataOffs, iInstanceFields))
                            {
                                result.errorCode = (int)i;
                                return DexError.ERR_BAD_CLASS_DATA_INSTANCE_FIELD;
                            }

                            // The lists must be read in this order, because each call continues
                            // from the offset the previous one left in classDataOffs.
                            DexError cr = checkEncMethods(ref classDataOffs, iDirectMethods);
                            if (cr != DexError.ERR_NONE)
                            {
                                result.errorCode = (int)i;
                                return cr;
                            }
                            cr = checkEncMethods(ref classDataOffs, iVirtualMethods);
                            if (cr != DexError.ERR_NONE)
                            {
                                result.errorCode = (int)i;
                                return cr;
                            }
                        }
                        catch
                        {
                            // Any read past the array while decoding the class data is reported as
                            // bad class data for this class.
                            result.errorCode = (int)i;
                            return DexError.ERR_BAD_CLASS_DATA;
                        }
                    }
                }
            }

            return DexError.ERR_NONE;
        }
        #endregion

        #region Checksum

        /// <summary>
        /// Computes the Adler-32 checksum stored in the DEX header
        /// </summary>
        /// <param name="data">array of file</param>
        /// <param name="offs">offset of the checksummed range in the array</param>
        /// <param name="len">length of the checksummed range</param>
        private uint GetAdler32(byte[] data, int offs, int len)
        {
            // Standard Adler-32: s1 sums the bytes and s2 sums the running s1 values, both mod
            // 65521. For example, bytes 01 02 give s1 2 then 4 and s2 2 then 6, so the result is
            // 0x00060004.
            uint s1 = 1;
            uint s2 = 0;

            for (int i = 0; i < len; i++)
            {
                s1 = (s1 + data[offs + i]) % MOD_ADLER;
                s2 = (s2 + s1) % MOD_ADLER;
            }

            return s2 << 16 | s1;
        }

        #endregion

        /// <summary>
        /// Reads the fixed 112-byte header; it must run before every other check, since they all
        /// depend on the fields it sets.
        /// </summary>
        private DexError checkHeader()
        {
            if (dexData.Length < 112)
                return DexError.ERR_SMALL_HEADER;
            // Offsets and lengths are later cast to int, so arrays at or above int.MaxValue are
            // refused.
            if (dexData.Length >= int.MaxValue)
                return DexError.ERR_TOO_BIG;

            // Only the four bytes "dex\n" are compared; the version digits that follow are not
            // examined.
            for (int i = 0; i < dexHead.Length; i++)
                if (dexHead[i] != dexData[i])
                    return DexError.ERR_BAD_MAGIC;

            // Read while needSwap is still false, so a little-endian file yields 0x12345678 and a
            // big-endian file yields the byte-reversed value.
            var etag = getUint32(40);
            if (etag == 0x12345678)
                needSwap = false;
            else if (etag == 0x78563412)
                needSwap = true;
            else
                return DexError.ERR_BAD_ETAG;

            fileSize = getUint32(32);
            // A header that claims more bytes than the array holds means the file was cut short; a
            // smaller claim is allowed.
            if (fileSize > dexData.Length)
                return DexError.ERR_CUTTED;


            if (!skipChecksumCheck)
            {
                var expectedAdler32 = getUint32(8);
                // The checksum covers everything after the checksum field itself, from offset 12
                // up to fileSize.
                uint actualAdler32 = GetAdler32(dexData, 8 + 4, (int)fileSize - 8 - 4);
                if (expectedAdler32 != actualAdler32)
                {
                    result.errorCode = (int)expectedAdler32;
                    result.errorSubCode = (int)actualAdler32;
                    return DexError.ERR_BAD_CHECKSUM;
                }
            }

            // Checked only after the checksum, so a file with a corrupt checksum fails there
            // first.
            headerSize = getUint32(36);
            if (headerSize < 112)
                return DexError.ERR_BAD_HEADER;

            linkSize = getUint32(44);
            linkOffs = getUint32(48);
            mapOffs = getUint32(52);

            stringIdsCount = getUint32(56);
            stringIdsOffs = getUint32(60);
            typeIdsCount = getUint32(64);
            typeIdsOffs = getUint32(68);
            protoIdsCount = getUint32(72);
            protoIdsOffs = getUint32(76);
            fieldIdsCount = getUint32(80);
            fieldIdsOffs = getUint32(84);
            methodIdsCount = getUint32(88);
            methodIdsOffs = getUint32(92);
            classDefsCount = getUint32(96);
            classDefsOffs = getUint32(100);

            dataSize = getUint32(104);
            dataOffs = getUint32(108);
            // Computed in uint; checkData later checks that dataOffs + dataSize fits within
            // fileSize.
            dataEnd = dataSize + dataOffs;

            return DexError.ERR_NONE;
        }
    }
}
