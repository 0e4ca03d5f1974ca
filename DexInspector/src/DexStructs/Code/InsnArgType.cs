namespace DexInspector.DexStructs.Code {
  /// <summary>
  /// What Instruction.Arg holds, and so which reference accessor gives a value.
  /// </summary>
  public enum InsnArgType {
    None,
    Const,
    Branch,
    String,
    Type,
    Field,
    Method,
  }
}
