// Stand-in for BepInEx.Configuration's TomlTypeConverter: how setting values are written in a .cfg file and read back
// (strings with backslash escapes, numbers in the invariant culture, booleans as true/false, enums by name,
// KeyboardShortcut as "V + LeftShift").
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // In this stub only strings, bools, enums, KeyboardShortcut, primitives and decimal
            // convert, and no converter can be added; BepInEx also converts Unity's Color,
            // Vector2, Vector3, Vector4 and Quaternion, and takes more converters through
            // AddConverter.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type)) || type == typeof(decimal);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        }

        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = text[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
