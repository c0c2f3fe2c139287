// Stands in for Xamarin.Forms' MarkupExpressionParser: reads "{Prefix:Name positional, Key=Value, Key={Nested ...}, Key='quoted'}".
using System;
using System.Collections.Generic;
using System.Text;

namespace Xamarin.Forms.Xaml.Internals
{
    /// <summary>
    /// Parsing reads the name up to whitespace, ',' or '}', then arguments, each with an optional
    /// Name= followed by a quoted string with backslash escapes, a nested markup expression, or
    /// bare text ending at a top-level ',' or '}'. A value beginning with "{}" or with '{' and then
    /// a digit stays bare text. For example, "{Binding Price, StringFormat={0:F2}}" gives
    /// "Binding", a positional "Price" and StringFormat "{0:F2}", because ReadBare counts brace
    /// depth.
    /// </summary>
    internal sealed class MarkupArgument
    {
        public string Name;     // null for a positional argument
        public object Value;    // string or MarkupExpression
    }

    internal sealed class MarkupExpression
    {
        public string TypeName;
        public List<MarkupArgument> Arguments = new List<MarkupArgument>();

        public static bool IsMarkup(string s)
        {
            if (s == null)
                return false;
            string t = s.TrimStart();
            return t.StartsWith("{", StringComparison.Ordinal) && !t.StartsWith("{}", StringComparison.Ordinal);
        }

        public static MarkupExpression Parse(string text)
        {
            int pos = 0;
            SkipWs(text, ref pos);
            return ParseMarkup(text, ref pos);
        }

        static MarkupExpression ParseMarkup(string s, ref int pos)
        {
            if (pos >= s.Length || s[pos] != '{')
                throw new FormatException("Markup extension expected at " + pos + " in " + s);
            pos++;
            SkipWs(s, ref pos);
            int start = pos;
            while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '}' && s[pos] != ',')
                pos++;
            var m = new MarkupExpression { TypeName = s.Substring(start, pos - start) };
            if (m.TypeName.Length == 0)
                throw new FormatException("Markup extension without a name: " + s);
            SkipWs(s, ref pos);
            while (pos < s.Length && s[pos] != '}')
            {
                m.Arguments.Add(ParseArgument(s, ref pos));
                SkipWs(s, ref pos);
                if (pos < s.Length && s[pos] == ',')
                {
                    pos++;
                    SkipWs(s, ref pos);
                }
            }
            if (pos >= s.Length)
                throw new FormatException("Unterminated markup extension: " + s);
            pos++; // '}'
            return m;
        }

        static MarkupArgument ParseArgument(string s, ref int pos)
        {
            var arg = new MarkupArgument();
            // A name is an identifier (may hold '.' or ':') followed by '='.
            int p = pos;
            while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_' || s[p] == '.' || s[p] == ':'))
                p++;
            int q = p;
            while (q < s.Length && char.IsWhiteSpace(s[q]))
                q++;
            if (p > pos && q < s.Length && s[q] == '=')
            {
                arg.Name = s.Substring(pos, p - pos);
                pos = q + 1;
                SkipWs(s, ref pos);
            }
            arg.Value = ParseValue(s, ref pos);
            return arg;
        }

        static object ParseValue(string s, ref int pos)
        {
            if (pos >= s.Length)
                return "";
            char c = s[pos];
            if (c == '\'' || c == '"')
            {
                pos++;
                var sb = new StringBuilder();
                while (pos < s.Length && s[pos] != c)
                {
                    if (s[pos] == '\\' && pos + 1 < s.Length)
                        pos++;
                    sb.Append(s[pos]);
                    pos++;
                }
                pos++; // closing quote
                return sb.ToString();
            }
            if (c == '{')
            {
                if (pos + 1 < s.Length && s[pos + 1] == '}')
                {
                    pos += 2;
                    return ReadBare(s, ref pos);
                }
                int look = pos + 1;
                while (look < s.Length && char.IsWhiteSpace(s[look]))
                    look++;
                if (look < s.Length && char.IsDigit(s[look]))
                    return ReadBare(s, ref pos); // a format item such as {0:F2}
                return ParseMarkup(s, ref pos);
            }
            return ReadBare(s, ref pos);
        }

        static string ReadBare(string s, ref int pos)
        {
            var sb = new StringBuilder();
            int depth = 0;
            while (pos < s.Length)
            {
                char c = s[pos];
                if (c == '\\' && pos + 1 < s.Length)
                {
                    sb.Append(s[pos + 1]);
                    pos += 2;
                    continue;
                }
                if (c == '{')
                    depth++;
                else if (c == '}')
                {
                    if (depth == 0)
                        break;
                    depth--;
                }
                else if (c == ',' && depth == 0)
                    break;
                sb.Append(c);
                pos++;
            }
            return sb.ToString().Trim();
        }

        static void SkipWs(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
                pos++;
        }

        public override string ToString()
        {
            var sb = new StringBuilder("{" + TypeName);
            for (int i = 0; i < Arguments.Count; i++)
            {
                sb.Append(i == 0 ? " " : ", ");
                if (Arguments[i].Name != null)
                    sb.Append(Arguments[i].Name).Append('=');
                sb.Append(Arguments[i].Value);
            }
            return sb.Append('}').ToString();
        }
    }
}
