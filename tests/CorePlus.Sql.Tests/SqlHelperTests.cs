/*
 * Runs the shared helper jobs against a local TDS server from Stubs.SqlServer, through a SqlHelper
 * held as a DbHelper. SqlServerFixture starts that server once for the test class and stops it
 * after clearing the client pools. Each test instance then names its own database, and Shop
 * creates and fills the Fruit table in it. The class shares the DefaultConnectionString collection
 * with the OLE DB tests because its static test sets that static and resets it in finally.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using CorePlus.Sql;
using Stubs.SqlServer;
using Xunit;

namespace CorePlus.Sql.Tests {
    /// <summary>
    /// Starts the SQL Server stand-in of stubs/SqlServer on a free loopback
    /// port, with its databases in a temporary folder.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable {
        public SqlServerFixture() {
            // Port 0 lets Start pick a free port and return it. The server takes the login that
            // the tests use and keeps its databases under Folder.
            _server = new TdsServer(0, Folder, "sa", "pw");
            // host,port is the SQL Server client form for a port other than the default.
            Server = "127.0.0.1," + _server.Start();
        }

        private readonly TdsServer _server;

        /// <summary>
        /// Property initializers run before the constructor body, so Folder is already set when the
        /// server receives it.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(),
            "coreplus-sql-" + Guid.NewGuid().ToString("N"));

        public string Server { get; }

        public void Dispose() {
            // Pooled client connections are released before the server stops.
            SqlConnection.ClearAllPools();
            _server.Dispose();
        }
    }

    /// <summary>
    /// The jobs of ../shared/JOBS.md that run on SQL, through a DbHelper-typed
    /// SqlHelper against the stand-in.
    /// </summary>
    [Collection("DefaultConnectionString")]
    public sealed class SqlHelperTests : IClassFixture<SqlServerFixture> {
        public SqlHelperTests(SqlServerFixture fixture) { _fixture = fixture; }

        private readonly SqlServerFixture _fixture;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test works in a database of its own
        /// name.
        /// </summary>
        private readonly string _database = "shop" + Guid.NewGuid().ToString("N");

        /// <summary>A helper on a new database holding two fruits.</summary>
        private DbHelper Shop() {
            DbHelper db = new SqlHelper(_fixture.Server, "sa", "pw", _database);
            // apple gets Qty 3 and Fresh 1, while pear gets only a name, so its Qty, Fresh and
            // Sold are null. No Id is given, and the tests expect ids 1 and 2.
            db.ExecuteNonQuery("CREATE TABLE Fruit(Id INTEGER PRIMARY KEY, " +
                "Name NVARCHAR(50), Qty SMALLINT, Fresh BIT, Sold DATETIME)");
            db.ExecuteNonQuery("INSERT INTO [Fruit](Name, Qty, Fresh) VALUES(" +
                "'apple', 3, 1); INSERT INTO Fruit(Name) VALUES('pear')");
            return db;
        }

        [Fact]
        public void ConnectsSharesAndChangesDatabase() {
            using (DbHelper db = Shop()) {
                Assert.Equal(_database, db.Connection.Database);
                // The command is taken so that a helper built from a SqlCommand can be shown to
                // share the connection, like one built from the connection or from the helper.
                var command = (SqlCommand)db.Command;
                foreach (DbHelper other in new DbHelper[] { new SqlHelper(command.Connection),
                    new SqlHelper(command), new SqlHelper(db) })
                    Assert.Same(db.Connection, other.Connection);
                // A SQL helper cannot seed an OLE DB helper.
                Assert.Throws<ArgumentException>(() => new OleDbHelper(db));
                db.ChangeDatabase("other");
                Assert.Equal("other", db.Connection.Database);
            }
            string file = Path.Combine(_fixture.Folder, "attached.mdf");
            // A database given as an .mdf path is attached, and its name is the file name without
            // the extension.
            using (DbHelper db = new SqlHelper(_fixture.Server, "sa", "pw", file)) {
                db.Open();
                Assert.Equal("attached", db.Connection.Database);
            }
            // A wrong password fails on Open with the error Number that the test pins.
            SqlException e = Assert.Throws<SqlException>(() =>
                new SqlHelper(_fixture.Server, "sa", "wrong", _database).Open());
            Assert.Equal(18456, e.Number);
        }

        [Fact]
        public void ParametersOfEveryKindRoundTrip() {
            DbHelper db = Shop();
            db.ExecuteNonQuery("CREATE TABLE Kinds(Id INTEGER PRIMARY KEY, L BIGINT, " +
                "D DECIMAL(10,2), F FLOAT, G UNIQUEIDENTIFIER, B VARBINARY(16), " +
                "V VARCHAR(20), T DATETIME2, E INT, N INT)");
            Guid guid = Guid.NewGuid();
            var when = new DateTime(2024, 5, 6, 7, 8, 9, 123);
            // SqlClient binds named @ parameters by name.
            db.Sql = "INSERT INTO Kinds(L, D, F, G, B, V, T, E, N) " +
                "VALUES(@L, @D, @F, @G, @B, @V, @T, @E, @N)";
            db.AddParameter("@L", 1L << 40);
            // The decimal is passed with size 5, and 12.34 reads back whole.
            db.AddParameter("@D", (object)12.34m, 5);
            db.AddParameter<double>("@F", 2.5);
            db.AddParameter("@G", guid);
            db.AddParameter("@B", new byte[] { 0, 1, 255 });
            ((SqlHelper)db).AddParameter("@V", "latin", SqlDbType.VarChar, 3);
            ((SqlHelper)db).AddParameter("@T", when, SqlDbType.DateTime2);
            // Friday is stored as 5 and read back with GetInt.
            db.AddParameter("@E", (object)DayOfWeek.Friday);
            // An empty nullable int goes in as NULL, and GetNullable returns null for it.
            db.AddParameter<int>("@N", (int?)null);
            Assert.Equal(1, db.ExecuteNonQuery());

            db.Execute("SELECT L, D, F, G, B, V, T, E, N FROM Kinds");
            Assert.True(db.Read());
            Assert.Equal(1L << 40, db.GetLong("L"));
            Assert.Equal(12.34m, db.GetValue<decimal>(1));
            Assert.Equal(2.5, db.GetValue<double>("F"));
            Assert.Equal(guid, db.GetValue<Guid>("G"));
            Assert.Equal(new byte[] { 0, 1, 255 }, db.GetValue("B"));
            // The VarChar parameter of size 3 cut latin to lat on the way in.
            Assert.Equal("lat", db.GetString("V"));
            // DATETIME2 with the DateTime2 type keeps the 123 milliseconds.
            Assert.Equal(when, db.GetDateTime("T"));
            Assert.Equal(5, db.GetInt("E"));
            Assert.Null(db.GetNullable<int>("N"));

            db.Sql = "SELECT Name FROM Fruit WHERE Name = @n";
            // For this null string the test expects ExecuteScalar to fail with SqlException Number
            // 8178.
            db.AddParameter<string>("@n", null);
            Assert.Equal(8178, Assert.Throws<SqlException>(() => db.ExecuteScalar()).Number);
        }

        [Fact]
        public void ReadsScalarsCountsAndTwoResultSets() {
            DbHelper db = Shop();
            db.Sql = "SELECT Id, Name, Qty, Fresh, Sold FROM Fruit ORDER BY Id";
            db.Execute();
            Assert.True(db.Read());
            Assert.Equal((1, "apple", (short)3, true), (db.GetInt(0), db.GetString(1),
                db.GetShort("Qty"), db.GetBool(3)));
            // Sold is null in every row, and GetDateTime gives DateTime.MinValue for it.
            Assert.Equal(DateTime.MinValue, db.GetDateTime(4));
            Assert.True(db.Read());
            // pear's Fresh is null and reads as false.
            Assert.False(db.GetBool("Fresh"));
            Assert.False(db.Read());

            Assert.Equal("pear", db.ExecuteScalar("SELECT Name FROM Fruit WHERE Id = 2"));
            Assert.Equal(2, db.ExecuteCount("Fruit", null));
            // Both rows update, so afterwards Qty = 1 counts 2.
            Assert.True(db.ExecuteCommits("UPDATE Fruit SET Qty = 1"));
            Assert.Equal(2, db.ExecuteCount("Fruit", "Qty = 1"));

            // The table names go to the result sets in order, Names for the first and Count for
            // the second.
            DataSet set = db.ExecuteDataSet("SELECT Name FROM Fruit; " +
                "SELECT COUNT(*) AS N FROM Fruit", "Names", "Count");
            Assert.Equal(2, set.Tables["Names"].Rows.Count);
            Assert.Equal(2, set.Tables["Count"].Rows[0]["N"]);
        }

        [Fact]
        public void TryExecuteCommitsOrRollsBack() {
            DbHelper db = Shop();
            db.Open();
            Assert.Equal(2, db.TryExecute("UPDATE Fruit SET Qty = 8"));
            // The first statement of the batch runs before the missing table fails it. Qty = 8
            // still counting 2 shows the whole batch rolled back.
            Assert.Equal(-1, db.TryExecute(
                "UPDATE Fruit SET Qty = 9 WHERE Id = 1; UPDATE Nothing SET A = 1"));
            Assert.Equal(2, db.ExecuteCount("Fruit", "Qty = 8"));
        }

        [Fact]
        public void CallsAStoredProcedure() {
            DbHelper db = Shop();
            db.ExecuteNonQuery("CREATE PROCEDURE FruitByQty @min int AS " +
                "SELECT Name FROM Fruit WHERE Qty >= @min");
            // Procedure names a stored procedure to run. @min 2 keeps apple, with Qty 3, and drops
            // pear, whose Qty is null.
            db.Procedure = "FruitByQty";
            db.AddParameter("@min", 2);
            Assert.Equal("apple", db.ExecuteTable().Rows[0]["Name"]);
            // Set again with no @min added, the call fails, so the test expects the earlier
            // parameter not to carry over.
            db.Procedure = "FruitByQty";
            Assert.Throws<SqlException>(() => db.ExecuteScalar());
        }

        [Fact]
        public void FillsAndSavesThroughTheCommandBuilder() {
            DbHelper db = Shop();
            db.Sql = "SELECT Id, Name, Qty FROM Fruit";
            var set = new DataSet();
            // Fill returns 2 rows. Update then writes one change, one delete and one insert, hence
            // 3.
            Assert.Equal(2, db.Fill(set));
            DataTable table = set.Tables[0];
            table.Rows[0]["Name"] = "quince";
            table.Rows[1].Delete();
            table.Rows.Add(7, "fig", 2);
            Assert.Equal(3, db.Update(set));
            Assert.Equal("fig,quince", string.Join(",", db.ExecuteScalar(
                "SELECT Name FROM Fruit WHERE Id = 7"), db.ExecuteScalar(
                "SELECT Name FROM Fruit WHERE Id = 1")));
            // Ids 1 and 7 remain.
            Assert.Equal(2, db.ExecuteCount("Fruit", null));
        }

        [Fact]
        public void GeneratedSqlRuns() {
            DbHelper db = Shop();
            db.CreateInsertCommand("Fruit", "Name, [Qty]");
            // The parameters are added out of column order. SqlClient binds them by name, unlike
            // the positional ? of OLE DB.
            db.AddParameter("@Qty", 5);
            db.AddParameter("@Name", "plum");
            Assert.Equal(1, db.ExecuteNonQuery());
            db.CreateUpdateCommand("Fruit", "Qty", "Name = 'plum'");
            db.AddParameter("@Qty", 6);
            Assert.Equal(1, db.ExecuteNonQuery());
            // Page 3 of size 1 by Id is the third row, plum, now with Qty 6.
            db.CreateSelectCommand("Fruit", 1, 3, "Id", "Name, Qty", null, "Id");
            Assert.Equal((short)6, db.ExecuteTable().Rows[0]["Qty"]);
            // This removes pear and plum, 2 rows.
            db.CreateDeleteCommand("Fruit", "Id > 1");
            Assert.Equal(2, db.ExecuteNonQuery());
        }

        [Fact]
        public void StaticCallsRunOnTheDefaultConnection() {
            Shop().Dispose();
            try {
                // With a single pooled connection and a 2 second connect timeout, any connection
                // left open by a failing call surfaces as a timeout on the next call.
                DbHelper.DefaultConnectionString = new SqlHelper(_fixture.Server, "sa",
                    "pw", _database).ConnectionString + ";Max Pool Size=1;Connect Timeout=2";
                // Sets @q to 4 on pear, which reads back as a short from SMALLINT.
                Assert.Equal(1, SqlHelper.ExecuteNonQuery("UPDATE Fruit SET Qty = @q " +
                    "WHERE Id = 2", new SqlParameter("@q", 4)));
                Assert.Equal((short)4, SqlHelper.ExecuteScalar("SELECT Qty FROM Fruit WHERE Id = 2"));
                Assert.Equal(2, SqlHelper.ExecuteTable("SELECT * FROM Fruit",
                    new SqlParameter[0]).Rows.Count);
                using (SqlDataReader reader = SqlHelper.ExecuteReader("SELECT Name FROM Fruit"))
                    Assert.True(reader.Read());
                // A value the declared type refuses fails before any reader owns the
                // connection; the one connection of the pool must come back all the same.
                Func<SqlParameter> wrong = () => new SqlParameter("@i", SqlDbType.Int) { Value = "one" };
                Assert.Throws<FormatException>(() => SqlHelper.ExecuteReader(
                    "SELECT Name FROM Fruit WHERE Id = @i", wrong()));
                // The caller owns this connection and passes it closed. After the failure it must
                // be closed again.
                var connection = new SqlConnection(DbHelper.DefaultConnectionString);
                Assert.Throws<FormatException>(() => DbHelper.ExecuteReader(connection,
                    "SELECT Name FROM Fruit WHERE Id = @i", CommandType.Text, wrong()));
                Assert.Equal(ConnectionState.Closed, connection.State);
                // Two statements give two tables, named A and B.
                Assert.Equal(2, SqlHelper.ExecuteDataSet("SELECT 1; SELECT 2",
                    CommandType.Text, "A", "B").Tables.Count);
                Assert.Single(SqlHelper.ExecuteDataSet("SELECT * FROM Fruit WHERE Id = @i",
                    CommandType.Text, new SqlParameter("@i", 1)).Tables[0].Rows);
            } finally { DbHelper.DefaultConnectionString = null; }
        }
    }
}
