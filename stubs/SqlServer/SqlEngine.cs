// Part of the SQL Server stand-in: runs T-SQL statements on a SQLite database file (Mono.Data.Sqlite),
// changing only what the project's own SQL needs to run there:
// - the [dbo]. prefix is dropped; INFORMATION_SCHEMA.TABLE_CONSTRAINTS and .KEY_COLUMN_USAGE (primary
//   keys) and sysobjects (name; type 'U' for tables, 'TR' for triggers) are views over SQLite's schema;
// - in CREATE: [type] loses its brackets, an int IDENTITY(1,1) column becomes an auto-numbered INTEGER
//   key, CLUSTERED, WITH (...) index options and ON [PRIMARY] are dropped;
// - IF EXISTS (query) statement runs the statement when the query gives a row;
// - CREATE TRIGGER is kept in the table standin_triggers (listed in sysobjects, removed by DROP TRIGGER);
//   its T-SQL body is not run, SQL Server's trigger engine is not rebuilt;
// - datetime values are stored as sortable text (yyyy-MM-dd HH:mm:ss.fff); a quoted literal compared
//   with a datetime column is read as yyyyMMdd or as a date in the current culture (the session's language);
// - UNION drops rows that are equal once the column has one type, as SQL Server does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class SqlEngine : IDisposable
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public class Result
        {
            public string[] Columns;
            public Type[] Types;
            public List<object[]> Rows;
            public int Count = -1;
        }

        public class SqlError : Exception
        {
            public int Number;

            public SqlError(int number, string message) : base(message)
            {
                Number = number;
            }
        }

        private readonly SqliteConnection db;

        public SqlEngine(string dbFile, string scriptFile)
        {
            if (scriptFile != null && File.Exists(dbFile))
            {
                File.Delete(dbFile);
            }
            db = new SqliteConnection("Data Source=" + dbFile);
            db.Open();
            Run("CREATE TABLE IF NOT EXISTS standin_triggers (name TEXT, table_name TEXT, body TEXT)");
            Run("CREATE VIEW IF NOT EXISTS sysobjects AS SELECT name, 'U' AS type FROM sqlite_master " +
                "WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name <> 'standin_triggers' " +
                "UNION ALL SELECT name, 'TR' FROM standin_triggers");
            Run("CREATE VIEW IF NOT EXISTS INFORMATION_SCHEMA_KEY_COLUMN_USAGE AS SELECT m.name AS TABLE_NAME, " +
                "'PK_' || m.name AS CONSTRAINT_NAME, p.name AS COLUMN_NAME, p.pk AS ORDINAL_POSITION " +
                "FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0");
            Run("CREATE VIEW IF NOT EXISTS INFORMATION_SCHEMA_TABLE_CONSTRAINTS AS SELECT DISTINCT TABLE_NAME, " +
                "CONSTRAINT_NAME, 'PRIMARY KEY' AS CONSTRAINT_TYPE FROM INFORMATION_SCHEMA_KEY_COLUMN_USAGE");
            if (scriptFile != null)
            {
                foreach (string batch in Regex.Split(File.ReadAllText(scriptFile), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    Execute(batch, new Dictionary<string, object>());
                }
            }
        }

        public void Dispose()
        {
            lock (db)
            {
                db.Close();
            }
        }

        /// <summary>
        /// Runs a batch; one Result per statement (Columns set for a result set, else Count or -1).
        /// </summary>
        public List<Result> Execute(string batch, Dictionary<string, object> parameters)
        {
            List<Result> results = new List<Result>();
            // Every client's batches go one at a time through this one SQLite connection, so a
            // transaction begun by one session holds for all sessions. In SQL Server each session
            // has its own.
            lock (db)
            {
                foreach (string statement in Split(batch))
                {
                    results.Add(Statement(statement, parameters));
                }
            }
            return results;
        }

        private static List<string> Split(string batch)
        {
            List<string> statements = new List<string>();
            if (Regex.IsMatch(batch, @"^\s*CREATE\s+TRIGGER\b", Options))
            {
                statements.Add(batch);
                return statements;
            }
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '[')
                {
                    quote = ']';
                }
                else if (c == '-' && i + 1 < batch.Length && batch[i + 1] == '-')
                {
                    quote = '\n';
                }
                else if (c == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            statements.Add(current.ToString());
            return statements.Where(s => s.Trim() != "").ToList();
        }

        private Result Statement(string sql, Dictionary<string, object> parameters)
        {
            sql = Regex.Replace(sql, @"^(\s*--[^\n]*\n)+|\[dbo\]\.|\bdbo\.", "", Options);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.", "INFORMATION_SCHEMA_", Options);

            Match m = Regex.Match(sql, @"^\s*IF\s+EXISTS\s*\(", Options);
            if (m.Success)
            {
                int end = ClosingParenthesis(sql, m.Length);
                if (Statement(sql.Substring(m.Length, end - m.Length), parameters).Rows.Count == 0)
                {
                    return new Result();
                }
                return Statement(sql.Substring(end + 1), parameters);
            }

            m = Regex.Match(sql, @"^\s*CREATE\s+TRIGGER\s+\[?(\w+)\]?\s+ON\s+\[?(\w+)\]?", Options);
            if (m.Success)
            {
                if (Query("SELECT name FROM sysobjects WHERE name = @n", m.Groups[1].Value).Rows.Count > 0)
                {
                    throw new SqlError(2714, "There is already an object named '" + m.Groups[1].Value + "' in the database.");
                }
                if (Query("SELECT name FROM sysobjects WHERE name = @n AND type = 'U'", m.Groups[2].Value).Rows.Count == 0)
                {
                    throw new SqlError(8197, "The object '" + m.Groups[2].Value + "' does not exist or is invalid for this operation.");
                }
                Run("INSERT INTO standin_triggers (name, table_name, body) VALUES (@n, @t, @b)", m.Groups[1].Value, m.Groups[2].Value, sql);
                return new Result();
            }

            m = Regex.Match(sql, @"^\s*DROP\s+TRIGGER\s+\[?(\w+)\]?\s*$", Options);
            if (m.Success)
            {
                if (Run("DELETE FROM standin_triggers WHERE name = @n", m.Groups[1].Value) == 0)
                {
                    throw new SqlError(3701, "Cannot drop the trigger '" + m.Groups[1].Value + "', because it does not exist or you do not have permission.");
                }
                return new Result();
            }

            if (Regex.IsMatch(sql, @"^\s*CREATE\b", Options))
            {
                sql = Regex.Replace(sql, @"(\[\w+\]\s+)\[(\w+)\]", "$1$2");
                // The seed and step of IDENTITY are dropped, and the key is numbered as SQLite's
                // rowid, one past the largest. SQL Server starts at the seed and adds the step.
                sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", Options);
                sql = Regex.Replace(sql, @"\b(NON)?CLUSTERED\b|\bWITH\s*\([^)]*\)|\bON\s+\[PRIMARY\]", "", Options);
            }

            sql = DateLiterals(sql);

            SqliteCommand cmd = new SqliteCommand(sql, db);
            foreach (KeyValuePair<string, object> p in parameters)
            {
                object value = p.Value is DateTime ? ((DateTime)p.Value).ToString(DateFormat, CultureInfo.InvariantCulture) : p.Value;
                cmd.Parameters.AddWithValue(p.Key, value);
            }
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                Result result = new Result();
                if (reader.FieldCount == 0)
                {
                    if (Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", Options))
                    {
                        result.Count = reader.RecordsAffected;
                    }
                    return result;
                }
                result.Columns = new string[reader.FieldCount];
                result.Types = new Type[reader.FieldCount];
                result.Rows = Rows(reader);
                for (int c = 0; c < reader.FieldCount; c++)
                {
                    result.Columns[c] = reader.GetName(c);
                    object first = result.Rows.Select(r => r[c]).FirstOrDefault(v => !(v is DBNull));
                    // A column with no declared type, such as an expression, takes the type of its
                    // first non-null value, or string when every value is null. SQL Server types
                    // such a column from the query itself, whatever rows it gives.
                    result.Types[c] = reader.GetDataTypeName(c) != "" ? reader.GetFieldType(c) : first == null ? typeof(string) : first.GetType();
                }
                if (Regex.IsMatch(sql, @"\bUNION\b(?!\s+ALL\b)", Options))
                {
                    result.Rows = result.Rows.GroupBy(r => string.Join("\u0001", r.Select(Convert.ToString))).Select(g => g.First()).ToList();
                }
                return result;
            }
        }

        private static int ClosingParenthesis(string sql, int start)
        {
            int depth = 1;
            bool quoted = false;
            for (int i = start; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                {
                    quoted = !quoted;
                }
                else if (!quoted && sql[i] == '(')
                {
                    depth++;
                }
                else if (!quoted && sql[i] == ')' && --depth == 0)
                {
                    return i;
                }
            }
            throw new SqlError(102, "Incorrect syntax near '" + sql.Substring(start) + "'.");
        }

        private string DateLiterals(string sql)
        {
            if (!Regex.IsMatch(sql, @"(<|>|=)\s*'"))
            {
                return sql;
            }
            HashSet<string> dateColumns = new HashSet<string>(
                Query("SELECT DISTINCT p.name FROM sqlite_master m, pragma_table_info(m.name) p " +
                      "WHERE m.type = 'table' AND lower(p.type) LIKE '%date%'").Rows.Select(r => (string)r[0]),
                StringComparer.OrdinalIgnoreCase);
            return Regex.Replace(sql, @"\[?(\w+)\]?(\s*(?:>=|<=|<>|!=|=|<|>)\s*)'([^']*)'", lit =>
            {
                DateTime d;
                if (!dateColumns.Contains(lit.Groups[1].Value) || !(DateTime.TryParseExact(lit.Groups[3].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                    || DateTime.TryParse(lit.Groups[3].Value, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)))
                {
                    return lit.Value;
                }
                return lit.Groups[1].Value + lit.Groups[2].Value + "'" + d.ToString(DateFormat, CultureInfo.InvariantCulture) + "'";
            });
        }

        private Result Query(string sql, params object[] values)
        {
            using (SqliteDataReader reader = Command(sql, values).ExecuteReader())
            {
                return new Result { Rows = Rows(reader) };
            }
        }

        private static List<object[]> Rows(SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        private int Run(string sql, params object[] values)
        {
            return Command(sql, values).ExecuteNonQuery();
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand cmd = new SqliteCommand(sql, db);
            string[] names = { "@n", "@t", "@b" };
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue(names[i], values[i]);
            }
            return cmd;
        }
    }
}
