// Stand-in for the OrientDB server's SQL, which no registry here serves: the select and traverse
// forms that the library writes as text (see README.md). Anything else throws, naming the query.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Orient.Client
{
    internal class SqlQuery
    {
        enum Kind { Word, Text, Rid, Number, Symbol, End }

        readonly Store _store;
        readonly string _sql;
        readonly List<(Kind Kind, string Text)> _tokens = new List<(Kind, string)>();
        int _pos;

        internal SqlQuery(Store store, string sql)
        {
            _store = store;
            _sql = sql;
            Tokenize();
        }

        internal List<ODocument> Run()
        {
            var result = Query();
            if (Peek.Kind != Kind.End) Fail();
            return result;
        }

        #region Values -------------------------------------------------------------------

        /// <summary>
        /// A field of a record; "@class" and "@rid" give its class and id.
        /// </summary>
        internal static object FieldValue(ODocument Record, string Field)
        {
            if (Field.Equals("@class", StringComparison.OrdinalIgnoreCase)) return Record.OClassName;
            if (Field.Equals("@rid", StringComparison.OrdinalIgnoreCase)) return Record.ORID;
            return Record.TryGetValue(Field, out var value) ? value : null;
        }

        /// <summary>
        /// Equality as the server compares: a record id with its text, numbers by value, a string
        /// with the text of another type; null equals nothing.
        /// </summary>
        internal static bool ValuesEqual(object A, object B)
        {
            if (A == null || B == null) return false;
            if (A is ORID || B is ORID) return A.ToString() == B.ToString();
            if (IsNumber(A) && IsNumber(B)) return Convert.ToDouble(A) == Convert.ToDouble(B);
            if (A is string || B is string) return Convert.ToString(A, CultureInfo.InvariantCulture) == Convert.ToString(B, CultureInfo.InvariantCulture);
            return A.Equals(B);
        }

        static bool IsNumber(object Value) => Value is int || Value is long || Value is short || Value is float || Value is double || Value is decimal;

        #endregion

        #region Tokens -------------------------------------------------------------------

        void Tokenize()
        {
            int i = 0;
            while (i < _sql.Length)
            {
                char c = _sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '"' || c == '\'')
                {
                    var text = new StringBuilder();
                    for (i++; i < _sql.Length && _sql[i] != c; i++)
                        text.Append(_sql[i] == '\\' && i + 1 < _sql.Length ? _sql[++i] : _sql[i]);
                    if (i++ >= _sql.Length) Fail();
                    _tokens.Add((Kind.Text, text.ToString()));
                }
                else if (c == '#' || char.IsDigit(c) || (c == '-' && i + 1 < _sql.Length && char.IsDigit(_sql[i + 1])))
                {
                    int start = i++;
                    while (i < _sql.Length && (char.IsDigit(_sql[i]) || _sql[i] == ':' || _sql[i] == '.')) i++;
                    _tokens.Add((c == '#' ? Kind.Rid : Kind.Number, _sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@')
                {
                    int start = i;
                    while (i < _sql.Length && (char.IsLetterOrDigit(_sql[i]) || _sql[i] == '_' || _sql[i] == '@')) i++;
                    _tokens.Add((Kind.Word, _sql.Substring(start, i - start)));
                }
                else if (c == '<' && i + 1 < _sql.Length && _sql[i + 1] == '>') { _tokens.Add((Kind.Symbol, "<>")); i += 2; }
                else if (c == '!' && i + 1 < _sql.Length && _sql[i + 1] == '=') { _tokens.Add((Kind.Symbol, "<>")); i += 2; }
                else if ("(),=".IndexOf(c) >= 0) { _tokens.Add((Kind.Symbol, c.ToString())); i++; }
                else Fail();
            }
            _tokens.Add((Kind.End, ""));
        }

        (Kind Kind, string Text) Peek => _tokens[_pos];

        (Kind Kind, string Text) Next() => _tokens[_pos++];

        bool Keyword(string Word)
        {
            if (Peek.Kind != Kind.Word || !Peek.Text.Equals(Word, StringComparison.OrdinalIgnoreCase)) return false;
            _pos++;
            return true;
        }

        bool Symbol(string Text)
        {
            if (Peek.Kind != Kind.Symbol || Peek.Text != Text) return false;
            _pos++;
            return true;
        }

        void Expect(string Text)
        {
            if (!(Text.All(char.IsLetter) ? Keyword(Text) : Symbol(Text))) Fail();
        }

        string Name()
        {
            var token = Next();
            if (token.Kind != Kind.Word && token.Kind != Kind.Text) Fail();
            return token.Text;
        }

        void Fail() => throw new NotSupportedException($"Query not supported: {_sql}");

        #endregion

        #region Statements ---------------------------------------------------------------

        List<ODocument> Query()
        {
            if (Keyword("select")) return Select();
            if (Keyword("traverse")) return Traverse();
            Fail();
            return null;
        }

        /// <summary>
        /// select [expand(distinct(@rid)) | expand(field) | field] from target [where condition] [order by field]
        /// </summary>
        List<ODocument> Select()
        {
            bool distinct = false;
            string expand = null, project = null;
            if (Keyword("expand"))
            {
                Expect("(");
                if (Keyword("distinct"))
                {
                    Expect("(");
                    if (!Name().Equals("@rid", StringComparison.OrdinalIgnoreCase)) Fail();
                    Expect(")");
                    distinct = true;
                }
                else expand = Name();
                Expect(")");
            }
            else if (!(Peek.Kind == Kind.Word && Peek.Text.Equals("from", StringComparison.OrdinalIgnoreCase)))
                project = Name();
            // A single plain field is the only projection besides expand. Here a second field, *,
            // a function such as count(*) or an alias leaves a token other than from, and the stub
            // throws. The OrientDB server accepts all of these.
            Expect("from");
            IEnumerable<ODocument> records = Target();
            if (Keyword("where"))
            {
                var condition = Condition();
                records = records.Where(condition).ToList();
            }
            string orderBy = null;
            if (Keyword("order")) { Expect("by"); orderBy = Name(); }

            if (distinct) records = records.GroupBy(r => r.ORID).Select(g => g.First());
            if (expand != null) records = records.Select(r => _store.Get(FieldValue(r, expand) as ORID)).Where(r => r != null);
            if (project != null) records = records.Select(r => new ODocument { [project] = FieldValue(r, project) });
            // Ordering is ascending by ordinal text only. A trailing desc is left unread, so Run
            // throws on it. The OrientDB server accepts desc and compares numbers by value.
            if (orderBy != null) records = records.OrderBy(r => FieldValue(r, orderBy)?.ToString(), StringComparer.Ordinal);
            return records.ToList();
        }

        /// <summary>
        /// A record id, a class name, or a query in brackets.
        /// </summary>
        List<ODocument> Target()
        {
            if (Symbol("("))
            {
                var records = Query();
                Expect(")");
                return records;
            }
            var token = Next();
            if (token.Kind == Kind.Rid)
            {
                var record = _store.Get(new ORID(token.Text));
                return record == null ? new List<ODocument>() : new List<ODocument> { record };
            }
            if (token.Kind != Kind.Word) Fail();
            return _store.OfClass(token.Text).ToList();
        }

        /// <summary>
        /// traverse out|in|outE|inE([names]) [, …] from target [maxdepth n] [strategy breadth_first|depth_first]
        /// </summary>
        List<ODocument> Traverse()
        {
            var steps = new List<(string Direction, HashSet<string> Classes)>();
            do
            {
                string direction = Name().ToLowerInvariant();
                // The OrientDB server also traverses both() and bothE(), which throw in this stub.
                if (direction != "out" && direction != "in" && direction != "oute" && direction != "ine") Fail();
                Expect("(");
                var classes = new HashSet<string>();
                while (!Symbol(")"))
                {
                    classes.Add(Name());
                    Symbol(",");
                }
                steps.Add((direction, classes));
            } while (Symbol(","));
            Expect("from");
            var start = Target();
            int maxDepth = int.MaxValue;
            bool breadthFirst = false;
            while (Peek.Kind == Kind.Word)
            {
                if (Keyword("maxdepth")) maxDepth = int.Parse(Next().Text, CultureInfo.InvariantCulture);
                else if (Keyword("strategy")) breadthFirst = Name().Equals("breadth_first", StringComparison.OrdinalIgnoreCase);
                else break;
            }

            var seen = new HashSet<ORID>();
            var result = new List<ODocument>();
            IEnumerable<ODocument> Reached(ODocument record)
            {
                foreach (var (direction, classes) in steps)
                {
                    if (record is OEdge edge)
                    {
                        if (direction == "out" || direction == "in") yield return _store.Get(direction == "out" ? edge.OutV : edge.InV);
                        continue;
                    }
                    bool outgoing = direction.StartsWith("out");
                    foreach (var e in _store.Edges.Where(e => (outgoing ? e.OutV : e.InV) == record.ORID && (classes.Count == 0 || classes.Contains(e.OClassName))))
                        yield return direction.EndsWith("e") ? e : _store.Get(outgoing ? e.InV : e.OutV);
                }
            }
            if (breadthFirst)
            {
                var queue = new Queue<(ODocument Record, int Depth)>(start.Select(r => (r, 0)));
                while (queue.Count > 0)
                {
                    var (record, depth) = queue.Dequeue();
                    if (record == null || !seen.Add(record.ORID)) continue;
                    result.Add(record);
                    if (depth < maxDepth)
                        foreach (var next in Reached(record)) queue.Enqueue((next, depth + 1));
                }
            }
            else
            {
                void Visit(ODocument record, int depth)
                {
                    if (record == null || !seen.Add(record.ORID)) return;
                    result.Add(record);
                    if (depth < maxDepth)
                        foreach (var next in Reached(record).ToList()) Visit(next, depth + 1);
                }
                foreach (var record in start) Visit(record, 0);
            }
            return result;
        }

        #endregion

        #region Conditions ---------------------------------------------------------------

        /// <summary>
        /// term [and term …]; term: operand = operand, operand &lt;&gt; operand, operand in (query)
        /// </summary>
        Func<ODocument, bool> Condition()
        {
            var terms = new List<Func<ODocument, bool>>();
            do
            {
                var left = Operand();
                if (Keyword("in"))
                {
                    Expect("(");
                    var values = Query().Select(r => r.ORID ?? r.Values.FirstOrDefault()).ToList();
                    Expect(")");
                    terms.Add(r => values.Any(v => ValuesEqual(left(r), v)));
                    continue;
                }
                var op = Next();
                // Only =, <> and in are read here, with and between terms. Conditions the OrientDB
                // server accepts, such as <, >, like, is null or or, throw in this stub.
                if (op.Kind != Kind.Symbol || (op.Text != "=" && op.Text != "<>")) Fail();
                var right = Operand();
                if (op.Text == "=") terms.Add(r => ValuesEqual(left(r), right(r)));
                else terms.Add(r => !ValuesEqual(left(r), right(r)));
            } while (Keyword("and"));
            return r => terms.All(t => t(r));
        }

        /// <summary>
        /// A literal (text, record id, number, true, false, null) or a field of the record.
        /// </summary>
        Func<ODocument, object> Operand()
        {
            var token = Next();
            switch (token.Kind)
            {
                case Kind.Text: return r => token.Text;
                case Kind.Rid: var rid = new ORID(token.Text); return r => rid;
                case Kind.Number: var number = double.Parse(token.Text, CultureInfo.InvariantCulture); return r => number;
                case Kind.Word:
                    if (token.Text.Equals("true", StringComparison.OrdinalIgnoreCase)) return r => true;
                    if (token.Text.Equals("false", StringComparison.OrdinalIgnoreCase)) return r => false;
                    if (token.Text.Equals("null", StringComparison.OrdinalIgnoreCase)) return r => null;
                    return r => FieldValue(r, token.Text);
            }
            Fail();
            return null;
        }

        #endregion
    }
}
