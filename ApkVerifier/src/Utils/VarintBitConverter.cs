using System.Collections.Generic;

namespace ApkVerifier.Utils
{
    /// <summary>
    /// Unsigned LEB128 varints, as protobuf writes them: seven bits per byte, low bits first, the
    /// high bit set on every byte but the last.
    /// </summary>
    public static class VarintBitConverter
    {
        /// <summary>
        /// Decodes the varint at the start of bytes; bytes after its last byte are ignored. When the
        /// input ends before a byte without the high bit, the bits read so far are returned.
        /// </summary>
        public static uint ToUInt32(byte[] bytes)
        {
            uint value = 0;
            for (var i = 0; i < bytes.Length && i < 5; i++)
            {
                value |= (uint)(bytes[i] & 0x7F) << (7 * i);
                if ((bytes[i] & 0x80) == 0)
                    break;
            }

            return value;
        }

        public static byte[] GetVarintBytes(uint value)
        {
            var result = new List<byte>(5);
            while (value >= 0x80)
            {
                result.Add((byte)(value | 0x80));
                value >>= 7;
            }
            result.Add((byte)value);
            return result.ToArray();
        }
    }
}
