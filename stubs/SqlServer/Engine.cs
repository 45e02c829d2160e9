// The in-memory catalog of the SQL Server stand-in and the T-SQL evaluator over ScriptDom nodes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    sealed class Column
    {
        public string Name, Collation; public SqlType Type; public bool Nullable = true, Identity, FromTable; public long Seed = 1, Incr = 1;
        public Column(string name, SqlType type) { Name = name; Type = type; }
        public ushort Flags { get { return (ushort)(Identity ? 0x10 : (Nullable ? 1 : 0) | (FromTable ? 8 : 0)); } }
    }

    sealed class Table
    {
        public string Name; public int Id; public long? LastIdentity;
        public readonly List<Column> Cols = new List<Column>(); public readonly List<object[]> Rows = new List<object[]>();
        public int Find(string name) { return Cols.FindIndex(c => Eq(c.Name, name)); }
        public long NextIdentity(Column c) { LastIdentity = LastIdentity == null ? c.Seed : LastIdentity + c.Incr; return LastIdentity.Value; }
        public static bool Eq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    sealed class Database
    {
        public string Name, Collation, UserAccess = "MULTI_USER"; public int Id;
        public readonly Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
    }

    sealed class Catalog
    {
        public const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";
        public readonly object Lock = new object();
        public readonly Dictionary<string, Database> Dbs = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        int nextObject = 1000;
        public Catalog() { foreach (var n in new[] { "master", "tempdb", "model", "msdb" }) AddDb(n, DefaultCollation); }
        public void AddDb(string name, string collation) { Dbs[name] = new Database { Name = name, Collation = collation, Id = Dbs.Count + 1 }; }
        public int NewObjectId() { return ++nextObject; }
        public Database Db(string name) { Database d; return Dbs.TryGetValue(name ?? "", out d) ? d : null; }
    }

    sealed class Var { public SqlType T; public object V; }

    /// <summary>Collects the reply token stream of one request.</summary>
    sealed class Output
    {
        public readonly MemoryStream Ms = new MemoryStream(); public readonly BinaryWriter W;
        readonly bool rpc; bool pending; ushort pStatus, pCmd; long pCount;
        public Output(bool rpc) { this.rpc = rpc; W = new BinaryWriter(Ms, Encoding.Unicode); }

        // DONE tokens are held back one step so the last one of the batch goes without DONE_MORE.
        void Flush(bool more)
        {
            if (!pending) return;
            pending = false;
            W.Write(rpc ? (byte)0xFF : (byte)0xFD); W.Write((ushort)(pStatus | (more ? 1 : 0))); W.Write(pCmd); W.Write(pCount);
        }
        public void Done(ushort cmd, long count, bool hasCount) { Flush(true); pending = true; pStatus = (ushort)(hasCount ? 0x10 : 0); pCmd = cmd; pCount = count; }

        public void Finish(bool error)
        {
            if (rpc) { Flush(true); W.Write((byte)0x79); W.Write(0); W.Write((byte)0xFE); W.Write((ushort)(error ? 2 : 0)); W.Write((ushort)0xE0); W.Write(0L); return; }
            if (!pending) Done(0, 0, false);
            if (error) pStatus |= 2;
            Flush(false);
        }

        public void Message(bool error, int number, byte cls, string text)
        {
            Flush(true);
            if (text.Length > 4000) text = text.Substring(0, 4000); // as PRINT truncates
            var b = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            b.Write(number); b.Write((byte)1); b.Write(cls); b.Write((ushort)text.Length); b.Write(text.ToCharArray());
            BVarChar(b, "STANDIN"); b.Write((byte)0); b.Write(1);
            W.Write(error ? (byte)0xAA : (byte)0xAB); W.Write((ushort)b.BaseStream.Length); W.Write(((MemoryStream)b.BaseStream).ToArray());
        }

        public static void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(s.ToCharArray()); }

        public void ResultSet(List<Column> cols, List<object[]> rows, string collation, bool metaOnly)
        {
            Flush(true);
            W.Write((byte)0x81); W.Write((ushort)cols.Count);
            foreach (var c in cols) { W.Write(0u); W.Write(c.Flags); Wire.TypeInfo(W, c.Type, c.Collation ?? collation, c.Nullable); BVarChar(W, c.Name); }
            if (metaOnly) return;
            foreach (var r in rows)
            {
                W.Write((byte)0xD1);
                for (int i = 0; i < cols.Count; i++) Wire.Value(W, cols[i].Type, Conv.To(r[i], cols[i].Type), cols[i].Nullable);
            }
        }
    }

    /// <summary>One connection's state, and the evaluator. The caller holds Catalog.Lock around each request.</summary>
    sealed class Session
    {
        sealed class Scope { public readonly Dictionary<string, Var> Vars; public readonly string Text; public Scope(Dictionary<string, Var> v, string t) { Vars = v; Text = t; } }
        sealed class Src { public List<Column> Cols; public List<object[]> Rows; public string Name, Alias; }
        sealed class Bulk { public Database D; public Table T; public List<int> Cols; }

        readonly Catalog cat; readonly string loginDb; string db; bool fmtOnly, noCount; Bulk pending; Output o;
        public Session(Catalog cat, string db) { this.cat = cat; loginDb = this.db = db; }
        public void Reset() { db = loginDb; fmtOnly = noCount = false; }
        public void Attention() { pending = null; }
        Database CurDb { get { return cat.Db(db); } }
        void Done(ushort cmd, long count, bool hasCount = false) { o.Done(cmd, count, hasCount && !noCount); }
        static Dictionary<string, Var> NoVars() { return new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase); }

        public void Run(string sql, Dictionary<string, Var> vars, Output output)
        {
            o = output;
            try { Batch(new Scope(vars ?? NoVars(), sql)); o.Finish(false); }
            catch (SqlError e) { o.Message(true, e.Number, e.Class, e.Message); o.Finish(true); }
        }

        void Batch(Scope sc)
        {
            IList<ParseError> errs;
            var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sc.Text), out errs);
            // Any parse error comes back as error 102 carrying the ScriptDom parser's message,
            // whereas SQL Server uses several error numbers and its own wording.
            if (errs.Count > 0) throw new SqlError(102, errs[0].Message, 15);
            if (script.Batches.Count > 1) throw new SqlError(102, "Incorrect syntax near 'GO'.", 15);
            foreach (var b in script.Batches) foreach (var s in b.Statements) Exec(s, sc);
        }

        static SqlError Unsupported(TSqlFragment f, Scope sc)
        {
            string text = f.StartOffset >= 0 && f.StartOffset + f.FragmentLength <= sc.Text.Length ? sc.Text.Substring(f.StartOffset, Math.Min(f.FragmentLength, 100)) : "";
            return new SqlError(40517, "The SQL Server stand-in does not support " + f.GetType().Name + ": " + text);
        }

        // ---- statements -------------------------------------------------------------------------
        void Exec(TSqlStatement s, Scope sc)
        {
            switch (s)
            {
                case IfStatement i:
                    if (Truth(i.Predicate, null, null, sc) == true) Exec(i.ThenStatement, sc);
                    else if (i.ElseStatement != null) Exec(i.ElseStatement, sc);
                    break;
                case BeginEndBlockStatement be: foreach (var x in be.StatementList.Statements) Exec(x, sc); break;
                case DeclareVariableStatement dv:
                    foreach (var d in dv.Declarations)
                    {
                        if (sc.Vars.ContainsKey(d.VariableName.Value)) throw new SqlError(134, "The variable name '" + d.VariableName.Value + "' has already been declared.", 15);
                        var v = new Var { T = SqlType.From(d.DataType) };
                        if (d.Value != null) v.V = Conv.To(Eval(d.Value, null, null, sc), v.T);
                        sc.Vars[d.VariableName.Value] = v;
                    }
                    break;
                case SetVariableStatement sv:
                    if (sv.Expression == null || sv.AssignmentKind != AssignmentKind.Equals) throw Unsupported(s, sc);
                    var sVar = Variable(sv.Variable.Name, sc);
                    sVar.V = Conv.To(Eval(sv.Expression, null, null, sc), sVar.T);
                    break;
                case SelectStatement sel: Select(sel, sc); break;
                case PrintStatement p: o.Message(false, 0, 0, Conv.Str(Eval(p.Expression, null, null, sc)) ?? ""); break;
                case ExecuteStatement e: Execute(e, sc); break;
                case PredicateSetStatement ps:
                    if ((ps.Options & SetOptions.FmtOnly) != 0) fmtOnly = ps.IsOn;
                    if ((ps.Options & SetOptions.NoCount) != 0) noCount = ps.IsOn;
                    Done(0, 0);
                    break;
                case CreateDatabaseStatement cd:
                    if (cd.FileGroups.Count > 0 || cd.LogOn.Count > 0 || cd.Options.Count > 0 || cd.AttachMode != AttachMode.None || cd.DatabaseSnapshot != null) throw Unsupported(s, sc);
                    if (cat.Db(cd.DatabaseName.Value) != null) throw new SqlError(1801, "Database '" + cd.DatabaseName.Value + "' already exists. Choose a different database name.");
                    cat.AddDb(cd.DatabaseName.Value, cd.Collation == null ? Catalog.DefaultCollation : Conv.CheckCollation(cd.Collation.Value));
                    Done(0, 0);
                    break;
                case AlterDatabaseSetStatement ads: // SINGLE_USER / MULTI_USER: only recorded, with one lock over everything
                    var sDb = AlterDb(ads.DatabaseName, ads.UseCurrent);
                    foreach (var opt in ads.Options)
                        if (opt.GetType() != typeof(DatabaseOption) || opt.OptionKind != DatabaseOptionKind.SingleUser && opt.OptionKind != DatabaseOptionKind.MultiUser) throw Unsupported(opt, sc);
                        else sDb.UserAccess = opt.OptionKind == DatabaseOptionKind.SingleUser ? "SINGLE_USER" : "MULTI_USER";
                    Done(0, 0);
                    break;
                case AlterDatabaseCollateStatement adc:
                    AlterDb(adc.DatabaseName, adc.UseCurrent).Collation = Conv.CheckCollation(adc.Collation.Value);
                    Done(0, 0);
                    break;
                case CreateTableStatement ct: CreateTable(ct, sc); break;
                case AlterTableAddTableElementStatement at:
                    if (at.Definition.TableConstraints.Count > 0 || at.Definition.Indexes.Count > 0) throw Unsupported(at, sc);
                    var aTable = FindTable(at.SchemaObjectName, out var aDb);
                    if (aTable == null) throw new SqlError(4902, "Cannot find the object \"" + Show(at.SchemaObjectName) + "\" because it does not exist or you do not have permissions.");
                    AddColumns(aTable, aDb, at.Definition.ColumnDefinitions, sc);
                    Done(0, 0);
                    break;
                case DropTableStatement dt:
                    foreach (var n in dt.Objects)
                    {
                        var t = FindTable(n, out var tDb);
                        if (t != null) tDb.Tables.Remove(t.Name);
                        else if (!dt.IsIfExists) throw new SqlError(3701, "Cannot drop the table '" + Show(n) + "', because it does not exist or you do not have permission.", 11);
                    }
                    Done(0, 0);
                    break;
                case InsertStatement ins: Insert(ins, sc); break;
                case DeleteStatement del: Delete(del, sc); break;
                case InsertBulkStatement ib: // the BULK_LOAD message that follows brings the rows
                    var bTable = RequireTable(ib.To, out var bDb);
                    pending = new Bulk { D = bDb, T = bTable, Cols = ib.ColumnDefinitions.Select(c => Col(bTable, c.Column.ColumnIdentifier.Value)).ToList() };
                    Done(0, 0);
                    break;
                default: throw Unsupported(s, sc);
            }
        }

        Database AlterDb(Identifier name, bool current)
        {
            var d = current ? CurDb : cat.Db(name.Value);
            if (d == null) throw new SqlError(5011, "User does not have permission to alter database '" + name.Value + "', or the database does not exist.", 14);
            return d;
        }

        static string Show(SchemaObjectName n) { return string.Join(".", n.Identifiers.Select(i => i.Value)); }

        static Var Variable(string name, Scope sc)
        {
            Var v; if (!sc.Vars.TryGetValue(name, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
            return v;
        }

        void Execute(ExecuteStatement e, Scope sc)
        {
            var ent = e.ExecuteSpecification.ExecutableEntity;
            if (ent is ExecutableStringList list) // EXECUTE (@sql): a batch of its own, without the caller's variables
            {
                Batch(new Scope(NoVars(), string.Concat(list.Strings.Select(x => Conv.Str(Eval(x, null, null, sc))))));
                return;
            }
            var pr = (ent as ExecutableProcedureReference)?.ProcedureReference?.ProcedureReference;
            if (pr == null) throw Unsupported(ent, sc);
            // Only sp_tablecollations_100 is known here; every other procedure name gives error
            // 2812, including system procedures that SQL Server has.
            if (!Table.Eq(pr.Name.BaseIdentifier.Value, "sp_tablecollations_100")) throw new SqlError(2812, "Could not find stored procedure '" + pr.Name.BaseIdentifier.Value + "'.");
            if (ent.Parameters.Count != 1) throw new SqlError(201, "Procedure or function 'sp_tablecollations_100' expects parameter '@object', which was not supplied.");
            var t = ByName(Conv.Str(Eval(ent.Parameters[0].ParameterValue, null, null, sc)), out var d);
            var cols = new List<Column> { new Column("colid", SqlType.Int), new Column("name", SqlType.Sysname), new Column("tds_collation", new SqlType(K.Binary, 5)), new Column("collation_name", SqlType.Sysname) };
            var rows = t == null ? new List<object[]>() : t.Cols.Select((c, i) => new object[] { (long)(i + 1), c.Name, c.Type.IsString ? Conv.CollationBytes(c.Collation) : null, c.Type.IsString ? c.Collation : null }).ToList();
            o.ResultSet(cols, rows, CurDb.Collation, false);
            Done(0xC1, rows.Count, true);
        }

        void CreateTable(CreateTableStatement ct, Scope sc)
        {
            if (ct.AsNode || ct.AsEdge || ct.AsFileTable || ct.SelectStatement != null || ct.Definition == null || ct.Definition.TableConstraints.Count > 0 || ct.Definition.Indexes.Count > 0) throw Unsupported(ct, sc);
            var n = ct.SchemaObjectName;
            var d = DbOf(n);
            var schema = n.SchemaIdentifier?.Value ?? "";
            // Only dbo, or no schema, is accepted. SQL Server raises 2760 only for a schema that
            // does not exist, and creates tables in any existing schema.
            if (schema != "" && !Table.Eq(schema, "dbo")) throw new SqlError(2760, "The specified schema name \"" + schema + "\" either does not exist or you do not have permission to use it.");
            // Temporary tables (names starting with #) are refused here, whereas SQL Server
            // creates them in tempdb.
            if (n.BaseIdentifier.Value.StartsWith("#")) throw Unsupported(ct, sc);
            if (d.Tables.ContainsKey(n.BaseIdentifier.Value)) throw new SqlError(2714, "There is already an object named '" + n.BaseIdentifier.Value + "' in the database.");
            var t = new Table { Name = n.BaseIdentifier.Value, Id = cat.NewObjectId() };
            AddColumns(t, d, ct.Definition.ColumnDefinitions, sc);
            d.Tables[t.Name] = t;
            Done(0, 0);
        }

        void AddColumns(Table t, Database d, IList<ColumnDefinition> defs, Scope sc)
        {
            var added = new List<Column>();
            foreach (var def in defs)
            {
                // Defaults, per-column COLLATE, computed columns and every constraint except NULL
                // or NOT NULL are refused, though SQL Server accepts all of them.
                if (def.ComputedColumnExpression != null || def.DefaultConstraint != null || def.Collation != null || def.Constraints.Any(x => !(x is NullableConstraintDefinition))) throw Unsupported(def, sc);
                var c = new Column(def.ColumnIdentifier.Value, SqlType.From(def.DataType)) { FromTable = true };
                if (c.Type.IsString) c.Collation = d.Collation;
                foreach (NullableConstraintDefinition nc in def.Constraints) c.Nullable = nc.Nullable;
                var io = def.IdentityOptions;
                if (io != null)
                {
                    if (!c.Type.IsInteger && !(c.Type.Kind == K.Decimal && c.Type.Scale == 0)) throw new SqlError(2749, "Identity column '" + c.Name + "' must be of an integer data type.");
                    if (t.Cols.Concat(added).Any(x => x.Identity)) throw new SqlError(2744, "Multiple identity columns specified for table '" + t.Name + "'.");
                    c.Identity = true; c.Nullable = false;
                    if (io.IdentitySeed != null) c.Seed = Convert.ToInt64(Eval(io.IdentitySeed, null, null, sc));
                    if (io.IdentityIncrement != null) c.Incr = Convert.ToInt64(Eval(io.IdentityIncrement, null, null, sc));
                }
                if (t.Find(c.Name) >= 0 || added.Any(x => Table.Eq(x.Name, c.Name))) throw new SqlError(2705, "Column name '" + c.Name + "' in table '" + t.Name + "' is specified more than once.");
                if (!c.Nullable && !c.Identity && t.Rows.Count > 0) throw new SqlError(4901, "Column '" + c.Name + "' cannot be added to non-empty table '" + t.Name + "' because it does not allow nulls.");
                added.Add(c);
            }
            foreach (var c in added)
            {
                t.Cols.Add(c);
                for (int i = 0; i < t.Rows.Count; i++) // existing rows get NULL, or their identity values in order
                {
                    var r = t.Rows[i]; Array.Resize(ref r, t.Cols.Count);
                    if (c.Identity) r[r.Length - 1] = t.NextIdentity(c);
                    t.Rows[i] = r;
                }
            }
        }

        void Insert(InsertStatement ins, Scope sc)
        {
            var spec = ins.InsertSpecification;
            var vs = spec.InsertSource as ValuesInsertSource;
            if (!(spec.Target is NamedTableReference target) || vs == null || spec.OutputClause != null || spec.OutputIntoClause != null || spec.TopRowFilter != null || ins.WithCtesAndXmlNamespaces != null) throw Unsupported(ins, sc);
            var t = RequireTable(target.SchemaObject, out var d);
            var cols = vs.IsDefaultValues ? new List<int>() : spec.Columns.Count > 0
                ? spec.Columns.Select(c => Col(t, c.MultiPartIdentifier.Identifiers.Last().Value)).ToList()
                : Enumerable.Range(0, t.Cols.Count).Where(i => !t.Cols[i].Identity).ToList();
            // An explicit value for an identity column is always refused, as SQL Server does while
            // IDENTITY_INSERT is OFF. SET IDENTITY_INSERT ON is not a handled statement, so this
            // cannot be switched off.
            if (cols.Any(i => t.Cols[i].Identity)) throw new SqlError(544, "Cannot insert explicit value for identity column in table '" + t.Name + "' when IDENTITY_INSERT is set to OFF.");
            var values = vs.IsDefaultValues ? new List<object[]> { new object[0] } : new List<object[]>();
            foreach (var rv in vs.RowValues)
            {
                if (rv.ColumnValues.Count != cols.Count) throw new SqlError(rv.ColumnValues.Count > cols.Count ? 110 : 109, "There are " + (rv.ColumnValues.Count > cols.Count ? "fewer" : "more") + " columns in the INSERT statement than values specified in the VALUES clause.", 15);
                values.Add(rv.ColumnValues.Select(e => e is DefaultLiteral ? null : Eval(e, null, null, sc)).ToArray());
            }
            Store(d, t, cols, values);
            Done(0xC3, values.Count, true);
        }

        /// <summary>Adds rows (values for the given column indexes): conversion, NOT NULL and identity, all or nothing.</summary>
        static void Store(Database d, Table t, List<int> cols, List<object[]> values)
        {
            // If any row fails, the identity counter is put back, so the next insert reuses the
            // same values. SQL Server does not roll identity values back, so a failed insert
            // leaves a gap there.
            var rows = new List<object[]>(); long? ident = t.LastIdentity;
            try
            {
                foreach (var v in values)
                {
                    var row = new object[t.Cols.Count];
                    for (int j = 0; j < cols.Count; j++) row[cols[j]] = Conv.To(v[j], t.Cols[cols[j]].Type, true);
                    for (int i = 0; i < row.Length; i++)
                    {
                        var c = t.Cols[i];
                        if (c.Identity) row[i] = t.NextIdentity(c);
                        else if (row[i] == null && !c.Nullable) throw new SqlError(515, "Cannot insert the value NULL into column '" + c.Name + "', table '" + d.Name + ".dbo." + t.Name + "'; column does not allow nulls. INSERT fails.");
                    }
                    rows.Add(row);
                }
            }
            catch (SqlError) { t.LastIdentity = ident; throw; }
            t.Rows.AddRange(rows);
        }

        void Delete(DeleteStatement del, Scope sc)
        {
            var spec = del.DeleteSpecification;
            if (!(spec.Target is NamedTableReference target) || spec.FromClause != null || spec.OutputClause != null || spec.OutputIntoClause != null || spec.TopRowFilter != null || del.WithCtesAndXmlNamespaces != null || spec.WhereClause?.Cursor != null) throw Unsupported(del, sc);
            var t = RequireTable(target.SchemaObject, out var d);
            var src = new Src { Cols = t.Cols, Rows = t.Rows, Name = t.Name, Alias = target.Alias?.Value };
            int before = t.Rows.Count;
            if (spec.WhereClause == null) t.Rows.Clear();
            else t.Rows.RemoveAll(r => Truth(spec.WhereClause.SearchCondition, src, r, sc) == true);
            Done(0xC4, before - t.Rows.Count, true);
        }

        /// <summary>A BULK_LOAD message after INSERT BULK: COLMETADATA, ROW tokens, DONE.</summary>
        public void BulkLoad(byte[] payload, Output output)
        {
            o = output;
            var p = pending; pending = null;
            try
            {
                if (p == null) throw new SqlError(4804, "Bulk-load data came without a preceding INSERT BULK.");
                if (p.D.Tables.TryGetValue(p.T.Name, out var now) == false || now != p.T) throw new SqlError(208, "Invalid object name '" + p.T.Name + "'.");
                var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
                if (r.ReadByte() != 0x81) throw new SqlError(4804, "Bulk-load data does not start with COLMETADATA.");
                var types = new Wire.In[r.ReadUInt16()];
                for (int i = 0; i < types.Length; i++) { r.ReadUInt32(); r.ReadUInt16(); types[i] = Wire.ReadTypeInfo(r); r.ReadBytes(r.ReadByte() * 2); }
                if (types.Length != p.Cols.Count) throw new SqlError(4804, "Bulk-load data has " + types.Length + " columns where INSERT BULK named " + p.Cols.Count + ".");
                var values = new List<object[]>();
                while (r.ReadByte() == 0xD1) values.Add(types.Select(t => Wire.ReadValue(r, t)).ToArray());
                Store(p.D, p.T, p.Cols, values);
                o.Done(0, values.Count, true);
                o.Finish(false);
            }
            catch (SqlError e) { o.Message(true, e.Number, e.Class, e.Message); o.Finish(true); }
            catch (EndOfStreamException) { o.Message(true, 4804, 16, "While reading current row from host, a premature end-of-message was encountered."); o.Finish(true); }
        }

        // ---- queries ---------------------------------------------------------------------------
        void Select(SelectStatement st, Scope sc)
        {
            if (st.Into != null || st.ComputeClauses.Count > 0 || st.WithCtesAndXmlNamespaces != null) throw Unsupported(st, sc);
            var q = st.QueryExpression as QuerySpecification;
            if (q != null && q.SelectElements.Any(e => e is SelectSetVariable)) // SELECT @a = .., @b = .. [FROM ..]: row by row
            {
                if (!q.SelectElements.All(e => e is SelectSetVariable)) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not also retrieve data.", 15);
                var rows = Rows(q, sc, out var src);
                foreach (var row in rows)
                    foreach (SelectSetVariable a in q.SelectElements)
                    {
                        var v = Variable(a.Variable.Name, sc);
                        object x = Eval(a.Expression, src, row, sc);
                        if (a.AssignmentKind == AssignmentKind.AddEquals) x = Conv.Arith(BinaryExpressionType.Add, v.V, x);
                        else if (a.AssignmentKind != AssignmentKind.Equals) throw Unsupported(a, sc);
                        v.V = Conv.To(x, v.T);
                    }
                Done(0xC1, rows.Count, true);
                return;
            }
            List<Column> cols; var res = Query(st.QueryExpression, sc, out cols);
            o.ResultSet(cols, res, CurDb.Collation, fmtOnly); // SET FMTONLY ON: metadata only
            Done(0xC1, fmtOnly ? 0 : res.Count, !fmtOnly);
        }

        /// <summary>The source rows of a query after FROM, WHERE and ORDER BY (one empty row without FROM).</summary>
        List<object[]> Rows(QuerySpecification q, Scope sc, out Src src)
        {
            if (q.GroupByClause != null || q.HavingClause != null || q.UniqueRowFilter == UniqueRowFilter.Distinct || q.TopRowFilter != null || q.ForClause != null || q.OffsetClause != null || q.WhereClause?.Cursor != null) throw Unsupported(q, sc);
            src = null;
            var rows = new List<object[]> { null };
            if (q.FromClause != null)
            {
                var tr = q.FromClause.TableReferences;
                // Only a single named table or view is accepted as the source; joins, derived
                // tables and table functions that SQL Server allows are refused.
                if (tr.Count != 1 || !(tr[0] is NamedTableReference)) throw Unsupported(q.FromClause, sc);
                src = Source((NamedTableReference)tr[0]);
                rows = src.Rows;
            }
            var s = src;
            if (q.WhereClause != null) rows = rows.Where(r => Truth(q.WhereClause.SearchCondition, s, r, sc) == true).ToList();
            if (q.OrderByClause != null)
            {
                var order = q.OrderByClause.OrderByElements;
                var keyed = rows.Select((r, i) => new { r, i, k = order.Select(e => Eval(e.Expression, s, r, sc)).ToArray() }).ToList();
                keyed.Sort((a, b) =>
                {
                    for (int k = 0; k < order.Count; k++)
                    {
                        object x = a.k[k], y = b.k[k];
                        int c = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Conv.Compare(x, y);
                        if (c != 0) return order[k].SortOrder == SortOrder.Descending ? -c : c;
                    }
                    // Rows whose sort keys are equal keep their input order. SQL Server does not
                    // promise any order for such ties.
                    return a.i.CompareTo(b.i);
                });
                rows = keyed.Select(x => x.r).ToList();
            }
            return rows;
        }

        static bool IsCount(SelectElement e)
        {
            var f = (e as SelectScalarExpression)?.Expression as FunctionCall;
            return f != null && Table.Eq(f.FunctionName.Value, "COUNT");
        }

        List<object[]> Query(QueryExpression qe, Scope sc, out List<Column> columns)
        {
            if (!(qe is QuerySpecification q)) throw Unsupported(qe, sc);
            var rows = Rows(q, sc, out var src);
            var cols = columns = new List<Column>();
            var exprs = new List<ScalarExpression>(); var star = new List<int>();
            bool agg = q.SelectElements.Any(IsCount);
            foreach (var e in q.SelectElements)
            {
                if (e is SelectStarExpression)
                {
                    if (src == null) throw new SqlError(263, "Must specify table to select from.", 15);
                    for (int i = 0; i < src.Cols.Count; i++) { cols.Add(src.Cols[i]); exprs.Add(null); star.Add(i); }
                    continue;
                }
                if (!(e is SelectScalarExpression se)) throw Unsupported(e, sc);
                var cr = se.Expression as ColumnReferenceExpression;
                var col = cr != null && cr.ColumnType == ColumnType.Regular && src != null ? src.Cols[ColIndex(src, cr)] : null;
                string name = se.ColumnName?.Value ?? (col != null ? cr.MultiPartIdentifier.Identifiers.Last().Value : "");
                cols.Add(new Column(name, col?.Type ?? TypeOf(se.Expression, sc)) { Nullable = col?.Nullable ?? true, Identity = col != null && col.Identity && se.ColumnName == null, FromTable = col?.FromTable ?? false, Collation = col?.Collation });
                exprs.Add(se.Expression); star.Add(-1);
            }
            var res = new List<object[]>();
            if (agg) // COUNT(*) / COUNT(expr) over the whole filtered set, no GROUP BY
            {
                if (star.Any(i => i >= 0)) throw new SqlError(8120, "Column '" + src.Cols[0].Name + "' is invalid in the select list because it is not contained in an aggregate function.");
                res.Add(exprs.Select((x, i) =>
                {
                    if (!IsCount(q.SelectElements[i])) return Eval(x, null, null, sc);
                    var f = (FunctionCall)x;
                    if (f.Parameters.Count != 1 || f.UniqueRowFilter == UniqueRowFilter.Distinct) throw Unsupported(f, sc);
                    cols[i].Type = SqlType.Int;
                    var all = f.Parameters[0] as ColumnReferenceExpression;
                    return (object)(all?.ColumnType == ColumnType.Wildcard ? rows.Count : rows.LongCount(r => Eval(f.Parameters[0], src, r, sc) != null));
                }).ToArray());
            }
            else foreach (var r in rows) res.Add(exprs.Select((x, i) => star[i] >= 0 ? r[star[i]] : Eval(x, src, r, sc)).ToArray());
            for (int i = 0; i < cols.Count; i++) if (cols[i].Type == null) cols[i].Type = Infer(res.Select(x => x[i]));
            return res;
        }

        /// <summary>A result column's type from its values, where the expression declares none.</summary>
        static SqlType Infer(IEnumerable<object> values)
        {
            var vs = values.Where(v => v != null).ToList();
            if (vs.Count == 0) return SqlType.Int;
            if (vs[0] is string) return vs.Max(v => Conv.Str(v).Length) > 4000 ? SqlType.NVarCharMax : SqlType.NVarChar4000;
            if (vs[0] is decimal) return new SqlType(K.Decimal, 0, 38, vs.Max(v => v is decimal ? SqlType.Of(v).Scale : (byte)0));
            if (vs[0] is long) return vs.Any(v => SqlType.Of(v).Kind == K.BigInt) ? SqlType.BigInt : SqlType.Int;
            return SqlType.Of(vs[0]);
        }

        /// <summary>The declared type of an expression where it has one (variables, CONVERT/CAST, literals); null = from its values.</summary>
        static SqlType TypeOf(ScalarExpression e, Scope sc)
        {
            switch (e)
            {
                case ParenthesisExpression p: return TypeOf(p.Expression, sc);
                case VariableReference v: return sc.Vars.TryGetValue(v.Name, out var x) ? x.T : null;
                case ConvertCall c: return SqlType.From(c.DataType);
                case CastCall c: return SqlType.From(c.DataType);
                case StringLiteral s: return new SqlType(s.IsNational ? K.NVarChar : K.VarChar, s.Value.Length > 8000 ? -1 : Math.Max(1, s.Value.Length));
            }
            return null;
        }

        Src Source(NamedTableReference nt)
        {
            var n = nt.SchemaObject;
            string schema = n.SchemaIdentifier?.Value ?? "", name = n.BaseIdentifier.Value, alias = nt.Alias?.Value;
            var d = DbOf(n);
            // sys.sysdatabases has only the name and dbid columns here, where SQL Server's view
            // has many more. Asking for any other column gives error 207.
            if (Table.Eq(schema, "sys") && Table.Eq(name, "sysdatabases"))
                return new Src
                {
                    Name = name, Alias = alias,
                    Cols = new List<Column> { new Column("name", SqlType.Sysname), new Column("dbid", SqlType.Int) },
                    Rows = cat.Dbs.Values.OrderBy(x => x.Id).Select(x => new object[] { x.Name, (long)x.Id }).ToList()
                };
            if (Table.Eq(schema, "INFORMATION_SCHEMA") && Table.Eq(name, "TABLES"))
                return new Src
                {
                    Name = name, Alias = alias,
                    Cols = new List<Column> { new Column("TABLE_CATALOG", SqlType.Sysname), new Column("TABLE_SCHEMA", SqlType.Sysname), new Column("TABLE_NAME", SqlType.Sysname), new Column("TABLE_TYPE", new SqlType(K.VarChar, 10)) },
                    Rows = d.Tables.Values.OrderBy(t => t.Id).Select(t => new object[] { d.Name, "dbo", t.Name, "BASE TABLE" }).ToList()
                };
            var tb = RequireTable(n, out d);
            return new Src { Cols = tb.Cols, Rows = tb.Rows, Name = tb.Name, Alias = alias };
        }

        // ---- names -----------------------------------------------------------------------------
        Database DbOf(SchemaObjectName n)
        {
            if (n.ServerIdentifier != null) throw new SqlError(40517, "The SQL Server stand-in does not support four-part names.");
            string name = string.IsNullOrEmpty(n.DatabaseIdentifier?.Value) ? db : n.DatabaseIdentifier.Value;
            return cat.Db(name) ?? throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
        }

        Table FindTable(SchemaObjectName n, out Database d)
        {
            d = DbOf(n);
            var s = n.SchemaIdentifier?.Value ?? "";
            // Tables are found only under dbo or with no schema named; a name in any other schema
            // gives null, even where SQL Server would resolve it.
            return (s == "" || Table.Eq(s, "dbo")) && d.Tables.TryGetValue(n.BaseIdentifier.Value, out var t) ? t : null;
        }

        Table RequireTable(SchemaObjectName n, out Database d)
        {
            return FindTable(n, out d) ?? throw new SqlError(208, "Invalid object name '" + Show(n) + "'.");
        }

        /// <summary>Looks a table up by a name given as a string ('dbo.T', '[T]', 'db..T'), as OBJECT_ID does.</summary>
        Table ByName(string text, out Database d)
        {
            d = null;
            var parts = SplitName(text);
            if (parts == null || parts.Count > 3) return null;
            while (parts.Count < 3) parts.Insert(0, "");
            d = cat.Db(parts[0] == "" ? db : parts[0]);
            return d != null && (parts[1] == "" || Table.Eq(parts[1], "dbo")) && d.Tables.TryGetValue(parts[2], out var t) ? t : null;
        }

        static List<string> SplitName(string s)
        {
            if (s == null) return null;
            var parts = new List<string>(); var cur = new StringBuilder();
            for (int i = 0; i <= s.Length; i++)
            {
                if (i == s.Length || s[i] == '.') { parts.Add(cur.ToString().Trim()); cur.Clear(); continue; }
                if (s[i] != '[' && s[i] != '"') { cur.Append(s[i]); continue; }
                char close = s[i] == '[' ? ']' : '"';
                for (i++; ; i++)
                {
                    if (i >= s.Length) return null;
                    if (s[i] != close) cur.Append(s[i]);
                    else if (i + 1 < s.Length && s[i + 1] == close) cur.Append(s[i++]);
                    else break;
                }
            }
            return parts[parts.Count - 1] == "" ? null : parts;
        }

        static int Col(Table t, string name)
        {
            int i = t.Find(name);
            return i >= 0 ? i : throw new SqlError(207, "Invalid column name '" + name + "'.");
        }

        static int ColIndex(Src s, ColumnReferenceExpression cr)
        {
            var ids = cr.MultiPartIdentifier.Identifiers;
            string name = ids.Last().Value;
            if (ids.Count > 1 && (s == null || !Table.Eq(ids[ids.Count - 2].Value, s.Alias ?? s.Name)))
                throw new SqlError(4104, "The multi-part identifier \"" + string.Join(".", ids.Select(i => i.Value)) + "\" could not be bound.");
            int k = s == null ? -1 : s.Cols.FindIndex(c => Table.Eq(c.Name, name));
            return k >= 0 ? k : throw new SqlError(207, "Invalid column name '" + name + "'.");
        }

        // ---- expressions -----------------------------------------------------------------------
        bool? Truth(BooleanExpression b, Src src, object[] row, Scope sc)
        {
            switch (b)
            {
                case BooleanParenthesisExpression p: return Truth(p.Expression, src, row, sc);
                case BooleanNotExpression n: return !Truth(n.Expression, src, row, sc);
                case BooleanBinaryExpression bb:
                    var x = Truth(bb.FirstExpression, src, row, sc);
                    if (bb.BinaryExpressionType == BooleanBinaryExpressionType.And) return x == false ? false : x & Truth(bb.SecondExpression, src, row, sc);
                    return x == true ? true : x | Truth(bb.SecondExpression, src, row, sc);
                case BooleanIsNullExpression n: return (Eval(n.Expression, src, row, sc) == null) != n.IsNot;
                case BooleanComparisonExpression c:
                    object l = Eval(c.FirstExpression, src, row, sc), r = Eval(c.SecondExpression, src, row, sc);
                    if (l == null || r == null) return null;
                    int k = Conv.Compare(l, r);
                    switch (c.ComparisonType)
                    {
                        case BooleanComparisonType.Equals: return k == 0;
                        case BooleanComparisonType.NotEqualToBrackets: case BooleanComparisonType.NotEqualToExclamation: return k != 0;
                        case BooleanComparisonType.LessThan: return k < 0;
                        case BooleanComparisonType.LessThanOrEqualTo: return k <= 0;
                        case BooleanComparisonType.GreaterThan: return k > 0;
                        case BooleanComparisonType.GreaterThanOrEqualTo: return k >= 0;
                    }
                    break;
                case LikePredicate lp:
                    string s = Conv.Str(Eval(lp.FirstExpression, src, row, sc)), pat = Conv.Str(Eval(lp.SecondExpression, src, row, sc));
                    string esc = lp.EscapeExpression == null ? null : Conv.Str(Eval(lp.EscapeExpression, src, row, sc));
                    if (s == null || pat == null) return null;
                    return Conv.Like(s, pat, string.IsNullOrEmpty(esc) ? (char?)null : esc[0]) != lp.NotDefined;
                case ExistsPredicate ex: return Query(ex.Subquery.QueryExpression, sc, out var _).Count > 0;
            }
            throw Unsupported(b, sc);
        }

        object Eval(ScalarExpression e, Src src, object[] row, Scope sc)
        {
            switch (e)
            {
                case StringLiteral s: return s.Value;
                case IntegerLiteral i: return long.TryParse(i.Value, out var l) ? (object)l : decimal.Parse(i.Value);
                case NumericLiteral n: return decimal.Parse(n.Value, System.Globalization.CultureInfo.InvariantCulture);
                case RealLiteral r: return double.Parse(r.Value, System.Globalization.CultureInfo.InvariantCulture);
                case NullLiteral _: return null;
                case VariableReference v: return Variable(v.Name, sc).V;
                case ParenthesisExpression p: return Eval(p.Expression, src, row, sc);
                case ColumnReferenceExpression cr when cr.ColumnType == ColumnType.Regular:
                    int k = ColIndex(src, cr);
                    return row != null ? row[k] : throw new SqlError(207, "Invalid column name '" + cr.MultiPartIdentifier.Identifiers.Last().Value + "'.");
                // @@TRANCOUNT is always 0 here, since transactions are not kept. SQL Server counts
                // the transactions open on the connection.
                case GlobalVariableExpression g when Table.Eq(g.Name, "@@TRANCOUNT"): return 0L;
                case UnaryExpression u when u.UnaryExpressionType == UnaryExpressionType.Positive: return Eval(u.Expression, src, row, sc);
                case UnaryExpression u when u.UnaryExpressionType == UnaryExpressionType.Negative: return Conv.Arith(BinaryExpressionType.Subtract, 0L, Eval(u.Expression, src, row, sc));
                case BinaryExpression b: return Conv.Arith(b.BinaryExpressionType, Eval(b.FirstExpression, src, row, sc), Eval(b.SecondExpression, src, row, sc));
                case ConvertCall c: return Conv.To(Eval(c.Parameter, src, row, sc), SqlType.From(c.DataType), false, c.Style == null ? 0 : Convert.ToInt32(Eval(c.Style, src, row, sc)));
                case CastCall c: return Conv.To(Eval(c.Parameter, src, row, sc), SqlType.From(c.DataType));
                case FunctionCall f when f.CallTarget == null && f.OverClause == null: return Call(f, src, row, sc);
            }
            throw Unsupported(e, sc);
        }

        object Call(FunctionCall f, Src src, object[] row, Scope sc)
        {
            string name = f.FunctionName.Value.ToUpperInvariant();
            // COUNT works only as a whole select-list item; in any other place, such as inside an
            // expression, it fails here, although SQL Server allows it.
            if (name == "COUNT") throw new SqlError(40517, "The SQL Server stand-in supports COUNT only as a select list element of a query without GROUP BY.");
            var a = f.Parameters.Select(p => Eval(p, src, row, sc)).ToArray();
            void Args(int min, int max) { if (a.Length < min || a.Length > max) throw new SqlError(174, "The " + name.ToLowerInvariant() + " function requires " + min + " argument(s).", 15); }
            switch (name)
            {
                case "CHAR":
                    Args(1, 1);
                    long code = a[0] == null ? -1 : (long)Conv.To(a[0], SqlType.BigInt);
                    return code < 0 || code > 255 ? null : Conv.Latin.GetString(new[] { (byte)code });
                case "QUOTENAME": // QUOTENAME(s [, '[' | '"' | '''])
                    Args(1, 2);
                    string s = Conv.Str(a[0]), q = a.Length > 1 ? Conv.Str(a[1]) : "[";
                    if (s == null || s.Length > 128 || q == null || q.Length != 1 || "[]\"'".IndexOf(q[0]) < 0) return null;
                    string open = q == "]" ? "[" : q, close = open == "[" ? "]" : open;
                    return open + s.Replace(close, close + close) + close;
                case "OBJECT_ID": // tables only; the type argument may say 'U'
                    Args(1, 2);
                    var t = a[0] == null ? null : ByName(Conv.Str(a[0]), out var _);
                    // Only tables are found, and any type argument other than 'U' gives NULL. SQL
                    // Server's OBJECT_ID also finds views, procedures and other objects, and
                    // filters by the type given.
                    if (t == null || a.Length > 1 && !Table.Eq(Conv.Str(a[1])?.Trim(), "U")) return null;
                    return (long)t.Id;
                case "DATABASEPROPERTYEX": // the 'Collation' and 'UserAccess' properties
                    Args(2, 2);
                    var d = cat.Db(Conv.Str(a[0]));
                    // Only Collation and UserAccess are answered. Any other property name gives
                    // NULL here, even those SQL Server supports.
                    return d == null ? null : Table.Eq(Conv.Str(a[1]), "Collation") ? d.Collation : Table.Eq(Conv.Str(a[1]), "UserAccess") ? d.UserAccess : null;
                case "GETDATE": Args(0, 0); return DateTime.Now;
                case "ISNULL": Args(2, 2); return a[0] ?? a[1];
            }
            // Built-in functions not listed above are reported as unrecognized here, even where
            // SQL Server has them.
            throw new SqlError(195, "'" + f.FunctionName.Value + "' is not a recognized built-in function name.", 15);
        }
    }
}
