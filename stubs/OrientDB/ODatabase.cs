// Stand-in for the OrientDB .NET client and its server, which no registry here serves: one
// in-process graph database. A database is one JSON file, <database>.json, in the folder named by
// the environment variable COOKBOOK_DB_FOLDER; every write saves the file again. Host, port, user
// and password reach no network. Queries: the fluent calls below, and SQL text (Sql.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Orient.Client.API.Query;
using Orient.Client.API.Types;

namespace Orient.Client
{
    /// <summary>
    /// A connection to a database.
    /// </summary>
    public class ODatabase : IDisposable
    {
        /// <summary>
        /// The environment variable naming the folder of the database files.
        /// </summary>
        public const string FolderSetting = "COOKBOOK_DB_FOLDER";

        internal readonly Store Store;

        public ODatabase(string Host, int Port, string DatabaseName, ODatabaseType Type, string UserName, string UserPassword)
        {
            string folder = Environment.GetEnvironmentVariable(FolderSetting);
            if (string.IsNullOrEmpty(folder))
                throw new InvalidOperationException($"Database folder not set: {FolderSetting}");
            Store = Store.Open(Path.Combine(folder, DatabaseName + ".json"));
        }

        /// <summary>
        /// Runs a select or traverse written as SQL text.
        /// </summary>
        public List<ODocument> Query(string Sql)
        {
            lock (Store) return new SqlQuery(Store, Sql).Run().Select(d => d.Copy()).ToList();
        }

        public OSqlSelect Select(params string[] Projections) => new OSqlSelect(Store, Projections);

        public OSqlCreate Create => new OSqlCreate(Store);

        public OSqlDelete Delete => new OSqlDelete(Store);

        public OSqlUpdate Update(ORID Rid) => new OSqlUpdate(Store, Rid);

        public void Dispose() { }
    }

    /// <summary>
    /// The records of one database file, shared by every connection to it in this process.
    /// </summary>
    internal class Store
    {
        static readonly Dictionary<string, Store> Opened = new Dictionary<string, Store>();

        readonly string _path;
        DateTime _stamp;
        internal readonly List<ODocument> Records = new List<ODocument>();
        readonly Dictionary<ORID, ODocument> _byRid = new Dictionary<ORID, ODocument>();

        Store(string path) { _path = path; }

        /// <summary>
        /// The store of that file, read again when the file changed since this process last saw it.
        /// </summary>
        internal static Store Open(string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
                throw new InvalidOperationException($"Database {Path.GetFileNameWithoutExtension(path)} does not exist");
            lock (Opened)
            {
                if (Opened.TryGetValue(path, out var store) && store._stamp == File.GetLastWriteTimeUtc(path))
                    return store;
                store = new Store(path);
                store.Load();
                Opened[path] = store;
                return store;
            }
        }

        internal ODocument Get(ORID Rid) => Rid != null && _byRid.TryGetValue(Rid, out var d) ? d : null;

        internal IEnumerable<ODocument> OfClass(string Class) => Records.Where(r => r.OClassName == Class);

        internal IEnumerable<OEdge> Edges => Records.OfType<OEdge>();

        internal ODocument Add(string Class, Dictionary<string, object> Fields, bool Edge)
        {
            short cluster = Records.Where(r => r.OClassName == Class).Select(r => r.ORID.ClusterId).FirstOrDefault();
            if (cluster == 0)
                cluster = (short)(Records.Select(r => (int)r.ORID.ClusterId).DefaultIfEmpty(9).Max() + 1);
            long position = Records.Where(r => r.ORID.ClusterId == cluster).Select(r => r.ORID.ClusterPosition + 1).DefaultIfEmpty(0).Max();
            var record = Edge ? new OEdge() : new ODocument();
            record.ORID = new ORID(cluster, position);
            record.OClassName = Class;
            foreach (var field in Fields) record[field.Key] = field.Value;
            Records.Add(record);
            _byRid.Add(record.ORID, record);
            Save();
            return record;
        }

        internal void Remove(ODocument Record)
        {
            Records.Remove(Record);
            _byRid.Remove(Record.ORID);
        }

        #region File ---------------------------------------------------------------------

        // A record is a JSON object with "@rid" and "@class"; an edge also has "out" and "in".
        // "@fieldTypes" marks the fields JSON has no type for: "t" a date-time, "x" a record id.

        void Load()
        {
            var reader = new JsonTextReader(new StringReader(File.ReadAllText(_path))) { DateParseHandling = DateParseHandling.None };
            var root = JObject.Load(reader);
            foreach (JObject json in root["records"])
            {
                var types = json["@fieldTypes"] as JObject;
                bool edge = json["out"] != null && json["in"] != null;
                var record = edge ? new OEdge() : new ODocument();
                foreach (var property in json.Properties())
                {
                    string type = types?[property.Name]?.ToString();
                    if (property.Name == "@fieldTypes") continue;
                    else if (property.Name == "@rid") record.ORID = new ORID((string)property.Value);
                    else if (property.Name == "@class") record.OClassName = (string)property.Value;
                    else if (type == "x" || (edge && (property.Name == "out" || property.Name == "in")))
                        record[property.Name] = new ORID((string)property.Value);
                    else if (type == "t")
                        record[property.Name] = DateTime.Parse((string)property.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    else
                        record[property.Name] = FromJson(property.Value);
                }
                Records.Add(record);
                _byRid.Add(record.ORID, record);
            }
            _stamp = File.GetLastWriteTimeUtc(_path);
        }

        static object FromJson(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Integer:
                    long l = (long)token;
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Float: return (double)token;
                case JTokenType.Boolean: return (bool)token;
                case JTokenType.Null: return null;
                default: return token.ToString();
            }
        }

        internal void Save()
        {
            var records = new JArray();
            foreach (var record in Records)
            {
                var json = new JObject { ["@rid"] = record.ORID.RID, ["@class"] = record.OClassName };
                var types = new JObject();
                foreach (var field in record.Where(f => !f.Key.StartsWith("@")))
                {
                    if (field.Value is ORID rid)
                    {
                        json[field.Key] = rid.RID;
                        if (!(record is OEdge)) types[field.Key] = "x";
                    }
                    else if (field.Value is DateTime time)
                    {
                        json[field.Key] = time.ToString("o", CultureInfo.InvariantCulture);
                        types[field.Key] = "t";
                    }
                    else
                        json[field.Key] = field.Value == null ? JValue.CreateNull() : JToken.FromObject(field.Value);
                }
                if (types.Count > 0) json["@fieldTypes"] = types;
                records.Add(json);
            }
            File.WriteAllText(_path, new JObject { ["records"] = records }.ToString(Formatting.Indented));
            _stamp = File.GetLastWriteTimeUtc(_path);
        }

        #endregion
    }
}
