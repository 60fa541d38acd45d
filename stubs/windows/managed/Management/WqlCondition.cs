// Stand-in for Windows WMI (System.Management): the WHERE clause of WQL, evaluated on instances
// described in wmi.json of the host description named by WINDOWS_HOST.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WQL condition: property comparisons (=, &lt;&gt;, !=, &lt;, &gt;, &lt;=, &gt;=, LIKE,
    /// NOT LIKE, IS [NOT] NULL) joined by AND, OR, NOT and parentheses. Strings compare without
    /// case, as WMI compares them.
    /// </summary>
    internal sealed class WqlCondition
    {
        private static readonly Regex Token = new Regex(@"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|<>|!=|<=|>=|[=<>()]|[^\s=<>!()'""]+)");

        private readonly List<string> tokens = new List<string>();
        private int pos;

        public WqlCondition(string text)
        {
            foreach (Match m in Token.Matches(text))
            {
                tokens.Add(m.Groups[1].Value);
            }
        }

        /// <summary>
        /// The WHERE clause becomes a delegate that Wmi.Query runs over every described instance of
        /// the class, so all filtering happens in this stub; WMI instead sends the whole query to
        /// the WMI service, which filters on its side.
        /// </summary>
        public Func<ManagementBaseObject, bool> Parse()
        {
            Func<ManagementBaseObject, bool> test = Or();
            if (pos != tokens.Count)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");
            }
            return test;
        }

        private Func<ManagementBaseObject, bool> Or()
        {
            Func<ManagementBaseObject, bool> left = And();
            while (Accept("OR"))
            {
                Func<ManagementBaseObject, bool> l = left, r = And();
                left = o => l(o) || r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> And()
        {
            Func<ManagementBaseObject, bool> left = Unary();
            while (Accept("AND"))
            {
                Func<ManagementBaseObject, bool> l = left, r = Unary();
                left = o => l(o) && r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> Unary()
        {
            if (Accept("NOT"))
            {
                Func<ManagementBaseObject, bool> inner = Unary();
                return o => !inner(o);
            }
            if (Accept("("))
            {
                Func<ManagementBaseObject, bool> inner = Or();
                Expect(")");
                return inner;
            }
            string property = Next();
            if (Accept("IS"))
            {
                bool not = Accept("NOT");
                Expect("NULL");
                return o => (o.Lookup(property) == null) != not;
            }
            string op = Accept("NOT") ? "NOT LIKE" : Next().ToUpperInvariant();
            if (op == "NOT LIKE")
            {
                Expect("LIKE");
            }
            object literal = Literal(Next());
            return o => Compare(o.Lookup(property), op, literal);
        }

        private static bool Compare(object value, string op, object literal)
        {
            if (value == null || literal == null)
            {
                return op == "=" ? value == literal : (op == "<>" || op == "!=") && value != literal;
            }
            if (op == "LIKE" || op == "NOT LIKE")
            {
                return Like(value.ToString(), literal.ToString()) == (op == "LIKE");
            }
            int order;
            if (literal is decimal number)
            {
                order = Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(number);
            }
            else if (literal is bool flag)
            {
                order = Convert.ToBoolean(value, CultureInfo.InvariantCulture).CompareTo(flag);
            }
            else
            {
                order = string.Compare(value.ToString(), (string)literal, StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case "=": return order == 0;
                case "<>":
                case "!=": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                case ">=": return order >= 0;
                default: throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");
            }
        }

        /// <summary>
        /// WQL LIKE: % any run, _ one character, [abc] / [a-z] / [^abc] one of a set; no case.
        /// </summary>
        private static bool Like(string value, string pattern)
        {
            StringBuilder regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                int close = c == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (c == '%')
                {
                    regex.Append(".*");
                }
                else if (c == '_')
                {
                    regex.Append('.');
                }
                else if (close > i)
                {
                    string set = pattern.Substring(i + 1, close - i - 1);
                    bool negate = set.StartsWith("^");
                    regex.Append(negate ? "[^" : "[").Append(Regex.Escape(negate ? set.Substring(1) : set).Replace("\\-", "-")).Append(']');
                    i = close;
                }
                else
                {
                    regex.Append(Regex.Escape(c.ToString()));
                }
            }
            return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static object Literal(string token)
        {
            if (token.Length >= 2 && (token[0] == '\'' || token[0] == '"'))
            {
                return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1");
            }
            if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            if (bool.TryParse(token, out bool flag))
            {
                return flag;
            }
            if (decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number))
            {
                return number;
            }
            throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");
        }

        private string Next()
        {
            if (pos >= tokens.Count)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");
            }
            return tokens[pos++];
        }

        private bool Accept(string word)
        {
            if (pos < tokens.Count && tokens[pos].Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                pos++;
                return true;
            }
            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query ");
            }
        }
    }
}
