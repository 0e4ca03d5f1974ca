using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ParsersStub
{
    /// <summary>
    /// BinaryReader extensions. Not ManifestNet.BinaryReaderExt (internal, only ReadUInts32); both
    /// coexist because extension calls resolve through `using ParsersStub`.
    /// </summary>
    public static class BinaryReaderExt
    {
        /// <summary>
        /// Reads one T in host byte order from the first Marshal.SizeOf<T>() bytes; the span may be
        /// longer. Throws if it is shorter. Called statically with byte[] and as an extension on
        /// Span<byte>. A Span<byte> overload is required under LangVersion 12: a ReadOnlySpan-only
        /// extension does not bind to Span<byte> receivers before C# 14 (CS1929).
        /// </summary>
        public static T UnmarshallFast<T>(this Span<byte> data) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            if (data.Length < size)
                throw new ArgumentException($"{data.Length} bytes, {typeof(T).Name} needs {size}", nameof(data));
            // The standard structs read here are blittable. For a T that holds references,
            // MemoryMarshal.Read throws; pin the data and use Marshal.PtrToStructure<T> instead.
            return MemoryMarshal.Read<T>(data);
        }

        /// <summary>
        /// Reads exactly Marshal.SizeOf<T>() bytes (callers size and seek with Marshal.SizeOf) and unmarshals
        /// them in host order without swapping. Throws EndOfStreamException when the data is short.
        /// </summary>
        public static T ReadStructFast<T>(this BinaryReader reader) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            byte[] raw = reader.ReadBytes(size);
            if (raw.Length < size)
                throw new EndOfStreamException();
            return raw.AsSpan().UnmarshallFast<T>();
        }

        /// <summary>
        /// Fills the span with raw elements in host order and returns the number of whole elements read,
        /// which is less than items.Length when the data is short.
        /// </summary>
        public static int ReadArray<T>(this BinaryReader reader, Span<T> items) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(items);
            int total = 0;
            while (total < bytes.Length)
            {
                int n = reader.Read(bytes.Slice(total));
                if (n == 0)
                    break;
                total += n;
            }
            return total / Unsafe.SizeOf<T>();
        }
    }
}
