/*
 * Holds a method's code header values and the byte range of its instructions within the dex file.
 * ReadBytes reads that range out of the file on each call, and GetBytecode opens a new
 * InstructionReader over it with the file's byte-order swapper.
 */
using System.Text;

namespace DexInspector.DexStructs {
  public class DexCode {
    public readonly DexMethod Method;
    public readonly ushort RegSize;
    public readonly ushort InsSize;
    public readonly ushort OutSize;
    public readonly ushort TrySize;
    public readonly uint InsnSize;
    public readonly uint DebugOff;
    public readonly long CodeStart;
    public readonly long TryStart;
    public readonly int CodeLength;

    public byte[] ReadBytes() {
      return Method.Dex.GetBytes(CodeStart, CodeLength);
    }

    /// <summary>
    /// Takes debugOff before insnSize and codeLength before tryStart, unlike the field order, so
    /// callers must pass them in this order.
    /// </summary>
    internal DexCode(DexMethod method, ushort regSize, ushort insSize, ushort outSize, ushort trySize, uint debugOff, uint insnSize, long codeStart, int codeLength, long tryStart) {
      Method = method;
      RegSize = regSize;
      InsSize = insSize;
      OutSize = outSize;
      TrySize = trySize;
      DebugOff = debugOff;
      InsnSize = insnSize;
      CodeStart = codeStart;
      CodeLength = codeLength;
      TryStart = tryStart;
    }

    public Code.InstructionReader GetBytecode() {
      return new Code.InstructionReader(Method.Dex, Method.Dex.Swap, CodeStart, CodeLength);
    }
  }
}
