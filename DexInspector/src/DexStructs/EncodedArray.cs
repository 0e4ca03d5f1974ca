/*
 * Raw encoded value records plus a tree of decoded values. A plain value holds its type, and an
 * annotation element adds a name index. An array holds child values, and an annotation is an array
 * tagged with a type index.
 */
using DexInspector.DexStructs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DexInspector.DexStructs {
  public struct EncodedValue {
    public EncodedValueType Type;
    public ulong Value;
    public long Offset;
    public uint AnnotationNameIdx;
    public uint AnnotationTypeIdx;
    /// <summary>
    /// uint.MaxValue in AnnotationTypeIdx marks a value that is not an annotation.
    /// </summary>
    public bool IsAnnotation => AnnotationTypeIdx != uint.MaxValue;
  }

  public class DecodedValue {
    public readonly EncodedValueType Type;
    public readonly ulong Value;

    public DecodedValue(EncodedValueType type, ulong value) {
      Type = type;
      Value = value;
    }

    public override string ToString() {
      // Value prints in hex with at least four digits.
      return $"{Type}: {Value:x4}";
    }
  }

  public class DecodedAnnotationElement : DecodedValue {
    public readonly uint AnnNameIdx;

    public DecodedAnnotationElement(EncodedValueType type, ulong value, uint annName) : base(type, value) {
      AnnNameIdx = annName;
    }
  }

  public class DecodedArrayValue : DecodedValue {
    public readonly List<DecodedValue> Data = new List<DecodedValue>();

    public DecodedArrayValue(EncodedValueType type, ulong value) : base(type, value) {
    }
  }

  public class DecodedAnnotation : DecodedArrayValue {
    public readonly uint AnnTypeIdx;
    /// <summary>
    /// Casts every child, so any entry in Data that is not a DecodedAnnotationElement throws when
    /// enumerated.
    /// </summary>
    public IEnumerable<DecodedAnnotationElement> Annotations => Data.Cast<DecodedAnnotationElement>();

    public DecodedAnnotation(EncodedValueType type, ulong value, uint annType) : base(type, value) {
      AnnTypeIdx = annType;
    }
  }
}
