/*
 * In-memory report data model: tables with their connection attributes and fields, table links,
 * and formula fields. They are kept in plain lists that the controllers edit directly. Copy and
 * Clone give new lists and bags, so a caller's copy does not share them with the report.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CrystalDecisions.Shared;

namespace CrystalDecisions.ReportAppServer.DataDefModel
{
    public enum CrConnectionInfoKindEnum { crConnectionInfoKindUndefined, crConnectionInfoKindCRQE }

    // The library writes (CrTableJoinTypeEnum)3 for its Internal_ID links, which elsewhere it makes
    // outer joins: 3 is crTableJoinTypeOuterJoin. A new TableLink (0) is an equal join.
    public enum CrTableJoinTypeEnum
    {
        crTableJoinTypeEqualJoin, crTableJoinTypeLeftOuterJoin, crTableJoinTypeRightOuterJoin, crTableJoinTypeOuterJoin,
        crTableJoinTypeGreaterThanJoin, crTableJoinTypeLessThanJoin, crTableJoinTypeGreaterOrEqualJoin,
        crTableJoinTypeLessOrEqualJoin, crTableJoinTypeNotEqualJoin, crTableJoinTypeAdvance
    }

    public interface ISCRPropertyBag
    {
        void Add(string key, object value);
        object this[string key] { set; }
        string get_StringValue(string key);
    }

    /// <summary>Connection attributes: string, bool or nested PropertyBag values. A key given again replaces its value.</summary>
    public class PropertyBag : ISCRPropertyBag
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Add(string key, object value) => values[key] = value;

        // A plain method (not an indexer accessor): the library calls it by this name.
        public void set_Item(object key, object value) => values[key.ToString()] = value;

        object ISCRPropertyBag.this[string key] { set { values[key] = value; } }

        /// <summary>The value as text; "" for a missing key.</summary>
        public string get_StringValue(string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }

        internal PropertyBag Copy()
        {
            var copy = new PropertyBag();
            foreach (KeyValuePair<string, object> kv in values)
                copy.values[kv.Key] = kv.Value is PropertyBag bag ? bag.Copy() : kv.Value;
            return copy;
        }
    }

    public class PropertyBagClass : PropertyBag { }

    public class ConnectionInfo
    {
        public PropertyBag Attributes { get; set; } = new PropertyBag();
        public CrConnectionInfoKindEnum Kind { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The deep argument is ignored: Attributes, nested bags included, are always copied, and
        /// the other members are plain values.
        /// </summary>
        public ConnectionInfo Clone(bool deep)
        {
            var copy = (ConnectionInfo)MemberwiseClone();
            copy.Attributes = Attributes?.Copy();
            return copy;
        }
    }

    public class ConnectionInfoClass : ConnectionInfo { }

    public class Field
    {
        internal Field(string name) { Name = name; }

        public string Name { get; }
    }

    public interface ISCRFields : IEnumerable
    {
        int Count { get; }
        Field this[int index] { get; }
    }

    public class Fields : CrystalList<Field>, ISCRFields { }

    public interface ISCRFormulaField
    {
        FormulaField Clone(bool deep);
        string Text { get; set; }
    }

    public class FormulaField : Field, ISCRFormulaField
    {
        internal FormulaField(string name, string text) : base(name) { Text = text; }

        public string Text { get; set; }

        /// <summary>
        /// The deep argument is ignored; a member copy of the name and text is enough.
        /// </summary>
        public FormulaField Clone(bool deep) => (FormulaField)MemberwiseClone();
    }

    public interface ISCRDataDefinition
    {
        Fields FormulaFields { get; }
    }

    internal sealed class DataDefinition : ISCRDataDefinition
    {
        readonly Report report;

        internal DataDefinition(Report report) { this.report = report; }

        public Fields FormulaFields => report.FormulaFields;
    }

    public interface ISCRTable
    {
        ISCRTable Clone(bool deep);
        ConnectionInfo ConnectionInfo { get; }
        string Name { get; }
        string Alias { get; }
        string QualifiedName { get; set; }
    }

    public class Table : ISCRTable
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string QualifiedName { get; set; }
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();
        public Fields DataFields { get; private set; } = new Fields();

        /// <summary>
        /// The deep argument is ignored. The field list is new but holds the same Field objects,
        /// which have only a read-only name.
        /// </summary>
        public ISCRTable Clone(bool deep)
        {
            var copy = (Table)MemberwiseClone();
            copy.ConnectionInfo = ConnectionInfo?.Clone(true);
            copy.DataFields = new Fields();
            copy.DataFields.items.AddRange(DataFields.items);
            return copy;
        }
    }

    public class TableClass : Table { }

    public interface ISCRTables { }

    public class Tables : CrystalList<Table>, ISCRTables
    {
        public ISCRTable FindTableByAlias(string alias) => items.FirstOrDefault(t => t.Alias == alias);
    }

    public interface ISCRDatabase
    {
        Tables Tables { get; }
        TableLinks TableLinks { get; }
    }

    public class Database : ISCRDatabase
    {
        public Tables Tables { get; } = new Tables();
        public TableLinks TableLinks { get; } = new TableLinks();
    }

    public class Strings : CrystalList<string>
    {
        public void Add(string value) => items.Add(value);
    }

    public class StringsClass : Strings { }

    public class TableLink
    {
        public string SourceTableAlias { get; set; }
        public string TargetTableAlias { get; set; }
        public Strings SourceFieldNames { get; set; } = new Strings();
        public Strings TargetFieldNames { get; set; } = new Strings();
        public CrTableJoinTypeEnum JoinType { get; set; }

        internal TableLink Copy()
        {
            var copy = new TableLink { SourceTableAlias = SourceTableAlias, TargetTableAlias = TargetTableAlias, JoinType = JoinType };
            copy.SourceFieldNames.items.AddRange(SourceFieldNames.items);
            copy.TargetFieldNames.items.AddRange(TargetFieldNames.items);
            return copy;
        }

        internal bool SameAs(TableLink other) =>
            SourceTableAlias == other.SourceTableAlias && TargetTableAlias == other.TargetTableAlias && JoinType == other.JoinType
            && SourceFieldNames.items.SequenceEqual(other.SourceFieldNames.items) && TargetFieldNames.items.SequenceEqual(other.TargetFieldNames.items);
    }

    public class TableLinkClass : TableLink { }

    public class TableLinks : CrystalList<TableLink>
    {
        public TableLinks Clone(bool deep)
        {
            var copy = new TableLinks();
            copy.items.AddRange(items.Select(l => l.Copy()));
            return copy;
        }

        public void RemoveAll() => items.Clear();

        public void Remove(int index) => items.RemoveAt(index);

        public void Add(TableLink link) => items.Add(link);
    }
}
