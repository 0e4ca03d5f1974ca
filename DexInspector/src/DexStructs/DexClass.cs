/*
 * One class definition of a dex file: its type, superclass, source, interface and annotation
 * indices plus its fields and methods. The constructor wraps the encoded fields and methods, and
 * the type properties resolve indices through Dex on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DexInspector.DexStructs {
  public class DexClass {
    public readonly DexFile Dex;
    public readonly uint TypeId;
    public readonly AccessFlagsClass Access;
    public readonly uint SuperId;
    public readonly uint SourceId;
    public readonly uint AnnotOff;
    private readonly ushort[] Ifaces;
    public readonly uint StaticOff;

    public readonly DexField[] SFields;
    public readonly DexField[] IFields;
    public readonly DexMethod[] DMethods;
    public readonly DexMethod[] VMethods;

    /// <summary>
    /// Each enumeration resolves every interface index again through Dex.
    /// </summary>
    public IEnumerable<DexType> Interfaces => Ifaces.Select(x => Dex.GetType(x));
    /// <summary>
    /// Static fields come before instance fields, and direct methods come before virtual ones.
    /// </summary>
    public IEnumerable<DexField> Fields => SFields.Concat(IFields);
    public IEnumerable<DexMethod> Methods => DMethods.Concat(VMethods);

    public DexType Type => Dex.GetType(TypeId);
    public DexType Super => Dex.GetType(SuperId);

    /// <summary>
    /// Decodes the static values stored at StaticOff, passing the recursive flag on to ParseValues.
    /// </summary>
    public DecodedArrayValue GetStatics(bool recursive) {
      return Dex.ParseValues(StaticOff, recursive);
    }

    internal DexClass(DexFile di, uint typeId, uint access, uint sid, uint srcId, uint annotOff, ushort[] iface, uint statics, EncodedField[] sfl, EncodedField[] ifl, EncodedMethod[] dm, EncodedMethod[] vm) {
      Dex = di;
      TypeId = typeId;
      Access = (AccessFlagsClass)access;
      SuperId = sid;
      SourceId = srcId;
      AnnotOff = annotOff;
      Ifaces = iface;
      StaticOff = statics;
      // Static fields get Static true and instance fields false; below, direct methods get Virtual
      // false and virtual methods true.
      SFields = new DexField[sfl.Length];
      for (int i = 0; i < sfl.Length; i++) {
        SFields[i] = new DexField(Dex, true, sfl[i]);
      }
      IFields = new DexField[ifl.Length];
      for (int i = 0; i < ifl.Length; i++) {
        IFields[i] = new DexField(Dex, false, ifl[i]);
      }
      DMethods = new DexMethod[dm.Length];
      for (int i = 0; i < dm.Length; i++) {
        DMethods[i] = new DexMethod(Dex, false, dm[i]);
      }
      VMethods = new DexMethod[vm.Length];
      for (int i = 0; i < vm.Length; i++) {
        VMethods[i] = new DexMethod(Dex, true, vm[i]);
      }
    }

    public override string ToString() {
      return $"{Type}";
    }
  }
}
