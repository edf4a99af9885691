// Part of the WMI stand-in: WQL queries (SELECT * | list FROM class [WHERE ...]) run over the
// instances of the stand-in machine.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Parses a WQL SELECT into a column list, a class name and a WHERE predicate built from nested
    /// closures, then filters the instances WmiMachine gives for the scope and class, dropping
    /// unselected properties from each match when columns are listed.
    /// </summary>
    static class Wql
    {
        internal static List<ManagementObject> Run(string scope, string query)
        {
            Wql.Parser parser = new Wql.Parser(query);
            parser.Expect("SELECT");
            List<string> columns = new List<string>();
            if (!parser.Accept("*"))
                do columns.Add(parser.Name()); while (parser.Accept(","));
            parser.Expect("FROM");
            string className = parser.Name();
            Func<ManagementObject, bool> where = o => true;
            if (parser.Accept("WHERE"))
                where = parser.Or();
            if (!parser.AtEnd)
                throw new ManagementException("Invalid query");

            List<ManagementObject> result = new List<ManagementObject>();
            foreach (ManagementObject instance in WmiMachine.Instances(scope, className).Where(where))
            {
                if (columns.Count > 0)
                    foreach (string name in instance.Values.Keys.ToList())
                        if (!columns.Contains(name, StringComparer.OrdinalIgnoreCase))
                            instance.Values.Remove(name);
                result.Add(instance);
            }
            return result;
        }

        class Parser
        {
            readonly List<string> tokens = new List<string>();
            int position;

            internal Parser(string query)
            {
                for (int i = 0; i < query.Length;)
                {
                    char c = query[i];
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    int start = i;
                    if (c == '\'' || c == '"')
                    {
                        // The quote stays as the first character so a string is told from a name.
                        StringBuilder text = new StringBuilder().Append('\'');
                        for (i++; i < query.Length && query[i] != c; i++)
                            text.Append(query[i] == '\\' && i + 1 < query.Length ? query[++i] : query[i]);
                        if (i++ >= query.Length)
                            throw new ManagementException("Invalid query");
                        tokens.Add(text.ToString());
                        continue;
                    }
                    if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-')
                        while (i < query.Length && (char.IsLetterOrDigit(query[i]) || query[i] == '_' || query[i] == '.' || (query[i] == '-' && i == start)))
                            i++;
                    else if ((c == '<' || c == '>' || c == '!') && i + 1 < query.Length && (query[i + 1] == '=' || (c == '<' && query[i + 1] == '>')))
                        i += 2;
                    else
                        i++;
                    tokens.Add(query.Substring(start, i - start));
                }
            }

            internal bool AtEnd { get { return position >= tokens.Count; } }

            string Peek { get { return AtEnd ? "" : tokens[position]; } }

            internal bool Accept(string token)
            {
                if (!Peek.Equals(token, StringComparison.OrdinalIgnoreCase))
                    return false;
                position++;
                return true;
            }

            internal void Expect(string token)
            {
                if (!Accept(token))
                    throw new ManagementException("Invalid query");
            }

            internal string Name()
            {
                if (AtEnd || !(char.IsLetter(Peek[0]) || Peek[0] == '_'))
                    throw new ManagementException("Invalid query");
                return tokens[position++];
            }

            internal Func<ManagementObject, bool> Or()
            {
                Func<ManagementObject, bool> left = And();
                while (Accept("OR"))
                {
                    Func<ManagementObject, bool> a = left, b = And();
                    left = o => a(o) || b(o);
                }
                return left;
            }

            Func<ManagementObject, bool> And()
            {
                Func<ManagementObject, bool> left = Not();
                while (Accept("AND"))
                {
                    Func<ManagementObject, bool> a = left, b = Not();
                    left = o => a(o) && b(o);
                }
                return left;
            }

            Func<ManagementObject, bool> Not()
            {
                if (Accept("NOT"))
                {
                    Func<ManagementObject, bool> inner = Not();
                    return o => !inner(o);
                }
                if (Accept("("))
                {
                    Func<ManagementObject, bool> inner = Or();
                    Expect(")");
                    return inner;
                }
                return Comparison();
            }

            Func<ManagementObject, bool> Comparison()
            {
                string name = Name();
                if (Accept("IS"))
                {
                    bool not = Accept("NOT");
                    Expect("NULL");
                    return o => (o[name] == null) != not;
                }
                string op = AtEnd ? "" : tokens[position++].ToUpperInvariant();
                object literal = Literal();
                if (op == "LIKE")
                {
                    // LIKE here knows only % and _, so square brackets match themselves, unlike
                    // WQL in WMI, where [ ] gives a character set or range.
                    Regex pattern = new Regex("^" + Regex.Escape(Text(literal)).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return o => o[name] != null && pattern.IsMatch(Text(o[name]));
                }
                Func<int, bool> test;
                switch (op)
                {
                    case "=": test = c => c == 0; break;
                    case "<>": case "!=": test = c => c != 0; break;
                    case "<": test = c => c < 0; break;
                    case ">": test = c => c > 0; break;
                    case "<=": test = c => c <= 0; break;
                    case ">=": test = c => c >= 0; break;
                    default: throw new ManagementException("Invalid query");
                }
                return o => o[name] != null && literal != null && test(Compare(o[name], literal));
            }

            object Literal()
            {
                if (AtEnd)
                    throw new ManagementException("Invalid query");
                string token = tokens[position++];
                decimal number;
                if (token[0] == '\'')
                    return token.Substring(1);
                if (token.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || token.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    return bool.Parse(token);
                if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    return number;
                throw new ManagementException("Invalid query");
            }
        }

        static string Text(object value)
        {
            return value is bool ? ((bool)value ? "True" : "False") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Numbers compare as numbers when both sides read as one, everything else as text
        // without regard to case.
        static int Compare(object left, object right)
        {
            decimal a, b;
            if (decimal.TryParse(Text(left), NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && decimal.TryParse(Text(right), NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                return a.CompareTo(b);
            return string.Compare(Text(left), Text(right), StringComparison.OrdinalIgnoreCase);
        }
    }
}
