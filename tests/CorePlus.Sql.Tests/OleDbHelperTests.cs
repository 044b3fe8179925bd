/*
 * Runs the shared helper jobs against an Access .mdb file through an OleDbHelper held as a
 * DbHelper. Each test instance gets its own temporary file name, Shop creates and fills the Orders
 * table in that file, and Dispose deletes it along with the second file that ChangeDatabase
 * creates. The class sits in the DefaultConnectionString collection, so xUnit runs it apart from
 * the other tests of that collection while the static test sets and clears
 * DbHelper.DefaultConnectionString.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using CorePlus.Sql;
using Xunit;

namespace CorePlus.Sql.Tests {
    /// <summary>
    /// The jobs of ../shared/JOBS.md that run on OLE DB, through a DbHelper-typed
    /// OleDbHelper on an .mdb file (off Windows, the stand-in of stubs/OleDb).
    /// </summary>
    [Collection("DefaultConnectionString")]
    public sealed class OleDbHelperTests : IDisposable {
        /// <summary>
        /// A new Guid for each instance keeps the files of separate tests apart, since xUnit builds
        /// a fresh instance for every test.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(),
            "coreplus-" + Guid.NewGuid().ToString("N") + ".mdb");

        /// <summary>A helper on a file holding three orders.</summary>
        private DbHelper Shop() {
            DbHelper db = new OleDbHelper(_file);
            // Qty has a default of 2 and no insert sets it, which is the value the reading test
            // checks with GetShort.
            db.ExecuteNonQuery("CREATE TABLE Orders(Id INTEGER PRIMARY KEY, " +
                "Item VARCHAR(50), Placed DATETIME, Paid BIT, Day INTEGER, " +
                "Qty SMALLINT DEFAULT 2)");
            string[] items = { "tea", "jam", "oat" };
            // Day runs from 1 to 3, so the orders are placed on March 1, 2 and 3 at 12:30. Id is
            // left out of the insert, and the tests expect ids 1, 2 and 3 in that order.
            for (var day = 1; day <= items.Length; day++) {
                string item = items[day - 1];
                db.Sql = "INSERT INTO Orders(Item, Placed, Paid, Day) VALUES(?, ?, ?, ?)";
                db.AddParameter("Item", item);
                db.AddParameter("Placed", new DateTime(2024, 3, day, 12, 30, 0));
                db.AddParameter("Paid", item != "jam");
                // The enum is boxed as object, and the reading test gets it back as the int 1.
                db.AddParameter("Day", (object)DayOfWeek.Monday);
                db.ExecuteNonQuery();
            }
            return db;
        }

        public void Dispose() {
            // File.Delete does nothing for a missing file, so tests that never call ChangeDatabase
            // still dispose without an error.
            File.Delete(_file);
            File.Delete(_file + ".2");
        }

        [Fact]
        public void ConnectionStringsFollowTheExtension() {
            // With a null user and a password, an .mdb puts the password under the Jet database
            // password key and writes no uid.
            DbHelper db = new OleDbHelper("a.mdb", null, "secret");
            var cb = new OleDbConnectionStringBuilder(db.ConnectionString);
            Assert.Equal("Microsoft.Jet.OLEDB.4.0", cb.Provider);
            Assert.Equal(Path.GetFullPath("a.mdb"), cb.DataSource);
            Assert.Equal("secret", cb["Jet OLEDB:Database Password"]);
            Assert.False(cb.ContainsKey("uid"));

            cb = new OleDbConnectionStringBuilder(
                new OleDbHelper("a.xls", "me", "pw").ConnectionString);
            Assert.Equal(("Microsoft.Jet.OLEDB.4.0", "Excel 8.0;HDR=Yes;IMEX=3", "me", "pw"),
                (cb.Provider, cb["Extended Properties"], cb["uid"], cb["pwd"]));
            Assert.False(cb.ContainsKey("Jet OLEDB:Database Password"));
            // An upper-case extension yields the same provider and Excel properties, so the
            // extension match ignores case.
            cb = new OleDbConnectionStringBuilder(new OleDbHelper("A.XLS").ConnectionString);
            Assert.Equal(("Microsoft.Jet.OLEDB.4.0", "Excel 8.0;HDR=Yes;IMEX=3"),
                (cb.Provider, cb["Extended Properties"]));

            // An .accdb moves to the ACE provider, and with no password given no Jet password key
            // is written.
            cb = new OleDbConnectionStringBuilder(
                new OleDbHelper("a.accdb").ConnectionString);
            Assert.Equal("Microsoft.ACE.OLEDB.12.0", cb.Provider);
            Assert.False(cb.ContainsKey("Jet OLEDB:Database Password"));

            db = new OleDbHelper("a.xlsx");
            // openTimeout lands in Connect Timeout and connTimeout lands in Connection Lifetime.
            db.SetConnectionString("a.xlsx", openTimeout: 5, connTimeout: 7);
            cb = new OleDbConnectionStringBuilder(db.ConnectionString);
            Assert.Equal(("Microsoft.ACE.OLEDB.12.0", "Excel 12.0 Xml;HDR=YES;IMEX=3", "5", "7"),
                (cb.Provider, cb["Extended Properties"], cb["Connect Timeout"],
                 cb["Connection Lifetime"]));
        }

        [Fact]
        public void SharesTheConnectionAndReadsDatesAndEnums() {
            using (DbHelper db = Shop()) {
                // A connection can be shared by passing it or by passing the helper. A helper of
                // another provider is refused with an ArgumentException.
                var shared = new OleDbHelper((OleDbConnection)db.Connection);
                Assert.Same(db.Connection, new OleDbHelper(db).Connection);
                Assert.Throws<ArgumentException>(() => new OdbcHelper(db));

                // Placed before March 2 with Day equal to Monday leaves only tea, placed March 1.
                // So the first Read succeeds and the second returns false.
                shared.Sql = "SELECT Id, Item, Placed, Paid, Day, Qty FROM Orders " +
                    "WHERE Placed < ? AND Day = ? ORDER BY Id";
                shared.AddParameter("Placed", new DateTime(2024, 3, 2));
                shared.AddParameter("Day", (object)DayOfWeek.Monday);
                shared.Execute();
                Assert.True(shared.Read());
                Assert.Equal(1, shared.GetInt("Id"));
                Assert.Equal("tea", shared.GetString(1));
                Assert.Equal(new DateTime(2024, 3, 1, 12, 30, 0), shared.GetDateTime("Placed"));
                Assert.True(shared.GetBool("Paid"));
                Assert.Equal((int)DayOfWeek.Monday, shared.GetValue<int>("Day"));
                Assert.Equal((short)2, shared.GetShort("Qty"));
                Assert.False(shared.Read());
                // tea and oat are paid and jam matches by name, so all 3 rows are counted.
                Assert.Equal(3, db.ExecuteCount("Orders", "Paid = 1 OR Item = 'jam'"));
                // Here ChangeDatabase takes a file path, and the CREATE TABLE after it goes to the
                // new file, which must then exist.
                db.ChangeDatabase(_file + ".2");
                db.ExecuteNonQuery("CREATE TABLE Other(A INTEGER)");
                Assert.True(File.Exists(_file + ".2"));
            }
        }

        [Fact]
        public void TryExecuteCommitsOrRollsBack() {
            DbHelper db = Shop();
            db.Open();
            // All 3 rows update and commit. Setting every Id to 1 breaks the primary key, so -1
            // comes back, and the paid count that follows shows the earlier commit stayed.
            Assert.Equal(3, db.TryExecute("UPDATE Orders SET Paid = 1"));
            Assert.Equal(-1, db.TryExecute("UPDATE Orders SET Id = 1"));
            Assert.Equal(3, db.ExecuteCount("Orders", "Paid = 1"));
            // A missing table also gives -1 rather than throwing.
            Assert.Equal(-1, db.TryExecute("UPDATE Nothing SET A = 1"));
        }

        [Fact]
        public void FillsAndSavesThroughTheCommandBuilder() {
            DbHelper db = Shop();
            db.Sql = "SELECT Id, Item, Paid FROM Orders";
            var table = new DataTable();
            // Fill loads the 3 rows. The later Update writes one change, one delete and one
            // insert, hence 3.
            Assert.Equal(3, db.Fill(table));
            table.Rows[1]["Item"] = "fig";
            table.Rows[2].Delete();
            table.Rows.Add(9, "nut", false);
            Assert.Equal(3, db.Update(table));
            Assert.Equal("fig,9", string.Join(",", db.ExecuteScalar(
                "SELECT Item FROM Orders WHERE Id = 2"), db.ExecuteScalar(
                "SELECT MAX(Id) FROM Orders")));
            // The ids left are 1, 2 and 9, and leaving out 2 gives 2 rows.
            Assert.Equal(2, db.ExecuteCount("Orders", "Id <> 2"));
        }

        [Fact]
        public void GeneratedSqlRuns() {
            DbHelper db = Shop();
            db.CreateInsertCommand("Orders", "Item, [Paid], Day");
            ((OleDbHelper)db).AddParameter("Item", "rye", OleDbType.VarWChar, 10);
            db.AddParameter("Paid", true);
            db.AddParameter("Day", 4);
            // The new row gets Id 4, which the update and the page below rely on.
            Assert.Equal(1, db.ExecuteNonQuery());
            db.CreateUpdateCommand("Orders", "Item", "Id = 4");
            db.AddParameter("Item", "spelt");
            Assert.True(db.ExecuteCommits());

            // Page 2 of size 2 ordered by Id, over ids 1 to 4, gives ids 3 and 4. Id 4 carries the
            // updated spelt.
            db.CreateSelectCommand("Orders", 2, 2, "Id", "Id, Item", null, "Id");
            DataTable page = db.ExecuteTable();
            Assert.Equal(new object[] { 3, 4 }, new[] { page.Rows[0][0], page.Rows[1][0] });
            Assert.Equal("spelt", page.Rows[1]["Item"]);

            // The delete text for this provider starts with DELETE * FROM. It removes ids 3 and 4,
            // leaving 2 rows.
            Assert.StartsWith("DELETE * FROM", db.CreateDeleteCommand("Orders", "Id > 2"));
            Assert.Equal(2, db.ExecuteNonQuery());
            Assert.Equal(2, db.ExecuteCount("Orders", null));
        }

        [Fact]
        public void StaticCallsRunOnTheDefaultConnection() {
            // Builds the file and its three orders, then releases the helper so that the static
            // calls open their own connections.
            Shop().Dispose();
            try {
                // The static calls take this default. The finally block resets it to null, so
                // later tests see none.
                DbHelper.DefaultConnectionString = new OleDbHelper(_file).ConnectionString;
                Assert.Equal(1, OleDbHelper.ExecuteNonQuery(
                    "DELETE * FROM Orders WHERE Item = ?", new OleDbParameter("i", "jam")));
                Assert.Equal(2, OleDbHelper.ExecuteScalar("SELECT COUNT(*) FROM Orders"));
                Assert.Equal(2, OleDbHelper.ExecuteTable("SELECT * FROM Orders",
                    new OleDbParameter[0]).Rows.Count);
                using (OleDbDataReader reader = OleDbHelper.ExecuteReader(
                    "SELECT TOP 1 Item FROM Orders ORDER BY Id DESC")) {
                    Assert.True(reader.Read());
                    Assert.Equal("oat", reader.GetString(0));
                    Assert.False(reader.Read());
                }
                Assert.Equal("Orders", OleDbHelper.ExecuteDataSet("SELECT * FROM Orders",
                    CommandType.Text, "Orders").Tables[0].TableName);
                Assert.Equal(2, OleDbHelper.ExecuteDataSet("SELECT * FROM Orders",
                    CommandType.Text, new OleDbParameter[0]).Tables[0].Rows.Count);
                // A helper built with no arguments takes the default connection string.
                Assert.Equal(DbHelper.DefaultConnectionString,
                    new OleDbHelper().ConnectionString);
            } finally { DbHelper.DefaultConnectionString = null; }
        }
    }
}
