// Stand-in for the hospital's SQL Server database (not the real server): a SQLite connection
// whose commands rewrite, when they run, the T-SQL forms that the library's SQL uses, and run
// each stored procedure from procedures/<Name>.sql. CreateDatabase builds a database from
// db/schema.sql. Text columns compare case-insensitively, as SQL Server's default collation does;
// columns declared datetime read as DateTime.
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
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
            CommandText = commandType == CommandType.StoredProcedure
                ? TSql.Procedure(CommandText.Trim(), null)
                : TSql.Rewrite(CommandText);
            commandType = CommandType.Text;
            return base.ExecuteReader(behavior);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlServerStandInReader(ExecuteReader(behavior));

        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) => Task.FromResult(ExecuteDbDataReader(behavior));
    }

    /// <summary>Reads values as SQL Server's client does: a column declared datetime gives DateTime, not the text SQLite keeps.</summary>
    public class SqlServerStandInReader : DbDataReader
    {
        private readonly SqliteDataReader reader;

        public SqlServerStandInReader(SqliteDataReader reader) => this.reader = reader;

        private bool IsDateTime(int i) => string.Equals(reader.GetDataTypeName(i), "datetime", StringComparison.OrdinalIgnoreCase) && !reader.IsDBNull(i);

        public override object GetValue(int i) => IsDateTime(i) ? reader.GetDateTime(i) : reader.GetValue(i);
        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++) values[i] = GetValue(i);
            return count;
        }
        public override Type GetFieldType(int i) => string.Equals(reader.GetDataTypeName(i), "datetime", StringComparison.OrdinalIgnoreCase) ? typeof(DateTime) : reader.GetFieldType(i);
        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => reader.Depth;
        public override int FieldCount => reader.FieldCount;
        public override bool HasRows => reader.HasRows;
        public override bool IsClosed => reader.IsClosed;
        public override int RecordsAffected => reader.RecordsAffected;
        public override bool GetBoolean(int i) => reader.GetBoolean(i);
        public override byte GetByte(int i) => reader.GetByte(i);
        public override long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(i, offset, buffer, bufferOffset, length);
        public override char GetChar(int i) => reader.GetChar(i);
        public override long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length) => reader.GetChars(i, offset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int i) => reader.GetDataTypeName(i);
        public override DateTime GetDateTime(int i) => reader.GetDateTime(i);
        public override decimal GetDecimal(int i) => reader.GetDecimal(i);
        public override double GetDouble(int i) => reader.GetDouble(i);
        public override float GetFloat(int i) => reader.GetFloat(i);
        public override Guid GetGuid(int i) => reader.GetGuid(i);
        public override short GetInt16(int i) => reader.GetInt16(i);
        public override int GetInt32(int i) => reader.GetInt32(i);
        public override long GetInt64(int i) => reader.GetInt64(i);
        public override string GetName(int i) => reader.GetName(i);
        public override int GetOrdinal(string name) => reader.GetOrdinal(name);
        public override string GetString(int i) => reader.GetString(i);
        public override bool IsDBNull(int i) => reader.IsDBNull(i);
        public override bool NextResult() => reader.NextResult();
        public override bool Read() => reader.Read();
        public override DataTable GetSchemaTable() => reader.GetSchemaTable();
        public override System.Collections.IEnumerator GetEnumerator() => reader.GetEnumerator();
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
            ddl = Regex.Replace(ddl, @"\b(?:big)?int\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
            ddl = Regex.Replace(ddl, @"\bn?(?:var)?char\s*\(\s*(?:\d+|max)\s*\)|\bn?text\b", "TEXT COLLATE NOCASE", Options);
            ddl = Regex.Replace(ddl, @"DEFAULT\s+GETDATE\(\)", "DEFAULT (datetime('now','localtime'))", Options);
            return Rewrite(ddl);
        }

        public static string Rewrite(string sql)
        {
            var exec = Regex.Match(sql, @"^\s*exec(?:ute)?\s+(?:dbo\.)?\[?(\w+)\]?(.*)$", Options);
            if (exec.Success)
            {
                return Procedure(exec.Groups[1].Value, Arguments(exec.Groups[2].Value));
            }
            sql = Regex.Replace(sql, @"\s*(?:WITH\s*)?\(\s*NOLOCK\s*\)", "", Options);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
            sql = Regex.Replace(sql, @"\bLEN\s*\(", "LENGTH(", Options);
            sql = Regex.Replace(sql, @"\bOFFSET\s+(\S+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\S+)\s+ROWS?\s+ONLY", "LIMIT $2 OFFSET $1", Options);
            sql = Convert(sql);
            return Top(sql);
        }

        /// <summary>The body of procedures/&lt;name&gt;.sql; positional arguments replace its declared parameters.</summary>
        public static string Procedure(string name, List<string> arguments)
        {
            var body = SqlServerStandInConnection.Resource("procedures." + name + ".sql")
                ?? throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            if (arguments != null && arguments.Count > 0)
            {
                // The first line declares the parameters in order: "-- parameters: @a, @b".
                var declared = Regex.Matches(body.Split('\n')[0], @"@\w+").Select(m => m.Value).ToList();
                for (int i = 0; i < arguments.Count && i < declared.Count; i++)
                {
                    var argument = arguments[i];
                    var named = Regex.Match(argument, @"^(@\w+)\s*=\s*(.+)$", Options);
                    var parameter = named.Success ? named.Groups[1].Value : declared[i];
                    var value = named.Success ? named.Groups[2].Value : argument;
                    body = Regex.Replace(body, Regex.Escape(parameter) + @"\b", value.Replace("$", "$$"), RegexOptions.IgnoreCase);
                }
            }
            return Rewrite(body);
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

        private static readonly Dictionary<string, string> Styles = new Dictionary<string, string>
        {
            ["23"] = "%Y-%m-%d",
            ["103"] = "%d/%m/%Y",
            ["105"] = "%d-%m-%Y",
            ["108"] = "%H:%M:%S",
            ["112"] = "%Y%m%d",
            ["120"] = "%Y-%m-%d %H:%M:%S",
            ["126"] = "%Y-%m-%dT%H:%M:%f",
        };

        /// <summary>CONVERT(type, value[, style]) and CAST(value AS type) for the types and styles the SQL uses.</summary>
        private static string Convert(string sql)
        {
            var convert = new Regex(@"\bCONVERT\s*\(", Options);
            Match match;
            while ((match = convert.Match(sql)).Success)
            {
                int end = ScopeEnd(sql, match.Index + match.Length);
                var arguments = Arguments(sql.Substring(match.Index + match.Length, end - match.Index - match.Length));
                var type = arguments[0].ToLowerInvariant();
                var value = arguments[1];
                var size = Regex.Match(type, @"\((\d+)\)");
                string replacement;
                if (type.Contains("char"))
                {
                    replacement = arguments.Count > 2 && Styles.TryGetValue(arguments[2].Trim(), out var format)
                        ? "strftime('" + format + "', " + value + ")"
                        : "CAST(" + value + " AS TEXT)";
                    if (size.Success)
                    {
                        replacement = "substr(" + replacement + ", 1, " + size.Groups[1].Value + ")";
                    }
                }
                else if (type == "date")
                {
                    replacement = "date(" + value + ")";
                }
                else if (type.StartsWith("datetime"))
                {
                    replacement = "datetime(" + value + ")";
                }
                else if (type.Contains("int") || type == "bit")
                {
                    replacement = "CAST(" + value + " AS INTEGER)";
                }
                else
                {
                    replacement = "CAST(" + value + " AS REAL)";
                }
                sql = sql.Substring(0, match.Index) + replacement + sql.Substring(end + 1);
            }
            return sql;
        }
    }
}
