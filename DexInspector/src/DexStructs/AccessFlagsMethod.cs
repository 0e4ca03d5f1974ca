/*
 * Method access_flags bits, combined with bitwise OR.
 */
using System;

namespace DexInspector.DexStructs {
  /// <summary>
  /// access_flags bits of an encoded method.
  /// </summary>
  [Flags]
  public enum AccessFlagsMethod : uint {
    Public = 0x1,
    Private = 0x2,
    Protected = 0x4,
    Static = 0x8,
    Final = 0x10,
    Synchronized = 0x20,
    Bridge = 0x40,
    Varargs = 0x80,
    Native = 0x100,
    Abstract = 0x400,
    Strict = 0x800,
    Synthetic = 0x1000,
    /// <summary>
    /// These two lie above the low 16 bits, where all the other flags here sit.
    /// </summary>
    Constructor = 0x10000,
    DeclaredSynchronized = 0x20000,
  }
}
