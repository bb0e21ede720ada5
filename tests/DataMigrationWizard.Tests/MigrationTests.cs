/*
 * Runs the program through its entry point, as a user would, on a source built from
 * stubs/SqlServerCe/sample.sql, and checks the destination file with Microsoft.Data.Sqlite. The
 * tests of this class share the console, so xunit runs them one at a time.
 */
using System;
using System.IO;
using System.Linq;
using DataMigrationWizard;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DataMigrationWizard.Tests
{
    /// <summary>
    /// xunit makes a new instance for each test, so each test gets a fresh source in its own
    /// temporary folder, and Dispose removes that folder with everything the run wrote.
    /// </summary>
    public class MigrationTests : IDisposable
    {
        #region Helpers
        private readonly string folder = Directory.CreateTempSubdirectory("dmw").FullName;
        private readonly string source;
        private readonly string destination;

        public MigrationTests()
        {
            this.source = Path.Combine(this.folder, "sample.sdf");
            this.destination = Path.Combine(this.folder, "sample.vdb");
            // sample.sql is read from the test output folder, and Microsoft.Data.Sqlite creates
            // the missing source file on this first open.
            Execute(this.source, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql")));
        }

        public void Dispose()
        {
            // Deleting recursively also removes the destination, the script file and any file the
            // program left beside them.
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// Calls Main with the console captured and returns what it printed.
        /// </summary>
        private static string Run(params string[] args)
        {
            // The real console writer is kept so that it can be put back even when Main throws,
            // which Invoke reports as a TargetInvocationException.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The entry point is reached through the assembly, so the test runs the same
                // argument parsing as a user would rather than calling the engine directly.
                typeof(DataMigrationEngine).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private string Migrate(params string[] switches)
        {
            // -silent always comes first, and each test's switches are appended after source and
            // destination, so a switch such as -overwrite or -script can be added without
            // repeating the paths.
            return Run(new[] { "-silent", "-source", this.source, "-destination", this.destination }.Concat(switches).ToArray());
        }

        private static SqliteConnection Open(string file)
        {
            // Pooling is off so that no connection keeps the file open after it is disposed, which
            // lets the program reopen the file and Dispose delete the folder.
            SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            connection.Open();
            return connection;
        }

        private static void Execute(string file, string sql, params object[] values)
        {
            using (SqliteConnection connection = Open(file))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                // Parameters are named $p0, $p1 and so on in argument order, the same scheme the
                // migrated code uses.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SQLite integers come back as long, which is why the counts below are compared with 4L
        /// and 1L.
        /// </summary>
        private static object Scalar(string file, string sql)
        {
            using (SqliteConnection connection = Open(file))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
                return command.ExecuteScalar();
        }
        #endregion

        [Fact]
        public void MigratesTablesRowsIdentitiesDefaultsIndexesAndForeignKeys()
        {
            // Type 3 is passed as given; this test expects it to produce every kind of object that
            // is checked below.
            string output = this.Migrate("-type", "3");

            Assert.Contains("Inserted 3 rows.", output);
            Assert.Contains("Inserted 4 rows.", output);
            Assert.Contains("100%", output);
            Assert.Contains("Foreign keys for table Orders created successfully.", output);
            // EndsWith makes sure nothing is printed after the closing message.
            Assert.EndsWith("Migration finished" + Environment.NewLine, output);
            Assert.Equal("Maria Lopez", Scalar(this.destination, "SELECT Name FROM Customers WHERE Id = 3"));
            Assert.Equal(4L, Scalar(this.destination, "SELECT COUNT(*) FROM Orders"));
            string orders = (string)Scalar(this.destination, "SELECT sql FROM sqlite_master WHERE name = 'Orders'");
            Assert.Contains("\"Id\" Int IDENTITY(5, 1) NOT NULL", orders);
            Assert.Contains("\"Status\" NVarChar(10) DEFAULT ('new')", orders);
            // The trailing comma shows both that OrderDate got no NOT NULL and that another line
            // follows it in CREATE TABLE.
            Assert.Contains("\"OrderDate\" DateTime,", orders);
            Assert.Equal("CREATE UNIQUE INDEX \"IX_Orders_Customer_Date\" ON \"Orders\" (\"CustomerId\", \"OrderDate\" DESC)",
                         Scalar(this.destination, "SELECT sql FROM sqlite_master WHERE name = 'IX_Orders_Customer_Date'"));
            // A primary key has no separate form in the destination, so the test only checks that
            // an index of that name exists.
            Assert.Equal(1L, Scalar(this.destination, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'PK_Customers_1'"));
            Assert.Equal("Customers|CustomerId|CASCADE|NO ACTION", Scalar(this.destination,
                         "SELECT \"table\" || '|' || \"from\" || '|' || on_delete || '|' || on_update FROM pragma_foreign_key_list('Orders')"));
        }

        [Fact]
        public void DescendingIdentityContinuesBelowTheSmallestValue()
        {
            Execute(this.source, "CREATE TABLE Countdown (Id int IDENTITY(100,-5) NOT NULL); INSERT INTO Countdown VALUES (100), (95)");

            this.Migrate();

            // The seed continues past the values already copied. With step -5, the smallest value
            // 95 plus -5 gives 90, so a new row cannot reuse 100 or 95.
            Assert.Contains("\"Id\" Int IDENTITY(90, -5) NOT NULL", (string)Scalar(this.destination, "SELECT sql FROM sqlite_master WHERE name = 'Countdown'"));
        }

        [Fact]
        public void UnicodeTurnsVarCharIntoNVarCharAndConsoleWaitsForAKey()
        {
            // The keyboard reader is restored in finally, so a failing run cannot leave later
            // tests reading from the fake key.
            TextReader keyboard = Console.In;
            StringReader key = new StringReader("\n");
            Console.SetIn(key);
            try
            {
                this.Migrate("-unicode", "-codepage", "1252", "-sourcepwd", "secret", "-destpwd", "secret", "-console");
            }
            finally
            {
                Console.SetIn(keyboard);
            }

            // Peek returns -1 only if the program read the newline, which shows that -console made
            // it wait for a key.
            Assert.Equal(-1, key.Peek());
            Assert.Contains("\"City\" NVarChar(30)", (string)Scalar(this.destination, "SELECT sql FROM sqlite_master WHERE name = 'Customers'"));
        }

        [Fact]
        public void ScriptUnchecksTableAndColumnAndAddsView()
        {
            string script = Path.Combine(this.folder, "script.xml");
            // The script unchecks one existing table and one that does not exist, names Customers
            // in lower case, and adds a view, so the checks below show that the name matches
            // regardless of case and that an unknown name does not stop the migration.
            File.WriteAllText(script, "<Database><Table Name=\"Orders\" Checked=\"false\"/><Table Name=\"Missing\" Checked=\"false\"/>" +
                                      "<Table Name=\"customers\"><Column Name=\"Photo\" Checked=\"false\"/><Column Name=\"City\"/></Table>" +
                                      "<View Name=\"OsloCustomers\">SELECT Name FROM Customers WHERE City = 'Oslo'</View></Database>");

            string output = this.Migrate("-script", script);

            Assert.Contains("View OsloCustomers created successfully", output);
            Assert.Equal(0L, Scalar(this.destination, "SELECT COUNT(*) FROM sqlite_master WHERE name = 'Orders'"));
            Assert.Equal(0L, Scalar(this.destination, "SELECT COUNT(*) FROM pragma_table_info('Customers') WHERE name = 'Photo'"));
            Assert.Equal(1L, Scalar(this.destination, "SELECT COUNT(*) FROM pragma_table_info('Customers') WHERE name = 'City'"));
            Assert.Equal("Anna Berg", Scalar(this.destination, "SELECT Name FROM OsloCustomers"));
        }

        [Fact]
        public void UnknownSwitchOrMissingValueShowsUsage()
        {
            string unknown = Run("-silent", "-bogus", "-source", this.source, "-destination", this.destination);
            // -codepage is the last argument, so its value is missing.
            string missing = Run("-silent", "-source", this.source, "-destination", this.destination, "-codepage");

            Assert.StartsWith("Usage:", unknown);
            Assert.StartsWith("Usage:", missing);
            // Neither run may get as far as creating the destination once the switches are
            // rejected.
            Assert.False(File.Exists(this.destination));
        }

        [Fact]
        public void WithoutOverwriteAddsToTheFileAndWithItMakesItAnew()
        {
            this.Migrate();
            Execute(this.destination, "CREATE TABLE Marker (Id int)");

            string appended = this.Migrate();
            bool markerKept = Scalar(this.destination, "SELECT name FROM sqlite_master WHERE name = 'Marker'") != null;
            // Only this third run overwrites; the second one added to the existing file, failed on
            // the existing Customers table, and left Marker in place.
            this.Migrate("-overwrite");

            Assert.Contains("table \"Customers\" already exists", appended);
            Assert.True(markerKept);
            Assert.Null(Scalar(this.destination, "SELECT name FROM sqlite_master WHERE name = 'Marker'"));
            // Three rows rather than six show that the file was made anew, not appended to.
            Assert.Equal(3L, Scalar(this.destination, "SELECT COUNT(*) FROM Customers"));
        }

        [Fact]
        public void OleWrappedBitmapsArriveFromBMOn()
        {
            byte[] ole = new byte[700];
            ole[4] = 20;
            "PBrush"u8.CopyTo(ole.AsSpan(30));
            "BM"u8.CopyTo(ole.AsSpan(60));
            ole[58] = 0xC3;
            ole[59] = 0xA9;
            byte[] plain = new byte[600];
            "Paint"u8.CopyTo(plain.AsSpan(30));
            // Row 2 gets a blob with "BM" written at offset 60, and row 3 gets a blob without "BM"
            // but with other text in it.
            Execute(this.source, "UPDATE Customers SET Photo = $p0 WHERE Id = 2; UPDATE Customers SET Photo = $p1 WHERE Id = 3", ole, plain);

            this.Migrate();

            // Only the bytes from offset 60 on, where "BM" starts, are expected to arrive, so
            // everything before them is dropped.
            Assert.Equal(ole.Skip(60).ToArray(), Scalar(this.destination, "SELECT Photo FROM Customers WHERE Id = 2"));
            // A blob without "BM" is expected to arrive byte for byte.
            Assert.Equal(plain, Scalar(this.destination, "SELECT Photo FROM Customers WHERE Id = 3"));
            // Row 1 keeps the photo it already had in the source, and it is expected to arrive as
            // exactly these seven bytes.
            Assert.Equal(new byte[] { 0x42, 0x4D, 1, 2, 3, 4, 5 }, Scalar(this.destination, "SELECT Photo FROM Customers WHERE Id = 1"));
        }
    }
}
