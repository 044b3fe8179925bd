/*
 * Checks, with no database, the SQL text the DbHelper generators build, the SQL Server connection
 * strings SqlHelper composes and the values AddParameter stores. Each test builds a SqlHelper on
 * fixed server, login and database names and only inspects strings and parameter objects. No test
 * here opens a connection or runs a command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using CorePlus.Sql;
using Xunit;

namespace CorePlus.Sql.Tests {
    /// <summary>
    /// The rules that the jobs rest on and that need no host: the SQL
    /// generators, the SQL Server connection strings and the parameter rules.
    /// </summary>
    public class RulesTests {
        private static DbHelper Sql() => new SqlHelper("srv", "sa", "pw", "shop");

        [Fact]
        public void GeneratorsWriteTheirSql() {
            DbHelper db = Sql();
            Assert.Equal("SELECT * FROM T", db.CreateSelectCommand("T"));
            Assert.Equal("SELECT A FROM T WHERE B=1 ORDER BY A",
                db.CreateSelectCommand("T", "A", "B=1", "A"));
            // The generators also store their text in Sql, ready to run.
            Assert.Equal("SELECT A FROM T WHERE B=1 ORDER BY A", db.Sql);
            // Page 1 needs no key column and no nested query, only TOP of the page size.
            Assert.Equal("SELECT TOP 5 A FROM T WHERE B=1 ORDER BY A",
                db.CreateSelectCommand("T", 5, 1, null, "A", "B=1", "A"));
            // For page 3 of size 5, the inner query skips the first 10 = 5 × (3 − 1) keys with NOT
            // IN. The middle query takes TOP 15 = 5 × 3, and the outer query keeps TOP 5 of those.
            Assert.Equal("SELECT TOP 5 * FROM (SELECT TOP 15 A FROM T WHERE " +
                "B=1 AND Id NOT IN (SELECT TOP 10 Id FROM T WHERE B=1 ORDER BY A)" +
                " ORDER BY A) AS T", db.CreateSelectCommand("T", 5, 3, "Id", "A",
                "B=1", "A"));
            // With no columns, filter or order, page 2 of size 2 skips 2 keys, takes 4 and keeps
            // 2.
            Assert.Equal("SELECT TOP 2 * FROM (SELECT TOP 4 * FROM T WHERE " +
                "Id NOT IN (SELECT TOP 2 Id FROM T)) AS T",
                db.CreateSelectCommand("T", 2, 2, "Id"));
            // Brackets stay in the column list but are dropped from the parameter names, so [B]
            // becomes @B.
            Assert.Equal("INSERT INTO T(A, [B]) VALUES(@A,@B)",
                db.CreateInsertCommand("T", "A, [B]"));
            Assert.Equal("UPDATE T SET A=@A, B=@B WHERE Id=1",
                db.CreateUpdateCommand("T", "A, B", "Id=1"));
            Assert.Equal("DELETE FROM T WHERE Id=1",
                db.CreateDeleteCommand("T", "Id=1"));
            Assert.Equal("SELECT COUNT(*) FROM T", db.CreateCountCommand("T"));
            Assert.Equal("SELECT COUNT(*) FROM T WHERE A=1",
                db.CreateCountCommand("T", "A=1"));
        }

        [Fact]
        public void GeneratorsRefuseBadArguments() {
            DbHelper db = Sql();
            // A null table is refused, and so is a null column list.
            Assert.Throws<ArgumentNullException>(() => db.CreateSelectCommand(null, 1));
            Assert.Throws<ArgumentNullException>(() => db.CreateSelectCommand("T", 1, column: null));
            Assert.Throws<ArgumentOutOfRangeException>(() => db.CreateSelectCommand("T", -1));
            // A page past 1 needs a key column, so a missing key gives an ArgumentNullException.
            // Page 0 is out of range.
            Assert.Throws<ArgumentNullException>(() => db.CreateSelectCommand("T", 1, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => db.CreateSelectCommand("T", 1, 0, "Id"));
            // Insert and update need named columns, so a star or an empty list fails. Update and
            // delete also need a non-empty filter.
            Assert.Throws<ArgumentException>(() => db.CreateInsertCommand("T", "*"));
            Assert.Throws<ArgumentException>(() => db.CreateInsertCommand("T", ""));
            Assert.Throws<ArgumentException>(() => db.CreateUpdateCommand("T", "A", null));
            Assert.Throws<ArgumentException>(() => db.CreateUpdateCommand("T", "*", "Id=1"));
            Assert.Throws<ArgumentException>(() => db.CreateDeleteCommand("T", ""));
        }

        [Fact]
        public void SqlConnectionStringsFollowTheirParts() {
            DbHelper db = Sql();
            var cb = new SqlConnectionStringBuilder(db.ConnectionString);
            Assert.Equal(("srv", "sa", "pw", "shop", false),
                (cb.DataSource, cb.UserID, cb.Password, cb.InitialCatalog,
                 cb.IntegratedSecurity));

            // A null user switches to integrated security and drops the password. A database
            // ending in .MDF, in upper case here, becomes AttachDBFilename with its full path.
            db = new SqlHelper("srv", null, "pw", "App_Data/Shop.MDF");
            cb = new SqlConnectionStringBuilder(db.ConnectionString);
            Assert.True(cb.IntegratedSecurity);
            Assert.Equal("", cb.Password);
            Assert.Equal(Path.GetFullPath("App_Data/Shop.MDF"), cb.AttachDBFilename);

            // openTimeout maps to Connect Timeout. The later call passes only connTimeout, which
            // maps to Load Balance Timeout, and the test expects Connect Timeout to keep 5.
            db.SetConnectionString("srv", "sa", "pw", "shop", openTimeout: 5);
            cb = new SqlConnectionStringBuilder(db.ConnectionString);
            Assert.Equal(("sa", false), (cb.UserID, cb.IntegratedSecurity));
            Assert.Equal((5, 0), (cb.ConnectTimeout, cb.LoadBalanceTimeout));
            db.SetConnectionString("srv", "sa", "pw", "shop", connTimeout: 7);
            cb = new SqlConnectionStringBuilder(db.ConnectionString);
            Assert.Equal((5, 7), (cb.ConnectTimeout, cb.LoadBalanceTimeout));

            // A server given alone is refused, and so is a null server.
            Assert.Throws<ArgumentNullException>(() => new SqlHelper("srv"));
            Assert.Throws<ArgumentNullException>(() => db.SetConnectionString(null));
        }

        [Fact]
        public void ParametersFollowTheProviderRules() {
            DbHelper db = Sql();
            // A null, whether a plain object or an empty nullable, is stored as DBNull.Value.
            Assert.Equal(DBNull.Value, db.AddParameter("a", (object)null).Value);
            Assert.Equal(DBNull.Value, db.AddParameter<int>("b", (int?)null).Value);
            Assert.Equal(4, db.AddParameter<int>("c", (int?)4).Value);
            // An enum is stored as its underlying int, so Friday becomes 5.
            Assert.Equal(5, db.AddParameter("d", (object)DayOfWeek.Friday).Value);
            // A byte array gets DbType.Binary with Size set to its length, 2 here. A null array
            // becomes DBNull.
            IDbDataParameter bytes = db.AddParameter("e", new byte[] { 1, 2 });
            Assert.Equal((DbType.Binary, 2), (bytes.DbType, bytes.Size));
            Assert.Equal(DBNull.Value, db.AddParameter("f", (byte[])null).Value);
            Assert.Equal(3, db.AddParameter("g", "text", 3).Size);
            // The SqlDbType overload sets the provider type, which shows as DbType.String for
            // NVarChar, with size 9.
            IDbDataParameter typed = ((SqlHelper)db).AddParameter("h", "x",
                SqlDbType.NVarChar, 9);
            Assert.Equal((DbType.String, 9), (typed.DbType, typed.Size));
            // Each of the eight calls above added to the same collection.
            Assert.Equal(8, db.Parameters.Count);
        }
    }
}
