/*
 * Parses the signed-data section of APK v2 and v3 signers. Both constructors read three
 * length-prefixed sequences of length-prefixed items (digests, certificates and attributes) into
 * lists created by the SignedData base. The v3 parser also reads minimum and maximum SDK values
 * between the certificates and the attributes. Raw attributes are split into id and value by
 * Attr.ParseAttr and become SigAttribute objects only when Attributes is first read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApkVerifier.Structs.concept;

namespace ApkVerifier.Structs.ApkSigBlock
{
    public struct Attr
    {
        public AttrId id;
        public byte[] value;

        /// <summary>
        /// The first four bytes are the id, read little-endian, and all remaining bytes form the
        /// value, so an 8-byte input gives a 4-byte value.
        /// </summary>
        public static Attr ParseAttr(byte[] attributesData)
        {
            using (BinaryReader attrReader = new BinaryReader(new MemoryStream(attributesData)))
            {
                uint attrId = attrReader.ReadUInt32();
                byte[] attrValue = attrReader.ReadBytes((int)(attributesData.Length - attrReader.BaseStream.Position));
                return new Attr
                {
                    id = (AttrId)attrId,
                    value = attrValue
                };
            }
        }
    }

    // 2.2.2. apk signing block v2
    public class SignedDataV2 : SignedData
    {
        public SignedDataV2(byte[] signedDataBlock) : base(signedDataBlock)
        {
            using (BinaryReader signedDataReader = new BinaryReader(new MemoryStream(signedDataBlock)))
            {
                // Each sequence starts with its byte length; adding the reader position turns that
                // length into an end offset, so a length of 40 read at offset 0 gives an end of
                // 44.
                uint digestsLength = signedDataReader.ReadUInt32();
                digestsLength += (uint)signedDataReader.BaseStream.Position;
                // If a sequence claims to run past the block, parsing stops here and this list and
                // all later lists stay empty.
                if (signedDataBlock.Length < digestsLength)
                    return;

                while (signedDataReader.BaseStream.Position < digestsLength)
                {
                    int digestLength = (int)signedDataReader.ReadUInt32();
                    byte[] digestBytes = signedDataReader.ReadBytes(digestLength);
                    Digests.Add(new Digest(digestBytes));
                }

                uint certificatesLength = signedDataReader.ReadUInt32();
                certificatesLength += (uint)signedDataReader.BaseStream.Position;
                if (signedDataBlock.Length < certificatesLength)
                    return;

                while (signedDataReader.BaseStream.Position < certificatesLength)
                {
                    int certLength = (int)signedDataReader.ReadUInt32();
                    byte[] certificateBytes = signedDataReader.ReadBytes(certLength);
                    Certificates.Add(new Certificate(certificateBytes));
                }

                // The value is read as a byte length, not an item count, and converted to an end
                // offset like the two before it.
                uint nativeAttrsCount = signedDataReader.ReadUInt32();
                nativeAttrsCount += (uint)signedDataReader.BaseStream.Position;
                if (signedDataBlock.Length < nativeAttrsCount)
                    return;

                while (signedDataReader.BaseStream.Position < nativeAttrsCount)
                {
                    int attrLength = (int)signedDataReader.ReadUInt32();
                    byte[] attrBytes = signedDataReader.ReadBytes(attrLength);

                    NativeAttrs.Add(Attr.ParseAttr(attrBytes));
                }
            }
        }
    }

    // 2.2.7. apk signing block v3
    public class SignedDataV3 : SignedData
    {
        /// <summary>
        /// These stay 0 when parsing returns before the two SDK values are read.
        /// </summary>
        public readonly uint MinSdk;
        public readonly uint MaxSdk;

        /// <summary>
        /// Uses the same digest and certificate layout as SignedDataV2.
        /// </summary>
        public SignedDataV3(byte[] signedDataBlock) : base(signedDataBlock)
        {
            using (BinaryReader signedDataReader = new BinaryReader(new MemoryStream(signedDataBlock)))
            {
                uint digestsLength = signedDataReader.ReadUInt32();
                digestsLength += (uint)signedDataReader.BaseStream.Position;
                if (signedDataBlock.Length < digestsLength)
                    return;
                while (signedDataReader.BaseStream.Position < digestsLength)
                {
                    int digestLength = (int)signedDataReader.ReadUInt32();
                    byte[] digestBytes = signedDataReader.ReadBytes(digestLength);
                    Digests.Add(new Digest(digestBytes));
                }

                uint certificatesLength = signedDataReader.ReadUInt32();
                certificatesLength += (uint)signedDataReader.BaseStream.Position;
                if (signedDataBlock.Length < certificatesLength)
                    return;

                while (signedDataReader.BaseStream.Position < certificatesLength)
                {
                    int certLength = (int)signedDataReader.ReadUInt32();
                    byte[] certificateBytes = signedDataReader.ReadBytes(certLength);
                    Certificates.Add(new Certificate(certificateBytes));
                }

                // Read at exactly this point; moving these reads would shift where the attribute
                // sequence's length prefix is taken from.
                MinSdk = signedDataReader.ReadUInt32();
                MaxSdk = signedDataReader.ReadUInt32();

                uint nativeAttrsCount = signedDataReader.ReadUInt32();
                nativeAttrsCount += (uint)signedDataReader.BaseStream.Position;
                if (signedDataBlock.Length < nativeAttrsCount)
                    return;

                while (signedDataReader.BaseStream.Position < nativeAttrsCount)
                {
                    int attrLength = (int)signedDataReader.ReadUInt32();
                    byte[] attrBytes = signedDataReader.ReadBytes(attrLength);

                    NativeAttrs.Add(Attr.ParseAttr(attrBytes));
                }
            }
        }
    }

    public class SignedData
    {
        /// <summary>
        /// Holds the whole signed-data bytes as received, which SignedContent returns unchanged.
        /// </summary>
        protected readonly byte[] _signedData;
        public readonly List<Digest> Digests;
        public readonly List<Certificate> Certificates;
        /// <summary>
        /// Filled by derived constructors, which run after this base constructor has created the
        /// list.
        /// </summary>
        protected readonly List<Attr> NativeAttrs;
        private List<SigAttribute> _Attributes;

        public List<SigAttribute> Attributes
        {
            get
            {
                // Parsed on first access and cached, so attributes added to NativeAttrs after that
                // point are not reflected.
                if (_Attributes == null)
                {
                    _Attributes = NativeAttrs
                        .Select(x => SigAttribute.Parse(x))
                        .ToList();
                }

                return _Attributes;
            }

        }

        /// <summary>
        /// Protected, so instances come from derived classes, whose constructors fill these lists
        /// after this one runs.
        /// </summary>
        protected SignedData(byte[] signedDataBlock)
        {
            _signedData = signedDataBlock;
            Digests = new List<Digest>();
            Certificates = new List<Certificate>();
            NativeAttrs = new List<Attr>();
            _Attributes = null;
        }

        public byte[] SignedContent()
        {
            return _signedData;
        }
    }

}
