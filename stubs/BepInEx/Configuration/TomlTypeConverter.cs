// Stand-in for BepInEx.Configuration.TomlTypeConverter (BepInEx): converts setting values to and from their text in the .cfg file.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// The supported types are a fixed list in this stub, whereas BepInEx keeps a table of
        /// converters that AddConverter can extend with further types.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum
                || type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)
                || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType))
            {
                throw new InvalidOperationException($"Cannot convert from type {valueType}");
            }
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? string.Empty);
            }
            if (valueType == typeof(bool))
            {
                return value.ToString().ToLowerInvariant();
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            return Convert.ToString(value, NumberFormatInfo.InvariantInfo);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType))
            {
                throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
            }
            if (valueType == typeof(string))
            {
                // A path like D:\test written without escapes is kept as it is.
                if (Regex.IsMatch(value, @"^""?\w:\\(?!\\)(?!.+\\\\)"))
                {
                    return value;
                }
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            return Convert.ChangeType(value, valueType, NumberFormatInfo.InvariantInfo);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));

        private static string Escape(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(txt.Length + 2);
            foreach (char c in txt)
            {
                switch (c)
                {
                    case '\0': sb.Append(@"\0"); break;
                    case '\a': sb.Append(@"\a"); break;
                    case '\b': sb.Append(@"\b"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\v': sb.Append(@"\v"); break;
                    case '\f': sb.Append(@"\f"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\'': sb.Append(@"\'"); break;
                    case '\\': sb.Append(@"\\"); break;
                    case '\"': sb.Append(@"\"""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return txt;
            }
            var sb = new StringBuilder(txt.Length);
            for (int i = 0; i < txt.Length;)
            {
                int backslashIndex = txt.IndexOf('\\', i);
                if (backslashIndex < 0 || backslashIndex == txt.Length - 1)
                {
                    backslashIndex = txt.Length;
                }
                sb.Append(txt, i, backslashIndex - i);
                if (backslashIndex >= txt.Length)
                {
                    break;
                }
                char c = txt[backslashIndex + 1];
                switch (c)
                {
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\'': sb.Append('\''); break;
                    case '\"': sb.Append('\"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(c); break;
                }
                i = backslashIndex + 2;
            }
            return sb.ToString();
        }
    }
}
