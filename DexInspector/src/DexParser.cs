/*
 * Recognizes a dex file by its header and, when the magic, version and endian tag all match, opens
 * it as a DexFile with the matching byte order and version; otherwise TryLoad returns null.
 */
using ParsersStub;
using System.IO;
using System.Text;

namespace DexInspector {
  public class DexParser : FormatParser {
    private bool VersionSupported(int v) {
      return v >= 35 && v <= 41;
    }

    /// <summary>
    /// Defaults leaveOpen to true.
    /// </summary>
    public DexFile LoadFromStream(Stream file) {
      return LoadFromStream(file, true);
    }

    public new DexFile LoadFromStream(Stream file, bool leaveOpen) {
      return base.LoadFromStream(file, leaveOpen) as DexFile;
    }

    protected override DexFile TryLoad(BinaryReader reader, bool leaveOpen) {
      bool sw = false;
      bool validMagic = false;
      int ver = 0;

      if (reader.BaseStream.Length <= 48) {
        return null;
      }

      reader.BaseStream.Seek(0, SeekOrigin.Begin);
      var magic = reader.ReadBytes(4);
      if (magic[0] == 'd' && magic[1] == 'e' && magic[2] == 'x' && magic[3] == '\n') {
        var version = reader.ReadBytes(4);
        // The version is three ASCII digits followed by a zero byte, e.g. "038" gives 38, and only
        // 35 to 41 are accepted.
        if (version[3] == 0 && int.TryParse(Encoding.UTF8.GetString(version, 0, 3), out ver) && VersionSupported(ver)) {
          if (reader.BaseStream.Seek(40, SeekOrigin.Begin) != 40) {
            throw new IOException();
          }
          var endianTag = reader.ReadBytes(4);
          // Bytes 78 56 34 12 leave sw false, while 12 34 56 78 set sw, telling DexFile to swap
          // byte order; any other tag leaves validMagic false.
          switch (endianTag[0]) {
            case 0x12:
              sw = true;
              validMagic = endianTag[1] == 0x34 && endianTag[2] == 0x56 && endianTag[3] == 0x78;
              break;
            case 0x78:
              sw = false;
              validMagic = endianTag[1] == 0x56 && endianTag[2] == 0x34 && endianTag[3] == 0x12;
              break;
          }
        }
      }
      // Rewinds to the start whether or not the header matched, so DexFile reads from offset 0.
      reader.BaseStream.Seek(0, SeekOrigin.Begin);
      if (!validMagic) {
        return null;
      }

      return new DexFile(reader.BaseStream, sw, ver, leaveOpen);
    }
  }
}
