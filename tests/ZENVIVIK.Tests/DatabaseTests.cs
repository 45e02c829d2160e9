/*
 * Exercises SRS_DB_Manager and SRS_SQL_Utilities against one SQL Server endpoint that
 * SqlServerFixture starts for the whole class and that every test shares. Each test works in its
 * own numbered databases (Biz1 and Rep1, Biz2 and Rep2, and so on), so no two tests touch the same
 * database. Setup and checks go through Query, which opens a new connection per statement and
 * flattens every result set into rows. Tables, LogRows, Collation and Columns turn those rows into
 * sorted strings or arrays for exact comparison. The bulk-copy tests also copy their input to a
 * temporary folder and switch the thread culture around the load.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CrystalDecisions.CrystalReports.Engine;
using SqlServerStandIn;
using Xunit;

namespace ZENVIVIK.Tests
{
    /// <summary>
    /// xUnit builds one instance for the DatabaseTests class and disposes it after that class's
    /// last test, so the server lives across every test there.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// Built with 0 and started in the constructor; the port in use is then read from Port, so
        /// Source and ConnectionString only make sense after construction.
        /// </summary>
        public readonly TdsServer Server = new TdsServer(0);

        public SqlServerFixture()
        {
            Server.Start();
        }

        public string Source
        {
            get { return "127.0.0.1," + Server.Port; }
        }

        public string ConnectionString(string db)
        {
            // Tests assert that CheckIfTheDBExist returns exactly this text for the report
            // database, so its keys, order and quoting must stay in step with what that method
            // builds.
            return "Data Source='" + Source + "';Initial Catalog='" + db + "';User Id=sa;Password=x;Integrated Security=False";
        }

        public void Dispose()
        {
            // Pooled connections are cleared first, so none are kept open to the server as it
            // stops.
            SqlConnection.ClearAllPools();
            Server.Dispose();
        }
    }

    public class DatabaseTests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// Read once as local yyyyMMdd. Rows stamped with it are current runs, which CleanUpTables
        /// keeps; rows with the older fixed stamp used in the tests are expired ones.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");
        private static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Database");
        private readonly SqlServerFixture sql;

        public DatabaseTests(SqlServerFixture fixture)
        {
            sql = fixture;
        }

        /// <summary>
        /// Returns every row of every result set as raw values, with DBNull for NULL; DDL and
        /// inserts give an empty list, which Exec relies on.
        /// </summary>
        private List<object[]> Query(string db, string text)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection cn = new SqlConnection(sql.ConnectionString(db)))
            using (SqlCommand cmd = new SqlCommand(text, cn))
            {
                cn.Open();
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // Looping on NextResult keeps the rows of later result sets, such as those of
                    // a multi-statement batch or a procedure.
                    do
                    {
                        while (rdr.Read())
                        {
                            object[] row = new object[rdr.FieldCount];
                            rdr.GetValues(row);
                            rows.Add(row);
                        }
                    }
                    while (rdr.NextResult());
                }
            }
            return rows;
        }

        /// <summary>
        /// Runs the statements in order, each on its own connection; the first one that fails
        /// throws, and the rest are not run.
        /// </summary>
        private void Exec(string db, params string[] statements)
        {
            foreach (string text in statements)
            {
                Query(db, text);
            }
        }

        private string[] Tables(string db)
        {
            // Sorted by name so tests can compare with fixed arrays, e.g. K2_Order comes before
            // SRSReportLog.
            return Query(db, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME").Select(r => (string)r[0]).ToArray();
        }

        private string[] LogRows(string db)
        {
            // Each row is joined with |, so ADMIN, K1, a stamp and N become ADMIN|K1|stamp|N;
            // ordering by TableKey keeps the array order stable.
            return Query(db, "SELECT Operator, TableKey, ReportDate, DebugMode FROM SRSReportLog ORDER BY TableKey")
                .Select(r => string.Join("|", r)).ToArray();
        }

        private string Collation(string db)
        {
            // db goes inside a quoted literal, so it must not contain a single quote; the first
            // column of the first row is the collation name.
            return (string)Query("master", "SELECT DATABASEPROPERTYEX('" + db + "', 'Collation')")[0][0];
        }

        /// <summary>
        /// Creates the business database in the server's default collation, then has
        /// CheckIfTheDBExist create the report database without a collation argument; returns the
        /// connection string that call gives back.
        /// </summary>
        private string CreateReportDatabase(string business, string report)
        {
            Exec("master", "CREATE DATABASE [" + business + "]");
            return SRS_DB_Manager.CheckIfTheDBExist(sql.Source, business, "sa", "x", false, report);
        }

        /// <summary>
        /// Polls every 50 ms for at most 200 rounds, about ten seconds, for changes that appear
        /// only after the call under test returns; the final Assert fails the test if done never
        /// became true.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        [Fact]
        public void CheckIfTheDBExistCreatesTheReportDatabaseAndMovesTheLogTable()
        {
            // The business database gets a collation other than the one requested for the log
            // table, so the checks below can tell which collation went where.
            Exec("master", "CREATE DATABASE [Biz1] COLLATE Latin1_General_CS_AS");
            // A log table already in the business database should end up only in the report
            // database, while Customers stays where it is.
            Exec("Biz1", "CREATE TABLE SRSReportLog (Operator NVARCHAR(20))", "CREATE TABLE Customers (Name NVARCHAR(20))");

            // Rep1 does not exist yet; the last argument is the collation for the new log table.
            string result = SRS_DB_Manager.CheckIfTheDBExist(sql.Source, "Biz1", "sa", "x", false, "Rep1", "SQL_Latin1_General_CP1_CS_AS");

            Assert.Equal(sql.ConnectionString("Rep1"), result);
            Assert.Equal(new[] { "SRSReportLog" }, Tables("Rep1"));
            Assert.Equal(new[] { "Customers" }, Tables("Biz1"));
            // The log table was made in the collation asked for; the database then took the business one.
            Assert.All(Query("Rep1", "EXEC sp_tablecollations_100 N'[dbo].[SRSReportLog]'"), r => Assert.Equal("SQL_Latin1_General_CP1_CS_AS", r[3]));
            Assert.Equal("Latin1_General_CS_AS", Collation("Rep1"));
        }

        [Fact]
        public void CheckIfTheDBExistKeepsAReportDatabaseThatIsThere()
        {
            // Creates Rep2 with its log table; the row inserted next shows whether later calls
            // recreate or empty it.
            string first = CreateReportDatabase("Biz2", "Rep2");
            Exec("Rep2", "INSERT INTO SRSReportLog VALUES ('ADMIN', 'K1', '20200101', 'N')");

            // A second call on the existing database, now with another collation argument, must
            // return the same string and leave the database as it was.
            string again = SRS_DB_Manager.CheckIfTheDBExist(sql.Source, "Biz2", "sa", "x", false, "Rep2", "Latin1_General_BIN");
            // The server answers with the name as stored: another case still finds the database.
            string otherCase = SRS_DB_Manager.CheckIfTheDBExist(sql.Source, "Biz2", "sa", "x", false, "REP2");

            Assert.Equal(sql.ConnectionString("Rep2"), first);
            Assert.Equal(first, again);
            // The returned connection string carries the name as passed, REP2, not the stored
            // Rep2.
            Assert.Equal(sql.ConnectionString("REP2"), otherCase);
            Assert.Equal(new[] { "ADMIN|K1|20200101|N" }, LogRows("Rep2"));
            // Rep2 keeps the collation it got at creation; the Latin1_General_BIN argument of the
            // second call had no effect.
            Assert.Equal("SQL_Latin1_General_CP1_CI_AS", Collation("Rep2"));
        }

        [Fact]
        public void CheckSqlCollationsLeavesTheReportDatabaseMultiUserWhenTheChangeFails()
        {
            // Only the report database is created; Biz3 never exists.
            Exec("master", "CREATE DATABASE [Rep3]");

            // The business database is not on the server, so its collation is empty.
            Assert.ThrowsAny<Exception>(() => SRS_DB_Manager.CheckSqlCollations("Biz3", "Rep3", sql.ConnectionString("master")));

            // Despite the exception, Rep3 must end in MULTI_USER access, so other connections can
            // still open it.
            Assert.Equal("MULTI_USER", Query("master", "SELECT DATABASEPROPERTYEX('Rep3', 'UserAccess')")[0][0]);
        }

        [Fact]
        public void CheckIfTableexistFindsTheTableByItsWholeName()
        {
            Exec("master", "CREATE DATABASE [Tabs]");
            // The brackets make the dot part of one table name, not a schema separator.
            Exec("Tabs", "CREATE TABLE [Sales.Lines] (Qty INT)");
            string cs = sql.ConnectionString("Tabs");

            Assert.True(SRS_DB_Manager.CheckIfTableexist("Sales.Lines", cs));
            // The part after the dot alone must not match, so the lookup compares whole names.
            Assert.False(SRS_DB_Manager.CheckIfTableexist("Lines", cs));
        }

        [Fact]
        public void DropReportTablesDropsTheTablesAndLogRowsOfOneKey()
        {
            CreateReportDatabase("Biz4", "Rep4");
            // Table names start with the run key and an underscore: K1 owns two tables and K2 owns
            // one.
            Exec("Rep4", "CREATE TABLE [K1_Order] (A INT)", "CREATE TABLE [K1_Line] (A INT)", "CREATE TABLE [K2_Order] (A INT)",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'K1', '" + Today + "', 'N')",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'K2', '" + Today + "', 'N')");

            // Only K1 loses its tables and its log row; K2_Order, K2's row and the log table
            // remain.
            SRS_DB_Manager.DropReportTables("K1", sql.Source, "Rep4", "sa", "x", false);
            Assert.Equal(new[] { "K2_Order", "SRSReportLog" }, Tables("Rep4"));
            Assert.Equal(new[] { "ADMIN|K2|" + Today + "|N" }, LogRows("Rep4"));

            // A key with no tables still loses its log rows.
            Exec("Rep4", "INSERT INTO SRSReportLog VALUES ('ADMIN', 'K3', '" + Today + "', 'N')");
            SRS_DB_Manager.DropReportTables("K3", sql.Source, "Rep4", "sa", "x", false);
            Assert.Equal(new[] { "K2_Order", "SRSReportLog" }, Tables("Rep4"));
            Assert.Equal(new[] { "ADMIN|K2|" + Today + "|N" }, LogRows("Rep4"));
        }

        [Fact]
        public void CleanUpTablesDropsTheOperatorsExpiredRunsOnly()
        {
            CreateReportDatabase("Biz5", "Rep5");
            // OLD1 is an expired ADMIN run with two tables, NEW1 is a current ADMIN run, and OLD2
            // is an expired run of CLERK.
            Exec("Rep5", "CREATE TABLE [OLD1_Order] (A INT)", "CREATE TABLE [OLD1_Line] (A INT)", "CREATE TABLE [NEW1_Order] (A INT)", "CREATE TABLE [OLD2_Order] (A INT)",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'OLD1', '20200101', 'N')",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'NEW1', '" + Today + "', 'N')",
                "INSERT INTO SRSReportLog VALUES ('CLERK', 'OLD2', '20200101', 'N')");
            string[] before = Tables("Rep5");

            // SALES has no expired run: nothing goes.
            SRS_DB_Manager.CleanUpTables("SALES", sql.Source, "Rep5", "sa", "x", false);
            // The cleanup may finish after the call returns, so a fixed wait comes before checking
            // that nothing changed.
            Thread.Sleep(1000);
            Assert.Equal(before, Tables("Rep5"));

            SRS_DB_Manager.CleanUpTables("ADMIN", sql.Source, "Rep5", "sa", "x", false);
            // Tables and log rows disappear separately, so the test waits for each.
            WaitFor(() => !Tables("Rep5").Contains("OLD1_Order"));
            WaitFor(() => LogRows("Rep5").Length == 2);

            // Only OLD1 is dropped: NEW1 is current and OLD2 belongs to another operator.
            Assert.Equal(new[] { "NEW1_Order", "OLD2_Order", "SRSReportLog" }, Tables("Rep5"));
            Assert.Equal(new[] { "ADMIN|NEW1|" + Today + "|N", "CLERK|OLD2|20200101|N" }, LogRows("Rep5"));
        }

        /// <summary>
        /// Each call builds a fresh report and a new SRS_SQL_Utilities over orders.xml for operator
        /// ADMIN and run key key; as SqlUtilitiesLogsTheRun shows, construction alone writes the
        /// run's log row.
        /// </summary>
        private SRS_SQL_Utilities NewUtilities(string db, string key)
        {
            // doc is a local because the constructor takes the report by ref.
            ReportDocument doc = new ZENVIVIK.Resources.Cachedtem_srs().CreateReport();
            return new SRS_SQL_Utilities(ref doc, sql.ConnectionString(db), Path.Combine(DataFolder, "orders.xml"), key, "ADMIN");
        }

        [Fact]
        public void SqlUtilitiesLogsTheRun()
        {
            CreateReportDatabase("Biz6", "Rep6");

            NewUtilities("Rep6", "R6");
            // PrintDebug is static, so it is set only around the second run and reset in finally;
            // the R6 run logs N and the R7 run logs Y.
            clsDebug.PrintDebug = true;
            try
            {
                NewUtilities("Rep6", "R7");
            }
            finally
            {
                clsDebug.PrintDebug = false;
            }

            Assert.Equal(new[] { "ADMIN|R6|" + Today + "|N", "ADMIN|R7|" + Today + "|Y" }, LogRows("Rep6"));
        }

        [Fact]
        public void SqlUtilitiesLogsARunOfAnOperatorWithAnApostrophe()
        {
            CreateReportDatabase("Biz9", "Rep9");
            ReportDocument doc = new ZENVIVIK.Resources.Cachedtem_srs().CreateReport();

            // The apostrophe must reach the log row as given rather than breaking the insert.
            new SRS_SQL_Utilities(ref doc, sql.ConnectionString("Rep9"), Path.Combine(DataFolder, "orders.xml"), "R9", "O'NEIL");

            Assert.Equal(new[] { "O'NEIL|R9|" + Today + "|N" }, LogRows("Rep9"));
        }

        /// <summary>
        /// Returns the name and SQL type name of each column in column order; only the reader's
        /// metadata is used, so the table may be empty.
        /// </summary>
        private string[] Columns(string db, string table)
        {
            List<string> columns = new List<string>();
            using (SqlConnection cn = new SqlConnection(sql.ConnectionString(db)))
            using (SqlCommand cmd = new SqlCommand("SELECT * FROM [" + table + "]", cn))
            {
                cn.Open();
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    for (int i = 0; i < rdr.FieldCount; i++)
                    {
                        columns.Add(rdr.GetName(i) + " " + rdr.GetDataTypeName(i));
                    }
                }
            }
            return columns.ToArray();
        }

        [Fact]
        public void CreateSQLTablesFromXSDCreatesATablePerXsdTable()
        {
            CreateReportDatabase("Biz7", "Rep7");
            string xsd = Path.Combine(DataFolder, "orders.xsd");

            // Two runs on one database with keys T7 and X7; the second lists Qty as an exception.
            NewUtilities("Rep7", "T7").CreateSQLTablesFromXSD(xsd, new List<string>());
            NewUtilities("Rep7", "X7").CreateSQLTablesFromXSD(xsd, new List<string> { "Qty" });

            // Each XSD table becomes key_Table, three per run.
            Assert.Equal(new[] { "SRSReportLog", "T7_Line", "T7_Order", "T7_SystemInformation", "X7_Line", "X7_Order", "X7_SystemInformation" }, Tables("Rep7"));
            Assert.Equal(new[] { "DecCharToUse nvarchar", "Internal_ID int" }, Columns("Rep7", "T7_SystemInformation"));
            // Besides the XSD columns, Order and Line carry an int Order_Id, and every table ends
            // with an int Internal_ID.
            Assert.Equal(new[] { "OrderNo nvarchar", "Customer nvarchar", "Order_Id int", "Internal_ID int" }, Columns("Rep7", "T7_Order"));
            Assert.Equal(new[] { "StockCode nvarchar", "Qty int", "Price float", "Order_Id int", "Internal_ID int" }, Columns("Rep7", "T7_Line"));
            // A column in the exception list is kept as text.
            Assert.Equal(new[] { "StockCode nvarchar", "Qty nvarchar", "Price float", "Order_Id int", "Internal_ID int" }, Columns("Rep7", "X7_Line"));
        }

        /// <summary>
        /// Bulk loads orders.xml, with one text replaced, into run key Bn of a new report database
        /// Repn under the given culture, and returns the lines of the row-count file.
        /// </summary>
        private string[] LoadOrders(int n, string culture, string from = null, string to = null)
        {
            CreateReportDatabase("Biz" + n, "Rep" + n);
            // A unique folder per call keeps the orders.txt count file, which is written next to
            // the XML, out of the shared Data folder and apart from other loads.
            string folder = Path.Combine(Path.GetTempPath(), "srs_db_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The culture is saved here and restored in finally, because the test changes it only
            // for the bulk copy.
            CultureInfo current = Thread.CurrentThread.CurrentCulture;
            try
            {
                string xml = Path.Combine(folder, "orders.xml"), xsd = Path.Combine(folder, "orders.xsd");
                string text = File.ReadAllText(Path.Combine(DataFolder, "orders.xml"));
                File.WriteAllText(xml, from == null ? text : text.Replace(from, to));
                File.Copy(Path.Combine(DataFolder, "orders.xsd"), xsd);
                SRS_SQL_Utilities utilities = NewUtilities("Rep" + n, "B" + n);
                // Tables are created before the culture switch, so only PeformSQLBulkCopy runs
                // under the chosen culture.
                utilities.CreateSQLTablesFromXSD(xsd, new List<string>());

                Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
                utilities.PeformSQLBulkCopy(xml, xsd);
                // The count file is read before finally deletes the folder.
                return File.ReadAllLines(Path.Combine(folder, "orders.txt"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PeformSQLBulkCopyLoadsTheXmlRowsAndCountsThem()
        {
            // The service runs where the decimal character of the XML's SystemInformation is the culture's.
            Assert.Equal(new[] { "SystemInformation records in table: 1", "Order records in table: 2", "Line records in table: 3" },
                LoadOrders(8, "de-DE"));
            // Order_Id ties rows to their order and starts at 0, while Internal_ID numbers each
            // table's rows from 1: order 000101 has Order_Id 1 and Internal_ID 2.
            Assert.Equal(new[] { "000100|Bayside|0|1", "000101|Coast|1|2" },
                Query("Rep8", "SELECT OrderNo, Customer, Order_Id, Internal_ID FROM B8_Order").Select(r => string.Join("|", r)));
            // Values are printed with the invariant culture, so prices read 12.5 and not 12,5
            // whatever the current culture is.
            Assert.Equal(new[] { "A100|3|12.5|0|1", "B200|1|1234.5|0|2", "C300|2|0.75|1|3" },
                Query("Rep8", "SELECT StockCode, Qty, Price, Order_Id, Internal_ID FROM B8_Line")
                    .Select(r => string.Join("|", r.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
        }

        [Fact]
        public void PeformSQLBulkCopyFailsWhenATableCannotBeLoaded()
        {
            // A quantity with decimals does not fit the XSD's int column.
            Assert.ThrowsAny<Exception>(() => LoadOrders(10, "en-US", "<Qty>2</Qty>", "<Qty>2.5</Qty>"));
        }

        [Fact]
        public void PeformSQLBulkCopyKeepsTheDecimalsWhenTheXmlGivesNoDecimalCharacter()
        {
            // The decimal character is emptied, and the culture is en-US.
            LoadOrders(11, "en-US", "<DecCharToUse>,</DecCharToUse>", "");

            // Prices must still come out as 12.5, 1234.5 and 0.75, with no digits lost or shifted.
            Assert.Equal(new object[] { 12.5, 1234.5, 0.75 }, Query("Rep11", "SELECT Price FROM B11_Line").Select(r => r[0]));
        }
    }
}
