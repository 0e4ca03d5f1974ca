/*
 * Extension methods reading 32-bit unsigned integers from a BinaryReader into a new array or a
 * caller-supplied span.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ManifestNet {
	static class BinaryReaderExt {
		public static uint[] ReadUInts32(this BinaryReader thiz, int count)
		{
			var val = thiz.ReadBytes(4 * count);
			// Integer division drops a trailing partial value, so a short read yields fewer than
			// count entries.
			var res = new uint[val.Length / 4];
			for (int i = 0; i < res.Length; i++)
				res[i] = BitConverter.ToUInt32(val, i * 4);
			return res;
		}

		public static ReadOnlySpan<uint> ReadUInts32(this BinaryReader thiz, Span<uint> uints)
		{
			var bytes = MemoryMarshal.Cast<uint, byte>(uints);
			var res = thiz.Read(bytes);
			// Trims to the whole values actually read, e.g. 10 bytes read gives 2.
			uints = uints.Slice(0, res / 4);
			for (int i = 0; i < uints.Length; i++)
				uints[i] = BitConverter.ToUInt32(bytes.Slice(i * 4));
			return uints;
		}
	}
}
