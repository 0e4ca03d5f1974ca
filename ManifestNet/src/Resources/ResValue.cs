using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ManifestNet.Resources
{
	/// <summary>
	/// A decoded Res_value. The base class stands for TYPE_NULL and unknown types; ToString gives
	/// the value's text as the manifest and the report show it.
	/// </summary>
	public class ResValue
	{
		public override string ToString()
		{
			return "";
		}

		/// <summary>
		/// Res_value complex: mantissa in bits 8-31, radix (the position of the binary point) in
		/// bits 4-5, unit in bits 0-3 (ResourceTypes.h complexToFloat).
		/// </summary>
		protected static float ComplexToFloat(int complex)
		{
			float[] radixMults = { 1.0f / (1 << 8), 1.0f / (1 << 15), 1.0f / (1 << 23), 1.0f / (1L << 31) };
			return (complex & unchecked((int)0xFFFFFF00)) * radixMults[(complex >> 4) & 3];
		}

		protected static string FloatToString(float value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}

	public class StringValue : ResValue
	{
		public string? Str;
		public bool Bad;

		public StringValue(string value, bool bad)
		{
			Str = value;
			Bad = bad;
		}

		public override string ToString()
		{
			return Str ?? "";
		}
	}

	public class BoolValue : ResValue
	{
		public bool Val;

		public BoolValue(bool value)
		{
			Val = value;
		}

		public override string ToString()
		{
			return Val ? "true" : "false";
		}
	}

	public class IntValue : ResValue
	{
		public int Val;
		public bool Hex;

		public IntValue(int value, bool hex = false)
		{
			Val = value;
			Hex = hex;
		}

		public override string ToString()
		{
			return Hex ? "0x" + Val.ToString("x") : Val.ToString(CultureInfo.InvariantCulture);
		}
	}

	public class FloatValue : ResValue
	{
		public float Val;

		public FloatValue(int rawBits)
		{
			Val = BitConverter.Int32BitsToSingle(rawBits);
		}

		public override string ToString()
		{
			return FloatToString(Val);
		}
	}

	public class DimensionValue : ResValue
	{
		private static readonly string[] Units = { "px", "dip", "sp", "pt", "in", "mm" };

		public float Val;
		public int Unit;

		public DimensionValue(int complex)
		{
			Val = ComplexToFloat(complex);
			Unit = complex & 0xf;
		}

		public override string ToString()
		{
			return FloatToString(Val) + (Unit < Units.Length ? Units[Unit] : "");
		}
	}

	/// <summary>A fraction: unit 0 is a fraction of the base size (%), unit 1 of the parent's (%p).</summary>
	public class FractionValue : ResValue
	{
		public float Val;
		public int Unit;

		public FractionValue(int complex)
		{
			Val = ComplexToFloat(complex);
			Unit = complex & 0xf;
		}

		public override string ToString()
		{
			return FloatToString(Val * 100) + (Unit == 1 ? "%p" : "%");
		}
	}

	/// <summary>The data always holds #aarrggbb; the type says the form it was written in.</summary>
	public class ColorValue : ResValue
	{
		public ManifestConstants.ValType Type;
		public uint Val;

		public ColorValue(ManifestConstants.ValType type, uint data)
		{
			Type = type;
			Val = data;
		}

		public override string ToString()
		{
			switch (Type)
			{
				case ManifestConstants.ValType.TYPE_INT_COLOR_RGB8:
					return "#" + (Val & 0xFFFFFF).ToString("x6");
				case ManifestConstants.ValType.TYPE_INT_COLOR_ARGB4:
					return "#" + Nibbles(28, 20, 12, 4);
				case ManifestConstants.ValType.TYPE_INT_COLOR_RGB4:
					return "#" + Nibbles(20, 12, 4);
				default:
					return "#" + Val.ToString("x8");
			}
		}

		private string Nibbles(params int[] shifts)
		{
			return string.Concat(shifts.Select(x => ((Val >> x) & 0xf).ToString("x")));
		}
	}

	/// <summary>
	/// A complex (bag) entry of a resource table, such as a style, an array or plurals: its parent
	/// and its items, each keyed by a resource id (an attribute for styles).
	/// </summary>
	public class ComplexValue : ResValue
	{
		public RefValue? Parent;
		public List<KeyValuePair<uint, ResValue>> Items = new List<KeyValuePair<uint, ResValue>>();

		public ComplexValue(RefValue? parent)
		{
			Parent = parent;
		}

		public override string ToString()
		{
			var items = "{" + string.Join(", ", Items.Select(x => "0x" + x.Key.ToString("x8") + "=" + x.Value)) + "}";
			return Parent != null ? Parent + " " + items : items;
		}
	}
}
