/*
 * Method prototype holding the shorty, return type and parameter type indices.
 */
using System.Linq;
using System.Text;

namespace DexInspector.DexStructs {
  public class DexProto {
    public readonly DexFile Dex;
    public readonly uint ShortyIdx;
    public readonly uint RetTypeIdx;
    private readonly ushort[] ParamsList;
    private DexType[] ParamsCache = null;

    public string Shorty => Dex.GetString(ShortyIdx);
    public DexType RetType => Dex.GetType(RetTypeIdx);
    /// <summary>
    /// Parameter types are resolved once on first access and then cached.
    /// </summary>
    public DexType[] Params => ParamsCache ?? (ParamsCache = ParamsList.Select(x => Dex.GetType(x)).ToArray());

    internal DexProto(DexFile dex, uint shortyIdx, uint retTypeIdx, ushort[] par) {
      Dex = dex;
      ShortyIdx = shortyIdx;
      RetTypeIdx = retTypeIdx;
      ParamsList = par;
      ParamsCache = null;
    }

    public override string ToString() {
      return $"({string.Join("", Params.Select(x => x?.Name))}){RetType?.Name}";
    }
  }
}
