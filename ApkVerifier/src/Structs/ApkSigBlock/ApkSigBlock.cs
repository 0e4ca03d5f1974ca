/*
 * Parses one signer entry of an APK signing block into byte slices, with one class per block
 * version, and wraps attribute and proof-of-rotation bytes in small typed objects. Each
 * constructor reads little-endian, length-prefixed fields in a fixed order with a BinaryReader and
 * keeps only the raw slices. The Serialize methods pass those slices to SignedDataV2, SignedDataV3
 * or Signature for deeper parsing. A failed length check stops parsing early and leaves the later
 * slices empty, but a block too short for the fixed header words still throws from the reader.
 */
using System;
using System.IO;
using ApkVerifier.Structs.concept;

namespace ApkVerifier.Structs.ApkSigBlock
{
    /// <summary>
    /// Layout read: magic, signer-sequence length, one unused word, then signed data, signature and
    /// public key, each preceded by a 32-bit length.
    /// </summary>
    public class ApkSignatureV2 : IApkSignature
    {
        public const uint BLOCK_TYPE = 0x7109871A;
        public readonly uint VersionMagic;
        private byte[] _rawBlock;
        private readonly byte[] _signedData;
        private readonly byte[] _signatureData;
        private readonly byte[] _publicKeyData;

        public ApkSignatureV2(byte[] sigBlock)
        {
            _rawBlock = sigBlock;
            // Start empty so that an early return after a failed length check still leaves every
            // slice non-null.
            _signedData = Array.Empty<byte>();
            _signatureData = Array.Empty<byte>();
            _publicKeyData = Array.Empty<byte>();
            using (var un = new BinaryReader(new MemoryStream(sigBlock)))
            {
                VersionMagic = un.ReadUInt32();
                var signerSequenceLength = un.ReadUInt32();
                // This word is read only to move past it; its value is not kept.
                un.ReadUInt32();
                
                // Stops when a declared length would end more than four bytes past the block.
                // Example: a 100-byte block at position 12 with a length of 95 gives 104 < 107, so
                // parsing stops and every slice stays empty.
                if(sigBlock.Length + 4 < un.BaseStream.Position + signerSequenceLength)
                    return;
                
                var signedDataLength = un.ReadUInt32();
                
                if(sigBlock.Length + 4 < un.BaseStream.Position + signedDataLength)
                    return;
                
                // If the stream ends first, ReadBytes returns a shorter array instead of throwing.
                _signedData = un.ReadBytes((int)signedDataLength);
                var signatureLength = un.ReadUInt32();
                
                if(sigBlock.Length + 4 < un.BaseStream.Position + signatureLength)
                    return;
                
                _signatureData = un.ReadBytes((int)signatureLength);
                var pkLength = un.ReadUInt32();
                
                if(sigBlock.Length + 4 < un.BaseStream.Position + pkLength)
                    return;
                
                _publicKeyData = un.ReadBytes((int)pkLength);
            }
        }

        /// <summary>
        /// Builds a new SignedDataV2 from the stored slice on each call; nothing is cached.
        /// </summary>
        public SignedData SerializeSignedData()
        {
            return new SignedDataV2(_signedData);
        }

        public Structs.ApkSigBlock.Signature SerializeSignatures()
        {
            return new Structs.ApkSigBlock.Signature(_signatureData);
        }

        public byte[] GetPublicKey()
        {
            return _publicKeyData;
        }

        public byte[] GetRawBlock()
        {
            return _rawBlock;
        }
        
        public string GetName()
        {
            return "APKv2";
        }
    }

    


    public class VersionSupport
    {
        public uint MinSDK;
        public uint MaxSDK;

        public VersionSupport(uint minSdk, uint maxSdk)
        {
            MinSDK = minSdk;
            MaxSDK = maxSdk;
        }
    }


    /// <summary>
    /// Same layout as ApkSignatureV2, except that minimum and maximum SDK words sit between the
    /// signed data and the signature length; the raw block is not kept.
    /// </summary>
    public class ApkSignatureV3 : IApkSignature
    {
        public const uint BLOCK_TYPE = 0xF05368C0;
        public readonly uint VersionMagic;
        private readonly byte[] _signedData;
        private readonly byte[] _signatureData;
        private readonly byte[] _publicKey;
        private readonly uint _minSdk;
        private readonly uint _maxSdk;

        public ApkSignatureV3(byte[] sigBlock)
        {
            _signedData = Array.Empty<byte>();
            _signatureData = Array.Empty<byte>();
            _publicKey = Array.Empty<byte>();
            using (var un = new BinaryReader(new MemoryStream(sigBlock)))
            {
                VersionMagic = un.ReadUInt32();
                var signerSequenceLength = un.ReadUInt32();
                un.ReadUInt32();
                
                if(sigBlock.Length + 4 < un.BaseStream.Position + signerSequenceLength)
                    return;
                
                var signedDataLength = un.ReadUInt32();
                
                if(sigBlock.Length + 4 < un.BaseStream.Position + signedDataLength)
                    return;
                
                _signedData = un.ReadBytes((int)signedDataLength);
                // These two words have no length prefix; VersionSupport returns them later.
                _minSdk = un.ReadUInt32();
                _maxSdk = un.ReadUInt32();
                var signatureLength = un.ReadUInt32();
                
                if(sigBlock.Length + 4 < un.BaseStream.Position + signatureLength)
                    return;
                
                _signatureData = un.ReadBytes((int)signatureLength);
                var pkLength = un.ReadUInt32();
                
                if(sigBlock.Length + 4 < un.BaseStream.Position + pkLength)
                    return;
                
                _publicKey = un.ReadBytes((int)pkLength);
            }
        }

        public SignedData SerializeSignedData()
        {
            return new SignedDataV3(_signedData);
        }

        public Structs.ApkSigBlock.Signature SerializeSignatures()
        {
            return new Structs.ApkSigBlock.Signature(_signatureData);
        }

        public byte[] GetPublicKey()
        {
            return _publicKey;
        }

        /// <summary>
        /// Returns a new object on each call; both values stay 0 if parsing stopped before the SDK
        /// words.
        /// </summary>
        public VersionSupport VersionSupport()
        {
            return new VersionSupport(_minSdk, _maxSdk);
        }
        
        public string GetName()
        {
            return "APKv3";
        }
    }



    public class SigAttribute
    {
        private readonly AttrId _id;
        private readonly byte[] _value;

        protected SigAttribute(AttrId id, byte[] value)
        {
            _id = id;
            _value = value;
        }

        public AttrId GetAttrId()
        {
            return _id;
        }

        public byte[] GetAttrValue()
        {
            return _value;
        }

        /// <summary>
        /// Chooses the subclass by attribute id; any other id becomes a plain SigAttribute that
        /// holds the raw value.
        /// </summary>
        public static SigAttribute Parse(Attr x)
        {
            switch (x.id)
            {
                case AttrId.PROOF_OF_ROTATION:
                    return new ProofOfRotationAttribute(x.id, x.value);
                case AttrId.ROTATION_MIN_SDK_VERSION:
                    return new RotMinSdkAttribute(x.id, x.value);
                default:
                    return new SigAttribute(x.id, x.value);
            }
        }
    }

    public class PORSignedData
    {
        public byte[] Data;
        public Certificate Cert;
        public uint Algo;

        /// <summary>
        /// Expects a 32-bit certificate length, the certificate bytes and a 32-bit algorithm id
        /// that ends the buffer exactly. Data is always set, but Cert stays null and Algo stays 0
        /// unless the whole layout matches.
        /// </summary>
        public PORSignedData(byte[] value)
        {
            Data = value;
            using (var brPorSignedData = new BinaryReader(new MemoryStream(value)))
            {
                var certLength = (int)brPorSignedData.ReadUInt32();
                
                // A length above int.MaxValue turns negative in the cast and is rejected here, as
                // is any length that runs past the buffer.
                if (certLength < 0 || certLength + brPorSignedData.BaseStream.Position > value.Length)
                    return;
                
                var cert = new Certificate(brPorSignedData.ReadBytes(certLength));
                var algo = brPorSignedData.ReadUInt32();

                // Trailing bytes after the algorithm word reject the record, so Cert and Algo are
                // only ever assigned together.
                if (brPorSignedData.BaseStream.Position != value.Length)
                    return;

                Cert = cert;
                Algo = algo;
            }
        }
    }

    public struct PORLevel
    {
        public uint Flags;
        public byte[] signedDataBytes;
        public Signature.AlgoHash Signature;

        public PORSignedData GetSignedData()
        {
            return new PORSignedData(signedDataBytes);
        }
    }

    public class RotMinSdkAttribute : SigAttribute
    {
        public readonly uint MinSdk;

        public RotMinSdkAttribute(AttrId id, byte[] value) : base(id, value)
        {
            using (var br = new BinaryReader(new MemoryStream(value)))
            {
                // Reads the first four bytes as a little-endian value; a shorter value throws
                // EndOfStreamException, and extra bytes are ignored.
                MinSdk = br.ReadUInt32();
            }
        }
    }
}
