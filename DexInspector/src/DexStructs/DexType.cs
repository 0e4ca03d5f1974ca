using System.Text;

namespace DexInspector.DexStructs {
  /// <summary>
  /// TypeStringId is used as a string index directly by Name, even though the constructor argument
  /// is named typeIdx.
  /// </summary>
  public class DexType {
    public readonly DexFile Dex;
    public readonly uint TypeStringId;

    public string Name => Dex.GetString(TypeStringId);

    public DexType(DexFile dex, uint typeIdx) {
      Dex = dex;
      TypeStringId = typeIdx;
    }

    public override string ToString() {
      return Name;
    }
  }
}
