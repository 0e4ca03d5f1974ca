/*
 * Method reference made of class, prototype and name indices resolved through Dex on each access;
 * ToString joins them, e.g. LFoo; bar and (I)V give LFoo;bar(I)V.
 */
using System.Text;

namespace DexInspector.DexStructs {
  public class DexMethodId {
    public readonly DexFile Dex;
    public readonly uint ClassIdx;
    public readonly uint ProtoIdx;
    public readonly uint NameIdx;

    public DexType Class => Dex.GetType(ClassIdx);
    public DexProto Proto => Dex.GetProto(ProtoIdx);
    public string Name => Dex.GetString(NameIdx);

    internal DexMethodId(DexFile dex, uint classIdx, uint protoIdx, uint nameIdx) {
      Dex = dex;
      ClassIdx = classIdx;
      ProtoIdx = protoIdx;
      NameIdx = nameIdx;
    }

    public override string ToString() {
      return $"{Class}{Name}{Proto}";
    }
  }
}
