// Stand-in for Nancy's DynamicDictionary: case-insensitive dynamic values (route captures, query, form, ViewBag).
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;

namespace Nancy
{
    public class DynamicDictionary : DynamicObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get { return Values.Count; }
        }

        public ICollection<string> Keys
        {
            get { return Values.Keys; }
        }

        public dynamic this[string name]
        {
            get
            {
                object value;
                Values.TryGetValue(name, out value);
                return new DynamicDictionaryValue(value);
            }
            set
            {
                object stored = value;
                var wrapped = stored as DynamicDictionaryValue;
                Values[name] = wrapped != null ? wrapped.Value : stored;
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return Values.Keys;
        }
    }

    // Only the conversion to string is an implicit operator: with more, Convert.ToInt32(value) would be ambiguous.
    // Every other conversion (int, long, bool, Guid, DateTime, double, decimal, enums, nullables) goes through TryConvert.
    public class DynamicDictionaryValue : DynamicObject
    {
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool HasValue
        {
            get { return Value != null; }
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = To(Value, binder.Type);
            return true;
        }

        public static implicit operator string(DynamicDictionaryValue value)
        {
            return ReferenceEquals(value, null) || value.Value == null ? null : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
        }

        public static bool operator ==(DynamicDictionaryValue value, object other)
        {
            var wrapped = other as DynamicDictionaryValue;
            var left = ReferenceEquals(value, null) ? null : value.Value;
            var right = !ReferenceEquals(wrapped, null) ? wrapped.Value : other;
            if (left == null || right == null)
            {
                return left == null && right == null;
            }
            return left.Equals(right) || Convert.ToString(left, CultureInfo.InvariantCulture) == Convert.ToString(right, CultureInfo.InvariantCulture);
        }

        public static bool operator !=(DynamicDictionaryValue value, object other)
        {
            return !(value == other);
        }

        public override bool Equals(object obj)
        {
            return this == obj;
        }

        public override int GetHashCode()
        {
            return Value == null ? 0 : Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value == null ? string.Empty : Convert.ToString(Value, CultureInfo.CurrentCulture);
        }

        internal static object To(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            var fallback = type.IsValueType ? Activator.CreateInstance(type) : null;
            if (value == null || ((value as string) == string.Empty && target != typeof(string)))
            {
                return fallback;
            }
            if (target.IsInstanceOfType(value))
            {
                return value;
            }
            var text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            try
            {
                if (target == typeof(string))
                {
                    return text;
                }
                if (target == typeof(bool))
                {
                    return text == "1" || text.Equals("on", StringComparison.OrdinalIgnoreCase) || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                if (target.IsEnum)
                {
                    return Enum.Parse(target, text, true);
                }
                if (target == typeof(Guid))
                {
                    return Guid.Parse(text);
                }
                if (target == typeof(DateTime))
                {
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                }
                return Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
