/*
 * Indexed list of the dex strings, each stored as a byte offset and length and decoded from UTF-8
 * on first request. Decoded strings are cached, and the whole cache is dropped once adding a
 * string would push the summed byte length past DexSize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace DexInspector.DexStructs {
  public class StringPool : IReadOnlyList<string> {
    private DexFile Owner;
    public readonly (int Offset, int Length)[] DexStrings;
    private string[] dexStringCache;
    /// <summary>
    /// Reused read buffer that grows to fit the largest string read and is overwritten by the next
    /// read.
    /// </summary>
    private byte[] Buf = new byte[512];
    private long cacheSize;

    public StringPool(DexFile owner, int count) {
      Owner = owner;
      DexStrings = new (int, int)[count];
      dexStringCache = new string[count];
      cacheSize = 0;
    }

    /// <summary>
    /// Clears any cached text so the next GetString decodes the new range.
    /// </summary>
    public void SetString(int id, int start, int length) {
      DexStrings[id] = (start, length);
      dexStringCache[id] = null;
    }

    ReadOnlySpan<byte> ReadStrBytes(long offset, int count) {
      if (Buf.Length < count) {
        Buf = new byte[count];
      }
      return Owner.GetBytes(offset, Buf.AsSpan(0, count));
    }

    public string GetString(int id) {
      if (id < 0 || id >= DexStrings.Length) {
        return null;
      }
      if (dexStringCache[id] == null) {
        var size = DexStrings[id].Item2;
        // E.g. DexSize 1000, cacheSize 900 and a 200-byte string: the cache is replaced by an
        // empty one before this string is added.
        if (cacheSize + size > Owner.DexSize) {
          dexStringCache = new string[DexStrings.Length];
          cacheSize = 0;
        }
        var bts = ReadStrBytes(DexStrings[id].Item1, size);
        dexStringCache[id] = Encoding.UTF8.GetString(bts);
        cacheSize += size;
      }
      return dexStringCache[id];
    }

    /// <summary>
    /// Decodes without caching and returns -1 for an index out of range.
    /// </summary>
    public int GetCharCount(int id) {
      if (id < 0 || id >= DexStrings.Length) {
        return -1;
      }
      var bts = ReadStrBytes(DexStrings[id].Item1, DexStrings[id].Item2);
      return Encoding.UTF8.GetCharCount(bts);
    }

    public string this[int index] => GetString(index);
    /// <summary>
    /// Indices above int.MaxValue turn negative in the cast and yield null.
    /// </summary>
    public string this[uint index] => GetString((int)index);

    public int Count => DexStrings.Length;

    public IEnumerator<string> GetEnumerator() {
      for (int i = 0; i < DexStrings.Length; i++) {
        yield return GetString(i);
      }
    }
    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }
  }
}
