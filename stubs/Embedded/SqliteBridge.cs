// Replacement for the embedded database engines that cannot be had here (SQL Server Compact and VistaDB):
// a DbConnection that hands on to Microsoft.Data.Sqlite on the file named in the connection string, and
// rewrites the T-SQL forms the server's own SQL uses into SQLite's.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace EmbeddedDatabases
{
    public abstract class SqliteBridgeConnection : DbConnection
    {
        private readonly SqliteConnection _inner = new SqliteConnection();
        private string _connectionString = "";

        /// <summary>The file the connection string names in its Data Source part.</summary>
        public static string FileFromConnectionString(string connectionString)
        {
            var m = Regex.Match(connectionString ?? "", @"Data\s*Source\s*=\s*(?:'([^']*)'|""([^""]*)""|([^;]*))", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).Trim();
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value ?? "";
                // Only the Data Source part reaches SQLite. Any other setting in the connection
                // string, such as a password, is dropped, while SQL Server Compact applies it.
                _inner.ConnectionString = new SqliteConnectionStringBuilder { DataSource = FileFromConnectionString(value), Pooling = false, DefaultTimeout = 30 }.ToString();
            }
        }

        public SqliteConnection Inner => _inner;
        public override string Database => _inner.Database;
        public override string DataSource => _inner.DataSource;
        public override string ServerVersion => _inner.ServerVersion;
        public override ConnectionState State => _inner.State;
        public override void ChangeDatabase(string databaseName) => _inner.ChangeDatabase(databaseName);
        public override void Close() => _inner.Close();
        public override void Open() => _inner.Open();
        /// <summary>
        /// The isolation level asked for is ignored and SQLite's default transaction begins, where
        /// SQL Server Compact honours the level given.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _inner.BeginTransaction();
        protected override DbCommand CreateDbCommand() => new BridgeCommand(_inner.CreateCommand());
        public override DataTable GetSchema(string collectionName)
        {
            var t = new DataTable();
            t.Columns.Add("TABLE_NAME", typeof(string));
            using var cmd = _inner.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            using var r = cmd.ExecuteReader();
            while (r.Read()) t.Rows.Add(r.GetString(0));
            return t;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        private static readonly (Regex from, string to)[] Rewrites =
        {
            (new Regex(@"(\[?\w+\]?)\s+\[?(?:int|bigint)\]?\s+(?:NOT\s+NULL\s+)?IDENTITY\s*\(\s*1\s*,\s*1\s*\)(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY)?", RegexOptions.IgnoreCase), "$1 INTEGER PRIMARY KEY AUTOINCREMENT"),
            (new Regex(@"@@IDENTITY", RegexOptions.IgnoreCase), "last_insert_rowid()"),
            (new Regex(@"\bNONCLUSTERED\s+", RegexOptions.IgnoreCase), ""),
            (new Regex(@"\bINCLUDE\s*\([^)]*\)", RegexOptions.IgnoreCase), ""),
            (new Regex(@"\bdatalength\s*\(", RegexOptions.IgnoreCase), "length("),
            // T-SQL's avg of a bigint is a bigint; SQLite's avg is always real.
            (new Regex(@"\bavg\s*\(\s*cast\s*\(([^()]*)\s+as\s+bigint\s*\)\s*\)", RegexOptions.IgnoreCase), "cast(avg(cast($1 as bigint)) as bigint)"),
            (new Regex(@"^\s*DROP\s+INDEX\s+\[?\w+\]?\.(\[?\w+\]?)\s*$", RegexOptions.IgnoreCase), "DROP INDEX $1"),
            (new Regex(@"^\s*delete\s+(\w+)\s+from\s+(\S+)\s+\1\s*,(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline), "delete from $2 where rowid in (select $1.rowid from $2 $1,$3)"),
            // SQLite cannot add a foreign key to an existing table; the server's statements that do so are kept as no-ops.
            (new Regex(@"^\s*ALTER\s+TABLE\s+\S+\s+(?:WITH\s+CHECK\s+)?(?:ADD|CHECK)\s+CONSTRAINT\s*\[?\w+\]?\s*(?:FOREIGN\s+KEY.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline), "SELECT 0"),
        };

        /// <summary>Rewrites the T-SQL forms the server's SQL uses into SQLite.</summary>
        public static string Translate(string sql)
        {
            if (sql == null) return null;
            foreach (var (from, to) in Rewrites)
                sql = from.Replace(sql, to);
            return TranslateTop(sql);
        }

        private static readonly Regex Top = new Regex(@"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);

        /// <summary>T-SQL's "select top n ..." becomes "select ... LIMIT n", the limit closing the select's own parentheses or the statement.</summary>
        private static string TranslateTop(string sql)
        {
            Match m;
            while ((m = Top.Match(sql)).Success)
            {
                int depth = 0, end = sql.Length;
                for (int i = m.Index + m.Length; i < sql.Length; i++)
                {
                    if (sql[i] == '(') depth++;
                    else if (sql[i] == ')' && depth-- == 0) { end = i; break; }
                }
                sql = sql.Substring(0, m.Index) + "select " + sql.Substring(m.Index + m.Length, end - m.Index - m.Length) + " LIMIT " + m.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        private class BridgeCommand : DbCommand
        {
            private readonly SqliteCommand _cmd;
            public BridgeCommand(SqliteCommand cmd) { _cmd = cmd; }
            /// <summary>
            /// SQL Server Compact runs T-SQL as written; here every command text passes through
            /// Translate first, and a form that no rewrite matches reaches SQLite unchanged.
            /// </summary>
            public override string CommandText { get => _cmd.CommandText; set => _cmd.CommandText = Translate(value); }
            public override int CommandTimeout { get => _cmd.CommandTimeout; set => _cmd.CommandTimeout = value; }
            public override CommandType CommandType { get => _cmd.CommandType; set => _cmd.CommandType = value; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get => _cmd.UpdatedRowSource; set => _cmd.UpdatedRowSource = value; }
            /// <summary>
            /// Setting the connection does nothing here, so the command stays on the connection
            /// that created it; SQL Server Compact's command takes the connection it is given.
            /// </summary>
            protected override DbConnection DbConnection { get => _cmd.Connection; set { } }
            protected override DbParameterCollection DbParameterCollection => _cmd.Parameters;
            protected override DbTransaction DbTransaction { get => _cmd.Transaction; set => _cmd.Transaction = (SqliteTransaction)value; }
            public override void Cancel() => _cmd.Cancel();
            private static readonly Regex DropConstraint = new Regex(@"^\s*ALTER\s+TABLE\s+\[?\w+\]?\s+DROP\s+CONSTRAINT\s+\[?\w+\]?\s*$", RegexOptions.IgnoreCase);
            private static readonly Regex AddPrimaryKey = new Regex(@"^\s*ALTER\s+TABLE\s+\[?(\w+)\]?\s+ADD\s+(CONSTRAINT\s+\[?\w+\]?\s+PRIMARY\s+KEY\s*\([^)]*\))\s*$", RegexOptions.IgnoreCase);

            /// <summary>SQLite cannot change a table's primary key: dropping it is left to the ADD that follows,
            /// which makes the table anew with the new key and its rows.</summary>
            public override int ExecuteNonQuery()
            {
                // Every DROP CONSTRAINT, not only a primary key's, does nothing and reports 0
                // rows, where SQL Server Compact removes the named constraint.
                if (DropConstraint.IsMatch(_cmd.CommandText)) return 0;
                var key = AddPrimaryKey.Match(_cmd.CommandText);
                if (!key.Success) return _cmd.ExecuteNonQuery();
                var table = key.Groups[1].Value;
                SqliteCommand Command(string sql)
                {
                    var c = (SqliteCommand)_cmd.Connection.CreateCommand();
                    c.Transaction = _cmd.Transaction;
                    c.CommandText = sql;
                    return c;
                }
                string create;
                using (var read = Command("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name"))
                {
                    read.Parameters.AddWithValue("$name", table);
                    create = (string)read.ExecuteScalar();
                }
                create = Regex.Replace(create, @",\s*CONSTRAINT\s+\[?\w+\]?\s+PRIMARY\s+KEY\s*\([^)]*\)", "", RegexOptions.IgnoreCase);
                create = "CREATE TABLE " + table + "_rekeyed" + create.Substring(create.IndexOf('('), create.LastIndexOf(')') - create.IndexOf('(')) + ", " + key.Groups[2].Value + ")";
                foreach (var sql in new[] { create, "INSERT INTO " + table + "_rekeyed SELECT * FROM " + table, "DROP TABLE " + table, "ALTER TABLE " + table + "_rekeyed RENAME TO " + table })
                    using (var c = Command(sql))
                        c.ExecuteNonQuery();
                return 0;
            }
            public override object ExecuteScalar() => _cmd.ExecuteScalar();
            public override void Prepare() => _cmd.Prepare();
            protected override DbParameter CreateDbParameter() => _cmd.CreateParameter();
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => _cmd.ExecuteReader(behavior);
        }
    }
}

namespace System.Data.SqlServerCe
{
    /// <summary>Replacement for SQL Server Compact's connection, on a SQLite file.</summary>
    public class SqlCeConnection : EmbeddedDatabases.SqliteBridgeConnection { }

    /// <summary>Replacement for SQL Server Compact's engine: creates the database file.</summary>
    public class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;
        public SqlCeEngine(string connectionString) { _connectionString = connectionString; }

        public void CreateDatabase()
        {
            var file = EmbeddedDatabases.SqliteBridgeConnection.FileFromConnectionString(_connectionString);
            // SQL Server Compact reports an existing file with a SqlCeException; this stub throws
            // InvalidOperationException instead.
            if (System.IO.File.Exists(file)) throw new InvalidOperationException("The database file already exists: " + file);
            using var cn = new SqlCeConnection { ConnectionString = _connectionString };
            cn.Open();
            cn.Close();
        }

        public void Dispose() { }
    }
}

namespace VistaDB.Provider
{
    /// <summary>Replacement for VistaDB's connection, on a SQLite file.</summary>
    public class VistaDBConnection : EmbeddedDatabases.SqliteBridgeConnection
    {
        /// <summary>
        /// integrity_check only reports problems, and ExecuteNonQuery discards its result rows, so
        /// this neither repairs nor reports anything.
        /// </summary>
        public void RepairDatabase() => Exec("PRAGMA integrity_check");
        public void PackDatabase() => Exec("VACUUM");

        private void Exec(string sql)
        {
            var wasOpen = State == ConnectionState.Open;
            if (!wasOpen) Open();
            try
            {
                using var cmd = Inner.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (!wasOpen) Close();
            }
        }
    }
}
