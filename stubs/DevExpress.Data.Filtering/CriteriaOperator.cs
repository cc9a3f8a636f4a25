// Stand-in for the criteria language of a commercial component library (not served by any registry):
// parses filter criteria and writes them as a SQL Server WHERE text, each property "Table.Column" in
// double quotes. Covers properties in [brackets], numbers, 'strings', #dates#, True/False/Null,
// comparisons, Not/And/Or, parentheses, In (...), Between (...), Is [Not] Null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DevExpress.Data.Filtering
{
    public abstract class CriteriaOperator
    {
        internal abstract string ToMsSql();

        /// <summary>
        /// Returns null for an empty text; throws CriteriaParserException for text it cannot parse.
        /// </summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            // The parameters argument is ignored in this stub, so a ? placeholder in the text
            // gives a CriteriaParserException; the library's Parse instead binds each ? in turn to
            // the next parameter as a value.
            if (string.IsNullOrWhiteSpace(criteria)) return null;
            var parser = new CriteriaParser(criteria);
            var result = parser.ParseOr();
            parser.ExpectEnd();
            return result;
        }
    }

    public class CriteriaParserException : Exception
    {
        public CriteriaParserException(string message) : base(message) { }
    }

    public static class CriteriaToWhereClauseHelper
    {
        public static string GetMsSqlWhere(CriteriaOperator criteria)
        {
            return criteria?.ToMsSql() ?? string.Empty;
        }
    }

    internal class Sql : CriteriaOperator
    {
        private readonly string text;
        public Sql(string text) { this.text = text; }
        internal override string ToMsSql() => text;
    }

    internal class CriteriaParser
    {
        private readonly string text;
        private int position;

        public CriteriaParser(string text) { this.text = text; }

        private CriteriaParserException Error(string what) =>
            new CriteriaParserException($"Syntax error in criteria '{text}' at position {position}: {what}");

        private void SkipSpaces()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
        }

        private bool Symbol(string symbol)
        {
            SkipSpaces();
            if (string.CompareOrdinal(text, position, symbol, 0, symbol.Length) != 0) return false;
            position += symbol.Length;
            return true;
        }

        private bool Word(string word)
        {
            SkipSpaces();
            int end = position + word.Length;
            if (end > text.Length || string.Compare(text, position, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            if (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) return false;
            position = end;
            return true;
        }

        public void ExpectEnd()
        {
            SkipSpaces();
            if (position < text.Length) throw Error("unexpected '" + text.Substring(position) + "'");
        }

        private void Expect(string symbol)
        {
            if (!Symbol(symbol)) throw Error("'" + symbol + "' expected");
        }

        public CriteriaOperator ParseOr()
        {
            var left = ParseAnd();
            while (Word("Or") || Symbol("||"))
                left = new Sql("(" + left.ToMsSql() + " or " + ParseAnd().ToMsSql() + ")");
            return left;
        }

        private CriteriaOperator ParseAnd()
        {
            var left = ParseNot();
            while (Word("And") || Symbol("&&"))
                left = new Sql("(" + left.ToMsSql() + " and " + ParseNot().ToMsSql() + ")");
            return left;
        }

        private CriteriaOperator ParseNot()
        {
            if (Word("Not") || (Peek('!') && !PeekAt(1, '=') && Symbol("!")))
                return new Sql("not (" + ParseNot().ToMsSql() + ")");
            return ParseComparison();
        }

        private bool Peek(char c) { SkipSpaces(); return position < text.Length && text[position] == c; }
        private bool PeekAt(int offset, char c) => position + offset < text.Length && text[position + offset] == c;

        private static readonly string[][] Comparisons =
        {
            new[] { "<>", "<>" }, new[] { "!=", "<>" }, new[] { "<=", "<=" }, new[] { ">=", ">=" },
            new[] { "==", "=" }, new[] { "=", "=" }, new[] { "<", "<" }, new[] { ">", ">" }
        };

        private CriteriaOperator ParseComparison()
        {
            var left = ParseOperand();
            foreach (var comparison in Comparisons)
            {
                if (Symbol(comparison[0]))
                    return new Sql("(" + left.ToMsSql() + " " + comparison[1] + " " + ParseOperand().ToMsSql() + ")");
            }
            if (Word("Is"))
            {
                bool not = Word("Not");
                if (!Word("Null")) throw Error("'Null' expected");
                return new Sql("(" + left.ToMsSql() + (not ? " is not null" : " is null") + ")");
            }
            bool negated = Word("Not");
            if (Word("In"))
            {
                var items = ParseList();
                if (items.Count == 0) throw Error("In needs at least one value");
                return new Sql("(" + left.ToMsSql() + (negated ? " not in (" : " in (") + string.Join(", ", items.Select(i => i.ToMsSql())) + "))");
            }
            if (Word("Between"))
            {
                var items = ParseList();
                if (items.Count != 2) throw Error("Between needs two values");
                return new Sql("(" + left.ToMsSql() + (negated ? " not between " : " between ") + items[0].ToMsSql() + " and " + items[1].ToMsSql() + ")");
            }
            if (negated) throw Error("'In' or 'Between' expected after 'Not'");
            return left;
        }

        private List<CriteriaOperator> ParseList()
        {
            Expect("(");
            var items = new List<CriteriaOperator>();
            if (Symbol(")")) return items;
            do { items.Add(ParseOperand()); } while (Symbol(","));
            Expect(")");
            return items;
        }

        private CriteriaOperator ParseOperand()
        {
            SkipSpaces();
            if (position >= text.Length) throw Error("operand expected");
            char c = text[position];
            if (c == '(')
            {
                position++;
                var inner = ParseOr();
                Expect(")");
                return inner;
            }
            if (c == '[')
            {
                int end = text.IndexOf(']', position);
                if (end < 0) throw Error("']' expected");
                var name = text.Substring(position + 1, end - position - 1).Trim();
                position = end + 1;
                if (name.Length == 0) throw Error("property name expected");
                return new Sql("\"" + name.Replace("\"", "\"\"") + "\"");
            }
            if (c == '\'') return new Sql("N'" + ReadQuoted('\'').Replace("'", "''") + "'");
            if (c == '#')
            {
                var value = ReadQuoted('#');
                if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw Error("invalid date #" + value + "#");
                return new Sql("'" + date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'");
            }
            if (char.IsDigit(c) || ((c == '-' || c == '+' || c == '.') && position + 1 < text.Length && (char.IsDigit(text[position + 1]) || text[position + 1] == '.')))
            {
                int start = position++;
                while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.' || text[position] == 'e' || text[position] == 'E'
                    || ((text[position] == '-' || text[position] == '+') && (text[position - 1] == 'e' || text[position - 1] == 'E')))) position++;
                var number = text.Substring(start, position - start);
                if (position < text.Length && "mMfFdDlL".IndexOf(text[position]) >= 0) position++;
                if (!decimal.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) throw Error("invalid number " + number);
                return new Sql(parsed.ToString(CultureInfo.InvariantCulture));
            }
            if (Word("True")) return new Sql("1");
            if (Word("False")) return new Sql("0");
            if (Word("Null")) return new Sql("null");
            throw Error("unexpected '" + text.Substring(position) + "'");
        }

        private string ReadQuoted(char quote)
        {
            var sb = new StringBuilder();
            position++;
            while (true)
            {
                if (position >= text.Length) throw Error("unterminated " + quote);
                char c = text[position++];
                if (c == quote)
                {
                    if (quote == '\'' && position < text.Length && text[position] == '\'') { sb.Append('\''); position++; continue; }
                    return sb.ToString();
                }
                sb.Append(c);
            }
        }
    }
}
