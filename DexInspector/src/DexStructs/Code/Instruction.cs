/*
 * Decoded instruction holding the opcode, register operands and one argument whose meaning ArgType
 * selects. Each typed Ref property exposes Arg only for its own ArgType. The DexFile overloads
 * resolve it to a string, type, field or method for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DexInspector.DexStructs.Code {

  public struct Instruction {
    public Bytecode Code;
    public bool Optimized;
    public long Arg;
    public InsnArgType ArgType;
    public int RegCnt;
    internal int[] RegsArr;
    internal int RegStart;

    /// <summary>
    /// Branch targets are doubled into a byte offset, e.g. Arg -3 becomes -6.
    /// </summary>
    public long? CodeRef => (ArgType == InsnArgType.Branch) ? (long?)(Arg * 2) : null;
    public uint? StringRef => (ArgType == InsnArgType.String) ? (uint?)Arg : null;
    public uint? TypeRef => (ArgType == InsnArgType.Type) ? (uint?)Arg : null;
    public uint? FieldRef => (ArgType == InsnArgType.Field) ? (uint?)Arg : null;
    public uint? MethodRef => (ArgType == InsnArgType.Method) ? (uint?)Arg : null;

    public string String(DexFile dex) => dex.GetString(StringRef ?? uint.MaxValue);
    public DexType Type(DexFile dex) => dex.GetType(TypeRef ?? uint.MaxValue);
    public DexFieldId Field(DexFile dex) => dex.GetFieldId(FieldRef ?? uint.MaxValue);
    public DexMethodId Method(DexFile dex) => dex.GetMethodId(MethodRef ?? uint.MaxValue);

    /// <summary>
    /// Registers come from RegsArr when set and otherwise form a run from RegStart, e.g. RegStart 4
    /// with RegCnt 3 gives 4, 5, 6; ids at or past RegCnt return -1.
    /// </summary>
    public int Reg(int id) {
      if (id < RegCnt) {
        return RegsArr?[id] ?? RegStart + id;
      }
      return -1;
    }

    public IEnumerable<int> Regs {
      get {
        for (int i = 0; i < RegCnt; i++) {
          yield return Reg(i);
        }
      }
    }

    public string ArgToString(DexFile dex) {
      switch (ArgType) {
        case InsnArgType.None:
          return "";
        case InsnArgType.Const:
          return $"{Arg}";
        case InsnArgType.Branch:
          // E.g. Arg -3 prints -@0006 and Arg 5 prints +@000a.
          return $"{(Arg >= 0 ? "+" : "-")}@{Math.Abs(Arg * 2):x4}";
        case InsnArgType.String:
          return $"\"" + String(dex) + "\"";
        case InsnArgType.Type:
          return $"{Type(dex)}";
        case InsnArgType.Field:
          return $"{Field(dex)}";
        case InsnArgType.Method:
          return $"{Method(dex)}";
        default:
          return "";
      }
    }

    public override string ToString() {
      // Falls back to the opcode in hex when GetName has no name, and prints Arg raw, unlike
      // FormatWith, which resolves it through the file.
      return $"{InstructionReader.GetName(Code) ?? ((ushort)Code).ToString("x2")} {string.Join(", ", Regs.Select(x => $"r{x}"))}, {Arg}";
    }

    public string FormatWith(DexFile dex) {
      return $"{InstructionReader.GetName(Code) ?? ((ushort)Code).ToString("x2")} {string.Join(", ", Regs.Select(x => $"r{x}"))}, {ArgToString(dex)}";
    }
  }
}
