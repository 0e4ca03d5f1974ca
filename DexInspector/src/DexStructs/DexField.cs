/*
 * Wraps one encoded field of a class, keeping its field index, access flags and whether it is
 * static, and resolves the full field id through Dex on each Id access.
 */
namespace DexInspector.DexStructs {
  public class DexField {
    public readonly DexFile Dex;
    public readonly bool Static;
    public readonly AccessFlagsField Access;

    private readonly uint FieldId;
    public DexFieldId Id => Dex.GetFieldId(FieldId);

    internal DexField(DexFile dex, bool stat, EncodedField spec) {
      Dex = dex;
      Static = stat;
      FieldId = spec.FieldId;
      Access = (AccessFlagsField)spec.Access;
    }

    public override string ToString() {
      return $"{Id}";
    }
  }
}
