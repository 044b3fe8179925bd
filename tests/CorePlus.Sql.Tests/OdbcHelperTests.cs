/*
 * Runs the shared DbHelper jobs against an OdbcHelper on a throwaway SQLite file. Each test gets a
 * fresh temp path, builds a small Fruit table through Shop(), drives one group of helper calls,
 * and checks the results. Dispose deletes the file afterward. Tests that set the static
 * DbHelper.DefaultConnectionString reset it in a finally block. The xUnit collection keeps them
 * from running alongside other tests that share that static.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CorePlus.Sql;
using Xunit;

namespace CorePlus.Sql.Tests {
    /// <summary>
    /// The jobs of ../shared/JOBS.md that run on ODBC, through a DbHelper-typed
    /// OdbcHelper on a SQLite .db file through the SQLite3 ODBC Driver.
    /// </summary>
    [Collection("DefaultConnectionString")]
    public sealed class OdbcHelperTests : IDisposable {
        /// <summary>
        /// xUnit makes a new class instance for every test, so each test gets its own uniquely
        /// named database file. Dispose removes that file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(),
            "coreplus-" + Guid.NewGuid().ToString("N") + ".db");

        /// <summary>
        /// The file path serves as both the name and the database argument, so the helper picks the
        /// SQLite driver from the .db extension. Every call opens a new helper on the same file, so
        /// helpers see each other's committed writes.
        /// </summary>
        private DbHelper Helper() => new OdbcHelper(_file, null, null, _file);

        /// <summary>A helper on a file holding two fruits.</summary>
        private DbHelper Shop() {
            DbHelper db = Helper();
            // Fresh, Qty and Data are declared as BIT, SMALLINT and BLOB so the typed getters can
            // be checked against them. Qty comes back as a short.
            db.ExecuteNonQuery("CREATE TABLE Fruit(Id INTEGER PRIMARY KEY, " +
                "Name VARCHAR(50), Price DOUBLE, Sold DATETIME, Fresh BIT, " +
                "Qty SMALLINT, Data BLOB)");
            db.ExecuteNonQuery("INSERT INTO Fruit(Name, Price, Sold, Fresh, " +
                "Qty) VALUES('apple', 1.5, '2024-01-02 03:04:05', 1, 3)");
            // The pear row sets only Name, so Price, Sold, Fresh, Qty and Data stay NULL.
            // GettersGiveDefaultsOnNull relies on this row as Id 2.
            db.ExecuteNonQuery("INSERT INTO Fruit(Name) VALUES('pear')");
            return db;
        }

        public void Dispose() => File.Delete(_file);

        [Fact]
        public void ConnectionStringNamesDriverAndDatabaseFile() {
            DbHelper db = new OdbcHelper("shop.db", null, null, "shop.db");
            var cb = new OdbcConnectionStringBuilder(db.ConnectionString);
            Assert.Equal("{SQLite3 ODBC Driver}", cb.Driver);
            // The database path is stored fully qualified, resolved against the current directory.
            Assert.Equal(Path.GetFullPath("shop.db"), cb["Database"]);
            // A name without the .db extension, next to a database file that has one, is rejected.
            Assert.Throws<ArgumentException>(() =>
                new OdbcHelper("shop", null, null, "shop.db"));
            // The single-argument constructor still picks the SQLite driver for an upper-case
            // ".DB" name. So the extension check ignores case.
            cb = new OdbcConnectionStringBuilder(new OdbcHelper("SHOP.DB").ConnectionString);
            Assert.Equal(("{SQLite3 ODBC Driver}", Path.GetFullPath("SHOP.DB")),
                (cb.Driver, cb["Database"]));

            // A .csv file switches the driver. The two timeouts land crosswise: connTimeout 7
            // becomes Connection Lifetime and openTimeout 5 becomes Connect Timeout.
            db.SetConnectionString("a.csv", database: "a.csv",
                connTimeout: 7, openTimeout: 5);
            cb = new OdbcConnectionStringBuilder(db.ConnectionString);
            Assert.Equal("{microsoft text driver(*.txt; *.csv)}", cb.Driver);
            Assert.Equal("5", cb["Connect Timeout"]);
            Assert.Equal("7", cb["Connection Lifetime"]);

            // A value that already contains key=value pairs is taken as a full connection string
            // and stored unchanged.
            db.SetConnectionString("Driver={x};Database=y");
            Assert.Equal("Driver={x};Database=y", db.ConnectionString);
        }

        [Fact]
        public void ConfigSuppliesConnectionStrings() {
            DbHelper db = new OdbcHelper();
            // The named entry comes from the test project's configuration file. An unknown name
            // yields null rather than an exception.
            Assert.Equal("Driver={SQLite3 ODBC Driver};Database=shop.db",
                db.LoadConnectionString("Shop"));
            Assert.Null(db.LoadConnectionString("None"));
            // Index 0 is the machine-wide LocalSqlServer; the app's own follow.
            db.ConnectionString = "";
            Assert.Equal(db.LoadConnectionString("Shop"),
                db.LoadConnectionString(1));
            try {
                // The parameterless constructor falls back to the static default, so the finally
                // block must clear it. Otherwise later tests would inherit this connection string.
                DbHelper.DefaultConnectionString = db.ConnectionString;
                Assert.Equal(db.ConnectionString,
                    new OdbcHelper().ConnectionString);
            } finally { DbHelper.DefaultConnectionString = null; }
        }

        [Fact]
        public void ConnectsAndSharesConnectionCommandAndHelper() {
            DbHelper db = Shop();
            db.Close();
            Assert.True(db.IsClosed);
            db.Open();
            Assert.False(db.IsClosed);
            var command = (OdbcCommand)db.Command;
            // All three constructors reuse the existing connection rather than opening a new one.
            // Each one therefore counts the same two rows.
            DbHelper[] shared = { new OdbcHelper(command.Connection),
                new OdbcHelper(command), new OdbcHelper(db) };
            foreach (DbHelper other in shared) {
                Assert.Same(db.Connection, other.Connection);
                Assert.Equal(2L, Convert.ToInt64(
                    other.ExecuteScalar("SELECT COUNT(*) FROM Fruit")));
            }
            // A SqlHelper cannot be built on top of an ODBC helper; the mismatched provider raises
            // ArgumentException.
            Assert.Throws<ArgumentException>(() =>
                new SqlHelper(db));
            // "main" is the name SQLite gives the primary attached database, so switching to it
            // leaves the Fruit table reachable.
            db.ChangeDatabase("main");
            Assert.Equal(2, db.ExecuteCount("Fruit", null));
            db.Close();
            Assert.True(db.IsClosed);
        }

        [Fact]
        public void SetsTheCommand() {
            DbHelper db = Helper();
            // SetSql fills the placeholders the way string.Format does: {0} becomes Name and {1}
            // becomes Fruit.
            db.SetSql("SELECT {0} FROM {1}", "Name", "Fruit");
            Assert.Equal("SELECT Name FROM Fruit", db.CommandText);
            Assert.Equal(CommandType.Text, db.CommandType);
            // Assigning Procedure switches CommandType to StoredProcedure and sets the text that
            // Sql reports.
            db.Procedure = "Proc";
            Assert.Equal(CommandType.StoredProcedure, db.CommandType);
            Assert.Equal("Proc", db.Sql);
            db.CommandTimeout = 9;
            Assert.Equal(9, db.Command.CommandTimeout);
        }

        [Fact]
        public void ParametersBindAndAreRemoved() {
            DbHelper db = Shop();
            // ODBC binds "?" markers by position, not by name. The AddParameter calls below must
            // follow the column order Name, Price, Sold, Qty, Fresh, Data.
            db.Sql = "INSERT INTO Fruit(Name, Price, Sold, Qty, Fresh, Data) " +
                "VALUES(?, ?, ?, ?, ?, ?)";
            db.AddParameter("n", "plum", 10);
            // A null double? binds as DBNull, which is why Price reads back as null further down.
            db.AddParameter<double>("p", (double?)null);
            db.AddParameter("s", new DateTime(2024, 5, 6));
            // The enum is boxed as an object, and DayOfWeek.Friday has the value 5. That is the 5
            // GetShort(2) returns from the SMALLINT Qty column.
            db.AddParameter("q", (object)DayOfWeek.Friday);
            ((OdbcHelper)db).AddParameter("f", true, OdbcType.Bit);
            // hex() in the follow-up query turns these bytes 1, 2, 255 into "0102FF".
            db.AddParameter("d", new byte[] { 1, 2, 255 });
            Assert.Equal(1, db.ExecuteNonQuery());
            db.Sql = "SELECT Price, Sold, Qty, hex(Data) FROM Fruit WHERE Name = ?";
            db.AddParameters(new Dictionary<string, object> { ["n"] = "plum" });
            db.Execute();
            Assert.True(db.Read());
            Assert.Null(db.GetNullable<double>(0));
            Assert.Equal(new DateTime(2024, 5, 6), db.GetDateTime(1));
            Assert.Equal((short)5, db.GetShort(2));
            Assert.Equal("0102FF", db.GetString(3));

            // The earlier parameters are still attached at this point. Removing "a" by name and
            // then index 0, which is now "b", leaves "c" at the front.
            db.AddParameters(new IDataParameter[] { new OdbcParameter("a", 1),
                new OdbcParameter("b", 2) });
            db.AddParameter(new OdbcParameter("c", 3));
            db.RemoveParameter("a");
            db.RemoveParameter(0);
            Assert.Equal("c", ((IDataParameter)db.Parameters[0]).ParameterName);
            db.ClearParameters();
            Assert.Empty(db.Parameters);
        }

        [Fact]
        public void ReadsRowsWithTypedGetters() {
            DbHelper db = Shop();
            Assert.False(db.CanRead);
            // With no reader open, FieldCount reports -1 instead of throwing.
            Assert.Equal(-1, db.FieldCount);
            IDataReader reader = db.ExecuteReader(
                "SELECT Id, Name, Price, Sold, Fresh, Qty FROM Fruit ORDER BY Id");
            // ExecuteReader returns the same reader the helper keeps as DataReader. The positional
            // and named getters then read from that reader.
            Assert.Same(reader, db.DataReader);
            Assert.True(db.CanRead);
            Assert.Equal(6, db.FieldCount);
            Assert.True(db.Read());
            Assert.Equal(1, db.GetInt("Id"));
            Assert.Equal("apple", db.GetString("Name"));
            Assert.Equal(1.5, db.GetValue<double>("Price"));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), db.GetDateTime("Sold"));
            Assert.True(db.GetBool("Fresh"));
            Assert.True(db.GetBool(4));
            Assert.Equal((short)3, db.GetShort("Qty"));
            Assert.Equal(1.5, db.GetNullable<double>("Price"));
            Assert.Equal(new object[] { 1, "apple", 1.5,
                new DateTime(2024, 1, 2, 3, 4, 5), true, (short)3 }, db.GetArray());
            // The Name column holds text that does not yield an int, so TryGetValue returns the
            // given default 0.
            Assert.Equal(0, db.TryGetValue("Name", 0));
            Assert.Equal("apple", db.TryGetValue<string>(1));
            Assert.False(db.NextResult());
            db.CloseReader();
            Assert.False(db.CanRead);

            // CommandBehavior.SingleRow limits the reader to the first row, so a second Read
            // returns false even though the table has two rows.
            db.ExecuteReader("SELECT Name FROM Fruit", CommandBehavior.SingleRow);
            Assert.True(db.Read());
            Assert.False(db.Read());
        }

        [Fact]
        public void GettersGiveDefaultsOnNull() {
            DbHelper db = Shop();
            // Id 2 is the pear row: every column asked for except Id is NULL.
            db.Execute("SELECT Id, Price, Sold, Fresh, Qty FROM Fruit WHERE Id = 2");
            Assert.True(db.Read());
            // Column 1 is Price, which is NULL here, so the supplied default 7 is returned in
            // place of a value.
            Assert.Equal(7, db.GetInt(1, 7));
            Assert.Equal(7L, db.GetLong(1, 7));
            Assert.Equal((short)7, db.GetShort("Qty", 7));
            // Without a default, a NULL date reads as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, db.GetDateTime("Sold"));
            Assert.Equal(DateTime.MaxValue, db.GetDateTime(2, DateTime.MaxValue));
            Assert.True(db.GetBool("Fresh", true));
            Assert.Equal("none", db.GetString("Price", "none"));
            Assert.Null(db.GetValue(1));
            Assert.Equal(2.5, db.GetValue(1, 2.5));
            // For GetNullable a NULL still comes back as null; the 2.5 default does not replace
            // it.
            Assert.Null(db.GetNullable<double>(1, 2.5));
            Assert.Equal(2, db.GetNullable<int>("Id", 3));
            // Id is read as an int, so asking for a long yields the default 3 here. Without a
            // default, as on the next line, it yields null.
            Assert.Equal(3L, db.GetNullable<long>(0, 3));
            Assert.Null(db.GetNullable<long>("Id"));
        }

        [Fact]
        public void ScalarNonQueryCommitsAndCount() {
            DbHelper db = Shop();
            Assert.Equal("apple", db.ExecuteScalar("SELECT Name FROM Fruit WHERE Id = 1"));
            // ExecuteCommits reports whether any row was affected: Id 1 exists and returns true,
            // while Id 9 matches nothing and returns false.
            Assert.True(db.ExecuteCommits("UPDATE Fruit SET Qty = 4 WHERE Id = 1"));
            Assert.False(db.ExecuteCommits("UPDATE Fruit SET Qty = 4 WHERE Id = 9"));
            Assert.Equal(2, db.ExecuteNonQuery("UPDATE Fruit SET Price = 1"));
            Assert.Equal(2, db.ExecuteCount("Fruit", null));
            Assert.Equal(1, db.ExecuteCount("Fruit", "Qty = 4"));
        }

        [Fact]
        public void ResultsFillTablesAndSets() {
            DbHelper db = Shop();
            DataTable table = db.ExecuteTable("SELECT Id, Name FROM Fruit");
            Assert.Equal(2, table.Rows.Count);
            // Passing an existing table appends the rows rather than replacing them: 2 + 2 = 4.
            db.ExecuteTable("SELECT Id, Name FROM Fruit", table);
            Assert.Equal(4, table.Rows.Count);
            DataSet set = db.ExecuteDataSet("SELECT Name FROM Fruit", "Fruit");
            Assert.Equal("apple", set.Tables["Fruit"].Rows[0]["Name"]);
            db.ExecuteDataSet("SELECT Id FROM Fruit", set, "Ids");
            Assert.Equal(2, set.Tables["Ids"].Rows.Count);
        }

        [Fact]
        public void TryExecuteCommitsOrRollsBack() {
            DbHelper db = Shop();
            // A separate helper on the same file can update both rows through TryExecute.
            Assert.Equal(2, Helper().TryExecute("UPDATE Fruit SET Qty = 7"));
            // An open reader on db must not stop TryExecute from running its update on the same
            // helper.
            db.Execute("SELECT Id FROM Fruit");
            Assert.Equal(2, db.TryExecute("UPDATE Fruit SET Qty = 8"));
            // The second statement fails on a missing table, so TryExecute returns -1 and rolls
            // back the first. The count of rows with Qty other than 8 staying 0 proves Id 1 was
            // never set to 9.
            Assert.Equal(-1, db.TryExecute(
                "UPDATE Fruit SET Qty = 9 WHERE Id = 1; UPDATE Nothing SET A = 1"));
            Assert.Equal(0, db.ExecuteCount("Fruit", "Qty <> 8"));
        }

        [Fact]
        public void FillsThroughTheAdapter() {
            DbHelper db = Shop();
            db.Sql = "SELECT Id, Name FROM Fruit ORDER BY Id";
            var set = new DataSet();
            Assert.Equal(2, db.Fill(set));
            Assert.Equal(2, db.Fill(set, "Fruit"));
            Assert.Equal("pear", set.Tables["Fruit"].Rows[1]["Name"]);
            var table = new DataTable();
            Assert.Equal(2, db.Fill(table));
            var page = new DataTable();
            // Fill(start, max, table) skips one record and takes one, so the page holds only the
            // second row, pear.
            Assert.Equal(1, db.Fill(1, 1, page));
            Assert.Equal("pear", page.Rows[0]["Name"]);
        }

        [Fact]
        public void SavesChangesThroughTheCommandBuilder() {
            DbHelper db = Shop();
            db.Sql = "SELECT Id, Name, Qty FROM Fruit";
            DataTable table = db.ExecuteTable();
            table.Rows[0]["Name"] = "quince";
            table.Rows.Add(3, "fig", 1);
            // The command builder writes one modified row and one added row, so 2 rows are
            // affected.
            Assert.Equal(2, db.Update(table));

            db.Sql = "SELECT Id, Name, Qty FROM Fruit";
            var set = new DataSet();
            db.Fill(set);
            set.Tables[0].Rows[2].Delete();
            // "Table" is the default name Fill gives the first table in a DataSet, so this call
            // saves the one deleted row.
            Assert.Equal(1, db.Update(set, "Table"));
            set.Tables[0].Rows[1]["Qty"] = 6;
            Assert.Equal(1, db.Update(set));
            set.Tables[0].Rows[0]["Qty"] = 5;
            Assert.Equal(1, db.Update(new[] { set.Tables[0].Rows[0] }));

            // After the updates, DataSource returns the last DataTable that went through the
            // helper. Assigning an edited copy back writes its changes, which the COUNT then sees
            // along with the earlier Qty = 6.
            var source = (DataTable)db.DataSource;
            source.Rows[0]["Name"] = "lime";
            db.Sql = "SELECT Id, Name, Qty FROM Fruit";
            db.DataSource = source;
            Assert.Equal(2L, Convert.ToInt64(db.ExecuteScalar(
                "SELECT COUNT(*) FROM Fruit WHERE Name = 'lime' OR Qty = 6")));
            db.Sql = "SELECT Id, Name, Qty FROM Fruit";
            // Only data containers are accepted as DataSource: a string raises ArgumentException
            // and null raises ArgumentNullException.
            Assert.Throws<ArgumentException>(() => db.DataSource = "text");
            Assert.Throws<ArgumentNullException>(() => db.DataSource = null);
        }

        [Fact]
        public void StaticCallsRunOnAGivenConnection() {
            // Disposing the shop helper releases its connection once the table is created. The
            // bare OdbcConnection below then works on a committed file.
            Shop().Dispose();
            var connection = new OdbcConnection(Helper().ConnectionString);
            Assert.Equal(1, DbHelper.ExecuteNonQuery(connection,
                "UPDATE Fruit SET Qty = ? WHERE Id = ?", CommandType.Text,
                new OdbcParameter("q", 7), new OdbcParameter("i", 2)));
            // The static calls open the given connection themselves and close it again before
            // returning.
            Assert.Equal(ConnectionState.Closed, connection.State);
            Assert.Equal((short)7, DbHelper.ExecuteScalar(connection,
                "SELECT Qty FROM Fruit WHERE Id = 2", CommandType.Text));
            Assert.Equal(2, DbHelper.ExecuteTable(connection,
                "SELECT * FROM Fruit", CommandType.Text).Rows.Count);
            Assert.Equal("pear", DbHelper.ExecuteDataSet(connection,
                "SELECT Name FROM Fruit WHERE Id = 2", CommandType.Text,
                "Fruit").Tables["Fruit"].Rows[0][0]);
            using (IDataReader reader = DbHelper.ExecuteReader(connection,
                "SELECT Name FROM Fruit", CommandType.Text)) {
                Assert.True(reader.Read());
            }
            // Disposing the reader from the static ExecuteReader also closes the connection it
            // opened.
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void StaticCallsRunOnTheDefaultConnection() {
            Shop().Dispose();
            try {
                DbHelper.DefaultConnectionString = Helper().ConnectionString;
                Assert.Equal(1, OdbcHelper.ExecuteNonQuery(
                    "DELETE FROM Fruit WHERE Id = ?", new OdbcParameter("i", 2)));
                Assert.Equal("apple", OdbcHelper.ExecuteScalar(
                    "SELECT Name FROM Fruit"));
                Assert.Single(OdbcHelper.ExecuteTable("SELECT * FROM Fruit",
                    new OdbcParameter[0]).Rows);
                using (OdbcDataReader reader = OdbcHelper.ExecuteReader(
                    "SELECT Name FROM Fruit WHERE Id = ?", new OdbcParameter("i", 1)))
                    Assert.True(reader.Read());
                Assert.Equal("Fruit", OdbcHelper.ExecuteDataSet("SELECT * FROM Fruit",
                    CommandType.Text, "Fruit").Tables[0].TableName);
                Assert.Single(OdbcHelper.ExecuteDataSet("SELECT * FROM Fruit",
                    CommandType.Text, new OdbcParameter[0]).Tables[0].Rows);
            } finally { DbHelper.DefaultConnectionString = null; }
        }

        [Fact]
        public void CancelsAndReleases() {
            DbHelper db = Shop();
            db.Execute("SELECT * FROM Fruit");
            // Cancel only stops the command. The open reader still has to be closed separately,
            // which is what the IsClosed check confirms.
            db.Cancel();
            db.CloseReader();
            Assert.True(db.DataReader.IsClosed);
            IDbConnection connection = db.Connection;
            // Disposing the helper closes the shared connection, so the state read afterward
            // through the saved reference is Closed.
            db.Dispose();
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void DebuggerShowsStateAndHashFollowsConnection() {
            DbHelper db = Shop();
            var display = typeof(DbHelper)
                .GetCustomAttribute<DebuggerDisplayAttribute>().Value;
            // The DebuggerDisplay value names a private method in braces with call parentheses.
            // Trimming those characters leaves a name reflection can find and invoke.
            MethodInfo method = typeof(DbHelper).GetMethod(display.Trim('{', '}', '(', ')'),
                BindingFlags.Instance | BindingFlags.NonPublic);
            Func<string> show = () => (string)method.Invoke(db, null);

            db.Execute("SELECT Id, Name FROM Fruit ORDER BY Id");
            db.Read();
            // With a row loaded, the display starts with that row's values, then the command text,
            // joined by "&".
            Assert.Equal("Data=1, apple&CommandText=SELECT Id, Name FROM Fruit ORDER BY Id",
                show());
            db.CloseReader();
            Assert.StartsWith("CommandText=SELECT Id, Name FROM Fruit ORDER BY Id&" +
                "CommandType=Text", show());
            db.Close();
            db.CommandText = "";
            // Once the connection is closed and the command text empty, the display falls back to
            // the connection string and prints the text as "null".
            Assert.Equal("ConnectionString=" + db.ConnectionString +
                "&CommandText=null", show());
            // The helper's hash code is the hash of its connection string.
            Assert.Equal(db.ConnectionString.GetHashCode(), db.GetHashCode());
        }
    }
}
