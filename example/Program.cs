/*
 * Recreates a Fruit table in the database named by the "Shop" connection string and inserts three
 * rows with positional parameters. It reads the rows back through the helper's reader, then
 * changes one price in a DataTable. It saves that change through Update and prints the table
 * again.
 */
using System;
using System.Data;
using CorePlus.Sql;

namespace CorePlus.Sql.Example {
    /// <summary>
    /// Shows OdbcHelper on the SQLite file named by the "Shop" connection
    /// string of App.config.
    /// </summary>
    internal static class Program {
        private static void Main() {
            using (DbHelper db = new OdbcHelper()) {
                db.LoadConnectionString("Shop");
                db.ExecuteNonQuery("DROP TABLE IF EXISTS Fruit");
                db.ExecuteNonQuery("CREATE TABLE Fruit(Id INTEGER PRIMARY " +
                    "KEY, Name VARCHAR(50), Price DOUBLE, Added DATETIME)");

                // ODBC binds parameters by position, to ? markers.
                string[] names = { "apple", "pear", "plum" };
                for (var i = 0; i < names.Length; i++) {
                    db.Sql = "INSERT INTO Fruit(Name, Price, Added) " +
                        "VALUES(?, ?, ?)";
                    db.AddParameter("name", names[i]);
                    // For i = 0, 1 and 2 the prices are 1.25, 2.5 and 3.75.
                    db.AddParameter("price", 1.25 * (i + 1));
                    db.AddParameter("added", DateTime.Today);
                    db.ExecuteNonQuery();
                }

                db.Execute("SELECT Id, Name, Price, Added FROM Fruit");
                while (db.Read())
                    Console.WriteLine("read    {0} {1} {2} {3:d}",
                        db.GetInt("Id"), db.GetString("Name"),
                        db.GetValue<double>("Price"), db.GetDateTime("Added"));
                db.CloseReader();

                db.Sql = "SELECT Id, Name, Price FROM Fruit";
                DataTable table = db.ExecuteTable();
                // Rows[1] is the second row that the SELECT returned, and its Price becomes 9.99;
                // with no ORDER BY, which fruit that is depends on SQLite's row order.
                table.Rows[1]["Price"] = 9.99;
                db.Sql = "SELECT Id, Name, Price FROM Fruit";
                db.Update(table);

                foreach (DataRow row in db.ExecuteTable(
                    "SELECT Id, Name, Price FROM Fruit").Rows)
                    Console.WriteLine("updated {0} {1} {2}", row["Id"],
                        row["Name"], row["Price"]);
            }
        }
    }
}
