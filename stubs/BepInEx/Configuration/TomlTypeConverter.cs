// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>How a setting's value is written to and read from the .cfg file.</summary>
    public static partial class TomlTypeConverter
    {
        public sealed partial class TypeConverter
        {
            public Func<object, Type, string> ConvertToString { get; set; }
            public Func<string, Type, object> ConvertToObject { get; set; }
        }

        /// <summary>
        /// This stub has no converters for Unity's Color, vectors or Quaternion, which BepInEx
        /// registers. Its string escaping covers only backslash, newline, carriage return, tab and
        /// double quote.
        /// </summary>
        private static readonly Dictionary<Type, TypeConverter> s_converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter
            {
                ConvertToString = (o, t) => Escape((string)o),
                ConvertToObject = (s, t) => Unescape(s),
            },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (o, t) => ((bool)o) ? "true" : "false",
                ConvertToObject = (s, t) => bool.Parse(s),
            },
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s),
            },
        };

        private static readonly Type[] s_numbers =
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
        };

        public static bool CanConvert(Type type) =>
            type.IsEnum || s_converters.ContainsKey(type) || Array.IndexOf(s_numbers, type) >= 0;

        /// <summary>
        /// For enums and number types this gives null in this stub, unlike BepInEx, which returns a
        /// converter for them.
        /// </summary>
        public static TypeConverter GetConverter(Type type)
        {
            TypeConverter c;
            return s_converters.TryGetValue(type, out c) ? c : null;
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType.IsEnum) return value.ToString();
            var c = GetConverter(valueType);
            if (c != null) return c.ConvertToString(value, valueType);
            if (Array.IndexOf(s_numbers, valueType) >= 0) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            var c = GetConverter(valueType);
            if (c != null) return c.ConvertToObject(value, valueType);
            if (Array.IndexOf(s_numbers, valueType) >= 0)
                return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch != '\\' || i + 1 >= s.Length) { sb.Append(ch); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
