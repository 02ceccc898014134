// Stand-in for the hospital's SQL Server database (not the real server): a SQLite connection
// whose commands rewrite, when they run, the T-SQL forms that the library's SQL uses, and run
// each stored procedure from procedures/<Name>.sql. CreateDatabase builds a database from
// db/schema.sql. Text columns compare case-insensitively, as SQL Server's default collation does;
// datetime, decimal and bit columns read as DateTime, decimal and bool;
// int columns (identity ones too) read as Int32.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs the library's SQL Server calls on SQLite by rewriting each command's T-SQL before it
    /// runs; where a rewrite only comes close to SQL Server, results follow SQLite, as noted at
    /// each rewrite.
    /// </summary>
    public class SqlServerStandInConnection : SqliteConnection
    {
        public SqlServerStandInConnection()
        {
        }

        public SqlServerStandInConnection(string connectionString) : base(connectionString)
        {
        }

        /// <summary>Creates the tables and views of db/schema.sql in the database of the connection string.</summary>
        public static void CreateDatabase(string connectionString)
        {
            using var connection = new SqlServerStandInConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = TSql.Schema(Resource("schema.sql"));
            command.ExecuteNonQuery();
        }

        public override void Open()
        {
            base.Open();
            // T-SQL's RAISERROR for the procedures' bodies: raiserror('message') fails the command with the message.
            CreateFunction<string, object>("raiserror", message => throw new SqliteException(message, 50000));
        }

        public override SqliteCommand CreateCommand()
        {
            return new SqlServerStandInCommand { Connection = this, CommandTimeout = DefaultTimeout };
        }

        internal static string Resource(string name)
        {
            using var stream = typeof(SqlServerStandInConnection).Assembly.GetManifestResourceStream(name);
            if (stream == null)
            {
                return null;
            }
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    public class SqlServerStandInCommand : SqliteCommand
    {
        private CommandType commandType = CommandType.Text;

        public override CommandType CommandType
        {
            get => commandType;
            set => commandType = value;
        }

        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            if (commandType == CommandType.StoredProcedure)
            {
                // A procedure called by name takes the command's parameters as named arguments: exec Name @a = @a, ...
                CommandText = "exec " + CommandText.Trim() + " " + string.Join(", ", Parameters.Cast<SqliteParameter>()
                    .Select(p => "@" + p.ParameterName.TrimStart('@', '$', ':')).Select(name => name + " = " + name));
            }
            CommandText = TSql.Rewrite(CommandText);
            commandType = CommandType.Text;
            // SQL Server matches parameter names whatever their case: use the caller's spelling.
            CommandText = Regex.Replace(CommandText, @"@\w+", m => Find(m.Value) is SqliteParameter p ? "@" + p.ParameterName.TrimStart('@', '$', ':') : m.Value);
            return base.ExecuteReader(behavior);
        }

        private SqliteParameter Find(string name)
        {
            return Parameters.Cast<SqliteParameter>().FirstOrDefault(p => string.Equals(p.ParameterName.TrimStart('@', '$', ':'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlServerTypedReader(ExecuteReader(behavior));

        public override SqliteParameter CreateParameter() => new SqlServerStandInParameter();

        /// <summary>
        /// Runs synchronously and ignores the cancellation token, unlike SqlCommand's asynchronous
        /// execution.
        /// </summary>
        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) => Task.FromResult(ExecuteDbDataReader(behavior));
    }

    /// <summary>A parameter that may be declared an output of a procedure, as SQL Server's are (it reads back as it was set).</summary>
    public class SqlServerStandInParameter : SqliteParameter
    {
        /// <summary>
        /// SqlClient fills an Output parameter with the procedure's value after the call; here
        /// Direction is only stored, and no value from the procedure's body ever reaches the
        /// parameter.
        /// </summary>
        private ParameterDirection direction = ParameterDirection.Input;

        public override ParameterDirection Direction
        {
            get => direction;
            set => direction = value;
        }
    }

    /// <summary>
    /// Reads datetime, decimal and bit columns as SQL Server hands them out: DateTime, decimal, bool; and keeps
    /// a column of one type through a result (an expression's whole numbers stay float once it gave float).
    /// </summary>
    public class SqlServerTypedReader : DbDataReader
    {
        private readonly SqliteDataReader reader;
        private readonly Dictionary<int, Type> fieldTypes = new Dictionary<int, Type>();
        private DataTable schema;

        public SqlServerTypedReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        private Type Declared(int ordinal)
        {
            var type = reader.GetDataTypeName(ordinal).ToLowerInvariant();
            return type.StartsWith("datetime") || type == "date" ? typeof(DateTime)
                : type.StartsWith("decimal") || type.StartsWith("numeric") || type.StartsWith("money") ? typeof(decimal)
                : type == "bit" ? typeof(bool) : type == "int" || type == "integer" && IsIdentity(ordinal) ? typeof(int) : null;
        }

        // An identity column is declared INTEGER (TSql.Schema); an expression's whole numbers read as INTEGER too and stay Int64.
        private bool IsIdentity(int ordinal) => (schema ??= reader.GetSchemaTable()).Rows[ordinal]["IsAutoIncrement"] is true;

        public override object GetValue(int ordinal)
        {
            var type = Declared(ordinal);
            if (type == null || reader.IsDBNull(ordinal))
            {
                var value = reader.GetValue(ordinal);
                return value is long number && fieldTypes.GetValueOrDefault(ordinal) == typeof(double) ? (double)number : value;
            }
            try
            {
                return type == typeof(DateTime) ? reader.GetDateTime(ordinal) : type == typeof(decimal) ? reader.GetDecimal(ordinal)
                    : type == typeof(int) ? reader.GetInt32(ordinal) : reader.GetBoolean(ordinal);
            }
            catch (FormatException)
            {
                return reader.GetValue(ordinal);
            }
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++) values[i] = GetValue(i);
            return count;
        }

        public override Type GetFieldType(int ordinal)
        {
            if (!fieldTypes.TryGetValue(ordinal, out var type)) fieldTypes[ordinal] = type = Declared(ordinal) ?? reader.GetFieldType(ordinal);
            return type;
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => reader.Depth;
        public override int FieldCount => reader.FieldCount;
        public override bool HasRows => reader.HasRows;
        public override bool IsClosed => reader.IsClosed;
        public override int RecordsAffected => reader.RecordsAffected;
        public override bool GetBoolean(int ordinal) => reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => reader.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => reader.GetName(ordinal);
        public override int GetOrdinal(string name) => reader.GetOrdinal(name);
        public override string GetString(int ordinal) => reader.GetString(ordinal);
        public override T GetFieldValue<T>(int ordinal) => reader.GetFieldValue<T>(ordinal);
        public override DataTable GetSchemaTable() => reader.GetSchemaTable();
        public override bool IsDBNull(int ordinal) => reader.IsDBNull(ordinal);
        public override bool NextResult()
        {
            fieldTypes.Clear();
            schema = null;
            return reader.NextResult();
        }

        public override bool Read() => reader.Read();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override void Close() => reader.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Turns the T-SQL forms that the library sends into SQLite.</summary>
    public static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string Schema(string ddl)
        {
            ddl = Regex.Replace(ddl, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
            // SQLite's NOCASE folds only ASCII letters, so, unlike SQL Server's case-insensitive
            // collation, accented and other non-ASCII letters still compare by case.
            ddl = Regex.Replace(ddl, @"\bn?(?:var)?char\s*\(\s*(?:\d+|max)\s*\)|\bn?text\b", "TEXT COLLATE NOCASE", Options);
            return Rewrite(ddl);
        }

        public static string Rewrite(string sql)
        {
            // The procedure's name without schema (dbo., sppa., ...) or brackets.
            var exec = Regex.Match(sql, @"^\s*exec(?:ute)?\s+(?:\[?\w+\]?\.)*\[?(\w+)\]?(.*)$", Options);
            if (exec.Success)
            {
                return Procedure(exec.Groups[1].Value, Arguments(exec.Groups[2].Value));
            }
            sql = Regex.Replace(sql, @"\s*(?:WITH\s*)?\(\s*NOLOCK\s*\)", "", Options);
            // GETDATE becomes SQLite's local time as text in whole seconds, where SQL Server's
            // datetime keeps fractions of a second.
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "(datetime('now','localtime'))", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
            sql = Regex.Replace(sql, @"\bOFFSET\s+(\S+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\S+)\s+ROWS?\s+ONLY", "LIMIT $2 OFFSET $1", Options);
            sql = Convert(sql);
            sql = DateDiff(sql);
            sql = OuterApply(sql);
            return Top(sql);
        }

        /// <summary>
        /// The body of procedures/&lt;name&gt;.sql with its declared parameters replaced, in one pass, by the arguments
        /// (positional or @name = value); a parameter left out takes its default, NULL.
        /// </summary>
        public static string Procedure(string name, List<string> arguments)
        {
            var body = SqlServerStandInConnection.Resource("procedures." + name + ".sql")
                ?? throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            // The first line declares the parameters in order: "-- parameters: @a, @b".
            var declared = Regex.Matches(body.Split('\n')[0], @"@\w+").Select(m => m.Value).ToList();
            // A left-out parameter becomes NULL here, where SQL Server fails the call for a
            // left-out parameter that has no default.
            var values = declared.ToDictionary(parameter => parameter, parameter => "NULL", StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < arguments.Count; i++)
            {
                var named = Regex.Match(arguments[i], @"^(@\w+)\s*=\s*(.+)$", Options);
                if (named.Success) values[named.Groups[1].Value] = named.Groups[2].Value;
                else if (i < declared.Count) values[declared[i]] = arguments[i];
            }
            return Rewrite(Regex.Replace(body, @"@\w+", m => values.TryGetValue(m.Value, out var value) ? value : m.Value));
        }

        private static List<string> Arguments(string text)
        {
            var arguments = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (var c in text.Trim().TrimEnd(';'))
            {
                if (c == '\'') quoted = !quoted;
                if (!quoted && c == '(') depth++;
                if (!quoted && c == ')') depth--;
                if (!quoted && depth == 0 && c == ',')
                {
                    arguments.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            if (current.ToString().Trim().Length > 0)
            {
                arguments.Add(current.ToString().Trim());
            }
            return arguments;
        }

        /// <summary>The index of the parenthesis that closes the scope open at <paramref name="start"/>, or the end of the statement.</summary>
        private static int ScopeEnd(string sql, int start)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = start; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') quoted = !quoted;
                if (quoted) continue;
                if (c == '(') depth++;
                if (c == ')' && depth-- == 0) return i;
                if (c == ';' && depth == 0) return i;
            }
            return sql.Length;
        }

        private static string Top(string sql)
        {
            var top = new Regex(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+|@\w+)\s*\)?", Options);
            Match match;
            while ((match = top.Matches(sql).LastOrDefault()) != null)
            {
                int end = ScopeEnd(sql, match.Index + match.Length);
                var limit = " LIMIT " + match.Groups[2].Value + " ";
                sql = sql.Substring(0, end).TrimEnd() + limit + sql.Substring(end);
                sql = sql.Substring(0, match.Index) + "SELECT " + match.Groups[1].Value + sql.Substring(match.Index + match.Length);
            }
            return sql;
        }

        /// <summary>DATEDIFF(day, a, b): whole days from a to b.</summary>
        private static string DateDiff(string sql)
        {
            var dateDiff = new Regex(@"\bDATEDIFF\s*\(\s*(?:day|dd|d)\s*,", Options);
            Match match;
            while ((match = dateDiff.Match(sql)).Success)
            {
                int end = ScopeEnd(sql, match.Index + match.Length);
                var arguments = Arguments(sql.Substring(match.Index + match.Length, end - match.Index - match.Length));
                // The julianday difference is truncated, so 23:00 to 01:00 the next day gives 0
                // here, while SQL Server's DATEDIFF(day) counts the midnight crossed and gives 1.
                sql = sql.Substring(0, match.Index) + "CAST(julianday(" + arguments[1] + ") - julianday(" + arguments[0] + ") AS INTEGER)" + sql.Substring(end + 1);
            }
            return sql;
        }

        /// <summary>OUTER APPLY (SELECT TOP 1 * FROM t ...) x: a LEFT JOIN of t as x on the row the subquery picks.</summary>
        private static string OuterApply(string sql)
        {
            var apply = new Regex(@"\bOUTER\s+APPLY\s*\(\s*SELECT\s+TOP\s*\(?\s*1\s*\)?\s+\*\s+FROM\s+([\w\.\[\]]+)", Options);
            Match match;
            while ((match = apply.Match(sql)).Success)
            {
                int end = ScopeEnd(sql, match.Index + match.Length);
                var alias = Regex.Match(sql.Substring(end + 1), @"^\s*(?:AS\s+)?(\w+)", Options);
                var pick = "SELECT TOP 1 rowid FROM " + match.Groups[1].Value + sql.Substring(match.Index + match.Length, end - match.Index - match.Length);
                var name = alias.Groups[1].Value;
                sql = sql.Substring(0, match.Index) + "LEFT JOIN " + match.Groups[1].Value + " " + name + " ON " + name + ".rowid = (" + pick + ")" + sql.Substring(end + 1 + alias.Length);
            }
            return sql;
        }

        private static readonly Dictionary<string, string> Styles = new Dictionary<string, string>
        {
            ["23"] = "%Y-%m-%d",
            ["103"] = "%d/%m/%Y",
            ["126"] = "%Y-%m-%dT%H:%M:%f",
        };

        /// <summary>CONVERT(varchar[(n)], value[, style]) and CONVERT(date, value[, 103]) for the styles the SQL uses.</summary>
        private static string Convert(string sql)
        {
            var convert = new Regex(@"\bCONVERT\s*\(", Options);
            Match match;
            while ((match = convert.Match(sql)).Success)
            {
                int end = ScopeEnd(sql, match.Index + match.Length);
                var arguments = Arguments(sql.Substring(match.Index + match.Length, end - match.Index - match.Length));
                var value = arguments[1];
                var size = Regex.Match(arguments[0], @"\((\d+)\)");
                // SQL Server cuts CONVERT(varchar, x) with no length to 30 characters; CAST AS
                // TEXT keeps the whole value. A style missing from Styles is dropped, so style 112
                // gives the stored text rather than yyyymmdd.
                var replacement = arguments.Count > 2 && Styles.TryGetValue(arguments[2].Trim(), out var format)
                    ? "strftime('" + format + "', " + value + ")"
                    : "CAST(" + value + " AS TEXT)";
                if (arguments[0].Trim().Equals("date", StringComparison.OrdinalIgnoreCase))
                {
                    // CONVERT(date, x): the date of a datetime, or of dd/mm/yyyy text with style 103.
                    replacement = arguments.Count > 2 && arguments[2].Trim() == "103"
                        ? "date(substr(" + value + ", 7, 4) || '-' || substr(" + value + ", 4, 2) || '-' || substr(" + value + ", 1, 2))"
                        : "date(" + value + ")";
                }
                if (size.Success)
                {
                    replacement = "substr(" + replacement + ", 1, " + size.Groups[1].Value + ")";
                }
                sql = sql.Substring(0, match.Index) + replacement + sql.Substring(end + 1);
            }
            return sql;
        }
    }
}
