/*
 * Parses an Android binary XML document, such as a compiled manifest, into a tree of ManifestNode
 * objects, and renders that tree either as an XElement or as nested dictionaries for JSON. Load
 * walks the chunks inside the outer document chunk. String-pool and resource-map chunks fill
 * StringPool and ResourceIds, and namespace chunks fill Namespaces and a stack of URIs. Start and
 * end element chunks move parentNode down and up to build the tree under Root. Xml and Json only
 * read Root and Namespaces, and they dereference Root, so a start element must have been parsed
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using static ManifestNet.ManifestConstants;
using ManifestNet.Resources;
using ParsersStub;

namespace ManifestNet
{
    public class ManifestXml : BinaryXml
    {
        /// <summary>
        /// Maps each prefix to its namespace URI; a later declaration with the same prefix
        /// overwrites the earlier one.
        /// </summary>
        private Dictionary<string, string> Namespaces = [];
        /// <summary>
        /// Resource ids from the resource-map chunk, indexed in step with StringPool; a new list
        /// replaces it each time a map chunk is read.
        /// </summary>
        private List<uint> ResourceIds = [];

        public ManifestXml(Stream file, ResPackage? pkg, bool leaveOpen) : base(file, pkg, leaveOpen)
        {
            // Root stays null until the first start-element chunk is parsed in Load.
            Root = null;
        }

        /// <summary>
        /// Returns null, not an empty string, when the prefix was never declared.
        /// </summary>
        public string? ResolveNamespace(string nsp)
        {
            if (!Namespaces.TryGetValue(nsp, out var result))
                return null;
            return result;
        }

        public override XElement Xml
        {
            get
            {
                var result = BuildNode(Root!);
                // Each prefix becomes an xmlns declaration on the root element, with the prefix
                // sanitised by NameForXml and the URI used as-is.
                result.Add(Namespaces.Select(x => new XAttribute(XNamespace.Xmlns + NameForXml(x.Key), x.Value)));
                return result;
            }
        }

        public Dictionary<string, string> ReverseNsp
        {
            get
            {
                // Inverts the prefix-to-URI map; when several prefixes share a URI, the first one
                // in enumeration order wins, e.g. {a: U, b: U} gives {U: a}.
                return Namespaces.GroupBy(x => x.Value).ToDictionary(x => x.Key, x => x.First().Key);
            }
        }

        public Dictionary<string, object?> Json
        {
            get
            {
                var nsp = ReverseNsp;
                var node = BuildJsonNode(Root!, nsp);
                // Only the root dictionary carries the "nsp" key, holding the prefix map itself
                // rather than the inverted one.
                node["nsp"] = Namespaces;
                return node;
            }
        }

        /// <summary>
        /// Recursive; the "attrs" and "children" keys are left out when empty, and every attribute
        /// value is turned into a string.
        /// </summary>
        private Dictionary<string, object?> BuildJsonNode(ManifestNode node, Dictionary<string, string> nspDict)
        {
            var json = new Dictionary<string, object?>
            {
                ["name"] = node.Name
            };

            if(node.Attrs.Count > 0)
            {
                json["attrs"] = node.Attrs.Select(x =>
                {
                    var attr = new Dictionary<string, object?>
                    {
                        ["name"] = x.Name,
                        ["value"] = x.Value.ToString()
                    };
                    // An attribute whose namespace URI has no known prefix gets no "nsp" key at
                    // all.
                    if (x.Nsp != "" && nspDict.ContainsKey(x.Nsp))
                        attr["nsp"] = nspDict[x.Nsp] ;
                    return attr;
                }).ToArray<Dictionary<string, object?>>();
            }

            if (node.Children.Count > 0)
            {
                json["children"] = node.Children.Select(x => BuildJsonNode(x, nspDict)).ToArray<Dictionary<string, object?>>();
            }

            return json;
        }

        /// <summary>
        /// Turns arbitrary text into a valid NCName: null or empty becomes "__NULL", each invalid
        /// character becomes '_', and '_' is prefixed when the first character cannot start a name.
        /// </summary>
        private string NameForXml(string nname)
        {
            if (nname == null || nname.Length == 0)
                nname = "__NULL";
            else
            foreach(var wrong in nname.Where(x=> !XmlConvert.IsNCNameChar(x)).Distinct().ToArray())
            {
                nname = nname.Replace(wrong, '_');
            }
            // E.g. "1:a b" becomes "1_a_b" after replacement and then "_1_a_b" here, because a
            // digit cannot start a name.
            if (!XmlConvert.IsStartNCNameChar(nname[0]))
                nname = '_' + nname;
            return nname;
        }

        /// <summary>
        /// Shared, stateless comparer used by BuildNode to drop repeated attribute names.
        /// </summary>
        private static AttrComp AttrComparator = new AttrComp();

        /// <summary>
        /// Compares only qualified names and ignores values, so Distinct keeps the first attribute
        /// for each name; XElement.Add throws on duplicate attribute names.
        /// </summary>
        private class AttrComp : IEqualityComparer<XAttribute>
        {
            public bool Equals(XAttribute? x, XAttribute? y)
            {
                return x?.Name == y?.Name;
            }

            public int GetHashCode(XAttribute obj)
            {
                return obj.Name.GetHashCode();
            }
        }

        private XElement BuildNode(ManifestNode node)
        {
            var result = new XElement(NameForXml(node.Name));
            // A non-empty namespace URI makes a namespaced XName; the local name is sanitised but
            // the URI is not.
            result.Add(node.Attrs.Select(x => new XAttribute(x.Nsp != "" ? XName.Get(NameForXml(x.Name), x.Nsp) : NameForXml(x.Name), x.Value)).Distinct(AttrComparator));
            result.Add(node.Children.Select(x => BuildNode(x)));
            return result;
        }

        /// <summary>
        /// Plain pool lookup: an out-of-range index gives "", and an empty pool entry gives "" or,
        /// with printUnknown, a hex placeholder; index 26 gives "UNKNOWN_0x1a".
        /// </summary>
        protected string ResolveStrNoResId(uint idx, bool printUnknown)
        {
            if (idx >= StringPool.Count)
                return "";

            if (StringPool[(int)idx] != "")
                return StringPool[(int)idx];

            if (!printUnknown)
                return "";

            return "UNKNOWN_0x" + idx.ToString("x");
        }

        protected string ResolveString(uint idx, bool printUnknown)
        {
            // The index must still lie inside StringPool even when the resource map is consulted.
            if (idx >= StringPool.Count)
                return "";

            // Indices covered by the resource map are resolved through their resource id first, so
            // a known attribute name overrides the pool string at the same index.
            if (idx < ResourceIds.Count)
            {
                var maybeName = ManifestResolver.ResolveAttributeName(ResourceIds[(int)idx]);
                if (maybeName != "")
                    return maybeName;
            }

            if (StringPool[(int)idx] != "")
                return StringPool[(int)idx];

            if (!printUnknown)
                return "";

            return "UNKNOWN_0x" + idx.ToString("x");
        }

        public ManifestNode Root { get; private set; }

        public void AddNamespace(string name, string url)
        {
            Namespaces[name] = url;
        }

        /// <summary>
        /// base.Load runs before parsing, and the outer finally calls Close even when parsing
        /// throws.
        /// </summary>
        protected override void Load()
        {
            base.Load();
            try
            {
                using var buf = GetBuffer();
                using var reader = new BinaryReader(buf, System.Text.Encoding.UTF8, true);
                var fileSize = buf.Length;
                ResChunk_header chunk = ResChunk_header.Read(reader);
                // The main header must declare a header of at least 8 bytes (type, header size and
                // size fields) and a total size between 8 and the buffer length.
                if (chunk.headerSize < sizeof(ushort) + sizeof(ushort) + sizeof(uint) || chunk.size > fileSize || chunk.size < sizeof(ushort) + sizeof(ushort) + sizeof(uint))
                    throw new ManifestException("Corrupted main header");
                // A wrong chunk type is only recorded in BadSigWord; parsing carries on.
                if (chunk.type != (uint)ResType.RES_XML_TYPE)
                    BadSigWord = true;
                // docEnd is the declared size less the 8-byte header; the loop below reads chunks
                // until the position reaches it.
                var docEnd = chunk.size - (sizeof(ushort) + sizeof(ushort) + sizeof(uint));
                buf.Push(0, docEnd);

                // The android prefix is bound in advance so that elements outside any namespace
                // chunk still have a default URI for known attributes.
                var curNsp = "android";
                AddNamespace(curNsp, "http://schemas.android.com/apk/res/android");
                Stack<string> nspStack = [];
                ManifestNode? parentNode = null;
                while (buf.Position < docEnd)
                {
                    var chunkStart = buf.Position;
                    ResChunk_header subchunk;
                    // If a header cannot be read, the border violation is recorded and the
                    // position rewinds to the chunk start. Outside the file the error is rethrown;
                    // otherwise the bounds are widened by 8 bytes and the read is retried once.
                    try
                    {
                        subchunk = ResChunk_header.Read(reader);
                    }
                    catch (IOException)
                    {
                        ChunksBorderViolation = true;
                        buf.Seek(chunkStart, SeekOrigin.Begin);
                        if (buf.Position + buf.Bounds.offset >= fileSize)
                            throw;
                        var bounds = buf.Bounds;
                        buf.MoveBounds(bounds.offset, bounds.barrier + sizeof(ushort) + sizeof(ushort) + sizeof(uint));
                        subchunk = ResChunk_header.Read(reader);
                    }
                    // suppSize is the declared chunk size, raised to at least the 8-byte header.
                    long suppSize = Math.Max(subchunk.size, sizeof(ushort) + sizeof(ushort) + sizeof(uint));
                    // The end is the chunk start plus the larger of size and headerSize; a chunk
                    // at 100 with size 0 and headerSize 16 ends at 116.
                    var chunkEnd = buf.Position - (sizeof(ushort) + sizeof(ushort) + sizeof(uint)) + Math.Max(subchunk.size, subchunk.headerSize);
                    // A chunk that does not move the position forward would repeat forever, so it
                    // is rejected.
                    if (chunkEnd <= chunkStart)
                        throw new InvalidDataException("Data loop detected");
                    // An overrun is clipped to docEnd and flagged, and the scoped size is shrunk
                    // to match.
                    if (chunkEnd > docEnd)
                    {
                        ChunksBorderViolation = true;
                        chunkEnd = docEnd;
                        suppSize = docEnd - (buf.Position - (sizeof(ushort) + sizeof(ushort) + sizeof(uint)));
                    }

                    // Scopes reads to this chunk, starting back at its header; the Pop in finally
                    // keeps the bounds stack balanced even when a case throws.
                    buf.Push(-(sizeof(ushort) + sizeof(ushort) + sizeof(uint)), suppSize - (sizeof(ushort) + sizeof(ushort) + sizeof(uint)));
                    try
                    {

                        switch ((ResType)subchunk.type)
                        {
                            case ResType.RES_STRING_POOL_TYPE:
                                // Needs the 8-byte header plus six 32-bit fields, i.e. 32 bytes.
                                if (subchunk.size < sizeof(ushort) + sizeof(ushort) + sizeof(uint) + sizeof(uint) + sizeof(uint) + sizeof(uint) + sizeof(uint) + sizeof(uint))
                                    throw new ManifestException("Bad RES_STRING_POOL_TYPE");
                                var stringPool = ResChunk_header.ReadAndAdjust<ResStringPool_header>(ResStringPool_header.Read, subchunk, reader);
                                ProcessStringPool(StringPool, stringPool, reader);
                                break;
                            case ResType.RES_XML_RESOURCE_MAP_TYPE:
                                ResourceIds = new List<uint>();
                                // The entry count is the body size in 4-byte words; size 40 with
                                // headerSize 8 gives 8 ids.
                                var resCount = (subchunk.size - subchunk.headerSize) >> 2; // divide by 4
                                if (subchunk.size < sizeof(ushort) + sizeof(ushort) + sizeof(uint) + resCount * sizeof(uint))
                                    throw new ManifestException("Bad RES_XML_RESOURCE_MAP_TYPE");
                                // Seeks past the header by its declared length, so a longer header
                                // is skipped correctly.
                                var resStart = buf.Position - (sizeof(ushort) + sizeof(ushort) + sizeof(uint)) + subchunk.headerSize;
                                buf.Seek(resStart, SeekOrigin.Begin);
                                for (uint resid = 0; resid < resCount; resid++)
                                {
                                    ResourceIds.Add(reader.ReadUInt32());
                                }
                                break;

                            // Handled as a start-namespace chunk, as its error text says.
                            case ResType.RES_XML_FIRST_CHUNK_TYPE:
                                if (subchunk.size < sizeof(ushort) + sizeof(ushort) + sizeof(uint) + sizeof(uint) + sizeof(uint) + sizeof(uint) + sizeof(uint))
                                    throw new ManifestException("Bad RES_XML_START_NAMESPACE_TYPE");
                                ResChunk_header.ReadAndAdjust<ResXMLTree_node>(ResXMLTree_node.Read, subchunk, reader);
                                var namespaceExt = ResXMLTree_namespaceExt.Read(reader);
                                // Both prefix and URI fall back to placeholders; the URI is pushed
                                // so that nested elements default to the innermost open namespace.
                                curNsp = ResolveStrNoResId(namespaceExt.prefix.idx, true);
                                var nspUri = ResolveStrNoResId(namespaceExt.uri.idx, true);
                                Namespaces[curNsp] = nspUri;
                                nspStack.Push(nspUri);
                                break;

                            case ResType.RES_XML_END_NAMESPACE_TYPE:
                                // An end-namespace chunk with no open namespace is ignored instead
                                // of throwing.
                                if (nspStack.Count == 0)
                                    break;
                                nspStack.Pop();
                                break;

                            case ResType.RES_XML_START_ELEMENT_TYPE:
                                if (subchunk.size < sizeof(ushort) + sizeof(ushort) + sizeof(uint) + sizeof(uint) + sizeof(uint) + 5 * sizeof(uint))
                                    throw new ManifestException("Bad RES_XML_START_ELEMENT_TYPE");
                                ResChunk_header.ReadAndAdjust<ResXMLTree_node>(ResXMLTree_node.Read, subchunk, reader);
                                var nodeOffset = buf.Position;
                                var attrExt = ResXMLTree_attrExt.Read(reader);
                                // Known attributes without a namespace get the innermost open
                                // namespace URI, or the android URI when none is open.
                                var namespaceDefault = nspStack.Count != 0 ? nspStack.Peek() : Namespaces["android"];
                                var nodeNsp = ResolveStrNoResId(attrExt.ns.idx, false);
                                var name = ResolveStrNoResId(attrExt.name.idx, true);
                                // attributeStart counts from the element extension; adding the
                                // header and node fields converts it to a chunk offset for the
                                // bounds check, with each attribute taking at least 20 bytes.
                                var attrStart = attrExt.attributeStart + sizeof(ushort) + sizeof(ushort) + sizeof(uint) + sizeof(uint) + sizeof(uint);
                                if (attrStart > subchunk.size || attrStart + attrExt.attributeCount * 4 * 5 > subchunk.size)
                                    throw new ManifestException("Error parsing attribute");

                                // The first element parsed with no open parent becomes Root; later
                                // elements are attached under the current parent.
                                var node = new ManifestNode(nodeNsp, name, this, parentNode);
                                if (parentNode != null)
                                    parentNode.AddChild(node);
                                else
                                    Root = node;
                                parentNode = node;

                                buf.Seek(nodeOffset + attrExt.attributeStart, SeekOrigin.Begin);
                                // The stride is the declared attributeSize but never less than 20
                                // bytes, so entries cannot overlap.
                                int sizeOfAttr = attrExt.attributeSize >= 4 * 5 ? attrExt.attributeSize : 4 * 5;
                                for (var i = 0; i < attrExt.attributeCount; i++)
                                {
                                    buf.Seek(nodeOffset + attrExt.attributeStart + i * sizeOfAttr, SeekOrigin.Begin);
                                    var attribute = ResXMLTree_attribute.Read(reader);
                                    var attrns = ResolveStrNoResId(attribute.ns.idx, false);
                                    var attrname = ResolveString(attribute.name.idx, true);
                                    // Unprefixed known attributes take the default namespace, but
                                    // package on manifest is forced back to no namespace.
                                    if (attrns == "" && ManifestResolver.IsKnownAttribute(attrname))
                                        attrns = namespaceDefault;
                                    if (attrname == "package" && name == "manifest")
                                        attrns = "";
                                    var value = DecodeValue(attribute.typedValue);
                                    parentNode.AddAttr(new ManifestAttr(attrns, attrname, value));
                                }

                                break;

                            case ResType.RES_XML_END_ELEMENT_TYPE:
                                if (subchunk.size < 6 * 4)
                                    throw new ManifestException("Bad RES_XML_END_ELEMENT_TYPE");
                                ResChunk_header.ReadAndAdjust<ResXMLTree_node>(ResXMLTree_node.Read, subchunk, reader);
                                var extNode = ResXMLTree_endElementExt.Read(reader);
                                ResolveStrNoResId(extNode.ns.idx, false);
                                ResolveStrNoResId(extNode.name.idx, true);
                                // Steps back up to the parent; the null-conditional lets an
                                // unmatched end element through without throwing.
                                parentNode = parentNode?.Parent;
                                break;
                        }
                    }
                    finally
                    {
                        buf.Pop();
                    }
                    // Realigning to chunkEnd skips unread bytes and any chunk type the switch does
                    // not handle.
                    if (buf.Position != chunkEnd)
                        buf.Seek(chunkEnd, SeekOrigin.Begin);
                }
                // Pops the document-level bounds pushed before the loop.
                buf.Pop();
            }
            finally
            {
                Close();
            }
        }
    }
}
