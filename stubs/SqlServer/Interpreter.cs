// A stand-in for SQL Server, for running the program and its tests on machines without SQL Server:
// runs a T-SQL batch statement by statement, as SQL Server does. Control flow (IF/ELSE, BEGIN/END,
// WHILE, RETURN), variables (DECLARE, SET, SELECT @v = ...), @@ROWCOUNT, SCOPE_IDENTITY(),
// RAISERROR, sp_executesql and table variables are kept here; each query and data change is
// translated and run on PostgreSQL with the variables as typed parameters.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;

namespace SqlServerStandIn;

sealed class ReturnSignal : Exception { }

sealed class Interpreter
{
    readonly Session session;
    readonly List<Result> results;
    readonly Dictionary<string, Variable> vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
    readonly List<string> tableVariables = new List<string>();
    object scopeIdentity;

    public Interpreter(Session session, List<Result> results) { this.session = session; this.results = results; }

    public void Declare(string name, TdsType type, object value)
    {
        vars[name] = new Variable { Name = name, Type = type, Value = Values.Coerce(value, type) };
    }

    public Variable Get(string name) => vars.TryGetValue(name, out var v) ? v : null;

    /// <summary>Parses T-SQL text and runs each of its batches.</summary>
    public void RunText(string sql)
    {
        var parser = new TSql160Parser(true);
        var fragment = parser.Parse(new StringReader(sql), out IList<ParseError> errors);
        if (errors.Count > 0)
            throw new SqlError(102, "Incorrect syntax near '" + NearText(sql, errors[0]) + "'. " + errors[0].Message, 15);
        foreach (var batch in ((TSqlScript)fragment).Batches)
        {
            try { Run(batch.Statements); }
            catch (ReturnSignal) { }
            finally { DropTableVariables(); }
        }
    }

    static string NearText(string sql, ParseError e)
    {
        int at = Math.Max(0, Math.Min(sql.Length, e.Offset));
        return sql.Substring(at, Math.Min(20, sql.Length - at));
    }

    void DropTableVariables()
    {
        foreach (var t in tableVariables)
        {
            try { session.NonQuery("DROP TABLE IF EXISTS " + Translator.Quote(t), null); } catch (Exception) { }
        }
        tableVariables.Clear();
    }

    void Run(IEnumerable<TSqlStatement> statements)
    {
        foreach (var st in statements) Exec(st);
    }

    Translator NewTranslator() => new Translator(Get, Global, session.BitColumns());

    object Global(string name) => name.ToUpperInvariant() switch
    {
        "@@ROWCOUNT" => session.RowCount,
        "SCOPE_IDENTITY" or "@@IDENTITY" => scopeIdentity,
        "@@TRANCOUNT" => session.InTransaction ? 1 : 0,
        "@@ERROR" => 0,
        "DB_NAME" => session.Database,
        _ => throw Undeclared(name)
    };

    static SqlError Undeclared(string name) => new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);

    /// <summary>The value of an expression, worked out on PostgreSQL unless it is plain.</summary>
    object Eval(ScalarExpression e)
    {
        switch (e)
        {
            case StringLiteral s: return s.Value;
            case IntegerLiteral i: return int.TryParse(i.Value, out int n) ? n : (object)long.Parse(i.Value);
            case NullLiteral: return null;
            case VariableReference v: return (Get(v.Name) ?? throw Undeclared(v.Name)).Value;
        }
        var tr = NewTranslator();
        var rows = session.Query("SELECT " + tr.Expr(e), tr.Parameters);
        return rows.Rows.Count > 0 ? rows.Rows[0][0] : null;
    }

    bool Test(BooleanExpression b)
    {
        var tr = NewTranslator();
        var rows = session.Query("SELECT CASE WHEN " + tr.Bool(b) + " THEN 1 ELSE 0 END", tr.Parameters);
        return Convert.ToInt32(rows.Rows[0][0]) == 1;
    }

    void Assign(VariableReference v, object value)
    {
        var var = Get(v.Name) ?? throw Undeclared(v.Name);
        var.Value = Values.Coerce(value, var.Type);
    }

    void Exec(TSqlStatement st)
    {
        session.CheckCancelled();
        switch (st)
        {
            case BeginEndBlockStatement block: Run(block.StatementList.Statements); return;
            case IfStatement ifs:
                if (Test(ifs.Predicate)) Exec(ifs.ThenStatement);
                else if (ifs.ElseStatement != null) Exec(ifs.ElseStatement);
                return;
            case WhileStatement ws:
                while (Test(ws.Predicate))
                {
                    try { Exec(ws.Statement); }
                    catch (BreakSignal) { break; }
                }
                return;
            case BreakStatement: throw new BreakSignal();
            case ReturnStatement: throw new ReturnSignal();
            case DeclareVariableStatement dv:
                foreach (var d in dv.Declarations)
                {
                    var type = Values.TypeOf(d.DataType);
                    Declare(d.VariableName.Value, type, d.Value != null ? Eval(d.Value) : null);
                }
                return;
            case DeclareTableVariableStatement dt:
                {
                    string name = dt.Body.VariableName.Value;
                    session.NonQuery("DROP TABLE IF EXISTS " + Translator.Quote(name), null);
                    session.NonQuery("CREATE TEMP TABLE " + Translator.Quote(name) + " (" + string.Join(", ", dt.Body.Definition.ColumnDefinitions.Select(ColumnDdl)) + ")", null);
                    tableVariables.Add(name);
                    // A table variable becomes a PostgreSQL temp table here, dropped when the
                    // batch ends, as in SQL Server. But its rows and its creation follow a
                    // ROLLBACK here, while SQL Server keeps a table variable's rows when the
                    // transaction is rolled back.
                    vars[name] = new Variable { Name = name, TempTable = name, Type = new TdsType(TdsKind.Int) };
                    return;
                }
            case SetVariableStatement sv:
                {
                    var var = Get(sv.Variable.Name) ?? throw Undeclared(sv.Variable.Name);
                    object value;
                    if (sv.AssignmentKind == AssignmentKind.Equals) value = Eval(sv.Expression);
                    else
                    {
                        var tr = NewTranslator();
                        value = session.Query("SELECT (" + tr.Expr(sv.Variable) + " " + Translator.Compound(sv.AssignmentKind) + " " + tr.Expr(sv.Expression) + ")", tr.Parameters).Rows[0][0];
                    }
                    var.Value = Values.Coerce(value, var.Type);
                    session.RowCount = 1;
                    return;
                }
            case SelectStatement sel: Select(sel); return;
            case InsertStatement ins: Insert(ins.InsertSpecification); return;
            case UpdateStatement up: Update(up.UpdateSpecification); return;
            case DeleteStatement del: Delete(del.DeleteSpecification); return;
            case RaiseErrorStatement re: RaiseError(re); return;
            case ExecuteStatement ex: Execute(ex.ExecuteSpecification); return;
            case CreateTableStatement ct: CreateTable(ct); session.SchemaChanged(); return;
            case CreateIndexStatement ci:
                {
                    var tr = NewTranslator();
                    string sql = "CREATE " + (ci.Unique ? "UNIQUE " : "") + "INDEX " + Translator.Quote(ci.Name.Value) + " ON " + Translator.Table(ci.OnName) +
                                 " (" + string.Join(", ", ci.Columns.Select(c => tr.Expr(c.Column) + (c.SortOrder == SortOrder.Descending ? " DESC" : ""))) + ")" +
                                 (ci.FilterPredicate != null ? " WHERE " + tr.Bool(ci.FilterPredicate) : "");
                    session.NonQuery(sql, tr.Parameters);
                    return;
                }
            case DropTableStatement drop:
                foreach (var o in drop.Objects)
                    session.NonQuery("DROP TABLE " + (drop.IsIfExists ? "IF EXISTS " : "") + Translator.Table(o), null);
                return;
            case TruncateTableStatement tt:
                session.NonQuery("TRUNCATE " + Translator.Table(tt.TableName) + " RESTART IDENTITY", null);
                return;
            case CreateDatabaseStatement cd: session.CreateDatabase(cd.DatabaseName.Value); return;
            case DropDatabaseStatement dd:
                foreach (var d in dd.Databases) session.DropDatabase(d.Value, dd.IsIfExists);
                return;
            case UseStatement use:
                {
                    string old = session.Database;
                    session.Use(use.DatabaseName.Value);
                    results.Add(new Result { NewDatabase = session.Database, OldDatabase = old });
                    return;
                }
            // Every BEGIN TRANSACTION opens a Read Committed transaction, since SET TRANSACTION
            // ISOLATION LEVEL is ignored below. @@TRANCOUNT above only tells whether a transaction
            // is open, so it never passes 1. In SQL Server each nested BEGIN TRANSACTION adds one.
            case BeginTransactionStatement: session.Begin(System.Data.IsolationLevel.ReadCommitted); return;
            case CommitTransactionStatement: session.Commit(); return;
            case RollbackTransactionStatement: session.Rollback(); return;
            case WaitForStatement wf when wf.WaitForOption == WaitForOption.Delay:
                {
                    var delay = TimeSpan.Parse(Convert.ToString(Eval(wf.Parameter)), System.Globalization.CultureInfo.InvariantCulture);
                    session.NonQuery("SELECT pg_sleep(" + delay.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")", null);
                    return;
                }
            case PredicateSetStatement ps when (ps.Options & SetOptions.NoCount) != 0:
                session.NoCount = ps.IsOn;
                return;
            // These statements do nothing here. PRINT sends no message and SET ROWCOUNT limits no
            // rows, unlike SQL Server.
            case SetOnOffStatement: case SetTransactionIsolationLevelStatement: case SetCommandStatement:
            case PrintStatement: case SetRowCountStatement:
                return;
        }
        throw new SqlError(102, "The stand-in cannot run the statement " + st.GetType().Name + ".", 15);
    }

    sealed class BreakSignal : Exception { }

    void Select(SelectStatement sel)
    {
        var tr = NewTranslator();
        if (sel.Into != null)
        {
            string sql = "CREATE TEMP TABLE " + Translator.Table(sel.Into) + " AS " + tr.Query(sel.QueryExpression);
            // SELECT ... INTO always makes a temporary table here, whatever the name. SQL Server
            // makes a lasting table unless the name begins with #.
            session.RowCount = session.NonQuery(sql, tr.Parameters);
            results.Add(new Result { Count = session.RowCount, CurCmd = 0xC1 });
            return;
        }
        var assigned = new List<SelectSetVariable>();
        string text = tr.Query(sel.QueryExpression, assigned);
        var set = session.Query(text, tr.Parameters);
        session.RowCount = set.Rows.Count;
        if (assigned.Count > 0)
        {
            // SQL Server assigns row by row, so the last row's values stay; with no row the variables keep theirs.
            if (set.Rows.Count > 0)
            {
                var last = set.Rows[set.Rows.Count - 1];
                for (int i = 0; i < assigned.Count; i++) Assign(assigned[i].Variable, last[i]);
            }
            return;
        }
        var names = Translator.Names(sel.QueryExpression);
        if (names.Count == set.Columns.Count && !names.Contains("*"))
            for (int i = 0; i < names.Count; i++) set.Columns[i].Name = names[i];
        set.Count = set.Rows.Count; set.CurCmd = 0xC1;
        results.Add(set);
    }

    string Returning(Translator tr, OutputClause output, out List<string> names)
    {
        names = null;
        if (output == null) return "";
        names = output.SelectColumns.Select(Translator.ElementName).ToList();
        return " RETURNING " + string.Join(", ", output.SelectColumns.Select(c => tr.Expr(((SelectScalarExpression)c).Expression) +
            (((SelectScalarExpression)c).ColumnName != null ? " AS " + Translator.Quote(((SelectScalarExpression)c).ColumnName.Value) : "")));
    }

    void RunChange(string sql, Translator tr, List<string> outputNames, ushort curCmd, bool trackIdentity)
    {
        if (outputNames != null || trackIdentity)
        {
            var set = session.Query(sql, tr.Parameters);
            session.RowCount = set.Rows.Count;
            if (outputNames != null)
            {
                for (int i = 0; i < outputNames.Count && i < set.Columns.Count; i++) set.Columns[i].Name = outputNames[i];
                set.Count = set.Rows.Count; set.CurCmd = curCmd;
                results.Add(set);
            }
            else
            {
                if (set.Rows.Count > 0) scopeIdentity = Convert.ToDecimal(set.Rows[set.Rows.Count - 1][0]);
                results.Add(new Result { Count = set.Rows.Count, CurCmd = curCmd });
            }
            return;
        }
        session.RowCount = session.NonQuery(sql, tr.Parameters);
        results.Add(new Result { Count = session.RowCount, CurCmd = curCmd });
    }

    void Insert(InsertSpecification spec)
    {
        var tr = NewTranslator();
        string table;
        if (spec.Target is VariableTableReference vt) table = Translator.Quote((Get(vt.Variable.Name) ?? throw new SqlError(1087, "Must declare the table variable \"" + vt.Variable.Name + "\".", 15)).TempTable);
        else table = Translator.Table(((NamedTableReference)spec.Target).SchemaObject);
        var sb = new StringBuilder("INSERT INTO ").Append(table);
        if (spec.Columns.Count > 0)
            sb.Append(" (").Append(string.Join(", ", spec.Columns.Select(c => Translator.Quote(c.MultiPartIdentifier.Identifiers.Last().Value)))).Append(')');
        switch (spec.InsertSource)
        {
            case ValuesInsertSource v when v.IsDefaultValues: sb.Append(" DEFAULT VALUES"); break;
            case ValuesInsertSource v:
                sb.Append(" VALUES ").Append(string.Join(", ", v.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(tr.Expr)) + ")")));
                break;
            case SelectInsertSource s: sb.Append(' ').Append(tr.Query(s.Select)); break;
            default: throw new SqlError(102, "The stand-in cannot run INSERT ... EXEC.", 15);
        }
        string returning = Returning(tr, spec.OutputClause, out var names);
        // SCOPE_IDENTITY() is updated only when the INSERT has no OUTPUT clause. SQL Server
        // updates it for both forms.
        string identity = names == null ? session.IdentityColumn(table) : null;
        if (identity != null) returning = " RETURNING " + Translator.Quote(identity);
        RunChange(sb + returning, tr, names, 0xC3, identity != null);
    }

    void Update(UpdateSpecification spec)
    {
        var tr = NewTranslator();
        var (table, rowRef) = tr.Target(spec.Target, spec.FromClause);
        var sets = spec.SetClauses.Cast<AssignmentSetClause>().ToList();
        // UPDATE ... SET @v = ... is refused here, though SQL Server allows assigning variables in
        // an UPDATE.
        if (sets.Any(s => s.Variable != null)) throw new SqlError(102, "The stand-in cannot assign variables in UPDATE.", 15);
        string Value(AssignmentSetClause s) => s.AssignmentKind == AssignmentKind.Equals ? tr.Expr(s.NewValue)
            : "(" + tr.Expr(s.Column) + " " + Translator.Compound(s.AssignmentKind) + " " + tr.Expr(s.NewValue) + ")";
        string Col(AssignmentSetClause s) => Translator.Quote(s.Column.MultiPartIdentifier.Identifiers.Last().Value);
        string sql;
        if (spec.FromClause == null && spec.TopRowFilter == null)
            sql = "UPDATE " + table + " SET " + string.Join(", ", sets.Select(s => Col(s) + " = " + Value(s))) + Where(tr, spec);
        else
            sql = "UPDATE " + table + " AS \"__t\" SET " + string.Join(", ", sets.Select((s, i) => Col(s) + " = \"__s\".\"v" + i + "\"")) +
                  " FROM " + ByRowId(tr, spec, table, rowRef, () => string.Concat(sets.Select((s, i) => ", " + Value(s) + " AS \"v" + i + "\"")));
        sql += Returning(tr, spec.OutputClause, out var names);
        RunChange(sql, tr, names, 0xC5, false);
    }

    void Delete(DeleteSpecification spec)
    {
        var tr = NewTranslator();
        var (table, rowRef) = tr.Target(spec.Target, spec.FromClause);
        string sql;
        if (spec.FromClause == null && spec.TopRowFilter == null)
            sql = "DELETE FROM " + table + Where(tr, spec);
        else
            sql = "DELETE FROM " + table + " AS \"__t\" USING " + ByRowId(tr, spec, table, rowRef, () => "");
        sql += Returning(tr, spec.OutputClause, out var names);
        RunChange(sql, tr, names, 0xC4, false);
    }

    static string Where(Translator tr, UpdateDeleteSpecificationBase spec) =>
        spec.WhereClause != null ? " WHERE " + tr.Bool(spec.WhereClause.SearchCondition) : "";

    /// <summary>UPDATE or DELETE with FROM or TOP: the rows (and any further columns, such as new values)
    /// are picked by a SELECT over the same FROM clause, then the target "__t" is changed by row id:
    /// PostgreSQL's UPDATE ... FROM cannot join the target itself. The further columns are translated
    /// after the FROM clause and before WHERE, as parameters are numbered in the order they are met.</summary>
    static string ByRowId(Translator tr, UpdateDeleteSpecificationBase spec, string table, string rowRef, Func<string> columns)
    {
        string from = spec.FromClause != null ? string.Join(", ", spec.FromClause.TableReferences.Select(tr.TableRef)) : table;
        return "(SELECT " + rowRef + ".ctid AS \"__rid\"" + columns() + " FROM " + from + Where(tr, spec) +
               (spec.TopRowFilter != null ? " LIMIT " + tr.Expr(spec.TopRowFilter.Expression) : "") +
               ") AS \"__s\" WHERE \"__t\".ctid = \"__s\".\"__rid\"";
    }

    void RaiseError(RaiseErrorStatement re)
    {
        // A message number given as the first argument is shown as that number's digits. SQL
        // Server instead takes the message from sys.messages and uses that number as the error
        // number.
        string message = Convert.ToString(Eval(re.FirstParameter), System.Globalization.CultureInfo.InvariantCulture) ?? "";
        int severity = Convert.ToInt32(Eval(re.SecondParameter));
        var args = re.OptionalParameters.Select(Eval).ToList();
        int next = 0;
        message = System.Text.RegularExpressions.Regex.Replace(message, "%[-+ 0#]*\\d*[sdiuU]", m => next < args.Count ? Convert.ToString(args[next++], System.Globalization.CultureInfo.InvariantCulture) : "");
        // A severity of 10 or less produces nothing here, where SQL Server still sends the text as
        // an informational message. A severity above 16 is sent as 16, while SQL Server keeps the
        // severity given.
        if (severity > 10)
            results.Add(new Result { ErrorNumber = 50000, ErrorClass = (byte)Math.Min(severity, 16), ErrorMessage = message });
    }

    /// <summary>EXEC sp_executesql inside a batch: the inner text runs in a scope of its own with the
    /// declared parameters; OUTPUT arguments are copied back afterwards.</summary>
    void Execute(ExecuteSpecification spec)
    {
        var proc = spec.ExecutableEntity as ExecutableProcedureReference;
        string name = proc?.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value;
        // Only sp_executesql can run. Any other procedure name gives error 2812 here.
        if (!"sp_executesql".Equals(name, StringComparison.OrdinalIgnoreCase))
            throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
        var ps = proc.Parameters;
        string text = Convert.ToString(Eval(ps[0].ParameterValue));
        var declared = ps.Count > 1 ? ParseDeclarations(Convert.ToString(Eval(ps[1].ParameterValue))) : new List<(string, TdsType)>();
        var inner = new Interpreter(session, results);
        var outputs = new List<(string inner, VariableReference outer)>();
        for (int i = 0; i < declared.Count; i++)
        {
            var (pname, ptype) = declared[i];
            ExecuteParameter arg = ps.Skip(2).FirstOrDefault(a => a.Variable != null && a.Variable.Name.Equals(pname, StringComparison.OrdinalIgnoreCase))
                                   ?? (ps.Count > i + 2 && ps[i + 2].Variable == null ? ps[i + 2] : null);
            inner.Declare(pname, ptype, arg != null ? Eval(arg.ParameterValue) : null);
            if (arg != null && arg.IsOutput && arg.ParameterValue is VariableReference outer) outputs.Add((pname, outer));
        }
        try { inner.RunText(text); }
        finally
        {
            foreach (var (iname, outer) in outputs) Assign(outer, inner.Get(iname).Value);
        }
    }

    /// <summary>"@a int, @b decimal(18, 2) OUTPUT" as names and types.</summary>
    public static List<(string, TdsType)> ParseDeclarations(string text)
    {
        var list = new List<(string, TdsType)>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        var parts = new List<string>(); int depth = 0, start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')') depth--;
            else if (text[i] == ',' && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
        }
        parts.Add(text.Substring(start));
        var parser = new TSql160Parser(true);
        foreach (var raw in parts)
        {
            string p = raw.Trim();
            foreach (var suffix in new[] { " OUTPUT", " OUT" })
                if (p.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) p = p.Substring(0, p.Length - suffix.Length).Trim();
            int space = p.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            string name = p.Substring(0, space), type = p.Substring(space + 1).Trim();
            var dt = parser.ParseScalarDataType(new StringReader(type), out var errors);
            if (errors.Count > 0) throw new SqlError(102, "Incorrect syntax near '" + type + "'.", 15);
            list.Add((name, Values.TypeOf(dt)));
        }
        return list;
    }

    // ---------------------------------------------------------------- tables

    string ColumnDdl(ColumnDefinition c)
    {
        var tr = NewTranslator();
        var t = Values.TypeOf(c.DataType);
        var sb = new StringBuilder(Translator.Quote(c.ColumnIdentifier.Value)).Append(' ').Append(Translator.PgTypeName(c.DataType));
        if (t.Kind is TdsKind.NVarChar or TdsKind.VarChar or TdsKind.Char) sb.Append(" COLLATE ci");
        if (c.IdentityOptions != null) sb.Append(" GENERATED BY DEFAULT AS IDENTITY");
        foreach (var con in c.Constraints)
        {
            if (con.ConstraintIdentifier != null && con is not NullableConstraintDefinition) sb.Append(" CONSTRAINT ").Append(Translator.Quote(con.ConstraintIdentifier.Value));
            switch (con)
            {
                case NullableConstraintDefinition n: sb.Append(n.Nullable ? " NULL" : " NOT NULL"); break;
                case UniqueConstraintDefinition u: sb.Append(u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE"); break;
                case ForeignKeyConstraintDefinition f:
                    sb.Append(" REFERENCES ").Append(Translator.Table(f.ReferenceTableName));
                    if (f.ReferencedTableColumns.Count > 0) sb.Append(" (").Append(string.Join(", ", f.ReferencedTableColumns.Select(x => Translator.Quote(x.Value)))).Append(')');
                    sb.Append(DeleteAction(f.DeleteAction));
                    break;
                case CheckConstraintDefinition ch: sb.Append(" CHECK (").Append(tr.Bool(ch.CheckCondition)).Append(')'); break;
            }
        }
        if (c.DefaultConstraint != null) sb.Append(" DEFAULT ").Append(tr.Expr(c.DefaultConstraint.Expression));
        if (tr.Parameters.Count > 0) throw new SqlError(128, "Variables are not allowed in a table definition.", 15);
        return sb.ToString();
    }

    static string DeleteAction(DeleteUpdateAction a) => a switch
    {
        DeleteUpdateAction.Cascade => " ON DELETE CASCADE",
        DeleteUpdateAction.SetNull => " ON DELETE SET NULL",
        DeleteUpdateAction.SetDefault => " ON DELETE SET DEFAULT",
        _ => ""
    };

    void CreateTable(CreateTableStatement ct)
    {
        var tr = NewTranslator();
        var items = ct.Definition.ColumnDefinitions.Select(ColumnDdl).ToList();
        foreach (var con in ct.Definition.TableConstraints)
        {
            string name = con.ConstraintIdentifier != null ? "CONSTRAINT " + Translator.Quote(con.ConstraintIdentifier.Value) + " " : "";
            switch (con)
            {
                case UniqueConstraintDefinition u:
                    items.Add(name + (u.IsPrimaryKey ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", u.Columns.Select(c => tr.Expr(c.Column))) + ")");
                    break;
                case ForeignKeyConstraintDefinition f:
                    items.Add(name + "FOREIGN KEY (" + string.Join(", ", f.Columns.Select(x => Translator.Quote(x.Value))) + ") REFERENCES " +
                              Translator.Table(f.ReferenceTableName) + " (" + string.Join(", ", f.ReferencedTableColumns.Select(x => Translator.Quote(x.Value))) + ")" + DeleteAction(f.DeleteAction));
                    break;
                case CheckConstraintDefinition ch: items.Add(name + "CHECK (" + tr.Bool(ch.CheckCondition) + ")"); break;
            }
        }
        // Only a name beginning with # makes a temporary table. A ## name gives a PostgreSQL temp
        // table seen only by this session, unlike SQL Server's global temporary table, which every
        // session can see.
        bool temp = ct.SchemaObjectName.BaseIdentifier.Value.StartsWith("#");
        session.NonQuery("CREATE " + (temp ? "TEMP " : "") + "TABLE " + Translator.Table(ct.SchemaObjectName) + " (" + string.Join(", ", items) + ")", null);
    }
}
