using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using SqlServerStandIn;
using Xunit;

namespace ZENVIVIK.Tests
{
    public sealed class SqlServerFixture : IDisposable
    {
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
            return "Data Source='" + Source + "';Initial Catalog='" + db + "';User Id=sa;Password=x;Integrated Security=False";
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            Server.Dispose();
        }
    }

    public class DatabaseTests : IClassFixture<SqlServerFixture>
    {
        private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");
        private readonly SqlServerFixture sql;

        public DatabaseTests(SqlServerFixture fixture)
        {
            sql = fixture;
        }

        private List<object[]> Query(string db, string text)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection cn = new SqlConnection(sql.ConnectionString(db)))
            using (SqlCommand cmd = new SqlCommand(text, cn))
            {
                cn.Open();
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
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

        private void Exec(string db, params string[] statements)
        {
            foreach (string text in statements)
            {
                Query(db, text);
            }
        }

        private string[] Tables(string db)
        {
            return Query(db, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME").Select(r => (string)r[0]).ToArray();
        }

        private string[] LogRows(string db)
        {
            return Query(db, "SELECT Operator, TableKey, ReportDate, DebugMode FROM SRSReportLog ORDER BY TableKey")
                .Select(r => string.Join("|", r)).ToArray();
        }

        private string Collation(string db)
        {
            return (string)Query("master", "SELECT DATABASEPROPERTYEX('" + db + "', 'Collation')")[0][0];
        }

        private string CreateReportDatabase(string business, string report)
        {
            Exec("master", "CREATE DATABASE [" + business + "]");
            return SRS_DB_Manager.CheckIfTheDBExist(sql.Source, business, "sa", "x", false, report);
        }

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
            Exec("master", "CREATE DATABASE [Biz1] COLLATE Latin1_General_CS_AS");
            Exec("Biz1", "CREATE TABLE SRSReportLog (Operator NVARCHAR(20))", "CREATE TABLE Customers (Name NVARCHAR(20))");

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
            string first = CreateReportDatabase("Biz2", "Rep2");
            Exec("Rep2", "INSERT INTO SRSReportLog VALUES ('ADMIN', 'K1', '20200101', 'N')");

            string again = SRS_DB_Manager.CheckIfTheDBExist(sql.Source, "Biz2", "sa", "x", false, "Rep2", "Latin1_General_BIN");
            // The server answers with the name as stored: another case finds no database.
            string otherCase = SRS_DB_Manager.CheckIfTheDBExist(sql.Source, "Biz2", "sa", "x", false, "REP2");

            Assert.Equal(sql.ConnectionString("Rep2"), first);
            Assert.Equal(first, again);
            Assert.Equal("", otherCase);
            Assert.Equal(new[] { "ADMIN|K1|20200101|N" }, LogRows("Rep2"));
            Assert.Equal("SQL_Latin1_General_CP1_CI_AS", Collation("Rep2"));
        }

        [Fact]
        public void CheckIfTableexistFindsTheTableByItsWholeName()
        {
            Exec("master", "CREATE DATABASE [Tabs]");
            Exec("Tabs", "CREATE TABLE [Sales.Lines] (Qty INT)");
            string cs = sql.ConnectionString("Tabs");

            Assert.True(SRS_DB_Manager.CheckIfTableexist("Sales.Lines", cs));
            Assert.False(SRS_DB_Manager.CheckIfTableexist("Lines", cs));
        }

        [Fact]
        public void DropReportTablesDropsTheTablesAndLogRowsOfOneKey()
        {
            CreateReportDatabase("Biz4", "Rep4");
            Exec("Rep4", "CREATE TABLE [K1_Order] (A INT)", "CREATE TABLE [K1_Line] (A INT)", "CREATE TABLE [K2_Order] (A INT)",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'K1', '" + Today + "', 'N')",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'K2', '" + Today + "', 'N')");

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
            Exec("Rep5", "CREATE TABLE [OLD1_Order] (A INT)", "CREATE TABLE [OLD1_Line] (A INT)", "CREATE TABLE [NEW1_Order] (A INT)", "CREATE TABLE [OLD2_Order] (A INT)",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'OLD1', '20200101', 'N')",
                "INSERT INTO SRSReportLog VALUES ('ADMIN', 'NEW1', '" + Today + "', 'N')",
                "INSERT INTO SRSReportLog VALUES ('CLERK', 'OLD2', '20200101', 'N')");
            string[] before = Tables("Rep5");

            // SALES has no expired run: nothing goes.
            SRS_DB_Manager.CleanUpTables("SALES", sql.Source, "Rep5", "sa", "x", false);
            Thread.Sleep(1000);
            Assert.Equal(before, Tables("Rep5"));

            SRS_DB_Manager.CleanUpTables("ADMIN", sql.Source, "Rep5", "sa", "x", false);
            WaitFor(() => !Tables("Rep5").Contains("OLD1_Order"));
            WaitFor(() => LogRows("Rep5").Length == 2);

            Assert.Equal(new[] { "NEW1_Order", "OLD2_Order", "SRSReportLog" }, Tables("Rep5"));
            Assert.Equal(new[] { "ADMIN|NEW1|" + Today + "|N", "CLERK|OLD2|20200101|N" }, LogRows("Rep5"));
        }
    }
}
