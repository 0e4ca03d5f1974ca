namespace DexInspector.DexStructs {
  /// <summary>
  /// An encoded_field of class_data; FieldId is the absolute field index, summed up from the
  /// stored differences while loading.
  /// </summary>
  internal struct EncodedField {
    public uint FieldId;
    public uint Access;
  }
}
