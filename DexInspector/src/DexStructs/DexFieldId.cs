using System;
using System.Text;

namespace DexInspector.DexStructs {
  /// <summary>
  /// A field reference given as indices into the type and string tables; names resolve on each
  /// access.
  /// </summary>
  public class DexFieldId {
    public readonly DexFile Dex;
    public readonly uint ClassIdx;
    public readonly uint TypeIdx;
    public readonly uint NameIdx;

    public DexType Class => Dex.GetType(ClassIdx);
    public DexType Type => Dex.GetType(TypeIdx);
    public string Name => Dex.GetString(NameIdx);

    internal DexFieldId(DexFile dex, uint classIdx, uint typeIdx, uint nameIdx) {
      Dex = dex;
      ClassIdx = classIdx;
      TypeIdx = typeIdx;
      NameIdx = nameIdx;
    }

    public override string ToString() {
      // Prints the class, the name and then the type, with a colon only before the type.
      return $"{Class}{Name}:{Type}";
    }
  }
}
