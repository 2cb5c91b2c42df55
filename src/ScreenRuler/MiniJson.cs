/*
 * Parses JSON text into plain .NET values by recursive descent, with every routine sharing one
 * index passed by ref. Parse starts that index at 0. Value skips whitespace and chooses a branch
 * from the first character: object, array, string, literal or number. Objects and arrays call
 * Value again for each member with depth plus one. Str reads quoted text and returns with the
 * index just past the closing quote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ScreenRuler
{
    // minimal JSON reader for the verified release manifest
    // value types are bool / double / string / List<object> / Dictionary<string,object> / null
    internal static class MiniJson
    {
        /// <summary>
        /// The top value is depth 0 and each enclosing object or array adds one, so a value nested
        /// inside 17 containers throws FormatException before it is read.
        /// </summary>
        private const int MaxDepth = 16; // guard against deeply nested input
        public static object Parse(string s)
        {
            int i = 0;
            return Value(s, ref i, 0);
        }
        /// <summary>
        /// Whitespace is whatever char.IsWhiteSpace accepts; the loop stops at the end of the
        /// string.
        /// </summary>
        private static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        private static object Value(string s, ref int i, int depth)
        {
            if (depth > MaxDepth) throw new FormatException("too deep");
            Ws(s, ref i); if (i >= s.Length) throw new FormatException();
            char c = s[i];
            switch (c)
            {
                case '{':
                    {
                        var d = new Dictionary<string, object>();
                        // An object closed right after its opening brace returns empty before any
                        // key is read.
                        i++; Ws(s, ref i); if (s[i] == '}') { i++; return d; }
                        while (true)
                        {
                            Ws(s, ref i); string k = Str(s, ref i);
                            Ws(s, ref i); if (s[i++] != ':') throw new FormatException();
                            // A repeated key overwrites the earlier value, so the last occurrence
                            // wins.
                            d[k] = Value(s, ref i, depth + 1);
                            Ws(s, ref i);
                            if (s[i] == ',') { i++; continue; }
                            if (s[i] == '}') { i++; return d; }
                            throw new FormatException();
                        }
                    }
                case '[':
                    {
                        var l = new List<object>();
                        // An empty array is recognised the same way as an empty object, before any
                        // element is parsed.
                        i++; Ws(s, ref i); if (s[i] == ']') { i++; return l; }
                        while (true)
                        {
                            l.Add(Value(s, ref i, depth + 1));
                            Ws(s, ref i);
                            if (s[i] == ',') { i++; continue; }
                            if (s[i] == ']') { i++; return l; }
                            throw new FormatException();
                        }
                    }
                case '"': return Str(s, ref i);
                default:
                    // Literals are matched as prefixes of the remaining text, and i advances by
                    // their exact length.
                    if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
                    if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
                    if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
                    // Number characters are collected greedily and handed to double.Parse, e.g.
                    // "-1.5e3" gives -1500. An empty or malformed run such as "1-2" makes
                    // double.Parse throw.
                    int start = i;
                    while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                    return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
            }
        }
        private static string Str(string s, ref int i)
        {
            // Precondition: i points at the opening quote.
            if (s[i] != '"') throw new FormatException();
            i++;
            var sb = new System.Text.StringBuilder();
            while (s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Any other escaped character is kept as itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            i++;
            return sb.ToString();
        }
    }
}
