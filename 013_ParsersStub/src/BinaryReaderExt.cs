using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ParsersStub
{
    /// BinaryReader extensions. Not ManifestNet.BinaryReaderExt (012_ManifestNet/src/BinaryReaderExt.cs,
    /// internal, only ReadUInts32); both coexist because extension calls resolve through `using ParsersStub`.
    public static class BinaryReaderExt
    {
        /// Reads one T in host byte order from the first Marshal.SizeOf<T>() bytes; the span may be
        /// longer (ElfFile.cs:56 reads Elf_Ident from the whole header). Throws if it is shorter.
        /// Static form with byte[] (ElfFile.cs) and extension form on Span<byte> (MachoSignature.cs:247,284,
        /// ApkParser.cs:79). A Span<byte> overload is required under LangVersion 12: a ReadOnlySpan-only
        /// extension does not bind to Span<byte> receivers before C# 14 (CS1929).
        public static T UnmarshallFast<T>(this Span<byte> data) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            if (data.Length < size)
                throw new ArgumentException($"{data.Length} bytes, {typeof(T).Name} needs {size}", nameof(data));
            // The standard structs read here are blittable. For a T that holds references,
            // MemoryMarshal.Read throws; pin the data and use Marshal.PtrToStructure<T> instead.
            return MemoryMarshal.Read<T>(data);
        }

        /// Reads exactly Marshal.SizeOf<T>() bytes (callers size and seek with Marshal.SizeOf) and unmarshals
        /// them in host order without swapping. Throws EndOfStreamException when the data is short.
        public static T ReadStructFast<T>(this BinaryReader reader) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            byte[] raw = reader.ReadBytes(size);
            if (raw.Length < size)
                throw new EndOfStreamException();
            return raw.AsSpan().UnmarshallFast<T>();
        }

        /// Fills the span with raw elements in host order and returns the number of whole elements read
        /// (MachoFile.cs:713,759,790 throw IOException when it is less than items.Length).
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
