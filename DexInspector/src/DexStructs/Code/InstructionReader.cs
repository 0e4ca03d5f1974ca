/*
 * Walks the Dalvik code units of one method body held in a shared BinaryReader and turns them into
 * raw instruction byte spans and then into decoded Instruction values. A caller loops on IsEnd and
 * calls ReadInsn to copy the next whole instruction into a reused buffer. That instruction's
 * length comes from the static opcode table, or for nop-prefixed payloads from their size fields.
 * The span is then handed to Parse, ParseSwitch or ParseFillArray. PeekShort caches one code unit
 * so callers can look at an opcode first, and Position, Seek and the bounds checks all correct for
 * that cached word. Byte order is handled by the BSwapper, and the reader is borrowed from
 * IUsingReader at construction and returned on Dispose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ParsersStub;

#nullable enable

namespace DexInspector.DexStructs.Code {
	/// <summary>
	/// The BinaryReader is taken from ReaderLock in the constructor with this instance as owner,
	/// and Dispose is the only place that hands it back through Unlock. Every position the class
	/// exposes is a byte offset relative to the start of the code, not a stream offset.
	/// </summary>
	public class InstructionReader : IDisposable {
		/// <summary>
		/// Source of Reader; both LockReader and Unlock are called with this instance as the owner.
		/// </summary>
		private readonly IUsingReader ReaderLock;
		/// <summary>
		/// The underlying stream is positioned in absolute terms, so Start is subtracted wherever a
		/// position is reported to callers.
		/// </summary>
		private readonly BinaryReader Reader;
		/// <summary>
		/// Converts each 16-, 32- and 64-bit value read from the code to the order the decoders
		/// expect; IsBe also chooses which raw byte holds which operand in the byte-split formats
		/// of Parse.
		/// </summary>
		private readonly BSwapper Swap;
		/// <summary>
		/// Absolute stream offset of code byte 0, and the lower bound that Seek enforces.
		/// </summary>
		private long Start;
		/// <summary>
		/// Length of the code in bytes; Seek and ParseInsn refuse to go past Start + CodeLength.
		/// </summary>
		private long CodeLength;
		/// <summary>
		/// First code unit of the next instruction, already read from the stream and swapped, or
		/// null. While it is set the stream stands 2 bytes past the instruction start, which
		/// Position and IsEnd subtract back; every method that moves the stream clears it.
		/// </summary>
		private ushort? Peeked;
		/// <summary>
		/// Low byte of Peeked, which is the opcode byte for ordinary instructions and zero for nop
		/// and the nop-prefixed payload forms.
		/// </summary>
		private byte PeekCodeLo;
		/// <summary>
		/// Reused copy target for ReadInsn; it starts at LongestInsn bytes, grows only for payloads
		/// larger than that, and keeps its larger size afterwards.
		/// </summary>
		private byte[] InsnBuf;
		/// <summary>
		/// Largest Length in the opcode table, set by the static constructor.
		/// </summary>
		private static int LongestInsn;
		/// <summary>
		/// True once the next instruction would begin at or past the code length; a peeked but
		/// unconsumed word is not counted as read.
		/// </summary>
		public bool IsEnd => Position >= CodeLength;
		/// <summary>
		/// Shared register buffer that Parse points every fixed-register Instruction at, so
		/// decoding another instruction overwrites the registers of the one before; five slots
		/// cover the widest non-range form.
		/// </summary>
		private int[] RegsArr = new int[5];

		/// <summary>
		/// Maps an opcode to its encoded length in bytes and its mnemonic. Ordinary opcodes are
		/// keyed by their single byte, while the payload pseudo-instructions are keyed by the full
		/// 16-bit first word whose low byte is the nop opcode. A length of 0 marks entries whose
		/// size is not fixed here: ParseInsn computes payload sizes itself and rejects breakpoint,
		/// just as it rejects any opcode absent from the table.
		/// </summary>
		private static Dictionary<ushort, DexInsnInfo> Instructions =
			new Dictionary<ushort, DexInsnInfo>() {
				{0x0000, new DexInsnInfo(0x2, "nop")},
				{0x0100, new DexInsnInfo(0x0, "packed-switch-payload")},
				{0x0200, new DexInsnInfo(0x0, "sparse-switch-payload")},
				{0x0300, new DexInsnInfo(0x0, "fill-array-data-payload")},
				{0x01,   new DexInsnInfo(0x2, "move")},
				{0x02,   new DexInsnInfo(0x4, "move/from16")},
				{0x03,   new DexInsnInfo(0x6, "move/16")},
				{0x04,   new DexInsnInfo(0x2, "move-wide")},
				{0x05,   new DexInsnInfo(0x4, "move-wide/from16")},
				{0x06,   new DexInsnInfo(0x6, "move-wide/16")},
				{0x07,   new DexInsnInfo(0x2, "move-object")},
				{0x08,   new DexInsnInfo(0x4, "move-object/from16")},
				{0x09,   new DexInsnInfo(0x6, "move-object/16")},
				{0x0A,   new DexInsnInfo(0x2, "move-result")},
				{0x0B,   new DexInsnInfo(0x2, "move-result-wide")},
				{0x0C,   new DexInsnInfo(0x2, "move-result-object")},
				{0x0D,   new DexInsnInfo(0x2, "move-exception")},
				{0x0E,   new DexInsnInfo(0x2, "return-void")},
				{0x0F,   new DexInsnInfo(0x2, "return")},
				{0x10,   new DexInsnInfo(0x2, "return-wide")},
				{0x11,   new DexInsnInfo(0x2, "return-object")},
				{0x12,   new DexInsnInfo(0x2, "const/4")},
				{0x13,   new DexInsnInfo(0x4, "const/16")},
				{0x14,   new DexInsnInfo(0x6, "const")},
				{0x15,   new DexInsnInfo(0x4, "const/high16")},
				{0x16,   new DexInsnInfo(0x4, "const-wide/16")},
				{0x17,   new DexInsnInfo(0x6, "const-wide/32")},
				{0x18,   new DexInsnInfo(0xA, "const-wide")},
				{0x19,   new DexInsnInfo(0x4, "const-wide/high16")},
				{0x1A,   new DexInsnInfo(0x4, "const-string")},
				{0x1B,   new DexInsnInfo(0x6, "const-string/jumbo")},
				{0x1C,   new DexInsnInfo(0x4, "const-class")},
				{0x1D,   new DexInsnInfo(0x2, "monitor-enter")},
				{0x1E,   new DexInsnInfo(0x2, "monitor-exit")},
				{0x1F,   new DexInsnInfo(0x4, "check-cast")},
				{0x20,   new DexInsnInfo(0x4, "instance-of")},
				{0x21,   new DexInsnInfo(0x2, "array-length")},
				{0x22,   new DexInsnInfo(0x4, "new-instance")},
				{0x23,   new DexInsnInfo(0x4, "new-array")},
				{0x24,   new DexInsnInfo(0x6, "filled-new-array")},
				{0x25,   new DexInsnInfo(0x6, "filled-new-array/range")},
				{0x26,   new DexInsnInfo(0x6, "fill-array-data")},
				{0x27,   new DexInsnInfo(0x2, "throw")},
				{0x28,   new DexInsnInfo(0x2, "goto")},
				{0x29,   new DexInsnInfo(0x4, "goto/16")},
				{0x2A,   new DexInsnInfo(0x6, "goto/32")},
				{0x2B,   new DexInsnInfo(0x6, "packed-switch")},
				{0x2C,   new DexInsnInfo(0x6, "sparse-switch")},
				{0x2D,   new DexInsnInfo(0x4, "cmpl-float")},
				{0x2E,   new DexInsnInfo(0x4, "cmpg-float")},
				{0x2F,   new DexInsnInfo(0x4, "cmpl-double")},
				{0x30,   new DexInsnInfo(0x4, "cmpg-double")},
				{0x31,   new DexInsnInfo(0x4, "cmp-long")},
				{0x32,   new DexInsnInfo(0x4, "if-eq")},
				{0x33,   new DexInsnInfo(0x4, "if-ne")},
				{0x34,   new DexInsnInfo(0x4, "if-lt")},
				{0x35,   new DexInsnInfo(0x4, "if-ge")},
				{0x36,   new DexInsnInfo(0x4, "if-gt")},
				{0x37,   new DexInsnInfo(0x4, "if-le")},
				{0x38,   new DexInsnInfo(0x4, "if-eqz")},
				{0x39,   new DexInsnInfo(0x4, "if-nez")},
				{0x3A,   new DexInsnInfo(0x4, "if-ltz")},
				{0x3B,   new DexInsnInfo(0x4, "if-gez")},
				{0x3C,   new DexInsnInfo(0x4, "if-gtz")},
				{0x3D,   new DexInsnInfo(0x4, "if-lez")},
				// 0x3E to 0x43: unused [RFU]
				{0x44,   new DexInsnInfo(0x4, "aget")},
				{0x45,   new DexInsnInfo(0x4, "aget-wide")},
				{0x46,   new DexInsnInfo(0x4, "aget-object")},
				{0x47,   new DexInsnInfo(0x4, "aget-boolean")},
				{0x48,   new DexInsnInfo(0x4, "aget-byte")},
				{0x49,   new DexInsnInfo(0x4, "aget-char")},
				{0x4A,   new DexInsnInfo(0x4, "aget-short")},
				{0x4B,   new DexInsnInfo(0x4, "aput")},
				{0x4C,   new DexInsnInfo(0x4, "aput-wide")},
				{0x4D,   new DexInsnInfo(0x4, "aput-object")},
				{0x4E,   new DexInsnInfo(0x4, "aput-boolean")},
				{0x4F,   new DexInsnInfo(0x4, "aput-byte")},
				{0x50,   new DexInsnInfo(0x4, "aput-char")},
				{0x51,   new DexInsnInfo(0x4, "aput-short")},
				{0x52,   new DexInsnInfo(0x4, "iget")},
				{0x53,   new DexInsnInfo(0x4, "iget-wide")},
				{0x54,   new DexInsnInfo(0x4, "iget-object")},
				{0x55,   new DexInsnInfo(0x4, "iget-boolean")},
				{0x56,   new DexInsnInfo(0x4, "iget-byte")},
				{0x57,   new DexInsnInfo(0x4, "iget-char")},
				{0x58,   new DexInsnInfo(0x4, "iget-short")},
				{0x59,   new DexInsnInfo(0x4, "iput")},
				{0x5A,   new DexInsnInfo(0x4, "iput-wide")},
				{0x5B,   new DexInsnInfo(0x4, "iput-object")},
				{0x5C,   new DexInsnInfo(0x4, "iput-boolean")},
				{0x5D,   new DexInsnInfo(0x4, "iput-byte")},
				{0x5E,   new DexInsnInfo(0x4, "iput-char")},
				{0x5F,   new DexInsnInfo(0x4, "iput-short")},
				{0x60,   new DexInsnInfo(0x4, "sget")},
				{0x61,   new DexInsnInfo(0x4, "sget-wide")},
				{0x62,   new DexInsnInfo(0x4, "sget-object")},
				{0x63,   new DexInsnInfo(0x4, "sget-boolean")},
				{0x64,   new DexInsnInfo(0x4, "sget-byte")},
				{0x65,   new DexInsnInfo(0x4, "sget-char")},
				{0x66,   new DexInsnInfo(0x4, "sget-short")},
				{0x67,   new DexInsnInfo(0x4, "sput")},
				{0x68,   new DexInsnInfo(0x4, "sput-wide")},
				{0x69,   new DexInsnInfo(0x4, "sput-object")},
				{0x6A,   new DexInsnInfo(0x4, "sput-boolean")},
				{0x6B,   new DexInsnInfo(0x4, "sput-byte")},
				{0x6C,   new DexInsnInfo(0x4, "sput-char")},
				{0x6D,   new DexInsnInfo(0x4, "sput-short")},
				{0x6E,   new DexInsnInfo(0x6, "invoke-virtual")},
				{0x6F,   new DexInsnInfo(0x6, "invoke-super")},
				{0x70,   new DexInsnInfo(0x6, "invoke-direct")},
				{0x71,   new DexInsnInfo(0x6, "invoke-static")},
				{0x72,   new DexInsnInfo(0x6, "invoke-interface")},
				// 0x73 unused [RFU]
				{0x74,   new DexInsnInfo(0x6, "invoke-virtual/range")},
				{0x75,   new DexInsnInfo(0x6, "invoke-super/range")},
				{0x76,   new DexInsnInfo(0x6, "invoke-direct/range")},
				{0x77,   new DexInsnInfo(0x6, "invoke-static/range")},
				{0x78,   new DexInsnInfo(0x6, "invoke-interface/range")},
				// 0x79 to 0x7A unused [RFU]
				{0x7B,   new DexInsnInfo(0x2, "neg-int")},
				{0x7C,   new DexInsnInfo(0x2, "not-int")},
				{0x7D,   new DexInsnInfo(0x2, "neg-long")},
				{0x7E,   new DexInsnInfo(0x2, "not-long")},
				{0x7F,   new DexInsnInfo(0x2, "neg-float")},
				{0x80,   new DexInsnInfo(0x2, "neg-double")},
				{0x81,   new DexInsnInfo(0x2, "int-to-long")},
				{0x82,   new DexInsnInfo(0x2, "int-to-float")},
				{0x83,   new DexInsnInfo(0x2, "int-to-double")},
				{0x84,   new DexInsnInfo(0x2, "long-to-int")},
				{0x85,   new DexInsnInfo(0x2, "long-to-float")},
				{0x86,   new DexInsnInfo(0x2, "long-to-double")},
				{0x87,   new DexInsnInfo(0x2, "float-to-int")},
				{0x88,   new DexInsnInfo(0x2, "float-to-long")},
				{0x89,   new DexInsnInfo(0x2, "float-to-double")},
				{0x8A,   new DexInsnInfo(0x2, "double-to-int")},
				{0x8B,   new DexInsnInfo(0x2, "double-to-long")},
				{0x8C,   new DexInsnInfo(0x2, "double-to-float")},
				{0x8D,   new DexInsnInfo(0x2, "int-to-byte")},
				{0x8E,   new DexInsnInfo(0x2, "int-to-char")},
				{0x8F,   new DexInsnInfo(0x2, "int-to-short")},
				{0x90,   new DexInsnInfo(0x4, "add-int")},
				{0x91,   new DexInsnInfo(0x4, "sub-int")},
				{0x92,   new DexInsnInfo(0x4, "mul-int")},
				{0x93,   new DexInsnInfo(0x4, "div-int")},
				{0x94,   new DexInsnInfo(0x4, "rem-int")},
				{0x95,   new DexInsnInfo(0x4, "and-int")},
				{0x96,   new DexInsnInfo(0x4, "or-int")},
				{0x97,   new DexInsnInfo(0x4, "xor-int")},
				{0x98,   new DexInsnInfo(0x4, "shl-int")},
				{0x99,   new DexInsnInfo(0x4, "shr-int")},
				{0x9A,   new DexInsnInfo(0x4, "ushr-int")},
				{0x9B,   new DexInsnInfo(0x4, "add-long")},
				{0x9C,   new DexInsnInfo(0x4, "sub-long")},
				{0x9D,   new DexInsnInfo(0x4, "mul-long")},
				{0x9E,   new DexInsnInfo(0x4, "div-long")},
				{0x9F,   new DexInsnInfo(0x4, "rem-long")},
				{0xA0,   new DexInsnInfo(0x4, "and-long")},
				{0xA1,   new DexInsnInfo(0x4, "or-long")},
				{0xA2,   new DexInsnInfo(0x4, "xor-long")},
				{0xA3,   new DexInsnInfo(0x4, "shl-long")},
				{0xA4,   new DexInsnInfo(0x4, "shr-long")},
				{0xA5,   new DexInsnInfo(0x4, "ushr-long")},
				{0xA6,   new DexInsnInfo(0x4, "add-float")},
				{0xA7,   new DexInsnInfo(0x4, "sub-float")},
				{0xA8,   new DexInsnInfo(0x4, "mul-float")},
				{0xA9,   new DexInsnInfo(0x4, "div-float")},
				{0xAA,   new DexInsnInfo(0x4, "rem-float")},
				{0xAB,   new DexInsnInfo(0x4, "add-double")},
				{0xAC,   new DexInsnInfo(0x4, "sub-double")},
				{0xAD,   new DexInsnInfo(0x4, "mul-double")},
				{0xAE,   new DexInsnInfo(0x4, "div-double")},
				{0xAF,   new DexInsnInfo(0x4, "rem-double")},
				{0xB0,   new DexInsnInfo(0x2, "add-int/2addr")},
				{0xB1,   new DexInsnInfo(0x2, "sub-int/2addr")},
				{0xB2,   new DexInsnInfo(0x2, "mul-int/2addr")},
				{0xB3,   new DexInsnInfo(0x2, "div-int/2addr")},
				{0xB4,   new DexInsnInfo(0x2, "rem-int/2addr")},
				{0xB5,   new DexInsnInfo(0x2, "and-int/2addr")},
				{0xB6,   new DexInsnInfo(0x2, "or-int/2addr")},
				{0xB7,   new DexInsnInfo(0x2, "xor-int/2addr")},
				{0xB8,   new DexInsnInfo(0x2, "shl-int/2addr")},
				{0xB9,   new DexInsnInfo(0x2, "shr-int/2addr")},
				{0xBA,   new DexInsnInfo(0x2, "ushr-int/2addr")},
				{0xBB,   new DexInsnInfo(0x2, "add-long/2addr")},
				{0xBC,   new DexInsnInfo(0x2, "sub-long/2addr")},
				{0xBD,   new DexInsnInfo(0x2, "mul-long/2addr")},
				{0xBE,   new DexInsnInfo(0x2, "div-long/2addr")},
				{0xBF,   new DexInsnInfo(0x2, "rem-long/2addr")},
				{0xC0,   new DexInsnInfo(0x2, "and-long/2addr")},
				{0xC1,   new DexInsnInfo(0x2, "or-long/2addr")},
				{0xC2,   new DexInsnInfo(0x2, "xor-long/2addr")},
				{0xC3,   new DexInsnInfo(0x2, "shl-long/2addr")},
				{0xC4,   new DexInsnInfo(0x2, "shr-long/2addr")},
				{0xC5,   new DexInsnInfo(0x2, "ushr-long/2addr")},
				{0xC6,   new DexInsnInfo(0x2, "add-float/2addr")},
				{0xC7,   new DexInsnInfo(0x2, "sub-float/2addr")},
				{0xC8,   new DexInsnInfo(0x2, "mul-float/2addr")},
				{0xC9,   new DexInsnInfo(0x2, "div-float/2addr")},
				{0xCA,   new DexInsnInfo(0x2, "rem-float/2addr")},
				{0xCB,   new DexInsnInfo(0x2, "add-double/2addr")},
				{0xCC,   new DexInsnInfo(0x2, "sub-double/2addr")},
				{0xCD,   new DexInsnInfo(0x2, "mul-double/2addr")},
				{0xCE,   new DexInsnInfo(0x2, "div-double/2addr")},
				{0xCF,   new DexInsnInfo(0x2, "rem-double/2addr")},
				{0xD0,   new DexInsnInfo(0x4, "add-int/lit16")},
				{0xD1,   new DexInsnInfo(0x4, "rsub-int")},
				{0xD2,   new DexInsnInfo(0x4, "mul-int/lit16")},
				{0xD3,   new DexInsnInfo(0x4, "div-int/lit16")},
				{0xD4,   new DexInsnInfo(0x4, "rem-int/lit16")},
				{0xD5,   new DexInsnInfo(0x4, "and-int/lit16")},
				{0xD6,   new DexInsnInfo(0x4, "or-int/lit16")},
				{0xD7,   new DexInsnInfo(0x4, "xor-int/lit16")},
				{0xD8,   new DexInsnInfo(0x4, "add-int/lit8")},
				{0xD9,   new DexInsnInfo(0x4, "rsub-int/lit8")},
				{0xDA,   new DexInsnInfo(0x4, "mul-int/lit8")},
				{0xDB,   new DexInsnInfo(0x4, "div-int/lit8")},
				{0xDC,   new DexInsnInfo(0x4, "rem-int/lit8")},
				{0xDD,   new DexInsnInfo(0x4, "and-int/lit8")},
				{0xDE,   new DexInsnInfo(0x4, "or-int/lit8")},
				{0xDF,   new DexInsnInfo(0x4, "xor-int/lit8")},
				{0xE0,   new DexInsnInfo(0x4, "shl-int/lit8")},
				{0xE1,   new DexInsnInfo(0x4, "shr-int/lit8")},
				{0xE2,   new DexInsnInfo(0x4, "ushr-int/lit8")},
				{0xE3,   new DexInsnInfo(0x4, "iget-volatile")},
				{0xE4,   new DexInsnInfo(0x4, "iput-volatile")},
				{0xE5,   new DexInsnInfo(0x4, "sget-volatile")},
				{0xE6,   new DexInsnInfo(0x4, "sput-volatile")},
				{0xE7,   new DexInsnInfo(0x4, "iget-object-volatile")},
				{0xE8,   new DexInsnInfo(0x4, "iget-wide-volatile")},
				{0xE9,   new DexInsnInfo(0x4, "iput-wide-volatile")},
				{0xEA,   new DexInsnInfo(0x4, "sget-wide-volatile")},
				{0xEB,   new DexInsnInfo(0x4, "sput-wide-volatile")},
				{0xEC,   new DexInsnInfo(0x0, "breakpoint")},
				{0xED,   new DexInsnInfo(0x4, "throw-verification-error")},
				{0xEE,   new DexInsnInfo(0x6, "execute-inline")},
				{0xEF,   new DexInsnInfo(0x6, "execute-inline/range")},
				{0xF0,   new DexInsnInfo(0x6, "invoke-object-init/range")},
				{0xF1,   new DexInsnInfo(0x2, "return-void-barrier")},
				{0xF2,   new DexInsnInfo(0x4, "iget-quick")},
				// 0xF3 to 0xF9 unused
				{0xFA,   new DexInsnInfo(0x8, "invoke-polymorphic")},
				{0xFB,   new DexInsnInfo(0x8, "invoke-polymorphic/range")},
				{0xFC,   new DexInsnInfo(0x6, "invoke-custom")},
				{0xFD,   new DexInsnInfo(0x6, "invoke-custom/range")},
				{0xFE,   new DexInsnInfo(0x4, "const-method-handle")},
				{0xFF,   new DexInsnInfo(0x4, "const-method-type")},
			};

		/// <summary>
		/// Seeks the locked reader to codeStart and throws IOException if the stream does not land
		/// exactly there; length is the code size in bytes.
		/// </summary>
		public InstructionReader(IUsingReader rlock, BSwapper swap, long codeStart, int length) {
			ReaderLock = rlock;
			Reader = ReaderLock.LockReader(this);
			Swap = swap;
			if (Reader.BaseStream.Seek(codeStart, SeekOrigin.Begin) != codeStart)
				throw new IOException();
			Start = codeStart;
			CodeLength = length;
			InsnBuf = new byte[LongestInsn];
		}
		/// <summary>
		/// Returns the next code unit without consuming it from the caller's point of view. The
		/// first call reads two bytes and swaps them, and repeated calls return the cached word
		/// until something clears Peeked. The value is the whole word, high operand byte included,
		/// so for ordinary opcodes it is not itself an opcode. Throws EndOfStreamException when the
		/// stream already stands at or past the code end.
		/// </summary>
		public Bytecode PeekShort() {
			if (Peeked != null)
				return (Bytecode)Peeked;
			if (Reader.BaseStream.Position >= Start + CodeLength)
				throw new EndOfStreamException();
			Peeked = Swap.Bswap(Reader.ReadUInt16());
			PeekCodeLo = (byte)(Peeked & 0xFF);
			return (Bytecode)Peeked;
		}
		/// <summary>
		/// Opcode byte of the next instruction, which is 0 (Nop) for a plain nop and for every
		/// payload.
		/// </summary>
		public Bytecode PeekByte() {
			PeekShort();
			return (Bytecode)PeekCodeLo;
		}
		/// <summary>
		/// Tells payloads apart: when the low byte is zero the full word is returned, so a
		/// packed-switch-payload word comes back as 0x0100 and a plain nop as 0; otherwise only the
		/// low byte is returned.
		/// </summary>
		public Bytecode PeekOpcode() {
			Bytecode b = PeekByte();
			if (b != Bytecode.Nop)
				return b;
			return PeekShort();
		}
		/// <summary>
		/// Example: with Start 0x1000 and the stream at 0x1006 after peeking, Position is 4, the
		/// offset of the peeked instruction rather than of the stream.
		/// </summary>
		public long Position => (Peeked == null
			? Reader.BaseStream.Position
			: Reader.BaseStream.Position - 2) - Start;
		/// <summary>
		/// Translates the origin to an absolute stream offset using Start and CodeLength, then
		/// accepts only targets inside [Start, Start + CodeLength], with the end itself included.
		/// Current counts from Position, so a peeked word is treated as not yet consumed. Peeked is
		/// dropped before seeking because the cached word would no longer belong to the new
		/// position. Returns the new offset relative to Start.
		/// </summary>
		public long Seek(long offset, SeekOrigin origin) {
			switch (origin) {
			case SeekOrigin.Begin: offset = Start + offset; break;
			case SeekOrigin.Current: offset = Start + Position + offset; break;
			case SeekOrigin.End: offset = Start + CodeLength + offset; break;
			}
			if ((offset < Start) || (offset > Start + CodeLength))
				throw new IOException("Seek outside code");
			Peeked = null;
			long position = Reader.BaseStream.Seek(offset, SeekOrigin.Begin);
			if (position != offset)
				throw new IOException();
			return position - Start;
		}
		/// <summary>
		/// Advances past one instruction without copying it and returns the following relative
		/// offset; at the end of the code it does not move and returns the current offset.
		/// </summary>
		public long SkipInsn() {
			ParseInsn(true);
			return Reader.BaseStream.Position - Start;
		}
		/// <summary>
		/// The returned span aliases InsnBuf and is valid only until the next ReadInsn, so it must
		/// be copied to be kept. It is empty at the end of the code, and a short read near the
		/// stream end yields a span shorter than the instruction length.
		/// </summary>
		public ReadOnlySpan<byte> ReadInsn() => ParseInsn(false);
		/// <summary>
		/// Shared by ReadInsn and SkipInsn. It starts from the peeked first word and works out the
		/// instruction length in bytes, from the size fields for the three payloads and from the
		/// opcode table otherwise. It checks that this length fits in the remaining code, then
		/// either seeks over the rest or copies it after the bytes already consumed. readPos counts
		/// the bytes of the instruction already taken from the stream, which are also the bytes
		/// already placed at the front of InsnBuf when not skipping.
		/// </summary>
		private ReadOnlySpan<byte> ParseInsn(bool skip) {
			if (IsEnd)
				return ReadOnlySpan<byte>.Empty;
			int insnLength;
			int readPos = 0;
			// Reads the first code unit if it is not already peeked, leaving the stream 2 bytes
			// into the instruction.
			var first = PeekByte();
			// Bswap is applied again so the word goes back into the buffer in its unswapped form,
			// like the raw bytes appended below; Parse and the payload decoders swap it once more.
			if (!skip)
				BitConverter.TryWriteBytes(InsnBuf.AsSpan(readPos), Swap.Bswap(Peeked!.Value));
			readPos += 2;
			// For nop-prefixed words the high byte selects a plain nop or one of the payloads.
			if (first == Bytecode.Nop) {
				var idInsnCode = Peeked!.Value >> 8;
				// From here on the stream position alone tracks progress, since the payload
				// branches read further fields straight from the stream.
				Peeked = null;
				switch (idInsnCode) {
				case 0x00:
					insnLength = 2;
					break;
				// The layout is a 2-byte ident, a 2-byte size, a 4-byte first key and size 4-byte
				// targets, so size 3 gives 4 * 3 + 8 = 20 bytes. The size is stored into the
				// buffer raw and swapped afterwards, keeping the buffer in stream order.
				case 0x01: // packed-switch-payload
					var packedSwSize = Reader.ReadUInt16();
					BitConverter.TryWriteBytes(InsnBuf.AsSpan(readPos), packedSwSize);
					readPos += 2;
					packedSwSize = Swap.Bswap(packedSwSize);
					insnLength = 4 * packedSwSize + 8;
					break;
				// The layout is ident, size, then size keys and size targets of 4 bytes each, so
				// size 2 gives 8 * 2 + 4 = 20 bytes.
				case 0x02: // sparse-switch-payload
					var spSwSize = Reader.ReadUInt16();
					BitConverter.TryWriteBytes(InsnBuf.AsSpan(readPos), spSwSize);
					readPos += 2;
					spSwSize = Swap.Bswap(spSwSize);
					insnLength = 8 * spSwSize + 4;
					break;
				// The layout is ident, element width, element count, then count * width data bytes
				// padded to an even length. Width 1 and count 3 give 3 data bytes rounded up to 4,
				// plus 8, for 12 bytes; width 2 and count 3 give 6 + 8 = 14.
				case 0x03: // fill-array-data-payload
					var arrElSize = Reader.ReadUInt16();
					var arrSize = Reader.ReadUInt32();
					BitConverter.TryWriteBytes(InsnBuf.AsSpan(readPos), arrElSize);
					readPos += 2;
					BitConverter.TryWriteBytes(InsnBuf.AsSpan(readPos), arrSize);
					readPos += 4;
					arrElSize = Swap.Bswap(arrElSize);
					arrSize = Swap.Bswap(arrSize);
					// The product is computed in unsigned 32-bit arithmetic and may wrap; a result
					// that turns negative after the cast to int is rejected on the next line.
					insnLength = unchecked((int)((arrSize * arrElSize + 1) & ~1) + 8);
					if (insnLength < 0) throw new InvalidDataException();
					break;
				// Other high bytes are treated like a plain nop, as a single 2-byte unit.
				default:
					insnLength = 2;
					break;
				}
			} else {
				// Ordinary opcodes take their length from the table; an unknown opcode gets 0,
				// which the check below turns into InvalidDataException.
				insnLength = Instructions.TryGetValue((ushort)first, out DexInsnInfo info)
					? info.Length
					: 0;
			}
			// Every length must cover the bytes already consumed, which rejects the table entries
			// of length 0 (unknown opcodes and breakpoint).
			if (insnLength < readPos)
				throw new InvalidDataException();
			// The stream stands readPos bytes into the instruction, whether or not a word is peeked.
			if (Reader.BaseStream.Position - Start + insnLength - readPos > CodeLength)
				throw new InvalidDataException();
			// With Peeked cleared, Position equals the stream offset, so a Current seek of
			// insnLength - readPos lands exactly on the next instruction. For example, const/16
			// has length 4 and readPos 2, so the seek advances 2 bytes.
			if (skip) {
				Peeked = null;
				Seek(insnLength - readPos, SeekOrigin.Current);
				return ReadOnlySpan<byte>.Empty;
			} else {
				// Grows to exactly this payload's length and keeps the readPos bytes already
				// written at the front; the larger buffer is then reused by later calls.
				if (insnLength > InsnBuf.Length) {
					var newBuf = new byte[insnLength];
					Array.Copy(InsnBuf, 0, newBuf, 0, readPos);
					InsnBuf = newBuf;
				}
				// Stream.Read may return fewer bytes than asked, so reading repeats; a 0 return
				// means the stream ended and leaves a short span.
				int totalRead = 0;
				while (totalRead < insnLength - readPos) {
					int readBytes = Reader.BaseStream.Read(InsnBuf, readPos + totalRead,
						insnLength - readPos - totalRead);
					if (readBytes < 0) throw new IOException();
					if (readBytes == 0) break;
					totalRead += readBytes;
				}
				// Cleared so the next call reads a fresh first word from the new stream position.
				Peeked = null;
				return InsnBuf.AsSpan(0, totalRead + readPos);
			}

		}
		/// <summary>
		/// Decodes a packed or sparse switch payload from bytes as returned by ReadInsn, still in
		/// stream byte order with the ident word first. The ident selects the layout, and any other
		/// ident throws InvalidDataException. A span shorter than the stated size makes Slice or
		/// BitConverter throw rather than yield a partial table.
		/// </summary>
		public SwitchPayload ParseSwitch(ReadOnlySpan<byte> bytes) {
			// Look for both:
			// packed-switch-payload Format
			//  ushort size
			//	int first_key
			//	int[size] targets
			// sparse-switch-payload Format
			//	ushort size
			//  int[size] keys
			//  int[size] targets
			var type = Swap.Bswap(BitConverter.ToUInt16(bytes));
			switch (type) {
			// Targets start at byte 8, after ident, size and first key; with size 2 they are read
			// at bytes 8 and 12.
			case (ushort)Bytecode.PackedSwitchPayload: {
				var size = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				var firstKey = (int)Swap.Bswap(BitConverter.ToUInt32(bytes.Slice(4)));
				var targets = bytes.Slice(8);
				var intTargets = new int[size];
				for (int i = 0; i < size; ++i)
					intTargets[i] = (int)Swap.Bswap(BitConverter.ToUInt32(targets.Slice(i * 4)));
				return new(firstKey, intTargets);
			}
			// Keys start at byte 4 and the targets follow the size * 4 key bytes; with size 2 the
			// keys sit at bytes 4 and 8 and the targets at 12 and 16.
			case (ushort)Bytecode.SparseSwitchPayload: {
				var size = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				var newBytes = bytes.Slice(4);
				var keys = new int[size];
				for (int i = 0; i < size; ++i)
					keys[i] = (int)Swap.Bswap(BitConverter.ToUInt32(newBytes.Slice(i * 4)));
				newBytes = newBytes.Slice(size * 4);
				var intTargets = new int[size];
				for (int i = 0; i < size; ++i)
					intTargets[i] = (int)Swap.Bswap(BitConverter.ToUInt32(newBytes.Slice(i * 4)));
				// Targets come first and keys second in this constructor call, the reverse of
				// their order in the payload.
				return new(intTargets, keys);
			}
			default:
				throw new InvalidDataException("Not switch");
			}
		}
		/// <summary>
		/// Decodes a fill-array-data payload from ReadInsn bytes. The data slice is element width
		/// times count bytes starting at offset 8, so the padding byte that ParseInsn counted for
		/// odd lengths is left out. The bytes stay in stream order and go to FillArrPayload
		/// together with Swap and the width. Example: width 2 and count 3 copy bytes 8 through 13.
		/// </summary>
		public FillArrPayload ParseFillArray(ReadOnlySpan<byte> bytes) {
			// fill-array-data-payload Format
			//  ushort size
			//	uint element_count
			//  ubyte[element_count * size] data
			if (Swap.Bswap(BitConverter.ToUInt16(bytes)) != (ushort)Bytecode.FillArrayDataPayload)
				throw new InvalidDataException("Not fill-array-data-payload");
			var elSize = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
			var elCount = Swap.Bswap(BitConverter.ToUInt32(bytes.Slice(4)));
			var rawData = bytes.Slice(8, (int)elCount * elSize).ToArray();
			return new(Swap, elSize, rawData);
		}
		/// <summary>
		/// Decodes one instruction span from ReadInsn into an Instruction, setting Code, the
		/// register operands, the literal or index in Arg, and an ArgType that says how Arg is to
		/// be read. The first switch works by instruction format and the second classifies Arg by
		/// opcode. A span shorter than the format requires throws from BitConverter or the indexer.
		/// </summary>
		public Instruction Parse(ReadOnlySpan<byte> bytes) {
			// See https://source.android.com/docs/core/runtime/dalvik-bytecode
			var insn = new Instruction();
			// The first word holds the opcode in its low byte and the AA or B|A operand byte in
			// its high byte.
			var code = Swap.Bswap(BitConverter.ToUInt16(bytes));
			insn.Code = (Bytecode)(byte)(code & 0xFF);
			var argA = (byte)(code >> 8);
			// For nop and the payloads the whole word is the code, such as 0x0300 for a
			// fill-array-data payload, and there is no operand byte.
			if (insn.Code == Bytecode.Nop) {
				insn.Code = (Bytecode)code;
				argA = 0;
			}
			switch (insn.Code) {
			// AA is a signed 8-bit offset, so 0xFE becomes -2.
			case Bytecode.Goto: // op +AA
				insn.Arg = (sbyte)argA;
				break;
			case Bytecode.Goto16: // op +AAAA
				insn.Arg = (short)Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				break;
			case Bytecode.Goto32: // op +AAAAAAAA
				insn.Arg = (int)Swap.Bswap(BitConverter.ToUInt32(bytes.Slice(2)));
				break;
			// The register is in the low nibble and a 4-bit signed literal is in the high nibble.
			// For argA 0xF1 this gives register 1 and literal 15, and since bit 3 is set the
			// literal becomes 15 - 16 = -1.
			case Bytecode.Const4: { // op vA, #+B
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA & 0xF;
				insn.Arg = (argA & 0xF0) >> 4;
				if ((insn.Arg & 0b1000) != 0) insn.Arg -= 16;
				insn.RegCnt = 1;
			} break;
			// vA is the low nibble and vB the high nibble of the operand byte, so argA 0x21 gives
			// v1 and v2.
			case Bytecode.Move: case Bytecode.MoveWide:
			case Bytecode.MoveObject:
			case Bytecode.ArrayLength:
			case Bytecode.NegInt: case Bytecode.NotInt:
			case Bytecode.NegLong: case Bytecode.NotLong:
			case Bytecode.NegFloat: case Bytecode.NegDouble:
			case Bytecode.IntToLong: case Bytecode.IntToFloat:
			case Bytecode.IntToDouble: case Bytecode.LongToInt:
			case Bytecode.LongToFloat: case Bytecode.LongToDouble:
			case Bytecode.FloatToInt: case Bytecode.FloatToLong:
			case Bytecode.FloatToDouble: case Bytecode.DoubleToInt:
			case Bytecode.DoubleToLong: case Bytecode.DoubleToFloat:
			case Bytecode.IntToByte: case Bytecode.IntToChar:
			case Bytecode.IntToShort:
			case Bytecode.AddInt2addr: case Bytecode.SubInt2addr:
			case Bytecode.MulInt2addr: case Bytecode.DivInt2addr:
			case Bytecode.RemInt2addr: case Bytecode.AndInt2addr:
			case Bytecode.OrInt2addr: case Bytecode.XorInt2addr:
			case Bytecode.ShlInt2addr: case Bytecode.ShrInt2addr:
			case Bytecode.UshrInt2addr: case Bytecode.AddLong2addr:
			case Bytecode.SubLong2addr: case Bytecode.MulLong2addr:
			case Bytecode.DivLong2addr: case Bytecode.RemLong2addr:
			case Bytecode.AndLong2addr: case Bytecode.OrLong2addr:
			case Bytecode.XorLong2addr: case Bytecode.ShlLong2addr:
			case Bytecode.ShrLong2addr: case Bytecode.UshrLong2addr:
			case Bytecode.AddFloat2addr: case Bytecode.SubFloat2addr:
			case Bytecode.MulFloat2addr: case Bytecode.DivFloat2addr:
			case Bytecode.RemFloat2addr: case Bytecode.AddDouble2addr:
			case Bytecode.SubDouble2addr: case Bytecode.MulDouble2addr:
			case Bytecode.DivDouble2addr: case Bytecode.RemDouble2addr: {
				// op vA, vB
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA & 0xF;
				insn.RegsArr[1] = (argA & 0xF0) >> 4;
				insn.RegCnt = 2;
			} break;
			// Same nibble split as above, with a signed 16-bit literal in the second word.
			case Bytecode.AddIntLit16: case Bytecode.RsubInt:
			case Bytecode.MulIntLit16: case Bytecode.DivIntLit16:
			case Bytecode.RemIntLit16: case Bytecode.AndIntLit16:
			case Bytecode.OrIntLit16: case Bytecode.XorIntLit16: {
				// op vA,vB,#+CCCC
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA & 0xF;
				insn.RegsArr[1] = (argA & 0xF0) >> 4;
				insn.Arg = (short)Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 2;
			} break;
			// Same nibble split, but the second word is an unsigned index, so 0xFFFF stays 65535.
			case Bytecode.InstanceOf:
			case Bytecode.NewArray: case Bytecode.Iget:
			case Bytecode.IgetWide: case Bytecode.IgetObject:
			case Bytecode.IgetBoolean: case Bytecode.IgetByte:
			case Bytecode.IgetChar: case Bytecode.IgetShort:
			case Bytecode.Iput: case Bytecode.IputWide:
			case Bytecode.IputObject: case Bytecode.IputBoolean:
			case Bytecode.IputByte: case Bytecode.IputChar:
			case Bytecode.IputShort: case Bytecode.IgetVolatile:
			case Bytecode.IputVolatile: case Bytecode.IgetObjectVolatile:
			case Bytecode.IgetWideVolatile: case Bytecode.IputWideVolatile:
			case Bytecode.IgetQuick: {
				// op vA, vB, type@CCCC
				// op vA, vB, field@CCCC
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA & 0xF;
				insn.RegsArr[1] = (argA & 0xF0) >> 4;
				insn.Arg = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 2;
			} break;
			// Nibble split again, with a signed 16-bit branch offset in the second word.
			case Bytecode.IfEq: case Bytecode.IfNe:
			case Bytecode.IfLt: case Bytecode.IfGe:
			case Bytecode.IfGt: case Bytecode.IfLe: {
				// op vA, vB, +CCCC
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA & 0xF;
				insn.RegsArr[1] = (argA & 0xF0) >> 4;
				insn.Arg = (short)Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 2;
			} break;
			// The whole high byte is the register, so registers up to 255 can be named.
			case Bytecode.MoveResult: case Bytecode.MoveResultWide:
			case Bytecode.MoveResultObject: case Bytecode.MoveException:
			case Bytecode.Return: case Bytecode.ReturnWide:
			case Bytecode.ReturnObject: case Bytecode.MonitorEnter:
			case Bytecode.MonitorExit: case Bytecode.Throw: {
				// op vAA
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.RegCnt = 1;
			} break;
			// Signed 16-bit literal, so 0xFFFF becomes -1 for both the 32-bit and the wide form.
			case Bytecode.Const16: case Bytecode.ConstWide16: {
				// op vAA, #+BBBB
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = (short)Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// The signed literal is shifted into the top 16 bits, so 0x4000 becomes 0x40000000.
			case Bytecode.ConstHigh16: {
				// op vAA, #+BBBB0000
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = (short)Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2))) << 16;
				insn.RegCnt = 1;
			} break;
			// The signed literal is widened to long before the 48-bit shift, so 0x8000 gives a
			// value with only the top bit of 64 set.
			case Bytecode.ConstWideHigh16: {
				// op vAA, #+BBBB000000000000
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = (long)(short)Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2))) << 48;
				insn.RegCnt = 1;
			} break;
			// The four bytes at offset 2 are read as one swapped 32-bit value and kept signed.
			case Bytecode.Const: case Bytecode.ConstWide32: {
				// op vAA, #+BBBBBBBB
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = (int)Swap.Bswap(BitConverter.ToUInt32(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// The eight bytes at offset 2 are read as one swapped 64-bit literal.
			case Bytecode.ConstWide: {
				// op vAA, #+BBBBBBBBBBBBBBBB
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = (long)Swap.Bswap(BitConverter.ToUInt64(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// The first register comes from the high byte and the second is an unsigned 16-bit
			// register number in the second word.
			case Bytecode.MoveFrom16: case Bytecode.MoveWideFrom16:
			case Bytecode.MoveObjectFrom16: {
				// op vAA, vBBBB
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.RegsArr[1] = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 2;
			} break;
			// Both registers are full 16-bit words at offsets 2 and 4; the high byte of the first
			// word is not used.
			case Bytecode.Move16: case Bytecode.MoveWide16:
			case Bytecode.MoveObject16: {
				// op vAAAA, vBBBB
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegsArr[1] = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(4)));
				insn.RegCnt = 2;
			} break;
			// Unsigned 16-bit string index.
			case Bytecode.ConstString: {
				// op vAA, string@BBBB
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// Unsigned 32-bit string index spread over the two words after the opcode.
			case Bytecode.ConstStringJumbo: {
				// op vAA, string@BBBBBBBB
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = Swap.Bswap(BitConverter.ToUInt32(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// Register in the high byte, with an unsigned 16-bit index in the second word.
			case Bytecode.ConstClass: case Bytecode.CheckCast:
			case Bytecode.NewInstance: case Bytecode.Sget:
			case Bytecode.SgetWide: case Bytecode.SgetObject:
			case Bytecode.SgetBoolean: case Bytecode.SgetByte:
			case Bytecode.SgetChar: case Bytecode.SgetShort:
			case Bytecode.Sput: case Bytecode.SputWide:
			case Bytecode.SputObject: case Bytecode.SputBoolean:
			case Bytecode.SputByte: case Bytecode.SputChar:
			case Bytecode.SputShort: case Bytecode.SgetVolatile:
			case Bytecode.SputVolatile: case Bytecode.SgetWideVolatile:
			case Bytecode.SputWideVolatile: {
				// op vAA, field@BBBB
				// op vAA, method@BBBB
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// One register compared against zero, with a signed 16-bit branch offset.
			case Bytecode.IfEqz: case Bytecode.IfNez:
			case Bytecode.IfLtz: case Bytecode.IfGez:
			case Bytecode.IfGtz: case Bytecode.IfLez: {
				// op  vAA, +BBBB
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = (short)Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// A signed 32-bit offset to the payload is read from the two words after the opcode.
			case Bytecode.FillArrayData:
			case Bytecode.PackedSwitch:
			case Bytecode.SparseSwitch: {
				// op vAA, +CC
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.Arg = (int)Swap.Bswap(BitConverter.ToUInt32(bytes.Slice(2)));
				insn.RegCnt = 1;
			} break;
			// BB and CC share the second word, with BB in its low byte. Because the buffer holds
			// stream-order bytes, the low byte is bytes[2] unless Swap.IsBe is set, in which case
			// it is bytes[3]. Example for little-endian data: bytes 05 07 at offsets 2 and 3 give
			// vBB 5 and vCC 7.
			case Bytecode.CmplFloat: case Bytecode.CmpgFloat:
			case Bytecode.CmplDouble: case Bytecode.CmpgDouble:
			case Bytecode.CmpLong: case Bytecode.Aget:
			case Bytecode.AgetWide: case Bytecode.AgetObject:
			case Bytecode.AgetBoolean: case Bytecode.AgetByte:
			case Bytecode.AgetChar: case Bytecode.AgetShort:
			case Bytecode.Aput: case Bytecode.AputWide:
			case Bytecode.AputObject: case Bytecode.AputBoolean:
			case Bytecode.AputByte: case Bytecode.AputChar:
			case Bytecode.AputShort: case Bytecode.AddInt:
			case Bytecode.SubInt: case Bytecode.MulInt:
			case Bytecode.DivInt: case Bytecode.RemInt:
			case Bytecode.AndInt: case Bytecode.OrInt:
			case Bytecode.XorInt: case Bytecode.ShlInt:
			case Bytecode.ShrInt: case Bytecode.UshrInt:
			case Bytecode.AddLong: case Bytecode.SubLong:
			case Bytecode.MulLong: case Bytecode.DivLong:
			case Bytecode.RemLong: case Bytecode.AndLong:
			case Bytecode.OrLong: case Bytecode.XorLong:
			case Bytecode.ShlLong: case Bytecode.ShrLong:
			case Bytecode.UshrLong: case Bytecode.AddFloat:
			case Bytecode.SubFloat: case Bytecode.MulFloat:
			case Bytecode.DivFloat: case Bytecode.RemFloat:
			case Bytecode.AddDouble: case Bytecode.SubDouble:
			case Bytecode.MulDouble: case Bytecode.DivDouble:
			case Bytecode.RemDouble: {
				// op vAA, vBB, vCC
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.RegsArr[1] = Swap.IsBe ? bytes[3] : bytes[2];
				insn.RegsArr[2] = Swap.IsBe ? bytes[2] : bytes[3];
				insn.RegCnt = 3;
			} break;
			// Same byte split as the three-register form, but CC is a signed 8-bit literal, so
			// 0xFF becomes -1.
			case Bytecode.AddIntLit8: case Bytecode.RsubIntLit8:
			case Bytecode.MulIntLit8: case Bytecode.DivIntLit8:
			case Bytecode.RemIntLit8: case Bytecode.AndIntLit8:
			case Bytecode.OrIntLit8: case Bytecode.XorIntLit8:
			case Bytecode.ShlIntLit8: case Bytecode.ShrIntLit8:
			case Bytecode.UshrIntLit8: {
				// op vAA, vBB, #+CC
				// 8-bit register offset
				insn.RegsArr = RegsArr;
				insn.RegsArr[0] = argA;
				insn.RegsArr[1] = Swap.IsBe ? bytes[3] : bytes[2];
				insn.Arg = (sbyte)(Swap.IsBe ? bytes[2] : bytes[3]);
				insn.RegCnt = 2;
			} break;
			// The high nibble of argA is the argument count and its low nibble is vG; the third
			// word packs vC to vF as nibbles from its lowest upward. With little-endian bytes 0x21
			// 0x43 at offsets 4 and 5 this gives v1, v2, v3 and v4, and vG lands in slot 4. Only
			// the first RegCnt slots are meaningful.
			case Bytecode.FilledNewArray: case Bytecode.InvokeVirtual:
			case Bytecode.InvokeSuper: case Bytecode.InvokeDirect:
			case Bytecode.InvokeStatic: case Bytecode.InvokeInterface:
			case Bytecode.ExecuteInline: {
				// op {vC, vD, vE, vF, vG}, thing@BBBB
				// op {vC, vD, vE, vF, vG}, meth@BBBB
				// 4-bit arg words
				insn.RegsArr = RegsArr;
				insn.RegCnt = (argA & 0xF0) >> 4;
				insn.Arg = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegsArr[0] = (Swap.IsBe ? bytes[5] : bytes[4]) & 0xF;
				insn.RegsArr[1] = (Swap.IsBe ? bytes[5] : bytes[4]) >> 4;
				insn.RegsArr[2] = (Swap.IsBe ? bytes[4] : bytes[5]) & 0xF;
				insn.RegsArr[3] = (Swap.IsBe ? bytes[4] : bytes[5]) >> 4;
				insn.RegsArr[4] = argA & 0xF;
			} break;
			// The count is the whole high byte and the registers are the consecutive run starting
			// at RegStart, so RegsArr is not set here. Example: count 3 with RegStart 10 means
			// v10, v11 and v12.
			case Bytecode.FilledNewArrayRange: case Bytecode.InvokeVirtualRange:
			case Bytecode.InvokeSuperRange: case Bytecode.InvokeDirectRange:
			case Bytecode.InvokeStaticRange: case Bytecode.InvokeInterfaceRange:
			case Bytecode.ExecuteInlineRange: case Bytecode.InvokeObjectInitRange: {
				// op {vCCCC .. vNNNN}, thing@BBBB
				// op {vCCCC .. vNNNN}, meth@BBBB
				// 8-bit arg word count
				insn.RegCnt = argA;
				insn.Arg = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2)));
				insn.RegStart = Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(4)));
			} break;
			// AA stays in the low 8 bits of Arg and the 16-bit index is shifted above it, so AA
			// 0x02 with index 0x0010 gives 0x1002.
			case Bytecode.ThrowVerificationError: {
				// op AA, kind@BBBB
				insn.Arg = argA | (Swap.Bswap(BitConverter.ToUInt16(bytes.Slice(2))) << 8);
			} break;
			// No operands are read; any code not listed, the payloads included, also ends here
			// with Arg and registers left untouched.
			case Bytecode.Nop: case Bytecode.ReturnVoid:
			case Bytecode.Breakpoint: case Bytecode.ReturnVoidBarrier:
			default: break;
			}
			// Classifies what Arg holds: a literal, a branch offset, or an index into the string,
			// field, type or method tables; every other code gets None.
			switch (insn.Code) {
			case Bytecode.Const4: case Bytecode.Const16:
			case Bytecode.Const: case Bytecode.ConstHigh16:
			case Bytecode.ConstWide16: case Bytecode.ConstWide32:
			case Bytecode.ConstWide: case Bytecode.ConstWideHigh16:
			case Bytecode.AddIntLit16: case Bytecode.RsubInt:
			case Bytecode.MulIntLit16: case Bytecode.DivIntLit16:
			case Bytecode.RemIntLit16: case Bytecode.AndIntLit16:
			case Bytecode.OrIntLit16: case Bytecode.XorIntLit16:
			case Bytecode.AddIntLit8: case Bytecode.RsubIntLit8:
			case Bytecode.MulIntLit8: case Bytecode.DivIntLit8:
			case Bytecode.RemIntLit8: case Bytecode.AndIntLit8:
			case Bytecode.OrIntLit8: case Bytecode.XorIntLit8:
			case Bytecode.ShlIntLit8: case Bytecode.ShrIntLit8:
			case Bytecode.UshrIntLit8:
				insn.ArgType = InsnArgType.Const;
				break;
			case Bytecode.FillArrayData: case Bytecode.Goto:
			case Bytecode.Goto16: case Bytecode.Goto32:
			case Bytecode.PackedSwitch: case Bytecode.SparseSwitch:
			case Bytecode.IfEq: case Bytecode.IfNe:
			case Bytecode.IfLt: case Bytecode.IfGe:
			case Bytecode.IfGt: case Bytecode.IfLe:
			case Bytecode.IfEqz: case Bytecode.IfNez:
			case Bytecode.IfLtz: case Bytecode.IfGez:
			case Bytecode.IfGtz: case Bytecode.IfLez:
				insn.ArgType = InsnArgType.Branch;
				break;
			case Bytecode.ConstString: case Bytecode.ConstStringJumbo:
				insn.ArgType = InsnArgType.String;
				break;
			case Bytecode.Iget: case Bytecode.IgetWide:
			case Bytecode.IgetObject: case Bytecode.IgetBoolean:
			case Bytecode.IgetByte: case Bytecode.IgetChar:
			case Bytecode.IgetShort: case Bytecode.Iput:
			case Bytecode.IputWide: case Bytecode.IputObject:
			case Bytecode.IputBoolean: case Bytecode.IputByte:
			case Bytecode.IputChar: case Bytecode.IputShort:
			case Bytecode.Sget: case Bytecode.SgetWide:
			case Bytecode.SgetObject: case Bytecode.SgetBoolean:
			case Bytecode.SgetByte: case Bytecode.SgetChar:
			case Bytecode.SgetShort: case Bytecode.Sput:
			case Bytecode.SputWide: case Bytecode.SputObject:
			case Bytecode.SputBoolean: case Bytecode.SputByte:
			case Bytecode.SputChar: case Bytecode.SputShort:
			case Bytecode.IgetVolatile: case Bytecode.IputVolatile:
			case Bytecode.SgetVolatile: case Bytecode.SputVolatile:
			case Bytecode.IgetObjectVolatile: case Bytecode.IgetWideVolatile:
			case Bytecode.IputWideVolatile: case Bytecode.SgetWideVolatile:
			case Bytecode.SputWideVolatile: case Bytecode.IgetQuick:
				insn.ArgType = InsnArgType.Field;
				break;
			case Bytecode.ConstClass: case Bytecode.CheckCast:
			case Bytecode.InstanceOf: case Bytecode.NewInstance:
			case Bytecode.NewArray: case Bytecode.FilledNewArray:
			case Bytecode.FilledNewArrayRange:
				insn.ArgType = InsnArgType.Type;
				break;
			case Bytecode.InvokeVirtual: case Bytecode.InvokeSuper:
			case Bytecode.InvokeDirect: case Bytecode.InvokeStatic:
			case Bytecode.InvokeInterface: case Bytecode.InvokeVirtualRange:
			case Bytecode.InvokeSuperRange: case Bytecode.InvokeDirectRange:
			case Bytecode.InvokeStaticRange: case Bytecode.InvokeInterfaceRange:
			case Bytecode.ExecuteInline: case Bytecode.ExecuteInlineRange:
			case Bytecode.InvokeObjectInitRange:
				insn.ArgType = InsnArgType.Method;
				break;
			// Its packed AA and index value are reported as a literal.
			case Bytecode.ThrowVerificationError:
				insn.ArgType = InsnArgType.Const;
				break;
			default: insn.ArgType = InsnArgType.None; break;
			}
			// Relies on the numeric order of the Bytecode values, so every code from IgetVolatile
			// to IgetQuick inclusive is marked optimized.
			var c = insn.Code;
			if (c >= Bytecode.IgetVolatile && c <= Bytecode.IgetQuick) insn.Optimized = true;
			return insn;
		}

		/// <summary>
		/// Runs after the Instructions initializer, since static field initializers run before a
		/// static constructor body, so the table is complete. The largest entry is const-wide at 10
		/// bytes, which becomes the initial size of each InsnBuf.
		/// </summary>
		static InstructionReader() {
			LongestInsn = Instructions.Max(x => x.Value.Length);
		}
		/// <summary>
		/// Looks up the mnemonic by the code's 16-bit value, so payload names need the full word;
		/// returns null for codes not in the table.
		/// </summary>
		public static string? GetName(Bytecode code) {
			if (!Instructions.TryGetValue((ushort)code, out DexInsnInfo info))
				return null;
			return info.Name;
		}
		/// <summary>
		/// Returns the reader to ReaderLock only once, since disposedValue turns later calls into
		/// no-ops; the disposing flag is not consulted.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (!disposedValue) {
				ReaderLock.Unlock(this);
				disposedValue = true;
			}
		}
		private bool disposedValue;
		/// <summary>
		/// Public dispose entry point; it releases the reader lock through Dispose(bool).
		/// </summary>
		public void Dispose() {
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
	}
}
