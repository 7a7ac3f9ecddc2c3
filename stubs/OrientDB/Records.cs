// Stand-in for the OrientDB .NET client's records (namespace Orient.Client), which no registry
// here serves: a record id, a record as a field dictionary, and an edge. See ODatabase.cs.
using System;
using System.Collections.Generic;

namespace Orient.Client
{
    /// <summary>
    /// Record id "#cluster:position", equal by value.
    /// </summary>
    public sealed class ORID
    {
        public short ClusterId { get; }
        public long ClusterPosition { get; }

        public ORID(short ClusterId, long ClusterPosition)
        {
            this.ClusterId = ClusterId;
            this.ClusterPosition = ClusterPosition;
        }

        /// <summary>
        /// Parses "#c:p" (the '#' may be left out); throws on any other text.
        /// </summary>
        public ORID(string RID)
        {
            var parts = (RID ?? "").TrimStart('#').Split(':');
            if (parts.Length != 2 || !short.TryParse(parts[0], out var cluster) || !long.TryParse(parts[1], out var position))
                throw new FormatException($"Invalid record id '{RID}'");
            ClusterId = cluster;
            ClusterPosition = position;
        }

        public string RID => $"#{ClusterId}:{ClusterPosition}";

        public override string ToString() => RID;

        /// <summary>
        /// Equal to another ORID with the same cluster and position.
        /// </summary>
        public override bool Equals(object obj) => obj is ORID o && o.RID == RID;

        public override int GetHashCode() => RID.GetHashCode();

        public static bool operator ==(ORID a, ORID b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ORID a, ORID b) => !(a == b);
    }

    /// <summary>
    /// A record: its fields, with its id and class in the fields "@ORID" and "@OClassName".
    /// </summary>
    public class ODocument : Dictionary<string, object>
    {
        internal const string RidField = "@ORID";
        internal const string ClassField = "@OClassName";

        public ORID ORID
        {
            get => TryGetValue(RidField, out var v) ? v as ORID : null;
            set => this[RidField] = value;
        }

        public string OClassName
        {
            get => TryGetValue(ClassField, out var v) ? v as string : null;
            set => this[ClassField] = value;
        }

        public bool HasField(string FieldName) => ContainsKey(FieldName);

        internal ODocument Copy()
        {
            var copy = this is OEdge ? new OEdge() : new ODocument();
            foreach (var field in this) copy[field.Key] = field.Value;
            return copy;
        }
    }

    /// <summary>
    /// A record of an edge class, from the record in its field "out" to the one in "in".
    /// </summary>
    public class OEdge : ODocument
    {
        internal ORID OutV => this["out"] as ORID;
        internal ORID InV => this["in"] as ORID;
    }
}

namespace Orient.Client.API.Types
{
    /// <summary>
    /// The kind of database opened.
    /// </summary>
    public enum ODatabaseType
    {
        Document,
        Graph
    }
}
