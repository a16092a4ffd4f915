/*
 * Hand-written JSON reader and writer. Parse walks the text with one position index passed by
 * reference through recursive-descent helpers, each leaving the index just past what it consumed;
 * objects become Dictionary<string, object>, arrays List<object>, integers long and other numbers
 * double. The Get helpers pull typed values out of those dictionaries and fall back to a default
 * on a missing key or a wrong type instead of throwing. Write and WriteIndented share one
 * recursive writer that differs only in whether newlines and two-space indentation are emitted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Alnoza.Warden
{
    /// <summary>
    /// 轻量 JSON 读写(不依赖第三方库)。
    /// 解析结果为普通对象: Dictionary&lt;string,object&gt;、List&lt;object&gt;、string、long/double、bool、null。
    /// </summary>
    public static class Json
    {
        // ------------------------------------------------------------------ 读取

        public static object Parse(string text)
        {
            // Null input throws here, whereas an empty string fails later in ParseValue as an
            // unexpected end.
            if (text == null) throw new FormatException("JSON 文本为空");
            int pos = 0;
            object value = ParseValue(text, ref pos);
            SkipWhitespace(text, ref pos);
            // Trailing non-whitespace after the first complete value is rejected, e.g. "{} x".
            if (pos < text.Length) throw Error(text, pos, "多余的内容");
            return value;
        }

        public static IDictionary<string, object> AsMap(object value)
        {
            // Returns null for anything that is not an object, including null itself, so callers
            // test the result instead of catching.
            return value as IDictionary<string, object>;
        }

        public static List<object> AsList(object value)
        {
            return value as List<object>;
        }

        public static int GetInt(IDictionary<string, object> map, string key, int fallback)
        {
            object v = Get(map, key);
            // Integers come back as long and fractions as double; any other kind, or a number
            // outside the int range, gives the fallback.
            if (v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue) return (int)(long)v;
            // Parse never yields int, but a dictionary built in code can hold one.
            if (v is int) return (int)v;
            // A double is truncated toward zero, so 2.9 gives 2 and -2.9 gives -2.
            if (v is double && (double)v >= int.MinValue && (double)v <= int.MaxValue) return (int)(double)v;
            return fallback;
        }

        public static bool GetBool(IDictionary<string, object> map, string key, bool fallback)
        {
            object v = Get(map, key);
            // No conversion is attempted: the string "true" or the number 1 gives the fallback.
            return v is bool ? (bool)v : fallback;
        }

        public static string GetString(IDictionary<string, object> map, string key, string fallback)
        {
            string v = Get(map, key) as string;
            // A key that is present but holds null or a non-string also gives the fallback.
            return v ?? fallback;
        }

        public static List<string> GetStringList(IDictionary<string, object> map, string key)
        {
            List<string> list = new List<string>();
            List<object> raw = AsList(Get(map, key));
            if (raw == null) return list;
            foreach (object o in raw)
            {
                string s = o as string;
                // Non-string elements are dropped, so ["a", 1, null] yields just "a".
                if (s != null) list.Add(s);
            }
            return list;
        }

        private static object Get(IDictionary<string, object> map, string key)
        {
            object v;
            // A null map or a null key behaves like a missing key.
            if (map != null && key != null && map.TryGetValue(key, out v)) return v;
            return null;
        }

        private static object ParseValue(string s, ref int pos)
        {
            SkipWhitespace(s, ref pos);
            if (pos >= s.Length) throw Error(s, pos, "意外的结尾");
            char c = s[pos];
            if (c == '{') return ParseObject(s, ref pos);
            if (c == '[') return ParseArray(s, ref pos);
            if (c == '"') return ParseString(s, ref pos);
            // A leading '+' or '.' is not treated as a number start; it falls through the literal
            // checks to the error.
            if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber(s, ref pos);
            // Literals are matched by exact ordinal comparison, so "True" or "NULL" is rejected.
            if (Match(s, ref pos, "true")) return true;
            if (Match(s, ref pos, "false")) return false;
            if (Match(s, ref pos, "null")) return null;
            throw Error(s, pos, "无法识别的字符 '" + c + "'");
        }

        private static Dictionary<string, object> ParseObject(string s, ref int pos)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            pos++; // {
            SkipWhitespace(s, ref pos);
            // The empty object is handled before the loop because the loop requires a key first; a
            // trailing comma as in {"a":1,} therefore fails with the missing-name error.
            if (pos < s.Length && s[pos] == '}') { pos++; return map; }
            while (true)
            {
                SkipWhitespace(s, ref pos);
                if (pos >= s.Length || s[pos] != '"') throw Error(s, pos, "缺少属性名");
                string key = ParseString(s, ref pos);
                SkipWhitespace(s, ref pos);
                if (pos >= s.Length || s[pos] != ':') throw Error(s, pos, "缺少冒号");
                pos++;
                // A repeated key keeps the last value, as most parsers do.
                map[key] = ParseValue(s, ref pos);
                SkipWhitespace(s, ref pos);
                if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                if (pos < s.Length && s[pos] == '}') { pos++; return map; }
                throw Error(s, pos, "缺少逗号或右花括号");
            }
        }

        private static List<object> ParseArray(string s, ref int pos)
        {
            List<object> list = new List<object>();
            pos++; // [
            SkipWhitespace(s, ref pos);
            // As with objects, [1,] fails: after the comma ParseValue meets ']' and reports an
            // unrecognised character.
            if (pos < s.Length && s[pos] == ']') { pos++; return list; }
            while (true)
            {
                list.Add(ParseValue(s, ref pos));
                SkipWhitespace(s, ref pos);
                if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                if (pos < s.Length && s[pos] == ']') { pos++; return list; }
                throw Error(s, pos, "缺少逗号或右方括号");
            }
        }

        private static string ParseString(string s, ref int pos)
        {
            StringBuilder sb = new StringBuilder();
            pos++; // "
            while (pos < s.Length)
            {
                char c = s[pos++];
                // Any raw character other than a quote or backslash is kept as is, including
                // unescaped newlines and control characters.
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= s.Length) break;
                char e = s[pos++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out code))
                        {
                            throw Error(s, pos, "无效的 \\u 转义");
                        }
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default:
                        throw Error(s, pos - 1, "无效的转义字符");
                }
            }
            // Reached when the text ends inside a string, including right after a lone backslash.
            throw Error(s, pos, "字符串缺少结束引号");
        }

        private static object ParseNumber(string s, ref int pos)
        {
            int start = pos;
            if (s[pos] == '-') pos++;
            while (pos < s.Length && "0123456789+-.eE".IndexOf(s[pos]) >= 0) pos++;
            string text = s.Substring(start, pos - start);
            long l;
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw Error(s, start, "无效的数字 " + text);
        }

        private static bool Match(string s, ref int pos, string word)
        {
            // Compares at most word.Length characters at pos; a shorter remainder such as "tru" at
            // the end of the text does not match.
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        private static void SkipWhitespace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        private static FormatException Error(string s, int pos, string what)
        {
            // The position is a zero-based character index into the text.
            return new FormatException("JSON 格式错误(位置 " + pos + "): " + what);
        }

        // ------------------------------------------------------------------ 写出

        /// <summary>紧凑格式, 无换行。</summary>
        public static string Write(object value)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, value, false, 0);
            return sb.ToString();
        }

        /// <summary>带缩进的格式, 便于人工查看与编辑。</summary>
        public static string WriteIndented(object value)
        {
            StringBuilder sb = new StringBuilder();
            WriteValue(sb, value, true, 0);
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object value, bool indent, int depth)
        {
            // Order matters: string is checked before IEnumerable because a string is itself
            // enumerable and would otherwise be written as an array of characters.
            if (value == null) { sb.Append("null"); return; }
            if (value is string) { WriteString(sb, (string)value); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            if (value is double || value is float)
            {
                // The "R" format keeps enough digits for the text to parse back to the same
                // double; a float is widened to double first.
                sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (value is int || value is long || value is short || value is byte || value is uint || value is decimal)
            {
                // These are written as invariant text; a decimal with a fraction comes back from
                // Parse as a double, not a decimal.
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            // Only IDictionary<string, object> is written as an object, in its enumeration order;
            // any other dictionary type is not matched here and falls to the array branch as a
            // list of key-value pairs.
            IDictionary<string, object> map = value as IDictionary<string, object>;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    WriteString(sb, kv.Key);
                    sb.Append(indent ? ": " : ":");
                    WriteValue(sb, kv.Value, indent, depth + 1);
                }
                // The closing newline is added only when something was written, so empty
                // containers come out as {} and [] even when indented.
                if (!first) NewLine(sb, indent, depth);
                sb.Append('}');
                return;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    WriteValue(sb, o, indent, depth + 1);
                }
                if (!first) NewLine(sb, indent, depth);
                sb.Append(']');
                return;
            }
            // Any other type, such as an enum or a DateTime, is written as its invariant ToString
            // text in quotes.
            WriteString(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void NewLine(StringBuilder sb, bool indent, int depth)
        {
            if (!indent) return;
            sb.Append('\n');
            // Two spaces per nesting level.
            sb.Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
