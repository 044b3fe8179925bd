// Part of the SQL Server stand-in (see Program.cs): runs T-SQL statements on
// the SQLite file of the session's database and hands back their results.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer {
    /// <summary>
    /// The kinds of TDS column that the stand-in sends.
    /// </summary>
    internal enum Kind { Int, Bit, Float, Decimal, DateTime, DateTime2, Guid, NVarChar, VarBinary }

    /// <summary>
    /// A column of a result set.
    /// </summary>
    internal sealed class Column {
        public string Name, BaseTable, BaseColumn;
        public Kind Kind;
        /// <summary>Bytes of an Int or Float; characters or bytes of a string
        /// or binary column, -1 for max.</summary>
        public int Size;
        public byte Scale;
        public bool IsKey;
    }

    /// <summary>
    /// What one statement gave: a result set, a count, or a new database.
    /// </summary>
    internal sealed class Result {
        public List<Column> Columns;
        public List<object[]> Rows;
        public int Count = -1;
        public ushort Command;
        public bool ChangedDatabase;
    }

    /// <summary>
    /// An error that SQL Server would report, with its number.
    /// </summary>
    internal sealed class SqlError : Exception {
        public SqlError(int number, string message) : base(message) { Number = number; }
        public int Number { get; }
    }

    /// <summary>
    /// The database of one session, kept as an SQLite file.
    /// </summary>
    internal sealed class Database : IDisposable {

        #region Constructors

        public Database(string folder) { _folder = folder; }

        #endregion

        #region Fields

        private static readonly Regex _procedure = new Regex(
            @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w\[\].]+)\s*\(?(.*?)\)?\s+AS\s+(.+)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex _parameter = new Regex(@"@\w+");

        private static readonly Regex _options = new Regex(
            @"\bSET\s+(FMTONLY|NO_BROWSETABLE)\b", RegexOptions.IgnoreCase);

        private readonly string _folder;

        private SqliteConnection _connection;

        private SqliteTransaction _transaction;

        #endregion

        #region Properties

        public string Name { get; private set; }

        public bool InTransaction => _transaction != null;

        /// <summary>SET FMTONLY: result sets give their columns only.</summary>
        public bool FormatOnly { get; private set; }

        /// <summary>SET NO_BROWSETABLE: result sets name their base tables.</summary>
        public bool BrowseTable { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Opens the database <paramref name="name"/> of the folder, or the
        /// file <paramref name="file"/> where one is given.
        /// </summary>
        public void Open(string name, string file = null) {
            // Opening another database rolls back any open transaction here, whereas in SQL Server
            // a USE inside a transaction leaves that transaction open.
            Rollback();
            _connection?.Dispose();
            Name = file == null ? name : Path.GetFileNameWithoutExtension(file);
            // Microsoft.Data.Sqlite opens with ReadWriteCreate by default, so a database name with
            // no file gives a new empty database rather than the error SQL Server reports.
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = file ?? Path.Combine(_folder, name + ".db"),
                Pooling = false }.ConnectionString);
            _connection.Open();
            FormatOnly = BrowseTable = false;
        }

        public void Begin() {
            // A second BEGIN is ignored here, and the next commit or rollback ends the whole
            // transaction; SQL Server counts nested BEGINs in @@TRANCOUNT and commits only when
            // that count returns to zero.
            if (_transaction == null) _transaction = _connection.BeginTransaction();
        }

        public void Commit() {
            _transaction?.Commit();
            _transaction = null;
        }

        public void Rollback() {
            _transaction?.Rollback();
            _transaction = null;
        }

        public void Dispose() {
            Rollback();
            _connection?.Dispose();
        }

        /// <summary>
        /// Runs a batch, statement by statement.
        /// </summary>
        public IEnumerable<Result> Run(string batch,
            IDictionary<string, object> parameters) {
            Match create = _procedure.Match(batch);
            if (create.Success) {
                // INSERT OR REPLACE silently replaces a procedure of the same name, while SQL
                // Server rejects a second CREATE PROCEDURE of an existing name; SQL Server also
                // parses the body at creation, but here the body is kept as text and only runs
                // when called.
                yield return _execute("INSERT OR REPLACE INTO __procedures " +
                    "VALUES(@name, @parameters, @body)", new Dictionary<string, object> {
                        ["@name"] = _procedureName(create.Groups[1].Value),
                        ["@parameters"] = create.Groups[2].Value,
                        ["@body"] = create.Groups[3].Value }, true);
                yield break;
            }
            foreach (string statement in _split(_options.Replace(batch, ";$0")))
                yield return _execute(statement, parameters, false);
        }

        /// <summary>
        /// Runs a procedure made by CREATE PROCEDURE, its parameters bound by
        /// name.
        /// </summary>
        public IEnumerable<Result> RunProcedure(string name,
            IDictionary<string, object> parameters) {
            name = _procedureName(name);
            string declared = null, body = null;
            using (SqliteCommand command = _command("SELECT parameters, body " +
                "FROM __procedures WHERE name = @name COLLATE NOCASE")) {
                command.Parameters.AddWithValue("@name", name);
                try {
                    using (SqliteDataReader reader = command.ExecuteReader())
                        if (reader.Read()) {
                            declared = reader.GetString(0);
                            body = reader.GetString(1);
                        }
                } catch (SqliteException) { }
            }
            if (body == null)
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            foreach (string p in Declared(declared))
                if (!parameters.ContainsKey(p) && !Regex.IsMatch(declared,
                    Regex.Escape(p) + @"\s+[\w(), ]*?=", RegexOptions.IgnoreCase))
                    throw new SqlError(201, "Procedure or function '" + name +
                        "' expects parameter '" + p + "', which was not supplied.");
            return Run(body, parameters);
        }

        /// <summary>
        /// Gets the parameter names of a declaration such as "@a int, @b
        /// nvarchar(10)".
        /// </summary>
        public static IEnumerable<string> Declared(string declaration) {
            foreach (Match m in _parameter.Matches(declaration ?? ""))
                yield return m.Value;
        }

        private static string _procedureName(string name) {
            name = name.Replace("[", "").Replace("]", "");
            return name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(4) : name;
        }

        private SqliteCommand _command(string text) {
            SqliteCommand command = _connection.CreateCommand();
            command.Transaction = _transaction;
            command.CommandText = text;
            return command;
        }

        /// <summary>
        /// Runs one statement.
        /// </summary>
        private Result _execute(string statement, IDictionary<string, object> parameters,
            bool procedures) {
            string text = Stubs.SelectTop.ToLimit(statement.Trim());
            string[] words = text.Split((char[])null, 3,
                StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length == 0 ? "" : words[0].ToUpperInvariant();
            // Any other three-word SET, such as SET ANSI_NULLS ON or SET @x = 1, is accepted and
            // has no effect here, where SQL Server would apply it.
            if (verb == "SET" && words.Length == 3) {
                bool on = words[2].Trim().Equals("ON", StringComparison.OrdinalIgnoreCase);
                switch (words[1].ToUpperInvariant()) {
                    case "FMTONLY": FormatOnly = on; break;
                    case "NO_BROWSETABLE": BrowseTable = on; break;
                }
                return new Result();
            }
            if (verb == "USE" && words.Length == 2) {
                Open(words[1].Trim('[', ']'));
                return new Result { ChangedDatabase = true };
            }
            if (FormatOnly && verb != "SELECT") return new Result();
            if (procedures)
                using (SqliteCommand create = _command("CREATE TABLE IF NOT EXISTS " +
                    "__procedures(name TEXT PRIMARY KEY COLLATE NOCASE, " +
                    "parameters TEXT, body TEXT)"))
                    create.ExecuteNonQuery();

            using (SqliteCommand command = _command(text)) {
                if (parameters != null)
                    foreach (KeyValuePair<string, object> p in parameters)
                        if (Regex.IsMatch(text, Regex.Escape(p.Key) + @"\b",
                            RegexOptions.IgnoreCase))
                            command.Parameters.AddWithValue(p.Key, _stored(p.Value));
                try {
                    using (SqliteDataReader reader = command.ExecuteReader()) {
                        if (reader.FieldCount == 0) {
                            ushort done = (ushort)(verb == "INSERT" ? 0xC3 :
                                verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0);
                            return new Result { Command = done,
                                Count = done == 0 ? -1 : reader.RecordsAffected };
                        }
                        return _resultSet(reader);
                    }
                } catch (SqliteException e) {
                    Match name = Regex.Match(e.Message, "no such table: (\\S+)");
                    // Only a missing table gets SQL Server's number; every other SQLite error
                    // becomes 50000 with SQLite's message, instead of the number and text SQL
                    // Server would give.
                    throw name.Success ? new SqlError(208, "Invalid object name '" +
                        name.Groups[1].Value + "'.") : new SqlError(50000, e.Message);
                }
            }
        }

        /// <summary>
        /// Reads a result set, with the TDS kinds of its columns.
        /// </summary>
        private Result _resultSet(SqliteDataReader reader) {
            var result = new Result { Columns = new List<Column>(),
                Rows = new List<object[]>(), Command = 0xC1 };
            DataTable schema = reader.GetSchemaTable();
            while (reader.Read() && !FormatOnly) {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                result.Rows.Add(row);
            }
            result.Count = result.Rows.Count;
            for (int i = 0; i < reader.FieldCount; i++) {
                DataRow info = schema.Rows[i];
                var column = new Column { Name = reader.GetName(i),
                    BaseTable = info["BaseTableName"] as string,
                    BaseColumn = info["BaseColumnName"] as string,
                    IsKey = info["IsKey"] is true };
                if (string.IsNullOrEmpty(column.BaseColumn)) {
                    column.BaseTable = column.BaseColumn = null;
                    _infer(column, result.Rows, i);
                } else _declare(column, _declaredType(column.BaseTable, column.BaseColumn));
                result.Columns.Add(column);
            }
            return result;
        }

        /// <summary>
        /// Gets the type a table's column was declared with, size and scale
        /// included.
        /// </summary>
        private string _declaredType(string table, string column) {
            using (SqliteCommand command = _command("SELECT type FROM " +
                "pragma_table_info(@table) WHERE name = @column COLLATE NOCASE")) {
                command.Parameters.AddWithValue("@table", table);
                command.Parameters.AddWithValue("@column", column);
                return command.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Takes the kind of a table column from its declared type.
        /// </summary>
        private static void _declare(Column column, string declared) {
            Match m = Regex.Match(declared ?? "", @"^\s*([a-z0-9 ]*?)\s*(?:\((\w+)(?:\s*,\s*(\d+))?\))?\s*$",
                RegexOptions.IgnoreCase);
            string type = m.Groups[1].Value.ToLowerInvariant();
            int size = int.TryParse(m.Groups[2].Value, out int n) ? n : -1;
            switch (type) {
                case "int": case "integer": column.Kind = Kind.Int; column.Size = 4; break;
                case "bigint": column.Kind = Kind.Int; column.Size = 8; break;
                case "smallint": column.Kind = Kind.Int; column.Size = 2; break;
                case "tinyint": column.Kind = Kind.Int; column.Size = 1; break;
                case "bit": column.Kind = Kind.Bit; column.Size = 1; break;
                case "float": case "double": column.Kind = Kind.Float; column.Size = 8; break;
                case "real": column.Kind = Kind.Float; column.Size = 4; break;
                case "decimal": case "numeric":
                    column.Kind = Kind.Decimal;
                    column.Scale = (byte)(int.TryParse(m.Groups[3].Value, out int s) ? s : 0);
                    break;
                // A date column is reported as datetime here, while SQL Server has a separate date
                // type.
                case "datetime": case "smalldatetime": case "date":
                    column.Kind = Kind.DateTime; break;
                case "datetime2": column.Kind = Kind.DateTime2; break;
                case "uniqueidentifier": column.Kind = Kind.Guid; break;
                case "varbinary": case "binary": case "blob": case "image":
                    column.Kind = Kind.VarBinary;
                    column.Size = size > 0 && size <= 8000 ? size : -1;
                    break;
                default:
                    column.Kind = Kind.NVarChar;
                    column.Size = size > 0 && size <= 4000 ? size : -1;
                    break;
            }
        }

        /// <summary>
        /// Takes the kind of an expression column from its values: whole
        /// numbers as int where they fit (COUNT(*) is an int).
        /// </summary>
        private static void _infer(Column column, List<object[]> rows, int i) {
            object sample = rows.Find(r => !(r[i] is DBNull))?[i];
            bool wide = rows.Exists(r => r[i] is long l && (l > int.MaxValue || l < int.MinValue));
            // An expression column's type comes from its values, so one with only nulls, or with
            // no rows, is reported as int; SQL Server types it from the expression itself.
            if (sample is long || sample == null)
                _declare(column, wide ? "bigint" : "int");
            else _declare(column, sample is double ? "float" :
                sample is byte[] ? "blob" : "nvarchar");
        }

        /// <summary>
        /// Gets a parameter's value as it is kept in SQLite.
        /// </summary>
        private static object _stored(object value) {
            switch (value) {
                case null: return DBNull.Value;
                case DateTime date:
                    return date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
                case bool flag: return flag ? 1L : 0L;
                // Decimals are kept as double, so digits beyond a double's precision are lost,
                // unlike SQL Server's exact decimal.
                case decimal number: return (double)number;
                case Guid guid: return guid.ToString().ToUpperInvariant();
                default: return value;
            }
        }

        /// <summary>
        /// Splits a batch at the semicolons outside strings, names and
        /// parentheses.
        /// </summary>
        private static List<string> _split(string batch) {
            var statements = new List<string>();
            int start = 0, depth = 0;
            for (int i = 0; i <= batch.Length; i++) {
                char c = i < batch.Length ? batch[i] : ';';
                if (c == '\'' || c == '"' || c == '[') {
                    int close = batch.IndexOf(c == '[' ? ']' : c, i + 1);
                    i = close < 0 ? batch.Length - 1 : close;
                } else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ';' && depth <= 0) {
                    if (batch.Substring(start, i - start).Trim().Length > 0)
                        statements.Add(batch.Substring(start, i - start));
                    start = i + 1;
                }
            }
            return statements;
        }

        #endregion
    }
}
