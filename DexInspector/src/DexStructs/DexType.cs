using System.Text;

namespace DexInspector.DexStructs {
  /// <summary>
  /// TypeStringId is the string index of the type descriptor, which Name looks up on each access.
  /// </summary>
  public class DexType {
    public readonly DexFile Dex;
    public readonly uint TypeStringId;

    public string Name => Dex.GetString(TypeStringId);

    public DexType(DexFile dex, uint typeStringId) {
      Dex = dex;
      TypeStringId = typeStringId;
    }

    public override string ToString() {
      return Name;
    }
  }
}
