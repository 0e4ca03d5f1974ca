/*
 * Holds the raw bytes of a fill-array-data payload and reads them as fixed-width elements, passing
 * each number through the BSwapper to fix byte order.
 */
using ParsersStub;
using System;
using System.Collections.Generic;

namespace DexInspector.DexStructs.Code {
  public class FillArrPayload {
    BSwapper Swap;
    public readonly int Width;
    public readonly int Count;
    byte[] Content;

    public ReadOnlyMemory<byte> Data => Content.AsMemory();
    /// <summary>
    /// Element id starts at byte id * width; e.g. id 3 with width 4 covers bytes 12 to 15.
    /// </summary>
    public ReadOnlyMemory<byte> ElementBytes(int id, int width) => Content.AsMemory(id * width, width);
    public ReadOnlyMemory<byte> ElementBytes(int id) => ElementBytes(id, Width);
    public byte Byte(int id) => ElementBytes(id).Span[0];
    public short Short(int id) => (short)Swap.Bswap(BitConverter.ToUInt16(ElementBytes(id).Span));
    public int Int(int id) => (int)Swap.Bswap(BitConverter.ToUInt32(ElementBytes(id).Span));
    public long Long(int id) => (long)Swap.Bswap(BitConverter.ToUInt64(ElementBytes(id).Span));

    /// <summary>
    /// Single bytes come back as 0 to 255, while 2, 4 and 8 byte elements are cast to signed types
    /// first, so 0xFFFF becomes -1.
    /// </summary>
    public long GetItem(int id) {
      switch (Width) {
        case 1:
          return Byte(id);
        case 2:
          return Short(id);
        case 4:
          return Int(id);
        case 8:
          return Long(id);
        default:
          throw new NotImplementedException($"Element width {Width} is not supported");
      }
    }

    public IEnumerable<long> Items {
      get {
        for (int i = 0; i < Count; i++) {
          yield return GetItem(i);
        }
      }
    }

    internal FillArrPayload(BSwapper swap, int width, byte[] content) {
      Swap = swap;
      Width = width;
      Content = content;
      // Trailing bytes that don't fill a whole element are left out, e.g. 10 bytes of width 4 give
      // Count 2; width 0 gives 0.
      Count = Width == 0 ? 0 : content.Length / Width;
    }

    public override string ToString() {
      return $"fill-array-data ({Count} items, {Width}b each)";
    }
  }
}
