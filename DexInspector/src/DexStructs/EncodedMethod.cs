namespace DexInspector.DexStructs {
  /// <summary>
  /// An encoded_method of class_data; MethodId is the absolute method index, summed up from the
  /// stored differences while loading. CodeOffs 0 means no code item (abstract or native).
  /// </summary>
  internal struct EncodedMethod {
    public uint MethodId;
    public uint Access;
    public uint CodeOffs;
  }
}
