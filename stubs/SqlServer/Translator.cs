// A stand-in for SQL Server, for running the program and its tests on machines without SQL Server:
// turns T-SQL expressions, queries and data changes, as parsed by ScriptDom, into PostgreSQL's
// dialect. Names are folded to lower case (T-SQL names ignore case), variables become typed
// parameters, and the functions and rules that differ (ISNULL, DATEADD, TOP, APPLY, NULL order,
// COUNT's type, UPDATE/DELETE with FROM) are rewritten.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>A T-SQL variable: its declared type and value.</summary>
sealed class Variable
{
    public string Name;
    public TdsType Type;
    public object Value;
    public string TempTable;   // a table variable lives in this temporary table
}

/// <summary>Builds the PostgreSQL text of one statement and the parameters its variables need.</summary>
sealed class Translator
{
    readonly Func<string, Variable> lookup;
    readonly Func<string, object> global;
    public readonly List<NpgsqlParameter> Parameters = new List<NpgsqlParameter>();
    readonly Dictionary<string, int> bound = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    readonly ISet<string> bitColumns;

    public Translator(Func<string, Variable> lookup, Func<string, object> global, ISet<string> bitColumns)
    {
        this.lookup = lookup; this.global = global; this.bitColumns = bitColumns;
    }

    public static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    public static string Table(SchemaObjectName name)
    {
        string baseName = name.BaseIdentifier.Value;
        if (baseName.StartsWith("#")) return Quote(baseName);
        return name.SchemaIdentifier != null ? Quote(name.SchemaIdentifier.Value) + "." + Quote(baseName) : Quote(baseName);
    }

    string Bind(string key, TdsType type, object value)
    {
        if (bound.TryGetValue(key, out int n)) return "$" + n;
        var p = new NpgsqlParameter { NpgsqlDbType = PgType(type), Value = Values.ToPg(value, type) };
        Parameters.Add(p);
        n = Parameters.Count;
        bound[key] = n;
        return "$" + n;
    }

    public static NpgsqlDbType PgType(TdsType t) => t.Kind switch
    {
        TdsKind.Int => NpgsqlDbType.Integer,
        TdsKind.BigInt => NpgsqlDbType.Bigint,
        TdsKind.Bit => NpgsqlDbType.Smallint,
        TdsKind.Decimal => NpgsqlDbType.Numeric,
        TdsKind.Date => NpgsqlDbType.Date,
        TdsKind.Time => NpgsqlDbType.Time,
        TdsKind.DateTime or TdsKind.DateTime2 => NpgsqlDbType.Timestamp,
        TdsKind.Float => NpgsqlDbType.Double,
        _ => NpgsqlDbType.Text
    };

    public static string PgTypeName(DataTypeReference dt)
    {
        var t = Values.TypeOf(dt);
        var s = dt as SqlDataTypeReference;
        switch (t.Kind)
        {
            case TdsKind.Int: return "integer";   // smallint and tinyint too
            case TdsKind.BigInt: return "bigint";
            case TdsKind.Bit: return "tsql_bit";
            case TdsKind.Decimal: return "numeric(" + t.Precision + "," + t.Scale + ")";
            case TdsKind.Date: return "date";
            // time(6) and timestamp(6) keep microseconds, where SQL Server's time and datetime2
            // default to seven fractional digits; timestamp(3) rounds to whole milliseconds, where
            // SQL Server's datetime rounds to steps of 1/300 second; timestamp(0) keeps seconds,
            // where smalldatetime rounds to the minute.
            case TdsKind.Time: return "time(6)";
            case TdsKind.DateTime: return s != null && s.SqlDataTypeOption == SqlDataTypeOption.SmallDateTime ? "timestamp(0)" : "timestamp(3)";
            case TdsKind.DateTime2: return "timestamp(6)";
            case TdsKind.Float: return "double precision";
            case TdsKind.Char: return "char(" + Math.Max(1, t.Length) + ")";
            default: return t.Length < 0 ? "text" : "varchar(" + Math.Max(1, t.Length) + ")";
        }
    }

    // ---------------------------------------------------------------- scalar expressions

    public string Expr(ScalarExpression e)
    {
        switch (e)
        {
            case null: return "NULL";
            case IntegerLiteral i: return i.Value;
            case NumericLiteral n: return n.Value;
            case MoneyLiteral m: return m.Value;
            case RealLiteral r: return r.Value + "::double precision";
            case StringLiteral s: return "'" + s.Value.Replace("'", "''") + "'";
            case NullLiteral: return "NULL";
            case VariableReference v:
                {
                    var var = lookup(v.Name) ?? throw new SqlError(137, "Must declare the scalar variable \"" + v.Name + "\".", 15);
                    return Bind(v.Name, var.Type, var.Value);
                }
            case GlobalVariableExpression g:
                {
                    object val = global(g.Name);
                    return Bind(g.Name, val is decimal ? new TdsType(TdsKind.Decimal, 0, 38, 0) : new TdsType(TdsKind.Int), val);
                }
            case ColumnReferenceExpression c: return Column(c);
            case ParenthesisExpression p: return "(" + Expr(p.Expression) + ")";
            case UnaryExpression u:
                return u.UnaryExpressionType switch
                {
                    UnaryExpressionType.Negative => "(-" + Expr(u.Expression) + ")",
                    UnaryExpressionType.Positive => Expr(u.Expression),
                    _ => "(~" + Expr(u.Expression) + ")"
                };
            case BinaryExpression b:
                {
                    // Add is passed through as + for strings too, so 'a' + 'b' fails in PostgreSQL
                    // here, while SQL Server concatenates it to 'ab'.
                    string op = b.BinaryExpressionType switch
                    {
                        BinaryExpressionType.Add => "+",
                        BinaryExpressionType.Subtract => "-",
                        BinaryExpressionType.Multiply => "*",
                        BinaryExpressionType.Divide => "/",
                        BinaryExpressionType.Modulo => "%",
                        BinaryExpressionType.BitwiseAnd => "&",
                        BinaryExpressionType.BitwiseOr => "|",
                        _ => "#"
                    };
                    return "(" + Expr(b.FirstExpression) + " " + op + " " + Expr(b.SecondExpression) + ")";
                }
            case CastCall cc: return Cast(Expr(cc.Parameter), cc.DataType);
            // The CONVERT style argument is ignored here, while SQL Server uses it to pick the
            // date or number format of the result.
            case ConvertCall cv: return Cast(Expr(cv.Parameter), cv.DataType);
            case SearchedCaseExpression sc:
                {
                    var sb = new StringBuilder("CASE");
                    foreach (var w in sc.WhenClauses) sb.Append(" WHEN ").Append(Bool(w.WhenExpression)).Append(" THEN ").Append(Expr(w.ThenExpression));
                    if (sc.ElseExpression != null) sb.Append(" ELSE ").Append(Expr(sc.ElseExpression));
                    return sb.Append(" END").ToString();
                }
            case SimpleCaseExpression sc:
                {
                    var sb = new StringBuilder("CASE ").Append(Expr(sc.InputExpression));
                    foreach (var w in sc.WhenClauses) sb.Append(" WHEN ").Append(Expr(w.WhenExpression)).Append(" THEN ").Append(Expr(w.ThenExpression));
                    if (sc.ElseExpression != null) sb.Append(" ELSE ").Append(Expr(sc.ElseExpression));
                    return sb.Append(" END").ToString();
                }
            case CoalesceExpression co: return "COALESCE(" + string.Join(", ", co.Expressions.Select(Expr)) + ")";
            case NullIfExpression ni: return "NULLIF(" + Expr(ni.FirstExpression) + ", " + Expr(ni.SecondExpression) + ")";
            case IIfCall ii: return "CASE WHEN " + Bool(ii.Predicate) + " THEN " + Expr(ii.ThenExpression) + " ELSE " + Expr(ii.ElseExpression) + " END";
            case ScalarSubquery sq: return "(" + Query(sq.QueryExpression) + ")";
            case LeftFunctionCall l: return "left(" + Expr(l.Parameters[0]) + ", " + Expr(l.Parameters[1]) + ")";
            case RightFunctionCall r: return "right(" + Expr(r.Parameters[0]) + ", " + Expr(r.Parameters[1]) + ")";
            case ParameterlessCall pc:
                return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? "clock_timestamp()::timestamp(3)" : "current_user";
            case FunctionCall f: return Function(f);
        }
        throw new SqlError(102, "The stand-in cannot run the expression " + e.GetType().Name + ".", 15);
    }

    /// <summary>CAST as T-SQL does it; to bit, any value but zero (or 'false') is 1.</summary>
    static string Cast(string value, DataTypeReference type)
    {
        // Text that is neither numeric nor 'false' gives 1 here, so CAST('abc' AS bit) is 1, where
        // SQL Server raises a conversion error.
        if (Values.TypeOf(type).Kind == TdsKind.Bit)
            return "CAST(CASE WHEN (" + value + ") IS NULL THEN NULL WHEN lower((" + value + ")::text) IN ('0', 'false') OR ((" + value +
                   ")::text ~ '^\\s*-?[0-9.]+\\s*$' AND (" + value + ")::text::numeric = 0) THEN 0 ELSE 1 END AS tsql_bit)";
        // PostgreSQL rounds when casting a fraction to integer, so CAST(3.7 AS int) gives 4 here,
        // where SQL Server truncates it to 3.
        return "CAST(" + value + " AS " + PgTypeName(type) + ")";
    }

    string Column(ColumnReferenceExpression c)
    {
        if (c.ColumnType == ColumnType.Wildcard)
            return c.MultiPartIdentifier == null ? "*" : string.Join(".", c.MultiPartIdentifier.Identifiers.Select(i => Quote(i.Value))) + ".*";
        var ids = c.MultiPartIdentifier.Identifiers;
        // INSERTED.x / DELETED.x in an OUTPUT clause are the row itself.
        if (ids.Count == 2 && (ids[0].Value.Equals("INSERTED", StringComparison.OrdinalIgnoreCase) || ids[0].Value.Equals("DELETED", StringComparison.OrdinalIgnoreCase)))
            return Quote(ids[1].Value);
        return string.Join(".", ids.Select(i => Quote(i.Value)));
    }

    static string Literal(ScalarExpression e) => e switch
    {
        Literal l => l.Value,
        ColumnReferenceExpression { MultiPartIdentifier: not null } c => c.MultiPartIdentifier.Identifiers.Last().Value,
        _ => null
    };

    string Function(FunctionCall f)
    {
        string name = f.FunctionName.Value.ToUpperInvariant();
        var a = f.Parameters;
        string A(int i) => Expr(a[i]);
        string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        switch (name)
        {
            case "ISNULL":
                // ISNULL takes the type of its first argument, so ISNULL(bitColumn, 1) stays a bit.
                if (a[0] is ColumnReferenceExpression { MultiPartIdentifier: not null } col &&
                    bitColumns.Contains(col.MultiPartIdentifier.Identifiers.Last().Value.ToLowerInvariant()))
                    return "CAST(COALESCE(" + A(0) + ", " + A(1) + ") AS tsql_bit)";
                // For other first arguments COALESCE takes the common type of both, so ISNULL(a
                // varchar(2) column holding NULL, 'abcd') gives 'abcd' here, while SQL Server
                // truncates it to 'ab'.
                return "COALESCE(" + A(0) + ", " + A(1) + ")";
            case "COUNT":
                if (a.Count == 1 && a[0] is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Wildcard) return "count(*)::int";
                return "count(" + distinct + A(0) + ")::int";
            // COUNT_BIG counts all rows here, ignoring its argument and DISTINCT, where SQL
            // Server's COUNT_BIG(column) skips NULLs.
            case "COUNT_BIG": return "count(*)";
            case "SUM": case "MAX": case "MIN": case "AVG":
                // AVG over an int column gives a fraction here (AVG of 1 and 2 is 1.5), where SQL
                // Server returns the int 1.
                return name.ToLowerInvariant() + "(" + distinct + A(0) + ")";
            case "LTRIM": case "RTRIM": case "UPPER": case "LOWER": case "ABS": case "FLOOR": case "SIGN":
                return name.ToLowerInvariant() + "(" + A(0) + ")";
            case "CEILING": return "ceil(" + A(0) + ")";
            case "TRIM": return "btrim(" + A(0) + ")";
            case "LEN": return "length(rtrim(" + A(0) + "))";
            // The C collation makes REPLACE and CHARINDEX match case exactly, so REPLACE('ABC',
            // 'b', 'x') leaves 'ABC' here, while SQL Server under a case-insensitive collation
            // gives 'AxC'.
            case "REPLACE": return "replace((" + A(0) + ")::text COLLATE \"C\", " + A(1) + ", " + A(2) + ")";
            case "CHARINDEX": return "strpos((" + A(1) + ")::text COLLATE \"C\", " + A(0) + ")";
            case "SUBSTRING": return "substr(" + A(0) + ", " + A(1) + ", " + A(2) + ")";
            case "CONCAT": return "concat(" + string.Join(", ", a.Select(Expr)) + ")";
            case "ROUND": return "round((" + A(0) + ")::numeric, " + A(1) + ")";
            case "GETDATE": case "CURRENT_TIMESTAMP": return "clock_timestamp()::timestamp(3)";
            case "SYSDATETIME": return "clock_timestamp()::timestamp(6)";
            case "GETUTCDATE": return "(clock_timestamp() AT TIME ZONE 'UTC')::timestamp(3)";
            case "SYSUTCDATETIME": return "(clock_timestamp() AT TIME ZONE 'UTC')::timestamp(6)";
            case "SCOPE_IDENTITY": return Bind("SCOPE_IDENTITY()", new TdsType(TdsKind.Decimal, 0, 38, 0), global("SCOPE_IDENTITY"));
            case "OBJECT_ID": return "object_id(" + A(0) + ")";
            case "COL_LENGTH": return "col_length(" + A(0) + ", " + A(1) + ")";
            case "DB_ID": return "db_id(" + A(0) + ")";
            case "FILEPROPERTY": return "fileproperty(" + A(0) + ", " + A(1) + ")";
            case "DB_NAME": return Bind("DB_NAME()", new TdsType(TdsKind.NVarChar, 128), global("DB_NAME"));
            case "DATEADD":
                {
                    string part = Literal(a[0]).ToLowerInvariant();
                    if (part is "day" or "dd" or "d") return "tsql_dateadd_day(" + A(2) + ", " + A(1) + ")";
                    if (part is "week" or "wk" or "ww") return "tsql_dateadd_day(" + A(2) + ", 7 * (" + A(1) + "))";
                    // Parts not listed, such as quarter or millisecond, raise error 155 here,
                    // though SQL Server's DATEADD accepts them.
                    string unit = part switch { "month" or "mm" or "m" => "month", "year" or "yy" or "yyyy" => "year", "hour" or "hh" => "hour", "minute" or "mi" or "n" => "minute", "second" or "ss" or "s" => "second", _ => throw new SqlError(155, "'" + part + "' is not a recognized dateadd option.", 15) };
                    return "tsql_dateadd(" + A(2) + ", (" + A(1) + ") * interval '1 " + unit + "')";
                }
            case "DATEDIFF":
                {
                    string part = Literal(a[0]).ToLowerInvariant();
                    if (part is "day" or "dd" or "d") return "(CAST(" + A(2) + " AS date) - CAST(" + A(1) + " AS date))";
                    if (part is "month" or "mm" or "m")
                        return "((extract(year from " + A(2) + ") - extract(year from " + A(1) + ")) * 12 + extract(month from " + A(2) + ") - extract(month from " + A(1) + "))::int";
                    if (part is "year" or "yy" or "yyyy") return "(extract(year from " + A(2) + ") - extract(year from " + A(1) + "))::int";
                    if (part is "minute" or "mi" or "n") return "(floor(extract(epoch from date_trunc('minute', " + A(2) + "::timestamp) - date_trunc('minute', " + A(1) + "::timestamp)) / 60))::int";
                    // Hour, second, week and the other parts raise error 155 here, though SQL
                    // Server's DATEDIFF accepts them.
                    throw new SqlError(155, "'" + part + "' is not a recognized datediff option.", 15);
                }
            case "YEAR": return "extract(year from " + A(0) + ")::int";
            case "MONTH": return "extract(month from " + A(0) + ")::int";
            case "DAY": return "extract(day from " + A(0) + ")::int";
            case "DATEPART":
                {
                    string part = Literal(a[0]).ToLowerInvariant();
                    // Sunday is 1 here whatever SET DATEFIRST says, which matches SQL Server only
                    // at the us_english default of 7.
                    if (part is "weekday" or "dw") return "(extract(dow from " + A(1) + ")::int + 1)";
                    string unit = part switch { "year" or "yy" or "yyyy" => "year", "month" or "mm" or "m" => "month", "day" or "dd" or "d" => "day", "hour" or "hh" => "hour", "minute" or "mi" => "minute", _ => part };
                    // The ::int cast rounds, so DATEPART(second, ...) at 30.6 seconds gives 31
                    // here, where SQL Server gives 30.
                    return "extract(" + unit + " from " + A(1) + ")::int";
                }
            case "FORMAT":
                {
                    // The culture argument is ignored and only date and time patterns are mapped,
                    // so a number format such as N2 reaches to_char unchanged and does not give
                    // SQL Server's result.
                    string fmt = Literal(a[1]) ?? throw new SqlError(8116, "FORMAT needs a literal format here.");
                    return "to_char(" + A(0) + ", '" + DotNetFormat(fmt) + "')";
                }
        }
        throw new SqlError(195, "'" + f.FunctionName.Value + "' is not a recognized built-in function name.", 15);
    }

    static string DotNetFormat(string fmt)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < fmt.Length;)
        {
            int run = 1;
            while (i + run < fmt.Length && fmt[i + run] == fmt[i]) run++;
            string tok = fmt.Substring(i, run);
            sb.Append(tok switch
            {
                "yyyy" => "YYYY", "yy" => "YY", "MM" => "MM", "M" => "FMMM", "dd" => "DD", "d" => "FMDD",
                "HH" => "HH24", "hh" => "HH12", "mm" => "MI", "ss" => "SS", "MMM" => "Mon", "MMMM" => "FMMonth",
                "ddd" => "Dy", "dddd" => "FMDay", "tt" => "AM",
                _ => tok
            });
            i += run;
        }
        return sb.ToString().Replace("'", "''");
    }

    // ---------------------------------------------------------------- conditions

    public string Bool(BooleanExpression b)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                {
                    string op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=",
                        BooleanComparisonType.GreaterThan => ">",
                        BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo => ">=",
                        BooleanComparisonType.LessThanOrEqualTo => "<=",
                        BooleanComparisonType.NotGreaterThan => "<=",
                        BooleanComparisonType.NotLessThan => ">=",
                        _ => "<>"
                    };
                    return "(" + Expr(c.FirstExpression) + " " + op + " " + Expr(c.SecondExpression) + ")";
                }
            case BooleanBinaryExpression bb:
                return "(" + Bool(bb.FirstExpression) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + Bool(bb.SecondExpression) + ")";
            case BooleanNotExpression n: return "(NOT " + Bool(n.Expression) + ")";
            case BooleanParenthesisExpression p: return "(" + Bool(p.Expression) + ")";
            case BooleanIsNullExpression isn: return "(" + Expr(isn.Expression) + (isn.IsNot ? " IS NOT NULL)" : " IS NULL)");
            case BooleanTernaryExpression t:
                return "(" + Expr(t.FirstExpression) + (t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT" : "") +
                       " BETWEEN " + Expr(t.SecondExpression) + " AND " + Expr(t.ThirdExpression) + ")";
            case InPredicate ip:
                return "(" + Expr(ip.Expression) + (ip.NotDefined ? " NOT IN (" : " IN (") +
                       (ip.Subquery != null ? Query(ip.Subquery.QueryExpression) : string.Join(", ", ip.Values.Select(Expr))) + "))";
            case ExistsPredicate ex: return "EXISTS (" + Query(ex.Subquery.QueryExpression) + ")";
            case LikePredicate lk:
                // ILIKE has no T-SQL [ ] character classes, so a pattern such as '[a-c]%' matches
                // only literal brackets here.
                return "((" + Expr(lk.FirstExpression) + ")::text COLLATE \"C\"" + (lk.NotDefined ? " NOT" : "") + " ILIKE " + Expr(lk.SecondExpression) + ")";
        }
        throw new SqlError(102, "The stand-in cannot run the condition " + b.GetType().Name + ".", 15);
    }

    // ---------------------------------------------------------------- queries

    /// <summary>The names SQL Server gives the columns of a query.</summary>
    public static List<string> Names(QueryExpression q)
    {
        while (q is BinaryQueryExpression bq) q = bq.FirstQueryExpression;
        while (q is QueryParenthesisExpression qp) q = qp.QueryExpression;
        var spec = (QuerySpecification)q;
        return spec.SelectElements.Select(ElementName).ToList();
    }

    public static string ElementName(SelectElement el) => el switch
    {
        SelectScalarExpression s when s.ColumnName != null => s.ColumnName.Value,
        SelectScalarExpression { Expression: ColumnReferenceExpression c } when c.MultiPartIdentifier != null => c.MultiPartIdentifier.Identifiers.Last().Value,
        SelectStarExpression => "*",
        _ => ""
    };

    public string Query(QueryExpression q, List<SelectSetVariable> assigned = null)
    {
        switch (q)
        {
            case QueryParenthesisExpression qp: return Query(qp.QueryExpression) + OrderAndLimit(q.OrderByClause, null);
            case BinaryQueryExpression bq:
                {
                    string op = bq.BinaryQueryExpressionType switch { BinaryQueryExpressionType.Union => "UNION", BinaryQueryExpressionType.Except => "EXCEPT", _ => "INTERSECT" };
                    return "(" + Query(bq.FirstQueryExpression) + ") " + op + (bq.All ? " ALL " : " ") + "(" + Query(bq.SecondQueryExpression) + ")" + OrderAndLimit(bq.OrderByClause, null);
                }
            case QuerySpecification s:
                {
                    var sb = new StringBuilder("SELECT ");
                    if (s.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
                    sb.Append(string.Join(", ", s.SelectElements.Select(el => Element(el, assigned))));
                    if (s.FromClause != null) sb.Append(" FROM ").Append(string.Join(", ", s.FromClause.TableReferences.Select(TableRef)));
                    if (s.WhereClause != null) sb.Append(" WHERE ").Append(Bool(s.WhereClause.SearchCondition));
                    if (s.GroupByClause != null)
                        sb.Append(" GROUP BY ").Append(string.Join(", ", s.GroupByClause.GroupingSpecifications.Select(g => Expr(((ExpressionGroupingSpecification)g).Expression))));
                    if (s.HavingClause != null) sb.Append(" HAVING ").Append(Bool(s.HavingClause.SearchCondition));
                    sb.Append(OrderAndLimit(s.OrderByClause, s.TopRowFilter));
                    return sb.ToString();
                }
        }
        throw new SqlError(102, "The stand-in cannot run the query " + q.GetType().Name + ".", 15);
    }

    string OrderAndLimit(OrderByClause order, TopRowFilter top)
    {
        var sb = new StringBuilder();
        if (order != null)
            sb.Append(" ORDER BY ").Append(string.Join(", ", order.OrderByElements.Select(o =>
                Expr(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC NULLS LAST" : " ASC NULLS FIRST"))));
        // TOP's PERCENT and WITH TIES are ignored, so TOP 10 PERCENT returns ten rows here.
        if (top != null) sb.Append(" LIMIT ").Append(Expr(top.Expression));
        return sb.ToString();
    }

    string Element(SelectElement el, List<SelectSetVariable> assigned)
    {
        switch (el)
        {
            case SelectScalarExpression s:
                return Expr(s.Expression) + (s.ColumnName != null ? " AS " + Quote(s.ColumnName.Value) : "");
            case SelectStarExpression st:
                return st.Qualifier == null ? "*" : string.Join(".", st.Qualifier.Identifiers.Select(i => Quote(i.Value))) + ".*";
            case SelectSetVariable sv:
                {
                    assigned?.Add(sv);
                    string value = Expr(sv.Expression);
                    if (sv.AssignmentKind != AssignmentKind.Equals)
                        value = "(" + Expr(sv.Variable) + " " + Compound(sv.AssignmentKind) + " " + value + ")";
                    return value;
                }
        }
        throw new SqlError(102, "The stand-in cannot run the select element " + el.GetType().Name + ".", 15);
    }

    public static string Compound(AssignmentKind k) => k switch
    {
        AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*",
        AssignmentKind.DivideEquals => "/", AssignmentKind.ModEquals => "%", _ => "+"
    };

    public string TableRef(TableReference t)
    {
        switch (t)
        {
            case NamedTableReference n:
                return Table(n.SchemaObject) + (n.Alias != null ? " AS " + Quote(n.Alias.Value) : "");
            case VariableTableReference v:
                {
                    var var = lookup(v.Variable.Name) ?? throw new SqlError(1087, "Must declare the table variable \"" + v.Variable.Name + "\".", 15);
                    return Quote(var.TempTable) + (v.Alias != null ? " AS " + Quote(v.Alias.Value) : " AS " + Quote(var.Name));
                }
            case QueryDerivedTable d:
                return "(" + Query(d.QueryExpression) + ") AS " + Quote(d.Alias.Value) +
                       (d.Columns.Count > 0 ? " (" + string.Join(", ", d.Columns.Select(c => Quote(c.Value))) + ")" : "");
            case QualifiedJoin j:
                {
                    string kind = j.QualifiedJoinType switch
                    {
                        QualifiedJoinType.LeftOuter => " LEFT JOIN ",
                        QualifiedJoinType.RightOuter => " RIGHT JOIN ",
                        QualifiedJoinType.FullOuter => " FULL JOIN ",
                        _ => " JOIN "
                    };
                    return TableRef(j.FirstTableReference) + kind + TableRef(j.SecondTableReference) + " ON " + Bool(j.SearchCondition);
                }
            case UnqualifiedJoin u:
                return u.UnqualifiedJoinType switch
                {
                    UnqualifiedJoinType.CrossApply => TableRef(u.FirstTableReference) + " CROSS JOIN LATERAL " + TableRef(u.SecondTableReference),
                    UnqualifiedJoinType.OuterApply => TableRef(u.FirstTableReference) + " LEFT JOIN LATERAL " + TableRef(u.SecondTableReference) + " ON true",
                    _ => TableRef(u.FirstTableReference) + " CROSS JOIN " + TableRef(u.SecondTableReference)
                };
            case JoinParenthesisTableReference jp: return "(" + TableRef(jp.Join) + ")";
        }
        throw new SqlError(102, "The stand-in cannot run the table reference " + t.GetType().Name + ".", 15);
    }

    /// <summary>Finds the table an UPDATE or DELETE target names, among the FROM clause's tables.</summary>
    public (string table, string rowRef) Target(TableReference target, FromClause from)
    {
        if (target is VariableTableReference vt)
        {
            var var = lookup(vt.Variable.Name);
            return (Quote(var.TempTable), Quote(var.Name));
        }
        var n = (NamedTableReference)target;
        string name = n.SchemaObject.BaseIdentifier.Value;
        if (n.SchemaObject.SchemaIdentifier == null && from != null)
        {
            foreach (var r in Flatten(from.TableReferences))
            {
                if (r is NamedTableReference nr && nr.Alias != null && nr.Alias.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return (Table(nr.SchemaObject), Quote(nr.Alias.Value));
                if (r is VariableTableReference vr && vr.Alias != null && vr.Alias.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return (Quote(lookup(vr.Variable.Name).TempTable), Quote(vr.Alias.Value));
            }
        }
        return (Table(n.SchemaObject), Quote(name));
    }

    static IEnumerable<TableReference> Flatten(IEnumerable<TableReference> refs)
    {
        foreach (var r in refs)
        {
            if (r is JoinTableReference j)
            {
                foreach (var x in Flatten(new[] { j.FirstTableReference, j.SecondTableReference })) yield return x;
            }
            else if (r is JoinParenthesisTableReference jp)
            {
                foreach (var x in Flatten(new[] { jp.Join })) yield return x;
            }
            else yield return r;
        }
    }
}
