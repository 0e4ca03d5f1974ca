/*
 * Error carrying a DexError code, which is also used as the message, and whether it is fatal.
 */
using System;

namespace DexInspector.DexStructs {
  public class DexException : Exception {
    public readonly bool Fatal;
    public readonly DexError EC;

    public DexException(DexError ec, bool fatal) : base(ec.ToString()) {
      EC = ec;
      Fatal = fatal;
    }
  }
}
