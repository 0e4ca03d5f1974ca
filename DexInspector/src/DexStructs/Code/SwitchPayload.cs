namespace DexInspector.DexStructs.Code {
  /// <summary>
  /// A decoded packed- or sparse-switch payload. Targets are branch offsets in 16-bit code units,
  /// counted from the switch instruction; Keys[i] is the case value of Targets[i].
  /// </summary>
  public class SwitchPayload {
    public readonly bool IsPacked;
    public readonly int FirstKey;
    public readonly int[] Keys;
    public readonly int[] Targets;

    /// <summary>
    /// packed-switch-payload: the keys run on from firstKey.
    /// </summary>
    public SwitchPayload(int firstKey, int[] targets) {
      IsPacked = true;
      FirstKey = firstKey;
      Targets = targets;
      Keys = new int[targets.Length];
      for (int i = 0; i < targets.Length; i++) {
        Keys[i] = firstKey + i;
      }
    }

    /// <summary>
    /// sparse-switch-payload.
    /// </summary>
    public SwitchPayload(int[] targets, int[] keys) {
      IsPacked = false;
      Targets = targets;
      Keys = keys;
    }
  }
}
