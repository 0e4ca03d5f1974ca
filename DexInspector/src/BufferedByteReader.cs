/*
 * Reads bytes, 16- and 32-bit values and ULEB128 numbers from a stream through a 1024-byte window
 * that is refilled from the file whenever a read runs past its end. StartFrom moves the read
 * position to an absolute offset and reuses the window when that offset already lies inside it.
 * SkipStringLength and FindStringEnd then scan forward from there and report absolute offsets. The
 * absolute position is tracked as ScratchStart plus ScratchPos.
 */
using DexInspector.DexStructs;
using DexInspector.DexStructs.Code;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;

namespace DexInspector {
  internal class BufferedByteReader {
    private byte[] Scratch = new byte[1024];
    private BinaryReader Reader;
    private long FileSize;
    /// <summary>
    /// File offset of Scratch[0]; ScratchPos indexes the next unread byte and ScratchSize counts
    /// the valid bytes in the window.
    /// </summary>
    int ScratchStart = 0;
    int ScratchPos = 0;
    int ScratchSize = 0;

    public BufferedByteReader(BinaryReader br, long size) {
      Reader = br;
      FileSize = size;
    }

    /// <summary>
    /// Seeks to the absolute offset, refills the window from there and rewinds ScratchPos; returns
    /// the number of bytes read, which is 0 at end of file.
    /// </summary>
    int ReadScratch(int offset) {
      ScratchStart = offset;
      if (Reader.BaseStream.Seek(ScratchStart, SeekOrigin.Begin) != ScratchStart) {
        throw new IOException();
      }
      ScratchPos = 0;
      ScratchSize = Reader.BaseStream.Read(Scratch, 0, Scratch.Length);
      return ScratchSize;
    }

    public byte ReadByte() {
      if (ScratchPos >= ScratchSize) {
        if (ReadScratch(ScratchStart + ScratchPos) <= 0) {
          ScratchPos = 0;
          ScratchSize = 0;
          throw new IOException();
        }
      }
      return Scratch[ScratchPos++];
    }

    public ushort ReadUInt16() {
      if (ScratchPos + 2 > ScratchSize) {
        if (ReadScratch(ScratchStart + ScratchPos) <= 0) {
          ScratchPos = 0;
          ScratchSize = 0;
          throw new IOException();
        }
        // After a refill ScratchPos is 0, so this check fails when fewer than 2 bytes remain in
        // the file.
        if (ScratchPos + 2 > ScratchSize) {
          throw new IOException();
        }
      }
      var value = BitConverter.ToUInt16(Scratch, ScratchPos);
      ScratchPos += 2;
      return value;
    }

    public uint ReadUInt32() {
      if (ScratchPos + 4 > ScratchSize) {
        if (ReadScratch(ScratchStart + ScratchPos) <= 0) {
          ScratchPos = 0;
          ScratchSize = 0;
          throw new IOException();
        }
        if (ScratchPos + 4 > ScratchSize) {
          throw new IOException();
        }
      }
      var value = BitConverter.ToUInt32(Scratch, ScratchPos);
      ScratchPos += 4;
      return value;
    }

    /// <summary>
    /// Each byte gives 7 low bits, and a set high bit means another byte follows, up to five bytes;
    /// e.g. 0x80 0x01 gives 0 | 1 &lt;&lt; 7 = 128.
    /// </summary>
    public uint ReadULeb128() {
      uint r = ReadByte();
      if (r > 0x7F) {
        uint c = ReadByte();
        r = (r & 0x7F) | ((c & 0x7F) << 7);
        if (c > 0x7F) {
          c = ReadByte();
          r |= (c & 0x7F) << 14;
          if (c > 0x7F) {
            c = ReadByte();
            r |= (c & 0x7F) << 21;
            if (c > 0x7F) {
              c = ReadByte();
              r |= (c << 28);
            }
          }
        }
      }
      return r;
    }

    public void StartFrom(int strOffs) {
      if (strOffs == 0) {
        throw new IOException();
      }

      // Reload only when the offset lies outside [ScratchStart, ScratchStart + ScratchSize); e.g.
      // start 1000, size 1024 and offset 1500 keep the window and set ScratchPos to 500.
      if (ScratchStart > strOffs || ScratchStart + ScratchSize <= strOffs) {
        if (ReadScratch(strOffs) <= 0) {
          throw new IOException();
        }
      }
      ScratchPos = strOffs - ScratchStart;
    }

    /// <summary>
    /// Skips the ULEB128 length prefix at strOffs, one byte per loop until a byte with a clear high
    /// bit, and returns the absolute offset just after it.
    /// </summary>
    public int SkipStringLength(int strOffs) {
      StartFrom(strOffs);

      while (ScratchStart + ScratchPos < FileSize) {
        if ((ReadByte() & 0x80) == 0) {
          break;
        }
      }

      return ScratchStart + ScratchPos;
    }

    /// <summary>
    /// Returns the absolute offset of the next zero byte, subtracting 1 because ReadByte has
    /// already moved past it, or the current position once the file size is reached.
    /// </summary>
    public int FindStringEnd() {
      while (ScratchStart + ScratchPos < FileSize) {
        if (ReadByte() == 0) {
          return ScratchStart + ScratchPos - 1;
        }
      }
      return ScratchStart + ScratchPos;
    }
  }
}
