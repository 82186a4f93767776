// A stand-in for SQL Server, for running the program and its tests on machines without SQL Server:
// how values and types pass between T-SQL's types, PostgreSQL's and .NET's.
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;

namespace SqlServerStandIn;

static class Values
{
    /// <summary>The SQL Server type a T-SQL type name stands for.</summary>
    public static TdsType TypeOf(DataTypeReference dt)
    {
        if (dt is not SqlDataTypeReference s) return new TdsType(TdsKind.NVarChar, -1);
        int P(int i, int dflt)
        {
            if (s.Parameters.Count <= i) return dflt;
            return s.Parameters[i] is MaxLiteral ? -1 : int.Parse(s.Parameters[i].Value);
        }
        switch (s.SqlDataTypeOption)
        {
            // smallint and tinyint get int's range, so 300 fits a tinyint variable here, where SQL
            // Server raises an arithmetic overflow.
            case SqlDataTypeOption.Int: case SqlDataTypeOption.SmallInt: case SqlDataTypeOption.TinyInt: return new TdsType(TdsKind.Int);
            case SqlDataTypeOption.BigInt: return new TdsType(TdsKind.BigInt);
            case SqlDataTypeOption.Bit: return new TdsType(TdsKind.Bit);
            case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric:
                return new TdsType(TdsKind.Decimal, 0, (byte)P(0, 18), (byte)P(1, 0));
            case SqlDataTypeOption.Money: return new TdsType(TdsKind.Decimal, 0, 19, 4);
            case SqlDataTypeOption.SmallMoney: return new TdsType(TdsKind.Decimal, 0, 10, 4);
            case SqlDataTypeOption.Date: return new TdsType(TdsKind.Date);
            case SqlDataTypeOption.Time: return new TdsType(TdsKind.Time);
            case SqlDataTypeOption.DateTime: case SqlDataTypeOption.SmallDateTime: return new TdsType(TdsKind.DateTime);
            case SqlDataTypeOption.DateTime2: return new TdsType(TdsKind.DateTime2);
            // real becomes double precision, keeping digits that SQL Server's four-byte real would
            // round away.
            case SqlDataTypeOption.Float: case SqlDataTypeOption.Real: return new TdsType(TdsKind.Float);
            case SqlDataTypeOption.Char: return new TdsType(TdsKind.Char, P(0, 1));
            // A length left out is 1 even in CAST and CONVERT, so CAST(x AS varchar) keeps one
            // character here, where SQL Server allows 30.
            case SqlDataTypeOption.VarChar: return new TdsType(TdsKind.VarChar, P(0, 1));
            case SqlDataTypeOption.Text: return new TdsType(TdsKind.VarChar, -1);
            case SqlDataTypeOption.NChar: return new TdsType(TdsKind.NVarChar, P(0, 1));
            case SqlDataTypeOption.NText: return new TdsType(TdsKind.NVarChar, -1);
            default: return new TdsType(TdsKind.NVarChar, P(0, 1));
        }
    }

    /// <summary>A value made to fit a T-SQL type, as an assignment to a variable of that type does.</summary>
    public static object Coerce(object v, TdsType t)
    {
        if (v == null || v is DBNull) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            switch (t.Kind)
            {
                // Convert.ToInt32 on a double rounds to even (3.7 gives 4), where SQL Server
                // truncates to 3; an overflow surfaces as .NET's OverflowException rather than a
                // SqlError, since only FormatException is caught.
                case TdsKind.Int: return v is bool b1 ? (b1 ? 1 : 0) : Convert.ToInt32(v is decimal d ? Math.Truncate(d) : v, inv);
                case TdsKind.BigInt: return Convert.ToInt64(v, inv);
                // Only '1', 'true' and 'True' give true, so 'TRUE' and '2' give false, and 'abc'
                // gives false rather than SQL Server's conversion error.
                case TdsKind.Bit: return v is string s ? s.Trim() is "1" or "true" or "True" : Convert.ToDecimal(v is bool b ? (b ? 1 : 0) : v, inv) != 0;
                case TdsKind.Decimal: return Math.Round(Convert.ToDecimal(v, inv), t.Scale, MidpointRounding.AwayFromZero);
                case TdsKind.Float: return Convert.ToDouble(v, inv);
                case TdsKind.Date: return (v is DateTime dt ? dt : DateTime.Parse(v.ToString(), inv)).Date;
                case TdsKind.DateTime: case TdsKind.DateTime2: return v is DateTime dt2 ? dt2 : v is DateOnly od ? od.ToDateTime(TimeOnly.MinValue) : DateTime.Parse(v.ToString(), inv);
                case TdsKind.Time: return v is TimeSpan ts ? ts : v is DateTime dt3 ? dt3.TimeOfDay : TimeSpan.Parse(v.ToString(), inv);
                default:
                    {
                        string text = v switch
                        {
                            DateTime dd => dd.TimeOfDay == TimeSpan.Zero ? dd.ToString("yyyy-MM-dd") : dd.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                            bool bb => bb ? "1" : "0",
                            IFormattable f => f.ToString(null, inv),
                            _ => v.ToString()
                        };
                        return t.Length > 0 && text.Length > t.Length ? text.Substring(0, t.Length) : text;
                    }
            }
        }
        catch (FormatException)
        {
            throw new SqlError(245, "Conversion failed when converting the value '" + v + "' to data type " + t.Kind.ToString().ToLowerInvariant() + ".");
        }
    }

    /// <summary>A value as PostgreSQL takes it for a parameter of this type.</summary>
    public static object ToPg(object v, TdsType t)
    {
        v = Coerce(v, t);
        if (v == null) return DBNull.Value;
        if (t.Kind == TdsKind.Bit) return (short)((bool)v ? 1 : 0);
        if (v is DateTime d && d.Kind != DateTimeKind.Unspecified) return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
        return v;
    }

    /// <summary>The SQL Server type of a result column, from PostgreSQL's type name and the values it holds.</summary>
    public static TdsType ResultType(string pgType, IEnumerable<object> values)
    {
        string name = pgType, mod = null;
        int paren = pgType.IndexOf('(');
        if (paren >= 0)
        {
            int close = pgType.IndexOf(')', paren);
            mod = pgType.Substring(paren + 1, close - paren - 1);
            name = (pgType.Substring(0, paren) + pgType.Substring(close + 1)).Trim();
        }
        switch (name)
        {
            case "integer": case "bigint": case "oid": return new TdsType(TdsKind.Int);
            // Every smallint result column is reported as bit and every bigint as int, unlike SQL
            // Server, which keeps each column's own type.
            case "smallint": case "boolean": return new TdsType(TdsKind.Bit);
            case "double precision": case "real": return new TdsType(TdsKind.Float);
            case "date": return new TdsType(TdsKind.Date);
            case "time without time zone": return new TdsType(TdsKind.Time);
            case "timestamp without time zone": case "timestamp with time zone":
                return new TdsType(mod == "3" || mod == "0" ? TdsKind.DateTime : TdsKind.DateTime2);
            case "numeric":
                {
                    if (mod != null)
                    {
                        var ps = mod.Split(',');
                        return new TdsType(TdsKind.Decimal, 0, byte.Parse(ps[0]), ps.Length > 1 ? byte.Parse(ps[1]) : (byte)0);
                    }
                    int scale = 0, whole = 1;
                    foreach (var v in values)
                        if (v is decimal d)
                        {
                            scale = Math.Max(scale, d.Scale);
                            whole = Math.Max(whole, Math.Truncate(Math.Abs(d)).ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
                        }
                    scale = Math.Min(scale, 38 - whole);
                    return new TdsType(TdsKind.Decimal, 0, 38, (byte)Math.Max(0, scale));
                }
            case "character": return new TdsType(TdsKind.Char, mod != null ? int.Parse(mod) : 1);
            case "character varying":
                {
                    int n = mod != null ? int.Parse(mod) : -1;
                    return new TdsType(TdsKind.NVarChar, n > 4000 ? -1 : n);
                }
            default: return new TdsType(TdsKind.NVarChar, -1);
        }
    }

    /// <summary>A value read from PostgreSQL, as .NET types SqlClient will see.</summary>
    public static object FromPg(object v)
    {
        switch (v)
        {
            case DBNull: return null;
            case DateOnly d: return d.ToDateTime(TimeOnly.MinValue);
            case TimeOnly t: return t.ToTimeSpan();
            case long l when l >= int.MinValue && l <= int.MaxValue: return (int)l;
            default: return v;
        }
    }

    public static SqlError Error(PostgresException e)
    {
        string table = e.TableName != null ? (e.SchemaName ?? "dbo") + "." + e.TableName : "";
        switch (e.SqlState)
        {
            case "23505":
                {
                    // Unique index and unique constraint are told apart by the name prefix only,
                    // where SQL Server goes by the kind of object.
                    bool index = e.ConstraintName != null && (e.ConstraintName.StartsWith("ix", StringComparison.OrdinalIgnoreCase) || e.ConstraintName.StartsWith("ux", StringComparison.OrdinalIgnoreCase));
                    string key = e.Detail != null && e.Detail.Contains("=(") ? e.Detail.Substring(e.Detail.IndexOf("=(") + 1).Split(')')[0] + ")" : "";
                    return index
                        ? new SqlError(2601, "Cannot insert duplicate key row in object '" + table + "' with unique index '" + e.ConstraintName + "'. The duplicate key value is " + key + ".", 14)
                        : new SqlError(2627, "Violation of UNIQUE KEY constraint '" + e.ConstraintName + "'. Cannot insert duplicate key in object '" + table + "'. The duplicate key value is " + key + ".", 14);
                }
            case "23503": return new SqlError(547, "The statement conflicted with the REFERENCE constraint \"" + e.ConstraintName + "\". The conflict occurred in table \"" + table + "\".");
            case "23502": return new SqlError(515, "Cannot insert the value NULL into column '" + e.ColumnName + "', table '" + table + "'; column does not allow nulls. The statement fails.");
            case "23514": return new SqlError(547, "The statement conflicted with the CHECK constraint \"" + e.ConstraintName + "\". The conflict occurred in table \"" + table + "\".");
            case "22001": return new SqlError(2628, "String or binary data would be truncated in table '" + table + "'.");
            case "22003": return new SqlError(8115, "Arithmetic overflow error converting expression to data type numeric.");
            case "22012": return new SqlError(8134, "Divide by zero error encountered.");
            case "22007": case "22008": case "22P02": return new SqlError(241, "Conversion failed: " + e.MessageText);
            case "42P01": return new SqlError(208, "Invalid object name: " + e.MessageText);
            case "42703": return new SqlError(207, "Invalid column name: " + e.MessageText);
            case "42P07": return new SqlError(2714, "There is already an object with that name in the database: " + e.MessageText);
            case "42P04": return new SqlError(1801, "Database already exists: " + e.MessageText);
            case "40001": case "40P01": return new SqlError(1205, "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", 13);
            case "57014": return new SqlError(3980, "The request failed to run because the batch is aborted.");
        }
        return new SqlError(50000, e.MessageText + (e.Detail != null ? " " + e.Detail : ""));
    }
}
