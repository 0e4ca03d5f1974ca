/*
 * Wraps one encoded method of a class. Code loads the code item through Dex.LoadCode on first
 * access and caches it, but a null result is requested again on each access.
 */
namespace DexInspector.DexStructs {
  public class DexMethod {
    public readonly DexFile Dex;
    public readonly bool Virtual;
    public readonly AccessFlagsMethod Access;

    private readonly uint MethodId;
    internal readonly uint CodeOffs;
    private DexCode CodeCache;

    public DexCode Code => CodeCache ?? (CodeCache = Dex.LoadCode(this));
    public DexMethodId Id => Dex.GetMethodId(MethodId);

    internal DexMethod(DexFile dex, bool virt, EncodedMethod spec) {
      Dex = dex;
      Virtual = virt;
      MethodId = spec.MethodId;
      Access = (AccessFlagsMethod)spec.Access;
      CodeOffs = spec.CodeOffs;
    }

    public override string ToString() {
      return $"{Id}";
    }
  }
}
