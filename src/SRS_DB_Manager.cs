/*
 * Prepares a SQL Server database for report work tables and removes those tables again.
 * CheckIfTheDBExist connects at server level, creates the report database if it is missing, builds
 * a connection string for it, creates the log table there, drops an old log table from the other
 * named database and then aligns the report database's collation with that database.
 * DropReportTables deletes every table whose name starts with a given GUID prefix, along with its
 * log entry, and CleanUpTables runs that on a separate thread for each expired log entry of an
 * operator. Names and literals placed into SQL text go through the private quoting helpers at the
 * end of the class.
 */
using System;
using System.Threading;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using ZENVIVIK.Properties;

namespace ZENVIVIK
{
    public class SRS_DB_Manager
    {
        /// <summary>
        /// Static, so it is shared by all callers and overwritten by each CleanUpTables call.
        /// </summary>
        public static string CleanUpConnectionString { get; set; }
        public static string CleanUpOpeatorCode { get; set; }

        /// <summary>
        /// Returns an empty string when no listed database matches SRSDBName, yet the log table,
        /// drop and collation steps still run. DBCollation is used only when it is letters, digits
        /// and underscores, so "Latin1_General_CI_AS" is kept but "Latin1 General" is dropped and
        /// the server default applies.
        /// </summary>
        public static string CheckIfTheDBExist(string SQLServerName, string DBName, string UserID, string Password, bool IntegratedSecurity, string SRSDBName, string DBCollation = null)
        {
            try
            {
                string NewSQLConnectionString = String.Empty;

                string sqlCurrentConnectionString = "Data Source='{0}';User Id={1};Password={2};Integrated Security={3}";
                // The bool is formatted as True or False, and with no Initial Catalog the
                // connection opens the login's default database.
                string CurrentConnectionString = string.Format(sqlCurrentConnectionString, SQLServerName, UserID, Password, IntegratedSecurity);
                CurrentConnectionString += ";Application Name = SYSPRO Reporting Services";

                using (SqlConnection cn = new SqlConnection(CurrentConnectionString))
                {
                    cn.Open();

                    var query = "IF NOT EXISTS(SELECT * FROM sys.sysdatabases WHERE NAME=@SRSDBName) ";
                    // A database name in CREATE DATABASE cannot be a parameter, so it is
                    // bracket-quoted here, while the lookups use @SRSDBName.
                    query += "CREATE DATABASE " + QuoteIdentifier(SRSDBName) + " ";
                    if (!string.IsNullOrEmpty(DBCollation) && IsPlainSqlName(DBCollation))
                    {
                        query += "COLLATE " + DBCollation + " ";                    
                    }

                    // Create and select run in one batch, so the reader returns the database row
                    // whether it existed before or was just created.
                    query += "SELECT * FROM sys.sysdatabases WHERE NAME=@SRSDBName";

                    using (SqlCommand cmd = new SqlCommand(query, cn))
                    {
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("@SRSDBName", SRSDBName ?? string.Empty);

                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // The server found the row by its own name rules, so the name it
                                // reports is compared without regard to case.
                                if (string.Equals(SRSDBName, rdr[0].ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    string NewSQLConnectionStringTemplate = "Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}";
                                    // The returned string names the report database as its catalog
                                    // and carries no application name.
                                    NewSQLConnectionString = string.Format(NewSQLConnectionStringTemplate, SQLServerName, SRSDBName, UserID, Password, IntegratedSecurity);
                                    break;
                                }
                            }
                        }
                    }
                }

                // The log table goes into the report database, but the drop targets DBName, and
                // the collation check runs over the server-level connection string.
                Create_SRS_LogTable(SQLServerName, SRSDBName, UserID, Password, IntegratedSecurity);

                DeleteSRSReportLogTable(SQLServerName, DBName, UserID, Password, IntegratedSecurity);

                CheckSqlCollations(DBName, SRSDBName, CurrentConnectionString);

                return NewSQLConnectionString;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }
        /// <summary>
        /// Reads both collations with databasepropertyex and compares them as ordinal,
        /// case-sensitive strings. A NULL result comes back from ExecuteScalar as DBNull, whose
        /// ToString is an empty string.
        /// </summary>
        public static void CheckSqlCollations(string DatabaseName, string SRSDatabaseName, string SQLConnectionString)
        {
            try
            {
                string databaseCollation = string.Empty;
                string srsDatabaseCollation = string.Empty;

                string qryDbColl = "SELECT databasepropertyex(@DatabaseName,'Collation')";
                string qrySrsDbColl = "SELECT databasepropertyex(@SRSDatabaseName,'Collation')";

                using (SqlConnection connection = new SqlConnection(SQLConnectionString))
                {
                    connection.Open();

                    using (SqlCommand cmdDb = new SqlCommand(qryDbColl, connection))
                    {
                        cmdDb.Parameters.AddWithValue("@DatabaseName", DatabaseName ?? string.Empty);
                        databaseCollation = cmdDb.ExecuteScalar().ToString();
                    }

                    using (SqlCommand cmdSrsDb = new SqlCommand(qrySrsDbColl, connection))
                    {
                        cmdSrsDb.Parameters.AddWithValue("@SRSDatabaseName", SRSDatabaseName ?? string.Empty);
                        srsDatabaseCollation = cmdSrsDb.ExecuteScalar().ToString();
                    }

                    // The connection is reopened only when the collations differ and the report
                    // database must be altered.
                    connection.Close();

                    if (databaseCollation != srsDatabaseCollation)
                    {
                        connection.Open();

                        // The collation name is appended exactly as the server reported it for
                        // DatabaseName.
                        var qryAlterSrsCollation = "ALTER DATABASE " + QuoteIdentifier(SRSDatabaseName) + " COLLATE " + databaseCollation;
                        // WITH ROLLBACK IMMEDIATE rolls back the open transactions of other
                        // sessions and disconnects them, so the ALTER does not wait on them.
                        var qrySetSingleUser = "ALTER DATABASE " + QuoteIdentifier(SRSDatabaseName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                        var qrySetMultiUser = "ALTER DATABASE " + QuoteIdentifier(SRSDatabaseName) + " SET MULTI_USER WITH ROLLBACK IMMEDIATE";

                        // Order matters: collation cannot change while other users are connected,
                        // so single-user mode comes first. Multi-user is restored last, also when
                        // the change fails.
                        using (SqlCommand cmdSingle = new SqlCommand(qrySetSingleUser, connection))
                        {
                            cmdSingle.ExecuteScalar();
                        }

                        try
                        {
                            using (SqlCommand cmdAlterSrsDb = new SqlCommand(qryAlterSrsCollation, connection))
                            {
                                cmdAlterSrsDb.ExecuteScalar();
                            }
                        }
                        finally
                        {
                            // Runs even when the ALTER throws, and that exception then continues
                            // to the outer catch.
                            using (SqlCommand cmdMulti = new SqlCommand(qrySetMultiUser, connection))
                            {
                                cmdMulti.ExecuteScalar();
                            }
                        }

                        connection.Close();
                    }
                }
            }
            catch (Exception x)
            {
                // Only the message survives, prefixed with the method name; the original exception
                // type and stack trace are not kept.
                throw new Exception("CheckSqlCollation - " + x.Message);
            }

        }

        /// <summary>
        /// Connects to DBName, not the report database, and drops SRSReportLog only when
        /// CheckIfTableexist finds it there. Any failure in the lookup or the drop is caught and
        /// ignored.
        /// </summary>
        public static void DeleteSRSReportLogTable(string SQLServerName, string DBName, string UserID, string Password, bool IntegratedSecurity)
        {
            try
            {
                string CurrentConnectionStringTemplate = "Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}";
                string CurrentConnectionString = string.Format(CurrentConnectionStringTemplate, SQLServerName, DBName, UserID, Password, IntegratedSecurity);
                CurrentConnectionString += ";Application Name = SYSPRO Reporting Services";
                if (CheckIfTableexist("SRSReportLog", CurrentConnectionString))
                {
                    using (SqlConnection cn = new SqlConnection(CurrentConnectionString))
                    {
                        cn.Open();

                        string query = "DROP TABLE SRSReportLog";

                        using (SqlCommand cmd = new SqlCommand(query, cn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }

                }
            }
            catch (Exception x)
            {
            }
        }

        /// <summary>
        /// Runs the table script stored in the resources against the report database; any error is
        /// caught and ignored.
        /// </summary>
        private static void Create_SRS_LogTable(string SQLServerName, string DBName, string UserID, string Password, bool IntegratedSecurity)
        {
            try
            {
                string CurrentConnectionStringTemplate = "Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}";
                string CurrentConnectionString = string.Format(CurrentConnectionStringTemplate, SQLServerName, DBName, UserID, Password, IntegratedSecurity);
                CurrentConnectionString += ";Application Name = SYSPRO Reporting Services";
                using (SqlConnection cn = new SqlConnection(CurrentConnectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand(Properties.Resources.CreateReportLogTable, cn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception Except)
            {
            }
        }

        /// <summary>
        /// Builds a connection string for the report database and hands it to the private overload;
        /// errors are ignored.
        /// </summary>
        public static void DropReportTables(string StrGUID, string SQLServerName, string SRSDBName, string UserID, string Password, bool IntegratedSecurity)
        {
            try
            {
                string CurrentConnectionStringTemplate = "Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}";
                string CurrentConnectionString = string.Format(CurrentConnectionStringTemplate, SQLServerName, SRSDBName, UserID, Password, IntegratedSecurity);
                CurrentConnectionString += ";Application Name = SYSPRO Reporting Services";
                DropReportTables(StrGUID, CurrentConnectionString);
            }
            catch (Exception Except)
            {
            }
        }

        /// <summary>
        /// The batch concatenates one DROP statement per matching table and runs the result with
        /// EXECUTE. For prefix "ab12" with tables ab12_Main and ab12_Sub it runs "drop table
        /// [ab12_Main];" and "drop table [ab12_Sub];", each followed by CR LF. Because the match is
        /// a LIKE pattern, an underscore or percent sign in the prefix acts as a wildcard.
        /// </summary>
        private static void DropReportTables(string StrGUID, string SYSPROSQLConnString)
        {
            //1. Get all table that has the GUID.
            //2. Drop tables
            try
            {
                using (SqlConnection connection = new SqlConnection(SYSPROSQLConnString))
                {
                    connection.Open();

                    string qryGetTables = "DECLARE @x VARCHAR(max)\n";
                    qryGetTables += ", @enter CHAR(2); ";
                    qryGetTables += "SELECT @x = '' ";
                    qryGetTables += ", @enter = CHAR(13)+CHAR(10); ";
                    qryGetTables += "SELECT @x = @x + 'drop table [' + table_name + '];' + @enter  ";
                    qryGetTables += "FROM INFORMATION_SCHEMA.TABLES ";
                    qryGetTables += "WHERE table_name like @StrGUID + '%' ";
                    qryGetTables += "PRINT @x ";
                    qryGetTables += "EXECUTE (@x); ";
                    using (SqlCommand commandGetTables = new SqlCommand(qryGetTables, connection))
                    {
                        commandGetTables.Parameters.AddWithValue("@StrGUID", StrGUID ?? string.Empty);
                        commandGetTables.ExecuteNonQuery();
                    }


                    // The resource template takes the GUID at {0} with quotes doubled, and the log
                    // entry is deleted only after the table drops, on the same connection.
                    string sqlDeleteLogInfo = string.Format(Properties.Resources.DeleteReportLogItem, EscapeSqlLiteral(StrGUID));
                    using (SqlCommand cmdDeleteLogItem = new SqlCommand(sqlDeleteLogInfo, connection))
                    {
                        cmdDeleteLogItem.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception Except)
            {
            }
        }

        /// <summary>
        /// Stores the connection string and operator in static fields, then starts cleanup on a new
        /// thread with this call's values, so a second call does not change the first cleanup.
        /// </summary>
        public static void CleanUpTables(string SYSPROOpeator, string SQLServerName, string SRSDBName, string UserID, string Password, bool IntegratedSecurity)
        {
            try
            {
                string CurrentConnectionStringTemplate = "Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}";
                CleanUpConnectionString = string.Format(CurrentConnectionStringTemplate, SQLServerName, SRSDBName, UserID, Password, IntegratedSecurity);
                CleanUpConnectionString += ";Application Name = SYSPRO Reporting Services";

                CleanUpOpeatorCode = SYSPROOpeator;

                // These locals are what the lambda captures. A thread made this way is a
                // foreground thread and is not joined, so the method returns at once while the
                // process stays alive until cleanup ends.
                string ConnectionString = CleanUpConnectionString, OpeatorCode = CleanUpOpeatorCode;
                Thread MyThread = new Thread(() => CleanUpThread(ConnectionString, OpeatorCode));
                MyThread.Start();
            }
            catch (Exception Except)
            {
            }
        }


        /// <summary>
        /// The resource query, given the operator code, lists expired log entries, and the first
        /// column of each row is taken as a table prefix. DropReportTables opens its own connection
        /// each time because this one is busy with the open reader.
        /// </summary>
        private static void CleanUpThread(string ConnectionString, string OpeatorCode)
        {
            //1. Search for all the table that belongs to the operator
            //2. Search if the table has expired
            //3. Call Drop all the report table
            //4. delete all report log table
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();

                    string sqlSearchForReportTable = string.Format(Properties.Resources.ListReportLogByExpired, EscapeSqlLiteral(OpeatorCode));

                    using (SqlCommand cmdSearchReportTable = new SqlCommand(sqlSearchForReportTable, connection))
                    {
                        using (SqlDataReader rdr = cmdSearchReportTable.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                DropReportTables(rdr[0].ToString(), ConnectionString);
                            }
                        }
                    }
                }
            }
            catch (Exception Except)
            {
            }
        }

        /// <summary>
        /// OBJECT_ID resolves the quoted name in the connection's database and default schema. The
        /// result stays false when the query returns no row or a value other than "1", and errors
        /// are rethrown.
        /// </summary>
        public static bool CheckIfTableexist(string TableName, string SYSPROSQLConnString)
        {
            try
            {
                bool CanWeProceed = false;

                string sqlSearchForReportTable = "IF OBJECT_ID(QUOTENAME(@TableName)) IS NOT NULL ";
                sqlSearchForReportTable += "SELECT '1' ELSE BEGIN SELECT '0' END";

                using (SqlConnection connection = new SqlConnection(SYSPROSQLConnString))
                {
                    connection.Open();

                    using (SqlCommand cmdSearchReportTable = new SqlCommand(sqlSearchForReportTable, connection))
                    {
                        cmdSearchReportTable.Parameters.AddWithValue("@TableName", TableName ?? string.Empty);

                        using (SqlDataReader rdr = cmdSearchReportTable.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                switch (rdr[0].ToString())
                                {
                                    case "1":
                                        CanWeProceed = true;
                                        break;
                                    case "0":
                                        CanWeProceed = false;
                                        break;
                                }
                            }
                        }
                    }
                }
                return CanWeProceed;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Doubles closing brackets and wraps the name, so "a]b" becomes "[a]]b]" and null becomes
        /// "[]".
        /// </summary>
        private static string QuoteIdentifier(string Name)
        {
            return "[" + (Name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private static bool IsPlainSqlName(string Name)
        {
            // The + quantifier rejects an empty string, as does any space, dot or hyphen.
            return Regex.IsMatch(Name, "^[A-Za-z0-9_]+$");
        }

        private static string EscapeSqlLiteral(string Value)
        {
            // Doubles single quotes for use inside a quoted SQL literal, so O'Neil becomes
            // O''Neil, and null becomes an empty string.
            return (Value ?? string.Empty).Replace("'", "''");
        }
    }
}
