// Stand-in for the OrientDB .NET client's fluent commands (create, update, delete, select), which
// no registry here serves. Values travel as values and are never spliced into SQL text.
using System;
using System.Collections.Generic;
using System.Linq;
using Orient.Client.API.Query.Interfaces;

namespace Orient.Client.API.Query.Interfaces
{
    /// <summary>
    /// A vertex to create: its fields, then Run.
    /// </summary>
    public interface IOCreateVertex
    {
        IOCreateVertex Set<T>(string FieldName, T FieldValue);
        ODocument Run();
    }
}

namespace Orient.Client.API.Query
{
    public class OSqlCreate
    {
        readonly Store _store;
        internal OSqlCreate(Store store) { _store = store; }

        public IOCreateVertex Vertex(string ClassName) => new OSqlCreateVertex(_store, ClassName);

        public OSqlCreateEdge Edge(string ClassName) => new OSqlCreateEdge(_store, ClassName);
    }

    public class OSqlCreateVertex : IOCreateVertex
    {
        readonly Store _store;
        readonly string _class;
        readonly Dictionary<string, object> _fields = new Dictionary<string, object>();

        internal OSqlCreateVertex(Store store, string className) { _store = store; _class = className; }

        public IOCreateVertex Set<T>(string FieldName, T FieldValue)
        {
            _fields[FieldName] = FieldValue;
            return this;
        }

        public ODocument Run()
        {
            lock (_store) return _store.Add(_class, _fields, false).Copy();
        }
    }

    public class OSqlCreateEdge
    {
        readonly Store _store;
        readonly string _class;
        ORID _from, _to;
        readonly Dictionary<string, object> _fields = new Dictionary<string, object>();

        internal OSqlCreateEdge(Store store, string className) { _store = store; _class = className; }

        public OSqlCreateEdge From(ORID Rid) { _from = Rid; return this; }
        public OSqlCreateEdge From(string Rid) => From(new ORID(Rid));
        public OSqlCreateEdge To(ORID Rid) { _to = Rid; return this; }
        public OSqlCreateEdge To(string Rid) => To(new ORID(Rid));

        public OSqlCreateEdge Set<T>(string FieldName, T FieldValue)
        {
            _fields[FieldName] = FieldValue;
            return this;
        }

        /// <summary>
        /// Throws when either end is not a record of the database.
        /// </summary>
        public OEdge Run()
        {
            lock (_store)
            {
                foreach (var end in new[] { _from, _to })
                    if (_store.Get(end) == null)
                        throw new InvalidOperationException($"Cannot create edge {_class}: record {end} not found");
                _fields["out"] = _from;
                _fields["in"] = _to;
                return (OEdge)_store.Add(_class, _fields, true).Copy();
            }
        }
    }

    public class OSqlUpdate
    {
        readonly Store _store;
        readonly ORID _rid;
        readonly Dictionary<string, object> _fields = new Dictionary<string, object>();

        internal OSqlUpdate(Store store, ORID rid) { _store = store; _rid = rid; }

        public OSqlUpdate Set<T>(string FieldName, T FieldValue)
        {
            _fields[FieldName] = FieldValue;
            return this;
        }

        /// <summary>
        /// Writes the fields; returns the number of records updated.
        /// </summary>
        public int Run()
        {
            lock (_store)
            {
                var record = _store.Get(_rid);
                if (record == null) return 0;
                foreach (var field in _fields) record[field.Key] = field.Value;
                _store.Save();
                return 1;
            }
        }
    }

    public class OSqlDelete
    {
        readonly Store _store;
        internal OSqlDelete(Store store) { _store = store; }

        /// <summary>
        /// Every edge between two records.
        /// </summary>
        public OSqlDeleteEdge Edge() => new OSqlDeleteEdge(_store, null);

        /// <summary>
        /// The edges of one class between two records.
        /// </summary>
        public OSqlDeleteEdge Edge(string ClassName) => new OSqlDeleteEdge(_store, ClassName);
    }

    public class OSqlDeleteEdge
    {
        readonly Store _store;
        readonly string _class;
        ORID _from, _to;

        internal OSqlDeleteEdge(Store store, string className) { _store = store; _class = className; }

        public OSqlDeleteEdge From(ORID Rid) { _from = Rid; return this; }
        public OSqlDeleteEdge To(ORID Rid) { _to = Rid; return this; }

        /// <summary>
        /// Removes the edges; returns how many.
        /// </summary>
        public int Run()
        {
            lock (_store)
            {
                var edges = _store.Edges.Where(e => e.OutV == _from && e.InV == _to && (_class == null || e.OClassName == _class)).ToList();
                edges.ForEach(_store.Remove);
                _store.Save();
                return edges.Count;
            }
        }
    }

    /// <summary>
    /// Select [EXPAND(field)] from a class, where field = value [and field = value …], order by a field.
    /// </summary>
    public class OSqlSelect
    {
        readonly Store _store;
        readonly string _expand;
        string _class, _orderBy;
        readonly List<KeyValuePair<string, object>> _conditions = new List<KeyValuePair<string, object>>();
        string _field;

        internal OSqlSelect(Store store, string[] projections)
        {
            _store = store;
            string projection = projections?.FirstOrDefault();
            if (projection != null)
            {
                var match = System.Text.RegularExpressions.Regex.Match(projection.Trim(), @"^expand\s*\(\s*(\w+)\s*\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // This stub accepts no projection but expand(field) and throws on any other. The
                // OrientDB client passes any projection through to the server.
                if (!match.Success) throw new NotSupportedException($"Projection not supported: {projection}");
                _expand = match.Groups[1].Value;
            }
        }

        public OSqlSelect From(string ClassName) { _class = ClassName; return this; }

        public OSqlSelect Where(string FieldName) { _field = FieldName; return this; }

        public OSqlSelect Where(string[] FieldNames) => Where(FieldNames[0]);

        public OSqlSelect And(string FieldName) => Where(FieldName);

        /// <summary>
        /// The condition on the field named last: its value equals this one.
        /// </summary>
        public new OSqlSelect Equals(object Value)
        {
            _conditions.Add(new KeyValuePair<string, object>(_field, Value));
            return this;
        }

        public OSqlSelect OrderBy(string FieldName) { _orderBy = FieldName; return this; }

        public List<ODocument> ToList()
        {
            lock (_store)
            {
                IEnumerable<ODocument> records = _store.OfClass(_class)
                    .Where(r => _conditions.All(c => SqlQuery.ValuesEqual(SqlQuery.FieldValue(r, c.Key), c.Value)));
                if (_expand != null)
                    records = records.Select(r => SqlQuery.FieldValue(r, _expand) as ORID).Select(_store.Get).Where(r => r != null);
                var list = records.Select(r => r.Copy()).ToList();
                if (_orderBy != null)
                    list = list.OrderBy(r => SqlQuery.FieldValue(r, _orderBy)?.ToString(), StringComparer.Ordinal).ToList();
                return list;
            }
        }
    }
}
