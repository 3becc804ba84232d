// Stand-in for the framework's database access layer (Eco.Persistence.Connection): IDatabase, IQuery and
// IExecQuery over a plain ADO.NET connection. SQL text may name parameters as :name or @name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Eco.Persistence.Connection
{
    public interface IField
    {
        object Value { get; }
        int AsInt32 { get; }
        long AsInt64 { get; }
    }

    public interface IQueryBase
    {
        void AssignSqlText(string sql);
        IDataParameter ParamByName(string name);
    }

    public interface IParameterized
    {
        IDataParameter ParamByName(string name);
    }

    public interface IDataSet
    {
        IField FieldByName(string name);
        IField this[int index] { get; }
        int FieldCount { get; }
        bool Eof { get; }
        void Next();
        void Open();
        void Close();
    }

    public interface IQuery : IQueryBase, IDataSet, IParameterized
    {
        new IDataParameter ParamByName(string name);
    }

    public interface IExecQuery : IQueryBase, IParameterized
    {
        new IDataParameter ParamByName(string name);
        int ExecSql();
        int RowsAffected { get; }
    }

    public interface IDatabase
    {
        IQuery GetQuery();
        void ReleaseQuery(IQuery q);
        IExecQuery GetExecQuery();
        void ReleaseExecQuery(IExecQuery q);
        void Open();
        void Close();
        void StartTransaction();
        void Commit();
        void RollBack();
        bool InTransaction { get; }
        bool TableExists(string tableName);
    }

    public class Ado2IDatabaseImpl : IDatabase, IDisposable
    {
        private readonly DbConnection _connection;
        private DbTransaction _transaction;

        public Ado2IDatabaseImpl(DbConnection connection) { _connection = connection; }

        public DbConnection Connection => _connection;
        public int CommandTimeout { get; set; }
        public bool InTransaction => _transaction != null;

        public void Open()
        {
            if (_connection.State != ConnectionState.Open)
                _connection.Open();
        }

        public void Close()
        {
            if (_transaction != null) RollBack();
            _connection.Close();
        }

        public void StartTransaction()
        {
            Open();
            _transaction = _connection.BeginTransaction();
        }

        public void Commit()
        {
            _transaction?.Commit();
            _transaction = null;
        }

        public void RollBack()
        {
            _transaction?.Rollback();
            _transaction = null;
        }

        public void Dispose()
        {
            Close();
            _connection.Dispose();
        }

        /// <summary>The column names of a table, read from an empty select.</summary>
        public List<string> ColumnNames(string table)
        {
            using var cmd = CreateCommand("SELECT * FROM " + table + " WHERE 1=0", new Dictionary<string, DbParameter>());
            using var reader = cmd.ExecuteReader();
            var res = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++) res.Add(reader.GetName(i));
            return res;
        }

        public List<string> LastColumnNames(IQuery q) => ((AdoQuery)q).Names;

        public IQuery GetQuery() => new AdoQuery(this);
        public void ReleaseQuery(IQuery q) => (q as AdoQuery)?.Close();
        public IExecQuery GetExecQuery() => new AdoQuery(this);
        public void ReleaseExecQuery(IExecQuery q) { }

        public bool TableExists(string tableName)
        {
            Open();
            var schema = _connection.GetSchema("Tables");
            foreach (DataRow row in schema.Rows)
                if (string.Equals(row["TABLE_NAME"] as string, tableName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        internal DbCommand CreateCommand(string sql, Dictionary<string, DbParameter> parameters)
        {
            Open();
            var cmd = _connection.CreateCommand();
            cmd.Transaction = _transaction;
            if (CommandTimeout > 0) cmd.CommandTimeout = CommandTimeout;
            const string prefix = "@";
            cmd.CommandText = Regex.Replace(sql, @"(?<![:@\w]):(?=[A-Za-z_])|(?<![@\w])@(?=[A-Za-z_])", prefix);
            foreach (var kv in parameters)
            {
                if (!Regex.IsMatch(sql, @"[:@]" + Regex.Escape(kv.Key) + @"\b", RegexOptions.IgnoreCase))
                    continue;
                var p = cmd.CreateParameter();
                p.ParameterName = prefix + kv.Key;
                p.DbType = kv.Value.DbType;
                p.Value = kv.Value.Value ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        private class AdoParameter : DbParameter
        {
            public override DbType DbType { get; set; } = DbType.String;
            public override ParameterDirection Direction { get; set; }
            public override bool IsNullable { get; set; } = true;
            public override string ParameterName { get; set; }
            public override string SourceColumn { get; set; }
            public override object Value { get; set; }
            public override bool SourceColumnNullMapping { get; set; }
            public override int Size { get; set; }
            public override void ResetDbType() { DbType = DbType.String; }
        }

        private class AdoField : IField
        {
            public object Value { get; set; }
            public int AsInt32 => Value == null ? 0 : Convert.ToInt32(Value);
            public long AsInt64 => Value == null ? 0 : Convert.ToInt64(Value);
        }

        private class AdoQuery : IQuery, IExecQuery
        {
            private readonly Ado2IDatabaseImpl _db;
            private readonly Dictionary<string, DbParameter> _params = new Dictionary<string, DbParameter>(StringComparer.OrdinalIgnoreCase);
            private string _sql;
            private List<object[]> _rows;
            private string[] _names;
            private int _pos;

            public AdoQuery(Ado2IDatabaseImpl db) { _db = db; }

            public void AssignSqlText(string sql) { _sql = sql; _params.Clear(); }

            public IDataParameter ParamByName(string name)
            {
                if (!_params.TryGetValue(name, out var p))
                {
                    p = new AdoParameter { ParameterName = name };
                    _params[name] = p;
                }
                return p;
            }

            public int RowsAffected { get; private set; }

            public int ExecSql()
            {
                try
                {
                    using var cmd = _db.CreateCommand(_sql, _params);
                    RowsAffected = cmd.ExecuteNonQuery();
                    return RowsAffected;
                }
                catch (DbException e) { throw new Exception("Error executing query: " + e.Message + " SQL: " + _sql, e); }
            }

            public void Open()
            {
                try { Read(); }
                catch (DbException e) { throw new Exception("Error executing query: " + e.Message + " SQL: " + _sql, e); }
            }

            private void Read()
            {
                using var cmd = _db.CreateCommand(_sql, _params);
                using var reader = cmd.ExecuteReader();
                _names = new string[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++) _names[i] = reader.GetName(i);
                _rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    for (int i = 0; i < row.Length; i++) row[i] = AsDeclared(row[i], reader.GetDataTypeName(i));
                    _rows.Add(row);
                }
                _pos = 0;
            }

            /// <summary>A value as its column's declared type gives it, for providers that store dates, bits and guids as text or integers.
            /// An INTEGER value is an Int32 as far as it fits, and a computed text value (count(*), max(...)) that holds a time is a DateTime,
            /// as a server's INT and DATETIME columns give them.</summary>
            private static object AsDeclared(object value, string declared)
            {
                if (value is DBNull) return null;
                declared = (declared ?? "").ToLowerInvariant();
                if (value is string s && (declared.Contains("date") || declared.Contains("time") || declared == "text" && Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d"))
                    && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return d;
                if (value is long i && (declared == "integer" || declared.Trim('[', ']') == "int") && i >= int.MinValue && i <= int.MaxValue) return (int)i;
                if (value is long l && declared == "bit") return l != 0;
                if (value is string g && declared == "uniqueidentifier" && Guid.TryParse(g, out var guid)) return guid;
                return value;
            }

            public void Close() { _rows = null; }
            public bool Eof => _rows == null || _pos >= _rows.Count;
            public void Next() { _pos++; }
            public int FieldCount => _names?.Length ?? 0;
            public List<string> Names => _names.ToList();
            public IField this[int index] => new AdoField { Value = _rows[_pos][index] };

            public IField FieldByName(string name)
            {
                for (int i = 0; i < _names.Length; i++)
                    if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase))
                        return this[i];
                throw new IndexOutOfRangeException("No field " + name);
            }
        }
    }
}
