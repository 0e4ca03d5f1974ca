/*
 * Holds an instruction's length and mnemonic name as a plain value pair.
 */
using ParsersStub;
using System.Buffers.Binary;
using static DexInspector.DexStructs.Code.InstructionReader;

namespace DexInspector.DexStructs.Code {
  struct DexInsnInfo {
    public int Length;
    public string Name;

    public DexInsnInfo(int length, string name) {
      Length = length;
      Name = name;
    }
  }
}
