/*
 * Wraps one scalar value, tagged by ValType, together with optional display data: a format,
 * free-form props, a localization id, a nested hint primitive and a KUIControl holding severity,
 * link and tag. The constructor turns any accepted CLR number into long, ulong or double, so Value
 * only holds bool, long, ulong, double, string or null. Parse and ParseDirect read either a bare
 * JSON scalar or an object form keyed by the DataMember names that JsonName finds by reflection.
 * Lock makes the guarded setters and the Add methods throw InvalidOperationException until Unlock
 * is called.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.UILayout.Model.UI
{
    [DataContract]
    public class KUIPrimitive : KUIVal
    {

        /// <summary>
        /// Set once by Init. Int covers every signed and unsigned integer in long range; Ulong
        /// holds only values at or above long.MaxValue.
        /// </summary>
        public enum ValType
        {
            Bool,
            Int,
            Ulong,
            Float,
            Str

        }

        /// <summary>
        /// When true, setting Format, LocId or Hint and calling the three Add methods throw; Props
        /// is not guarded by this flag.
        /// </summary>
        private bool _Locked = false;

        [JsonIgnore]
        public bool Locked
        {
            get => _Locked;
        }

        [JsonIgnore]
        public ValType Type { get; private set; }

        private PrimitiveFormat? _Format;

        [JsonProperty(Order = -4), DataMember(Name = "format", EmitDefaultValue = false, IsRequired = false)]
        public PrimitiveFormat? Format
        {
            get => _Format;
            set => _Format = _Locked ? throw new System.InvalidOperationException("Value is locked") : value;
        }

        private object? _Value;

        [JsonProperty(Order = -3), DataMember(Name = "val")]
        public object? Value
        {
            get => _Value;
            private set => _Value = value;
        }

        [JsonProperty(Order = -2), DataMember(Name = "props", EmitDefaultValue = false, IsRequired = false)]
        public Dictionary<string, string>? Props { get; set; }

        private KUILocalization? _LocId;

        [DataMember(Name = "locId", EmitDefaultValue = false, IsRequired = false)]
        public KUILocalization? LocId
        {
            get => _LocId;
            set => _LocId = _Locked ? throw new System.InvalidOperationException("Value is locked") : value;
        }

        private KUIPrimitive? _Hint;

        [DataMember(Name = "hint", EmitDefaultValue = false, IsRequired = false)]
        public KUIPrimitive? Hint
        {
            get => _Hint;
            set => _Hint = _Locked ? throw new System.InvalidOperationException("Value is locked") : value;
        }

        /// <summary>
        /// Each constructor and Init assign a fresh KUIControl before any other step, so the Add
        /// methods have an object to write into.
        /// </summary>
        private KUIControl _Controls;

        [DataMember(Name = "controls", EmitDefaultValue = false, IsRequired = false)]
        public KUIControl Controls => _Controls;

        /// <summary>
        /// True only when nothing beyond the value is set and the controls also report themselves
        /// simple.
        /// </summary>
        public bool IsSimple => Format == null && Props == null && LocId == null && Hint == null && _Controls.IsSimple;

        /// <summary>
        /// Follows Newtonsoft's ShouldSerialize naming convention, so "controls" is written only
        /// when some control is set.
        /// </summary>
        public bool ShouldSerializeControls() => !_Controls.IsSimple;

        private void Init(object? src, ValType vt)
        {
            Value = src;
            Type = vt;
            _Controls = new KUIControl();
        }

        public void Lock() => _Locked = true;
        public void Unlock() => _Locked = false;

        /// <summary>
        /// Each Add method writes into the controls object and returns this for chaining, e.g. new
        /// KUIPrimitive("x").AddSeverity(2).AddHref(link).
        /// </summary>
        public KUIPrimitive AddSeverity(uint severity)
        {
            if(_Locked)
            {
                throw new System.InvalidOperationException("Value is locked");
            }
            _Controls.Severity = severity;
            return this;
        }
        public KUIPrimitive AddHref(string href)
        {
            if (_Locked)
            {
                throw new System.InvalidOperationException("Value is locked");
            }
            _Controls.Href = href;
            return this;
        }
        public KUIPrimitive AddTag(TagControl tag)
        {
            if (_Locked)
            {
                throw new System.InvalidOperationException("Value is locked");
            }
            _Controls.Tag = tag;
            return this;
        }

        /// <summary>
        /// The copy starts unlocked. The constructor re-tags the stored value, and the tag stays
        /// the same because Value is already long, ulong, double, bool or string. Props gets a new
        /// dictionary and Controls is cloned, but Hint is the same instance as the source's.
        /// </summary>
        public KUIPrimitive Clone()
        {
            var ret = new KUIPrimitive(_Value, _LocId) { _Format = Format };
            ret.Props = Props?.ToDictionary(x => x.Key, x => x.Value);
            ret.Hint = Hint;
            ret._Controls = Controls.Clone();
            return ret;
        }

        public string? AsString
        {
            get
            {
                // Only a Str primitive is readable here; any other type throws even when its text
                // would fit, and a null value returns null.
                if (Type != ValType.Str)
                {
                    throw new System.InvalidCastException();
                }
                return Value?.ToString();
            }
        }

        public long? AsInt
        {
            // A null value returns null whatever the Type. Any other type goes through its text:
            // Str "42" gives 42, while Float 3.5 ("3.5") or Bool true ("True") fails to parse and
            // throws InvalidCastException.
            get
            {
                if (Value != null && Type != ValType.Int)
                {
                    if(!long.TryParse(Value.ToString(), out var res))
                    {
                        throw new System.InvalidCastException();
                    }
                    return res;
                }
                return (long?)Value;
            }
        }

        public ulong? AsUlong
        {
            // Same scheme as AsInt: Int 5 converts through "5" to 5, but Int -1 fails to parse and
            // throws.
            get
            {
                if (Value != null && Type != ValType.Ulong)
                {
                    if (!ulong.TryParse(Value.ToString(), out var res))
                    {
                        throw new System.InvalidCastException();
                    }
                    return res;
                }
                return (ulong?)Value;
            }
        }
        public double? AsFloat
        {
            // An Int 3 becomes 3.0 through its text "3"; a Str is parsed, and a Bool throws.
            get
            {
                if (Value != null && Type != ValType.Float)
                {
                    if (!double.TryParse(Value.ToString(), out var res))
                    {
                        throw new System.InvalidCastException();
                    }
                    return res;
                }
                return (double?)Value;
            }
        }
        public bool? AsBool
        {
            // bool.TryParse ignores case, so Str "true" or "TRUE" gives true, while Int 1 ("1")
            // throws.
            get
            {
                if (Value != null && Type != ValType.Bool)
                {
                    if (!bool.TryParse(Value.ToString(), out var res))
                    {
                        throw new System.InvalidCastException();
                    }
                    return res;
                }
                return (bool?)Value;
            }
        }
        public KUIPrimitive()
        {
            _Controls = new KUIControl();
        }
        public KUIPrimitive(object? src) : this(src, null)
        {
        }
        /// <summary>
        /// int, uint, long and any ulong below long.MaxValue become a long tagged Int, so ulong 5
        /// is stored as long 5. A ulong of 9223372036854775807 (long.MaxValue) or more stays a
        /// ulong tagged Ulong. float widens to double, and a null src is tagged Str. Any other
        /// type, such as decimal or char, throws NotImplementedException.
        /// </summary>
        public KUIPrimitive(object? src, KUILocalization? loc)
        {
            _Controls = new KUIControl();
            if (src == null)
            {
                Init(src, ValType.Str);
            }
            else if (src is bool sb)
            {
                Init(sb, ValType.Bool);
            }
            else if (src is int || src is uint || src is long || src is ulong)
            {
                if (src is ulong sul && sul >= long.MaxValue)
                {
                    Init(sul, ValType.Ulong);
                }
                else
                {
                    Init(System.Convert.ToInt64(src), ValType.Int);
                }
            }
            else if (src is float || src is double)
            {
                Init(System.Convert.ToDouble(src), ValType.Float);
            }
            else if (src is string ss)
            {
                Init(ss, ValType.Str);
            }
            else
            {
                throw new System.NotImplementedException($"Invalid value type {src.GetType()}");
            }
            LocId = loc;
        }
        /// <summary>
        /// Debug text such as "5 (Int)"; a null value gives " (Str)".
        /// </summary>
        public override string ToString() => $"{Value} ({Type})";

        public static implicit operator KUIPrimitive(string? s) => new KUIPrimitive(s);

        /// <summary>
        /// Each JSON token kind has one path: integers are read as long, floats as double, and an
        /// object goes to ParseDirect. Arrays and other kinds, and a null token reference, throw
        /// InvalidCastException.
        /// </summary>
        public static KUIPrimitive Parse(Newtonsoft.Json.JsonSerializer serializer, JToken jt) => jt is null ? throw new System.InvalidCastException() : jt.Type switch
        {
            JTokenType.Null => new KUIPrimitive(null),
            JTokenType.String => new KUIPrimitive(jt.ToString()),
            JTokenType.Integer => new KUIPrimitive(jt.ToObject<long>()),
            JTokenType.Float => new KUIPrimitive(jt.ToObject<double>()),
            JTokenType.Boolean => new KUIPrimitive(jt.ToObject<bool>()),
            JTokenType.Object => ParseDirect(serializer, jt as JObject),
            _ => throw new System.InvalidCastException()
        };

        /// <summary>
        /// Finds the DataMember name of a KUIPrimitive field, or else a property, by reflection. First()
        /// throws if the member exists without that attribute.
        /// </summary>
        internal static string? JsonName(string name) => typeof(KUIPrimitive).GetField(name)?.GetCustomAttributes(typeof(DataMemberAttribute), false).First() as DataMemberAttribute is { Name: { } fn } ? fn : (typeof(KUIPrimitive).GetProperty(name)?.GetCustomAttributes(typeof(DataMemberAttribute), false).First() as DataMemberAttribute)?.Name;


        /// <summary>
        /// Each key is looked up by its DataMember name; the value keeps its type. A missing key
        /// leaves null, and missing controls become an empty KUIControl.
        /// </summary>
        private static KUIPrimitive ParseDirect(Newtonsoft.Json.JsonSerializer serializer, JObject? jo)
        {
            // The "val" key must be present, since KUIVal.Parse throws on a missing token. A val
            // that parses to something other than a primitive, such as an array, yields a null Str
            // value. A nested object without "type" is parsed recursively, and only its Value is
            // kept. The initializer runs on a new unlocked instance, so the guarded setters do not
            // throw.
            return new KUIPrimitive((KUIVal.Parse(serializer, jo![JsonName(nameof(Value))]) as KUIPrimitive)?.Value)
            {
                LocId = jo[JsonName(nameof(LocId))]?.ToObject<KUILocalization>(serializer),
                Format = jo[JsonName(nameof(Format))]?.ToObject<PrimitiveFormat?>(serializer),
                Hint = jo[JsonName(nameof(Hint))] is { } hint ? KUIVal.Parse(serializer, hint) as KUIPrimitive : null,
                Props = jo[JsonName(nameof(Props))]?.ToObject<Dictionary<string, string>>(serializer),
                _Controls = KUIControl.Parse(serializer, jo[JsonName(nameof(Controls))] as JObject) ?? new KUIControl(),
            };
        }
    }
}
