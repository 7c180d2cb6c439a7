// Replacement for Procurios.Public.JSON, which no registry here serves: written from the program's
// callers. Decode gives Hashtable, ArrayList, double, string, bool and null; encode writes them back.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Procurios.Public
{
    public static class JSON
    {
        /// <summary>
        /// In this stub, malformed text throws FormatException, and any text after the first value
        /// is refused. Procurios's JsonDecode signals a failed parse by returning null instead.
        /// </summary>
        public static object JsonDecode(string json)
        {
            int i = 0;
            object value = Parse(json, ref i);
            SkipSpace(json, ref i);
            if (i != json.Length)
                throw new FormatException("Unexpected text at " + i);
            return value;
        }

        public static string JsonEncode(object value)
        {
            StringBuilder sb = new StringBuilder();
            Encode(value, sb);
            return sb.ToString();
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
                i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length || s[i] != c)
                throw new FormatException("Expected '" + c + "' at " + i);
            i++;
        }

        /// <summary>Steps over a comma and says true, or over the closing character and says false.</summary>
        private static bool NextItem(string s, ref int i, char close)
        {
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == ',') {
                i++;
                return true;
            }
            Expect(s, ref i, close);
            return false;
        }

        private static object Parse(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length)
                throw new FormatException("Unexpected end of JSON");
            char c = s[i];
            if (c == '{') {
                Hashtable table = new Hashtable();
                i++;
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return table; }
                while (true) {
                    SkipSpace(s, ref i);
                    string key = ParseString(s, ref i);
                    Expect(s, ref i, ':');
                    table[key] = Parse(s, ref i);
                    if (!NextItem(s, ref i, '}'))
                        return table;
                }
            }
            if (c == '[') {
                ArrayList list = new ArrayList();
                i++;
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true) {
                    list.Add(Parse(s, ref i));
                    if (!NextItem(s, ref i, ']'))
                        return list;
                }
            }
            if (c == '"')
                return ParseString(s, ref i);
            foreach (string word in new[] { "true", "false", "null" }) {
                if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0) {
                    i += word.Length;
                    return word == "null" ? null : (object)(word == "true");
                }
            }
            int start = i;
            while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0)
                i++;
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string ParseString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"')
                throw new FormatException("Expected string at " + i);
            StringBuilder sb = new StringBuilder();
            for (i++; i < s.Length && s[i] != '"'; i++) {
                if (s[i] != '\\') {
                    sb.Append(s[i]);
                    continue;
                }
                char e = s[++i];
                switch (e) {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            Expect(s, ref i, '"');
            return sb.ToString();
        }

        private static void Encode(object value, StringBuilder sb)
        {
            if (value == null) {
                sb.Append("null");
            } else if (value is string) {
                sb.Append('"');
                foreach (char c in (string)value) {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                }
                sb.Append('"');
            } else if (value is bool) {
                sb.Append((bool)value ? "true" : "false");
            } else if (value is IDictionary) {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in (IDictionary)value) {
                    if (!first) sb.Append(',');
                    first = false;
                    Encode(entry.Key.ToString(), sb);
                    sb.Append(':');
                    Encode(entry.Value, sb);
                }
                sb.Append('}');
            } else if (value is IEnumerable) {
                sb.Append('[');
                bool first = true;
                foreach (object item in (IEnumerable)value) {
                    if (!first) sb.Append(',');
                    first = false;
                    Encode(item, sb);
                }
                sb.Append(']');
            } else {
                sb.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
            }
        }
    }
}
