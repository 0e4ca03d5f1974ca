/*
 * Converts the KUIVal value tree to and from JSON with Newtonsoft.Json, and declares the enums and
 * log record used in that JSON. Reading loads one whole token and hands it, with the serializer,
 * to KUIVal.Parse. Writing picks a shape by runtime type: a simple KUIPrimitive becomes a JSON
 * scalar, a KUITuple becomes an array, and a KUILayoutItem or non-simple primitive becomes an
 * object built by reflection from its DataMember-named fields and properties. Nested values are
 * written through the same serializer. The string enums map each member to its EnumMember text
 * through StringEnumConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CALRIVIO.UILayout.Model.UI
{
	public class KUIValConverter : JsonConverter<KUIVal>
	{
		public override KUIVal ReadJson ( JsonReader reader
		                                , Type objectType
		                                , KUIVal existingValue
		                                , bool hasExistingValue
		                                , JsonSerializer serializer )
		{
			// JToken.Load reads the complete current value, nested children included, so the
			// reader ends past it; existingValue is never consulted.
			var jobj = JToken.Load ( reader );

			return KUIVal.Parse ( serializer, jobj );
		}

		/// <summary>
		/// Only public instance methods are returned, so a private ShouldSerialize method is never
		/// found by DefaultSerializeObject.
		/// </summary>
		private IEnumerable<System.Reflection.MethodInfo> GetMethods ( Type t )
		{
			return t.GetMethods ( System.Reflection.BindingFlags.Instance 
			                    | System.Reflection.BindingFlags.Public );
		}


		/// <summary>
		/// Fields come first, then properties; the stable OrderBy later keeps this order among
		/// members with equal Order.
		/// </summary>
		private IEnumerable<System.Reflection.MemberInfo> GetFieldsAndProperties ( Type t )
		{
			return t.GetFields ( System.Reflection.BindingFlags.Instance 
			                   | System.Reflection.BindingFlags.Public )
			        .Select ( x => ( System.Reflection.MemberInfo ) x )
			        .Concat ( t.GetProperties ( System.Reflection.BindingFlags.Instance 
			                                  | System.Reflection.BindingFlags.Public ) );
		}

		/// <summary>
		/// Any member that is not a FieldInfo is cast to PropertyInfo, which holds because only
		/// GetFieldsAndProperties results reach here.
		/// </summary>
		private Object GetValue ( System.Reflection.MemberInfo f, Object thiz )
		{
			if ( f is System.Reflection.FieldInfo )
				return ( f as System.Reflection.FieldInfo ).GetValue ( thiz );
			else
				return ( f as System.Reflection.PropertyInfo ).GetValue ( thiz );
		}

		private JObject DefaultSerializeObject ( KUIVal v, JsonSerializer serializer )
		{
			// Keys are full method names, later matched against "ShouldSerialize" plus the
			// member's C# name, not its JSON name.
			var shouldMethods = GetMethods ( v.GetType ( ) )
                               .Where ( x => x.Name.StartsWith ( "ShouldSerialize" ) 
                                          && x.ReturnType == typeof ( bool ) 
                                          && x.GetParameters ( ).Length == 0 )
                               .ToDictionary ( x => x.Name );

			// A member is kept only if its own DataMemberAttribute (inherited attributes are not
			// looked at) sets a Name and it has no JsonIgnore; a bare [DataMember] without Name is
			// skipped.
			var jprops = GetFieldsAndProperties ( v.GetType ( ) )
			                .ToArray ( )
			                .Select ( x => ( Attr: x.GetCustomAttributes ( typeof ( DataMemberAttribute ), false ).FirstOrDefault ( ) 
			                                    as DataMemberAttribute
			                               , x ) )
			                .Where ( x => x.Attr?.Name != null
			                           && x.x.GetCustomAttributes ( typeof ( JsonIgnoreAttribute ), false ).FirstOrDefault ( ) == null )
			                .Select ( x =>
			                {
				                var val = GetValue ( x.x, v );
				                var jatt = x.x.GetCustomAttributes ( typeof ( JsonPropertyAttribute ), false ).FirstOrDefault ( ) as JsonPropertyAttribute;

			                	return (x.Attr, x.x.Name, v: val, jatt);
			                } )
			                .Where ( x => x.Attr.EmitDefaultValue || x.v != null )
			                .Where ( x => !shouldMethods.ContainsKey ( "ShouldSerialize" + x.Name )
			                              || Convert.ToBoolean ( shouldMethods[ "ShouldSerialize" + x.Name ]
			                                                          .Invoke( v, new object[ 0 ] ) ) )
			                .OrderBy ( x => x.jatt?.Order ?? -1 )
			                .Select ( x => new JProperty ( x.Attr.Name, JToken.FromObject ( x.v ?? JValue.CreateNull ( ), serializer ) ) )
			                .ToArray ();

			return new JObject ( jprops );
		}

		public override void WriteJson ( JsonWriter writer, KUIVal value, JsonSerializer serializer )
		{
			JToken token;
			KUIPrimitive p;
			KUITuple t;
			KUILayoutItem l;

			// Checks run as primitive, then tuple, then layout item; a value matching none of
			// them, or a null value, ends at the throw.
			p = value as KUIPrimitive;
			if ( p != null )
			{
				// Non-simple primitives are written as reflected objects rather than scalars, even
				// when Value is null.
				if ( !p.IsSimple )
					token = DefaultSerializeObject ( p, serializer );
				else if ( p.Value == null )
					token = JValue.CreateNull ();
				else
					switch ( p.Type )
					{
						case KUIPrimitive.ValType.Bool: token = JToken.FromObject ( p.AsBool ); break;
						case KUIPrimitive.ValType.Int: token = JToken.FromObject ( p.AsInt ); break;
						case KUIPrimitive.ValType.Ulong: token = JToken.FromObject ( p.AsUlong ); break;
						case KUIPrimitive.ValType.Float: token = JToken.FromObject ( p.AsFloat ); break;
						case KUIPrimitive.ValType.Str: token = JToken.FromObject ( p.AsString ); break;
						default:
							throw new NotImplementedException ();
					}
			}
			else
			{
				t = value as KUITuple;
				if ( t != null )
					token = JArray.FromObject ( t.Select ( x => x == null ? JValue.CreateNull () as JToken
					                                                      : JToken.FromObject ( x, serializer ) ) );
				else
				{
					l = value as KUILayoutItem;

					if ( l != null )
						token = DefaultSerializeObject ( l, serializer );
					else
						throw new NotImplementedException ();
				}
			}

			token.WriteTo ( writer );
		}
	}

	/// <summary>
	/// Unlike the other enums here it carries no StringEnumConverter attribute, so by default
	/// Newtonsoft writes it as its number: 0, 330 or 660.
	/// </summary>
	public enum KUISuspicionLevel : UInt32
	{
		None   = 0,
		Yellow = 330,
		Red    = 660
	}

	/// <summary>
	/// Plain colours plus "-invert" variants; MarinaInvert is the only variant without a plain
	/// counterpart.
	/// </summary>
	[JsonConverter ( typeof ( StringEnumConverter ) )]
	public enum TagControl
	{
		[EnumMember ( Value = "yellow" )]
		Yellow,
		[EnumMember ( Value = "emerald" )]
		Emerald,
		[EnumMember ( Value = "grass" )]
		Grass,
		[EnumMember ( Value = "marengo" )]
		Marengo,
		[EnumMember ( Value = "neutral" )]
		Neutral,
		[EnumMember ( Value = "orange" )]
		Orange,
		[EnumMember ( Value = "red" )]
		Red,
		[EnumMember ( Value = "purple" )]
		Purple,
		[EnumMember ( Value = "violet" )]
		Violet,

		[EnumMember ( Value = "purple-invert" )]
		PurpleInvert,
		[EnumMember ( Value = "grass-invert" )]
		GrassInvert,
		[EnumMember ( Value = "red-invert" )]
		RedInvert,
		[EnumMember ( Value = "marengo-invert" )]
		MarengoInvert,
		[EnumMember ( Value = "emerald-invert" )]
		EmeraldInvert,
		[EnumMember ( Value = "orange-invert" )]
		OrangeInvert,
		[EnumMember ( Value = "violet-invert" )]
		VioletInvert,
		[EnumMember ( Value = "yellow-invert" )]
		YellowInvert,
		[EnumMember ( Value = "neutral-invert" )]
		NeutralInvert,
		[EnumMember ( Value = "marina-invert" )]
		MarinaInvert

	}

	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum SeriesStyle
	{
		[EnumMember ( Value = "points" )]
		Points
	}

	/// <summary>
	/// "none", "list", "keyValue", "table", "tabs", "chart", "codeBlock"
	/// </summary>
	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum SecType
	{
		[EnumMember ( Value = "none" )]
		None,
		[EnumMember ( Value = "list" )]
		List,
		[EnumMember ( Value = "keyValue" )]
		KeyValue,
		[EnumMember ( Value = "table" )]
		Table,
		[EnumMember ( Value = "tabs" )]
		Tabs,
		[EnumMember ( Value = "chart" )]
		Chart,
		[EnumMember ( Value = "codeBlock" )]
		CodeBlock
	}

	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum PivotStyle
	{
		[EnumMember ( Value = "dotted" )]
		Dotted,
		[EnumMember ( Value = "dashed" )]
		Dashed
	}

	[JsonConverter ( typeof ( StringEnumConverter ) )]
	public enum CodeLanguage
	{
		/// <summary>
		/// XML language
		/// </summary>
		[EnumMember ( Value = "xml" )]
		Xml
	}

	/// <summary>
	/// "caption", "expandable", "loadCollapsed", "separator"
	/// </summary>
	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum ListStyle
	{
		[EnumMember ( Value = "caption" )]
		Caption,
		[EnumMember ( Value = "expandable" )]
		Expandable,
		[EnumMember ( Value = "loadCollapsed" )]
		LoadCollapsed,
		[EnumMember ( Value = "separator" )]
		Separator,
		[EnumMember ( Value = "boxes" )]
		Boxes,
		[EnumMember ( Value = "flat" )]
		Flat,
		[EnumMember ( Value = "dontShowLabels" )]
		DontShowLabels,
		[EnumMember ( Value = "custom" )]
		CUSTOM,
		[EnumMember ( Value = "named" )]
		NAMED,
		[EnumMember ( Value = "item" )]
		ITEM,
		[EnumMember ( Value = "header" )]
		HEADER,
		[EnumMember ( Value = "summary" )]
		SUMMARY,
		[EnumMember ( Value = "collection" )]
		COLLECTION,
		[EnumMember ( Value = "spoiler" )]
		Spoiler,
		[EnumMember ( Value = "fitToPage" )]
		FitToPage,
		[EnumMember ( Value = "fixHugeContent" )]
		FixHugeContent,
		[EnumMember ( Value = "row" )]
		Row,
		[EnumMember ( Value = "spacious" )]
		Spacious,
		[EnumMember ( Value = "lightText" )]
		LightText,
		[EnumMember ( Value = "developerMode" )]
		developerMode,
		[EnumMember ( Value = "plain" )]
		plain,
		[EnumMember ( Value = "listWithHeader" )]
		ListWithHeader,
		[EnumMember ( Value = "expanded" )]
		Expanded
	}

	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum KeyValueStyle
	{
		[EnumMember ( Value = "noKeyHighlight" )]
		NoKeyHighlight
	}

	/// <summary>
	/// "allBorders", "splitHeaderBorder", "verticalBorders", "horizontalBorders"
	/// </summary>
	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum TableStyle
	{

		[EnumMember ( Value = "allBorders" )]
		AllBorders,

		[EnumMember ( Value = "splitHeaderBorder" )]
		SplitHeaderBorder,

		[EnumMember ( Value = "verticalBorders" )]
		VerticalBorders,

		[EnumMember ( Value = "horizontalBorders" )]
		HorizontalBorders,

		[EnumMember ( Value = "striped" )]
		Striped,
		[EnumMember ( Value = "normal" )]
		NORMAL,
		[EnumMember ( Value = "hasColumnHeaders" )]
		HasColumnHeaders,
		[EnumMember ( Value = "small" )]
		Small
	}

	/// <summary>
	/// "text", "datetime", "filesize"
	/// </summary>
	[JsonConverter( typeof ( StringEnumConverter ) )]
	public enum PrimitiveFormat
	{
		[EnumMember( Value = "text" )]
		Text,

		[EnumMember ( Value = "datetime" )]
		DateTime,

		[EnumMember( Value = "filesize" )]
		FileSize
	}

	/// <summary>
	/// Fields use their DataMember names as JSON keys; date, level and tag are marked required.
	/// </summary>
	[DataContract]
	public class UILogMessage
	{
		[DataMember( Name = "date", IsRequired = true )]
		public DateTime? Date;

		[DataMember( Name = "level", IsRequired = true )]
		public String Level;

		[DataMember ( Name = "tag", IsRequired = true )]
		public String Tag;

		/// <summary>
		/// Message and Exception are marked not to be emitted while they hold their default, null.
		/// </summary>
		[DataMember ( Name = "message", IsRequired = false, EmitDefaultValue = false )]
		public String Message;

		[DataMember ( Name = "exception", IsRequired = false, EmitDefaultValue = false )]
		public String Exception;

		/// <summary>
		/// Leaves every field null so a deserializer can fill them after construction.
		/// </summary>
		public UILogMessage ()
		{
		}

		public UILogMessage(String level, String tag, String msg, String exc)
		{
			// The timestamp is taken from the current UTC clock at construction rather than
			// supplied by the caller.
			Date      = DateTime.UtcNow;
			Level     = level;
			Tag       = tag;
			Message   = msg;
			Exception = exc;
		}
	}
}
