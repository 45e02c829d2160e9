/*
 * Points a Crystal Reports document and its subreports at SQL Server tables through the ODBC
 * driver, and in most paths rebuilds the joins between those tables. A caller builds the class
 * with a connection string, the report, an XML file and a table prefix, then calls one of three
 * public setup methods. Each of these parses the connection string, reads the XML file's root
 * element name, retargets the subreports, retargets the main report, and verifies the database.
 * Aliases longer than 120 characters are swapped for GUID-based ones, kept in two dictionaries
 * that the methods share, and handed to SRS_New_TableAlias. Joins come from custom XML nodes or
 * are rebuilt from the old links, matched on fields whose names end in "_id".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.Shared;
using DataDefModel = CrystalDecisions.ReportAppServer.DataDefModel;
using System.Data.SqlClient;
using System.Xml;
using sysproreportingservices;
using System.Globalization;
using System.IO;

namespace ZENVIVIK
{
	/// <summary>
	/// Methods share the fields below instead of passing values between them. GetConnStringBuilder
	/// and GetRootTableName must run before any per-report setup method, because those methods read
	/// _SqlConnectionStringBuilder and RootElementName.
	/// </summary>
	public class SRS_Setup_ODBC_DataSource
	{
		/// <summary>
		/// Client document of _ReportDocument, taken in the constructor; the main report methods
		/// fetch it again if it is null. Main report table moves and verification go through it,
		/// and it is refreshed after each subreport is retargeted.
		/// </summary>
		private ISCDReportClientDocument RCD;
		/// <summary>
		/// Report given to the constructor. Its Subreports list drives the subreport loops, and its
		/// ReportClientDocument supplies the SubreportController that moves subreport tables.
		/// </summary>
		private CrystalDecisions.CrystalReports.Engine.ReportDocument _ReportDocument { get; set; }
		/// <summary>
		/// Parsed form of SRSSQLConnString, set by GetConnStringBuilder, and null until then. Every
		/// new connection takes its server, database, user, password and integrated security flag
		/// from it.
		/// </summary>
		private SqlConnectionStringBuilder _SqlConnectionStringBuilder { get; set; }
		/// <summary>
		/// Connection string for the SQL Server holding the report tables; GetConnStringBuilder
		/// rejects it when it is null or empty.
		/// </summary>
		private string SRSSQLConnString { get; set; }
		/// <summary>
		/// XML file named to the constructor. GetRootTableName reads its root element, and its
		/// folder becomes Reportdirectory.
		/// </summary>
		private string XMLFilename { get; set; }
		/// <summary>
		/// Name of the XML file's root element. A report table whose name equals it, ignoring case,
		/// is checked against the database in the non-Sql methods and removed from the report when
		/// the check returns false.
		/// </summary>
		private string RootElementName { get; set; }
		/// <summary>
		/// Prefix put, with an underscore, in front of every new SQL table name. The Sql methods
		/// also expect the current table names to begin with a prefix of this same length.
		/// </summary>
		public string TblGUID { get; set; }
		/// <summary>
		/// ODBC data source name, used in place of a server in the logon properties when
		/// UseConnectionString is false.
		/// </summary>
		public string DSNName { get; set; }
		/// <summary>
		/// Chooses between a connection string without a DSN (true) and the named DSN (false) when
		/// the logon properties are built; both constructors set it to true.
		/// </summary>
		private bool UseConnectionString { get; set; }
		/// <summary>
		/// Each instance keeps its own, so the table existence checks use the connection string
		/// given to this object's constructor.
		/// </summary>
		public string ConnectionString { get; set; }
		/// <summary>
		/// Optional XML holding custom joins: MainReport/TableLinks/TableLink nodes for the main
		/// report, and SubReports/SubReport nodes with a Name attribute and a TableLinks child for
		/// subreports. When it is null, joins are rebuilt from the report's old links.
		/// </summary>
		public XmlNode xnTableLinks { get; set; }
		/// <summary>
		/// Optional XML listing table aliases whose joins are dropped after a default rebuild.
		/// MainReport/TableName entries apply to the main report, and SubReport/TableName entries
		/// apply to every subreport. SetupTableLinks sets this field to null after using it.
		/// </summary>
		public XmlNode xnRemoveTableLinks { get; set; }
		/// <summary>
		/// Folder of the XML file with a trailing backslash, given to SRS_New_TableAlias with each
		/// map of renamed aliases.
		/// </summary>
		private string Reportdirectory { get; set; }
		/// <summary>
		/// Maps each new short alias to the long alias it replaced. It is cleared at the start of
		/// the main report and of each subreport, so it holds only the renames of the report
		/// processed last. SetupTableLinks uses it to key a shortened table by its long alias.
		/// </summary>
		private Dictionary<string, string> NewTableAliases = new Dictionary<string, string>();
		/// <summary>
		/// Reverse of NewTableAliases, mapping a long alias to its short one, and cleared at the
		/// same points. GetUpdatedTableAlias reads it, so a link that names a long alias is
		/// attached to the shortened table.
		/// </summary>
		private Dictionary<string, string> AliasForTableLinks = new Dictionary<string, string>();

		//Timings
		private sysproreportingservices.sysproreportingservices CCIObject;
		/// <summary>
		/// When true, the setup methods time each step with a Stopwatch and write the milliseconds
		/// to Trace under traceSource. When false, no Stopwatch is created.
		/// </summary>
		public bool WriteTraceTimes{ get; set; }
		/// <summary>
		/// Message and elapsedMs are scratch values for the trace lines; every timed method shares
		/// them and overwrites them at each checkpoint.
		/// </summary>
		private string Message;
		private long elapsedMs;
		/// <summary>
		/// Category passed with every timing line sent to Trace.WriteLine.
		/// </summary>
		private string traceSource = "ZENVIVIK";

		/// <summary>
		/// Stores the inputs, runs SystemInfoQueryOptions.SetupSystemInformation on the report with
		/// the XML file, and only then takes the client document into RCD. Any failure is logged
		/// and rethrown, so no object is returned.
		/// </summary>
		public SRS_Setup_ODBC_DataSource(string SQLConnString, ref ReportDocument reportdocument, string xmlfilename, string tblguid, string dsnname, string ConnectionType, string RPTConnectionString,  sysproreportingservices.sysproreportingservices _CCIObject,bool ShowCoverSheet,XmlDocument XmlThemeFile, int PaperSize)
		{
			try
			{
				_ReportDocument = reportdocument;
				SRSSQLConnString = SQLConnString;
				XMLFilename = xmlfilename;
				TblGUID = tblguid;
				DSNName = dsnname;
				UseConnectionString = true;
				ConnectionString = RPTConnectionString;
				CCIObject = _CCIObject;
				// ShowCoverSheet, XmlThemeFile and PaperSize go only to SystemInfoQueryOptions;
				// this class keeps none of them.
				SystemInfoQueryOptions systemInfo = new SystemInfoQueryOptions(CCIObject, ShowCoverSheet, XmlThemeFile, PaperSize);
				systemInfo.SetupSystemInformation(xmlfilename, _ReportDocument);
				RCD = _ReportDocument.ReportClientDocument;

				FileInfo fi = new FileInfo(xmlfilename);
				// Reportdirectory is the file's folder plus a backslash: D:\Work\a.xml gives
				// D:\Work\. FileInfo resolves a relative name against the current directory.
				Reportdirectory = fi.Directory.ToString() + "\\";
			}
			catch (Exception ex)
			{
                clsDebug.WriteDebug("Error: SRS_Setup_ODBC_DataSource ln 108", ex.Message);
				throw ex;
			}
		}

        /// <summary>
        /// Stores the same state as the other constructor, but skips the system information step
        /// and takes no CCIObject, so that field stays null.
        /// </summary>
        public SRS_Setup_ODBC_DataSource(string SQLConnString, ref ReportDocument reportdocument, string xmlfilename, string tblguid, string dsnname, string ConnectionType, string RPTConnectionString)
        {
            try
            {
                _ReportDocument = reportdocument;
                SRSSQLConnString = SQLConnString;
                XMLFilename = xmlfilename;
                TblGUID = tblguid;
                DSNName = dsnname;
                UseConnectionString = true;
                ConnectionString = RPTConnectionString;
                RCD = _ReportDocument.ReportClientDocument;

				FileInfo fi = new FileInfo(xmlfilename);
				Reportdirectory = fi.Directory.ToString() + "\\";
            }
            catch (Exception ex)
            {
                clsDebug.WriteDebug("Error: SRS_Setup_ODBC_DataSource ", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Runs the setup for a report: builds the connection, reads the root element, retargets
        /// each subreport that has tables and does not use the XML driver, retargets the main
        /// report and rebuilds its joins, then verifies. A subreport failure is rethrown and stops
        /// the run before the main report. SetupMainReportDB logs its own failures and returns, so
        /// VerifyDatabase still runs after them.
        /// </summary>
        public void SetupReportODBCDataSource()
        {
            try
            {
                // Must come first, because every later step reads the builder this sets.
                // GetRootTableName must also run before any root table check.
                GetConnStringBuilder();
                GetRootTableName();
                // Subreports are retargeted before the main report. Each phase clears the shared
                // alias dictionaries first, so renames made in one report never reach the links of
                // another.
                SetupSubreportDataSource(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                SetupMainReportDB(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);

                // Final check of the whole report against the new table locations; an error here
                // is logged and rethrown.
                RCD.VerifyDatabase();
            }
            catch (Exception ex)
            {
                clsDebug.WriteDebug("Error: SetupReportODBCDataSource ", ex.Message);
                throw ex;
            }
        }

		/// <summary>
		/// Runs the same steps as SetupReportODBCDataSource, with optional timing of each step.
		/// Subreports go through SetupSubreportDataSourceDocuments, which takes custom subreport
		/// joins from the MainReport nodes. That method and SetupMainReportDB log their failures
		/// without rethrowing them, so the caller only sees errors from parsing, from reading the
		/// root element, or from the final verification.
		/// </summary>
		public void SetupDocumentODBCDataSource()
        {
			// Stays null unless WriteTraceTimes is set, and every use below sits inside the same
			// check. Each checkpoint except the last reads, stops, resets and restarts the watch,
			// so each trace line gives the time of one step only: steps of 3 ms and 12 ms trace as
			// 3 and 12, not 3 and 15.
			Stopwatch timedCaller = null;
            try
            {
				if(WriteTraceTimes)
				{
					timedCaller = Stopwatch.StartNew();
				}

                GetConnStringBuilder();
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "GetConnStringBuilder elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                GetRootTableName();
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "GetRootTableName elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                // In this document variant, custom joins for each subreport are read from
                // MainReport/TableLinks in xnTableLinks, not from the SubReports section.
                SetupSubreportDataSourceDocuments(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "SetupSubreportDataSourceDocuments elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                SetupMainReportDB(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "SetupMainReportDB elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                RCD.VerifyDatabase();
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "VerifyDatabase elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
				}
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Retargets tables only. It rebuilds no joins and makes no root table existence check.
        /// Subreports are handled only when their first table alias starts with documents_document,
        /// and main report tables are renamed by swapping the prefix of their current names. Every
        /// error is rethrown to the caller.
        /// </summary>
        public void SetupDocumentODBCDataSourceSql()
        {
			Stopwatch timedCaller = null;
            try
            {
				if(WriteTraceTimes)
				{
					timedCaller = Stopwatch.StartNew();
				}

                GetConnStringBuilder();
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "GetConnStringBuilder elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                GetRootTableName();
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "GetRootTableName elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                // Subreports come first. Each one clears the shared alias dictionaries, and
                // SetupMainReportDBSql clears them again before making its own renames.
                SetupSubreportDataSourceDocumentsSql(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "SetupSubreportDataSourceDocuments elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                // Errors here are rethrown, unlike in SetupMainReportDB, so VerifyDatabase is not
                // reached after a failure.
                SetupMainReportDBSql(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "SetupMainReportDB elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                RCD.VerifyDatabase();
				if(WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "VerifyDatabase elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
				}
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Points each main report table at a SQL table named TblGUID plus the tail of its old
        /// name, and removes tables that cannot be placed. It then shortens long aliases, replaces
        /// all joins with custom XML joins or with joins rebuilt from the old links, and verifies.
        /// Connection values come from _SqlConnectionStringBuilder, and strServerName is used only
        /// as QE_ServerDescription. All errors are logged and swallowed, so callers carry on.
        /// </summary>
        private void SetupMainReportDB(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                // Starts the shared maps empty, so that during the link rebuild below they hold
                // only this report's renames.
                NewTableAliases.Clear();
                AliasForTableLinks.Clear();
                List<string> TableAliases = new List<string>();

                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }

                // The same database is seen through its interface and as the concrete Database.
                // The loop walks the concrete object's Tables, and the interface is used for
                // TableLinks and alias lookups.
                DataDefModel.ISCRDatabase sycciDatabase = RCD.DatabaseController.Database;
                DataDefModel.Database crDatabase = ((DataDefModel.Database)(sycciDatabase));
                CrystalDecisions.ReportAppServer.Controllers.DatabaseController crDatabaseController = RCD.DatabaseController;

                DataDefModel.Table crDatabaseTable = new DataDefModel.Table();
                DataDefModel.PropertyBag crDatabaseTableProperty = new DataDefModel.PropertyBag();

                // Inner bag for the logon properties. It is stored under QE_LogonProperties in the
                // outer bag crDatabaseTableProperty, and the outer bag becomes the attributes of
                // the connection info.
                DataDefModel.PropertyBag crTableConnectionProperty = new DataDefModel.PropertyBag();

                if (UseConnectionString)
                {
                    // With integrated security, the ODBC string names no server or database; the
                    // separate Database and Server entries added next supply them.
                    if (_SqlConnectionStringBuilder.IntegratedSecurity)
                    {
                        crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
                        clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Trusted_Connection=yes");

                    }
                    else
                    {
                        // Example: DataSource SQL01 and InitialCatalog Reports give Driver={SQL
                        // Server};Server=SQL01;Database=Reports. The user and password are not put
                        // in this string; they are set on the connection info below.
                        crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                        clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);

                    }
                    clsDebug.WriteDebug("Using Connection String", "DB: " + _SqlConnectionStringBuilder.InitialCatalog + " Server: " + _SqlConnectionStringBuilder.DataSource);

                    crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                    crTableConnectionProperty.Add("Server", _SqlConnectionStringBuilder.DataSource);
                    // Trusted_Connection is "1" with integrated security and "0" otherwise,
                    // following the parsed builder's flag rather than the UseIntegratedSecurity
                    // parameter.
                    if (_SqlConnectionStringBuilder.IntegratedSecurity)
                    {
                        crTableConnectionProperty.Add("Trusted_Connection", "1");
                    }
                    else
                    {
                        crTableConnectionProperty.Add("Trusted_Connection", "0");
                    }
                    crTableConnectionProperty.Add("UseDSNProperties", "False");

                    // The outer attributes select crdb_odbc.dll with the ODBC (RDO) type. This
                    // branch leaves QE_DatabaseName empty, while the DSN branch puts the catalog
                    // there.
                    crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
                    crDatabaseTableProperty.Add("QE_DatabaseName", "");
                    crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
                    crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
                    crDatabaseTableProperty.Add("QE_ServerDescription", strServerName);
                    crDatabaseTableProperty.Add("QE_SQLDB", "True");

                    crDatabaseTableProperty.Add("SSO Enabled", "False");
                }
                else
                {
                    clsDebug.WriteDebug("Using ODBC ", "Connection");
                    crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                    crTableConnectionProperty.Add("DSN", DSNName);
                    if (_SqlConnectionStringBuilder.IntegratedSecurity)
                    {
                        crTableConnectionProperty.Add("Trusted_Connection", "1");
                    }
                    else
                    {
                        crTableConnectionProperty.Add("Trusted_Connection", "0");
                    }
                    crTableConnectionProperty.Add("UseDSNProperties", "False");

                    crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
                    crDatabaseTableProperty.Add("QE_DatabaseName", _SqlConnectionStringBuilder.InitialCatalog);
                    crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
                    crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
                    crDatabaseTableProperty.Add("QE_ServerDescription", DSNName);
                    crDatabaseTableProperty.Add("QE_SQLDB", "True");

                    crDatabaseTableProperty.Add("SSO Enabled", "False");
                }

                //Set up connection info object		
                DataDefModel.ConnectionInfo crDatabaseTableConnection = new DataDefModel.ConnectionInfo();

                crDatabaseTableConnection.Attributes = crDatabaseTableProperty;
                crDatabaseTableConnection.Kind = DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                // UserID and Password are empty strings when the connection string sets neither,
                // as with integrated security.
                crDatabaseTableConnection.UserName = _SqlConnectionStringBuilder.UserID;
                crDatabaseTableConnection.Password = _SqlConnectionStringBuilder.Password;

                // A single Table object carries this connection info for every table. The loop
                // overwrites its Name, QualifiedName and Alias before each SetTableLocation call.
                crDatabaseTable.ConnectionInfo = crDatabaseTableConnection;

                foreach (DataDefModel.Table table in crDatabase.Tables)
                {
                    // Example: TblGUID ABC and the table name Documents/Document/Line give
                    // ABC_Line and Reports.dbo.ABC_Line. A name without '/' is kept whole, because
                    // LastIndexOf returns -1 and the substring then starts at 0.
                    crDatabaseTable.Name = this.TblGUID + "_" + table.Name.Substring(table.Name.LastIndexOf("/") + 1);
                    crDatabaseTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crDatabaseTable.Name;
                    // The main report builds its new alias from the table name, with '/' turned
                    // into '_', e.g. Documents_Document_Line; the subreport methods build it from
                    // the table alias instead.
                    crDatabaseTable.Alias = table.Name.Replace("/", "_");


                    // Only the table named like the XML root element, ignoring case, is checked
                    // against the database; GetRootTableName must already have set
                    // RootElementName.
                    if (table.Name.ToLower() == RootElementName.ToLower())
                    {
                        try
                        {
                            // A root table for which CheckIfTableexist returns false is removed
                            // from the report and skipped. If the check itself throws, the error
                            // is ignored and the table goes on to SetTableLocation as usual.
                            if (!SRS_DB_Manager.CheckIfTableexist(crDatabaseTable.Name, ConnectionString))
                            {
                                crDatabaseController.RemoveTable(table.Alias);
                                clsDebug.WriteDebug("Removed table", crDatabaseTable.Name);
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    // Setting the table location can fail if the table name and location do not match,
                    // e.g. the table is not found in the database; such a table is removed from the report
                    try
                    {
                        // If this fails, the catch below removes the table from the report and the
                        // loop moves on to the next table.
                        RCD.DatabaseController.SetTableLocation(table, crDatabaseTable);

                        //Check if table name is greater than 120 characters
                        if (crDatabaseTable.Alias.Length > 120)
                        {
                            // An alias over 120 characters is queued for renaming after
                            // verification. The table's current alias, with '/' turned into '_',
                            // is queued too when it differs from the new one.
                            TableAliases.Add(crDatabaseTable.Alias);
                            if (table.Alias.Replace("/", "_") != crDatabaseTable.Alias)
                            {
                                TableAliases.Add(table.Alias.Replace("/", "_"));
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        clsDebug.WriteDebug("Error: on set table location", crDatabaseTable.Name);
                        RCD.DatabaseController.RemoveTable(table.Alias);
                    }


                }

                clsDebug.WriteDebug("Switch all Database", " tables to point to sql server \n\r");
                // The old links are copied and then all removed before
                // ReportDocument.VerifyDatabase, so verification sees the new tables with no joins
                // in place.
                DataDefModel.TableLinks TblLinks = sycciDatabase.TableLinks.Clone(true);
                sycciDatabase.TableLinks.RemoveAll();
                clsDebug.WriteDebug("Removed all table links", " now performaing verify database");
                _ReportDocument.VerifyDatabase();

                // Read again after verification, so the alias lookups below use the database as it
                // now stands.
                sycciDatabase = RCD.DatabaseController.Database;
                clsDebug.WriteDebug("After verify database", " Table links count: " + sycciDatabase.TableLinks.Count);

                foreach (string alias in TableAliases)
                {

                    DataDefModel.ISCRTable aliasTableID = sycciDatabase.Tables.FindTableByAlias(alias);

                    if (aliasTableID != null)
                    {
                        // Guid.ToString gives 36 characters, with hyphens at positions 8, 13, 18
                        // and 23. Characters 1 to 30 include all four hyphens, so the new alias is
                        // 26 hex digits, well under the 120 limit.
                        string Name = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "");
                        // Both directions are kept: new to old for the alias file and for keying
                        // tables in SetupTableLinks, and old to new for GetUpdatedTableAlias when
                        // links are added.
                        NewTableAliases.Add(Name, alias);
                        AliasForTableLinks.Add(alias, Name);
                        RCD.DatabaseController.ModifyTableAlias(aliasTableID, Name);
                    }

                }

                // Runs only when at least one alias was renamed. SRS_New_TableAlias receives the
                // report's summary title, the new-to-old map and Reportdirectory.
                if (NewTableAliases.Count > 0)
                {
                    SRS_New_TableAlias TableAliasChange = new SRS_New_TableAlias(RCD.SummaryInfo.Title, NewTableAliases, Reportdirectory);
                    TableAliasChange.CreateAliasFile();
                    TableAliasChange = null;
                }
                // Main report joins: custom MainReport entries in xnTableLinks replace every link;
                // otherwise the links are rebuilt from the copy taken above.
                if (xnTableLinks != null)
                {
                    // SelectNodes returns an empty list rather than null, so the entries are
                    // counted. With no main report entries, the default rebuild runs below.
                    if (xnTableLinks.SelectNodes("MainReport/TableLinks/TableLink").Count > 0)
                    {
                        XmlNodeList xnMainRPTTableLinks = xnTableLinks.SelectNodes("MainReport/TableLinks/TableLink");
                        AddCustomTableLinks(xnMainRPTTableLinks);
                        clsDebug.WriteDebug("Done adding custome table links", "\n\r");
                    }
                    else
                    {
                        // The links cloned before they were cleared above are the only source
                        // SetupTableLinks rebuilds from.
                        SetupTableLinks(TblLinks);
                        clsDebug.WriteDebug("Done Setup Table Links", "\n\r");
                    }
                }
                else
                {
                    // Without xnTableLinks, the joins are rebuilt from the copy taken before the
                    // links were cleared.
                    SetupTableLinks(TblLinks);
                }
                clsDebug.WriteDebug("Done adding table links", "\n\r");
                // Second verification, made after the joins are back in place.
                RCD.VerifyDatabase();

                crDatabase = null;
                crDatabaseController = null;
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown; the report keeps any changes
                // made before the failure.
                clsDebug.WriteDebug("Error: SetupMainReportDB ", ex.Message);
            }
        }

        /// <summary>
        /// Retargets each subreport that has tables and whose first table does not use
        /// crdb_xml.dll, in the same way as the main report. It then rebuilds that subreport's
        /// joins from its SubReports entry in xnTableLinks or from its old links. Subreports with
        /// no tables, or on the XML driver, are left untouched. Errors are logged and rethrown,
        /// which ends the loop at the failing subreport.
        /// </summary>
        private void SetupSubreportDataSource(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SubRCD = null;

                // Subreports are handled in index order, and both alias maps are cleared for each
                // one, so a rename in one subreport never maps aliases in the next.
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    NewTableAliases.Clear();
                    AliasForTableLinks.Clear();

                    // Only the first table's Database DLL attribute is checked. It is lowercased
                    // first, so crdb_xml.dll in any letter case excludes the subreport.
                    if(_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables.Count > 0 && 
						_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables[0].ConnectionInfo.Attributes.get_StringValue("Database DLL").ToLower() != "crdb_xml.dll")
					{
						// Table removal, alias changes and links go through the subreport's own
						// client document. SetTableLocation goes through the main document's
						// SubreportController, which takes the subreport name.
						SubRCD = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);

						DataDefModel.Database crDatabase = SubRCD.DatabaseController.Database;
						DataDefModel.Table crDatabaseTable = new DataDefModel.Table();
						DataDefModel.PropertyBag crDatabaseTableProperty = new DataDefModel.PropertyBag();
						DataDefModel.PropertyBag crTableConnectionProperty = new DataDefModel.PropertyBag();

						if (UseConnectionString)
						{
							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
								clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Trusted_Connection=yes");
							}
							else
							{
								crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
								clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
							}
							clsDebug.WriteDebug("Using Connection String", "DB: " + _SqlConnectionStringBuilder.InitialCatalog + " Server: " + _SqlConnectionStringBuilder.DataSource);
							crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
							crTableConnectionProperty.Add("Server", _SqlConnectionStringBuilder.DataSource);
							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Trusted_Connection", "1");
							}
							else
							{
								crTableConnectionProperty.Add("Trusted_Connection", "0");
							}
							crTableConnectionProperty.Add("UseDSNProperties", "False");

							crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
							crDatabaseTableProperty.Add("QE_DatabaseName", "");
							crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
							crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
							crDatabaseTableProperty.Add("QE_ServerDescription", strServerName);
							crDatabaseTableProperty.Add("QE_SQLDB", "True");
							crDatabaseTableProperty.Add("SSO Enabled", "False");
						}
						else
						{
							crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
							crTableConnectionProperty.Add("DSN", DSNName);
							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Trusted_Connection", "1");
							}
							else
							{
								crTableConnectionProperty.Add("Trusted_Connection", "0");
							}
							crTableConnectionProperty.Add("UseDSNProperties", "False");

							crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
							crDatabaseTableProperty.Add("QE_DatabaseName", _SqlConnectionStringBuilder.InitialCatalog);
							crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
							crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
							crDatabaseTableProperty.Add("QE_ServerDescription", DSNName);
							crDatabaseTableProperty.Add("QE_SQLDB", "True");
							crDatabaseTableProperty.Add("SSO Enabled", "False");
						}

						//Set up connection info object		
						DataDefModel.ConnectionInfo crDatabaseTableConnection = new DataDefModel.ConnectionInfo();

						crDatabaseTableConnection.Attributes = crDatabaseTableProperty;
						crDatabaseTableConnection.Kind = DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
						crDatabaseTableConnection.UserName = _SqlConnectionStringBuilder.UserID;
						crDatabaseTableConnection.Password = _SqlConnectionStringBuilder.Password;

						crDatabaseTable.ConnectionInfo = crDatabaseTableConnection;

						// index counts tables that were moved successfully; a removed root table
						// does not advance it.
						int index = 0;
						List<string> TableAliases = new List<string>();

						foreach (DataDefModel.Table table in crDatabase.Tables)
						{
							crDatabaseTable.Name = this.TblGUID + "_" + table.Name.Substring(table.Name.LastIndexOf("/") + 1);
							crDatabaseTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crDatabaseTable.Name;
							// Unlike the main report, a subreport table gets its new alias from
							// its current alias, with '/' turned into '_'.
							crDatabaseTable.Alias = table.Alias.Replace("/", "_");
							try
							{
								// Same root table check as in the main report: a table for which
								// the check returns false is removed and skipped, and an error
								// from the check is only logged.
								if (table.Name.ToLower() == RootElementName.ToLower())
								{
									try
									{
											if (!SRS_DB_Manager.CheckIfTableexist(crDatabaseTable.Name, ConnectionString))
											{
												SubRCD.DatabaseController.RemoveTable(table.Alias);
												clsDebug.WriteDebug("Removed table", crDatabaseTable.Name);
												continue;
											}
                                    }
                                    catch (Exception ex)
                                    {
                                        clsDebug.WriteDebug("ERROR: Failed to set table location: ", crDatabaseTable.Name + " " + ex.ToString());
                                    }
                                }

								// Moved through the subreport controller. A failure here is
								// rethrown by the inner catch and then by the outer one, so the
								// remaining subreports are not processed.
								_ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[i].Name, table, crDatabaseTable);
								// After the move, any '/' in the alias of the table at position
								// index in the subreport's data definition is turned into '_'.
								SubRCD.DataDefController.Database.Tables[index].Alias = SubRCD.DataDefController.Database.Tables[index].Alias.Replace("/", "_");

								//Check if table name is greater than 120 characters
								if (crDatabaseTable.Alias.Length > 120)
								{
									TableAliases.Add(crDatabaseTable.Alias);
									if (table.Alias.Replace("/", "_") != crDatabaseTable.Alias)
									{
										TableAliases.Add(table.Alias.Replace("/", "_"));
									}

								}

								index++;
							}
							catch (Exception ex)
							{
								throw ex;
							}
						}

						foreach (string alias in TableAliases)
						{

                        DataDefModel.ISCRTable aliasTableID = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables.FindTableByAlias(alias);

							if (aliasTableID != null)
							{
								// A subreport alias adds the table name's tail, from its last '_',
								// to the 26 hex digits and ends with '_'. A table named ABC_Line
								// gives <26 hex digits>_Line_, and the closing '_' makes
								// SetupSubreportTableLinks key that table by its whole alias.
								string Name = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "") + aliasTableID.Name.Substring(aliasTableID.Name.LastIndexOf("_")) + "_";
								NewTableAliases.Add(Name, alias);
								AliasForTableLinks.Add(alias, Name);
								SubRCD.DatabaseController.ModifyTableAlias(aliasTableID, Name);
							}

						}

						if (NewTableAliases.Count > 0)
						{
							// Same alias file step as for the main report, with the subreport name
							// in place of the report title.
							SRS_New_TableAlias TableAliasChange = new SRS_New_TableAlias(_ReportDocument.Subreports[i].Name, NewTableAliases, Reportdirectory);
							TableAliasChange.CreateAliasFile();
							TableAliasChange = null;

						}

						// The whole document is refreshed after this subreport's tables change and
						// before its joins are rebuilt.
						RCD.RefreshReportDocument();
						// Subreport joins: a SubReport node whose Name attribute equals this
						// subreport's name supplies custom joins when its TableLinks node has
						// children. In every other case the old links are rebuilt.
						if (xnTableLinks != null)
						{
							XmlNode xnSubReports = null;
							XmlNode xnSubReport = null;
							XmlNode xnTblLink = null;
							// SelectNodes never returns null, so the SubReports node is always
							// looked up. When it is absent, xnSubReports stays null and this
							// subreport gets the default rebuild.
							if (xnTableLinks.SelectNodes("SubReports/SubReport") != null)
							{
								xnSubReports = xnTableLinks.SelectSingleNode("SubReports");
							}
							if (xnSubReports != null)
							{
								// The subreport name is placed inside apostrophes in the XPath, or
								// inside double quotes when it contains an apostrophe.
								string sQuote = _ReportDocument.Subreports[i].Name.Contains("'") ? "\"" : "'";
								if (xnSubReports.SelectSingleNode("SubReport [@Name = " + sQuote + _ReportDocument.Subreports[i].Name + sQuote + "]") != null)
								{
									xnSubReport = xnSubReports.SelectSingleNode("SubReport [@Name = " + sQuote + _ReportDocument.Subreports[i].Name + sQuote + "]");
									xnTblLink = xnSubReport.SelectSingleNode("TableLinks");
									// ChildNodes counts every child node, not only TableLink
									// elements, so any child at all selects the custom path.
									if (xnTblLink.ChildNodes.Count == 0)
									{
										SetupSubreportTableLinks(SubRCD, crDatabase);
										clsDebug.WriteDebug("Done SetupSubreportTableLinks", "\n\r");
									}
									else
									{
										// The custom list replaces all existing links of this
										// subreport. Its aliases are mapped through
										// AliasForTableLinks, which at this point holds this
										// subreport's renames.
										AddSubreportCustomTableLinks(xnTblLink.ChildNodes, SubRCD);
										clsDebug.WriteDebug("Done AddSubreportCustomTableLinks", "\n\r");
									}
								}
								else
								{
									SetupSubreportTableLinks(SubRCD, crDatabase);
								}
							}
							else
							{
								SetupSubreportTableLinks(SubRCD, crDatabase);
							}
						}
						else
						{
							SetupSubreportTableLinks(SubRCD, crDatabase);
							clsDebug.WriteDebug("Done SetupSubreportTableLinks", "\n\r");
						}
					}
                }
            }
            catch (Exception ex)
            {
                // Logged under the subreport step name, then rethrown to
                // SetupReportODBCDataSource.
                clsDebug.WriteDebug("Error  SetupSubreportDataSource", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Does the same retargeting and renaming as SetupSubreportDataSource, with a timing
        /// checkpoint after each step. Custom subreport joins come from the children of
        /// MainReport/TableLinks in xnTableLinks rather than from SubReports, so each qualifying
        /// subreport gets the same custom list. Errors are logged and not rethrown: later
        /// subreports are skipped, but the caller continues.
        /// </summary>
        private void SetupSubreportDataSourceDocuments(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
			Stopwatch timedCaller = null;
            try
            {
				if(WriteTraceTimes)
				{
					timedCaller = Stopwatch.StartNew();
				}

                // One stopwatch runs across all subreports. A skipped subreport adds no
                // checkpoint, so its time is counted in the next trace line.
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    NewTableAliases.Clear();
                    AliasForTableLinks.Clear();

                    if (_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables.Count > 0 && 
						_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables[0].ConnectionInfo.Attributes.get_StringValue("Database DLL").ToLower() != "crdb_xml.dll")
                    {
						if(WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Native XML driver check done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}                       

                        CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD = null;
						SRCD = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);

						DataDefModel.Database crDatabase = SRCD.DatabaseController.Database;

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Get database controller done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						DataDefModel.Table crDatabaseTable = new DataDefModel.Table();
						DataDefModel.PropertyBag crDatabaseTableProperty = new DataDefModel.PropertyBag();
						DataDefModel.PropertyBag crTableConnectionProperty = new DataDefModel.PropertyBag();

						if (UseConnectionString)
						{
							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
								clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Trusted_Connection=yes");
							}
							else
							{
								crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
								clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
							}
							clsDebug.WriteDebug("Using Connection String", "DB: " + _SqlConnectionStringBuilder.InitialCatalog + " Server: " + _SqlConnectionStringBuilder.DataSource);
							crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
							crTableConnectionProperty.Add("Server", _SqlConnectionStringBuilder.DataSource);
							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Trusted_Connection", "1");
							}
							else
							{
								crTableConnectionProperty.Add("Trusted_Connection", "0");
							}
							crTableConnectionProperty.Add("UseDSNProperties", "False");

							crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
							crDatabaseTableProperty.Add("QE_DatabaseName", "");
							crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
							crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
							crDatabaseTableProperty.Add("QE_ServerDescription", strServerName);
							crDatabaseTableProperty.Add("QE_SQLDB", "True");
							crDatabaseTableProperty.Add("SSO Enabled", "False");
						}
						else
						{
							crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
							crTableConnectionProperty.Add("DSN", DSNName);
							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Trusted_Connection", "1");
							}
							else
							{
								crTableConnectionProperty.Add("Trusted_Connection", "0");
							}
							crTableConnectionProperty.Add("UseDSNProperties", "False");

							crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
							crDatabaseTableProperty.Add("QE_DatabaseName", _SqlConnectionStringBuilder.InitialCatalog);
							crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
							crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
							crDatabaseTableProperty.Add("QE_ServerDescription", DSNName);
							crDatabaseTableProperty.Add("QE_SQLDB", "True");
							crDatabaseTableProperty.Add("SSO Enabled", "False");
						}

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Set connection string done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						//Set up connection info object		
						DataDefModel.ConnectionInfo crDatabaseTableConnection = new DataDefModel.ConnectionInfo();

						crDatabaseTableConnection.Attributes = crDatabaseTableProperty;	
						crDatabaseTableConnection.Kind = DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
						crDatabaseTableConnection.UserName = _SqlConnectionStringBuilder.UserID;
						crDatabaseTableConnection.Password = _SqlConnectionStringBuilder.Password;

						crDatabaseTable.ConnectionInfo = crDatabaseTableConnection;

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Create connection info object done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						int index = 0;
						List<string> TableAliases = new List<string>();

						foreach (DataDefModel.Table table in crDatabase.Tables)
						{
							crDatabaseTable.Name = this.TblGUID + "_" + table.Name.Substring(table.Name.LastIndexOf("/") + 1);
							crDatabaseTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crDatabaseTable.Name;
							crDatabaseTable.Alias = table.Alias.Replace("/", "_");
                            try
                            {
                                if (table.Name.ToLower() == RootElementName.ToLower())
                                {
                                    try
                                    {
                                        if (!SRS_DB_Manager.CheckIfTableexist(crDatabaseTable.Name, ConnectionString))
                                        {
                                            SRCD.DatabaseController.RemoveTable(table.Alias);
                                            clsDebug.WriteDebug("Removed table", crDatabaseTable.Name);
                                            continue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        clsDebug.WriteDebug("ERROR: Failed to set table location: ", crDatabaseTable.Name + " " + ex.ToString());
                                    }
                                }

                                // A failure here is rethrown by the inner catch and ends the whole
                                // loop through the outer catch.
                                _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[i].Name, table, crDatabaseTable);
								SRCD.DataDefController.Database.Tables[index].Alias = SRCD.DataDefController.Database.Tables[index].Alias.Replace("/", "_");

								//Check if table name is greater than 120 characters
								if (crDatabaseTable.Alias.Length > 120)
								{
									TableAliases.Add(crDatabaseTable.Alias);
									if (table.Alias.Replace("/", "_") != crDatabaseTable.Alias)
									{
										TableAliases.Add(table.Alias.Replace("/", "_"));
									}

								}

								index++;

								if (WriteTraceTimes)
								{
									elapsedMs = timedCaller.ElapsedMilliseconds;
									timedCaller.Stop();
									Message = "Set Table location for table " + crDatabaseTable.Alias + " done elapsed time in ms:" + elapsedMs;
									Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
									timedCaller.Reset();
									timedCaller.Start();
								}
							}
							catch (Exception ex)
							{
								throw ex;
							}
						}

						foreach (string alias in TableAliases)
						{
							DataDefModel.ISCRTable aliasTableID = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables.FindTableByAlias(alias);

							if (aliasTableID != null)
							{
								string Name = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "") + aliasTableID.Name.Substring(aliasTableID.Name.LastIndexOf("_")) + "_";
								NewTableAliases.Add(Name, alias);
								AliasForTableLinks.Add(alias, Name);

								SRCD.DatabaseController.ModifyTableAlias(aliasTableID, Name);
							}
						}

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Set table alias location done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						if (NewTableAliases.Count > 0)
						{
							SRS_New_TableAlias TableAliasChange = new SRS_New_TableAlias(_ReportDocument.Subreports[i].Name, NewTableAliases, Reportdirectory);
							TableAliasChange.CreateAliasFile();
							TableAliasChange = null;
						}

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "New alias table check done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						RCD.RefreshReportDocument();

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Refresh report document done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						// When xnTableLinks is present, TableLink entries under MainReport decide
						// between custom joins and the default rebuild for this subreport.
						if (xnTableLinks != null)
						{
							// SelectNodes never returns null, so the entries are counted. Without
							// any, MainReport/TableLinks may be absent and the default rebuild runs.
							if (xnTableLinks.SelectNodes("MainReport/TableLinks/TableLink").Count > 0)
							{
								XmlNode xnTblLink = xnTableLinks.SelectSingleNode("MainReport/TableLinks");

								if (xnTblLink.ChildNodes.Count == 0)
								{
									SetupSubreportTableLinks(SRCD, crDatabase);
								}
								else
								{
									// Every child node of MainReport/TableLinks is passed on, and
									// each one must carry TargetTableAlias, SourceTableAlias and
									// JoinType children.
									AddSubreportCustomTableLinksDocuments(xnTblLink.ChildNodes, SRCD);
								}
							}
							else
							{
								SetupSubreportTableLinks(SRCD, crDatabase);
							}

							if (WriteTraceTimes)
							{
								elapsedMs = timedCaller.ElapsedMilliseconds;
								timedCaller.Stop();
								Message = "Set table links done elapsed time in ms:" + elapsedMs;
								Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
								timedCaller.Reset();
								timedCaller.Start();
							}
						}
						else
						{
							SetupSubreportTableLinks(SRCD, crDatabase);

							if (WriteTraceTimes)
							{
								elapsedMs = timedCaller.ElapsedMilliseconds;
								timedCaller.Stop();
								Message = "Set table links done elapsed time in ms:" + elapsedMs;
								Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
								timedCaller.Reset();
								timedCaller.Start();
							}
						}
					}
                }
            }
            catch (Exception ex)
            {
                // Only logged, so the method returns normally after a failure.
                clsDebug.WriteDebug("Error  SetupSubreportDataSource", ex.Message);
            }
        }

        /// <summary>
        /// Retargets the main report's tables with the connection string settings. Each table's new
        /// name replaces the first TblGUID.Length + 1 characters of its current name with TblGUID
        /// and '_'. Tables that cannot be placed are removed, and aliases over 120 characters get
        /// GUID aliases and an alias file. Joins are left alone, and errors are rethrown.
        /// </summary>
        private void SetupMainReportDBSql(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
			Stopwatch timedCaller = null;
            try
            {
				if(WriteTraceTimes)
				{
					timedCaller = Stopwatch.StartNew();
				}

                NewTableAliases.Clear();
                AliasForTableLinks.Clear();
                List<string> TableAliases = new List<string>();

                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }

                DataDefModel.ISCRDatabase sycciDatabase = RCD.DatabaseController.Database;
                DataDefModel.Database crDatabase = ((DataDefModel.Database)(sycciDatabase));
                
				if (WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "Get database controller done elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                DataDefModel.Table crDatabaseTable = new DataDefModel.Table();
                DataDefModel.PropertyBag crDatabaseTableProperty = new DataDefModel.PropertyBag();

                DataDefModel.PropertyBag crTableConnectionProperty = new DataDefModel.PropertyBag();

                // This variant always builds the connection string form and does not consult
                // UseConnectionString or DSNName.
                if (_SqlConnectionStringBuilder.IntegratedSecurity)
                {
                    crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
                }
                else
                {
                    crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                }
              
                crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                crTableConnectionProperty.Add("Server", _SqlConnectionStringBuilder.DataSource);
                if (_SqlConnectionStringBuilder.IntegratedSecurity)
                {
                    crTableConnectionProperty.Add("Trusted_Connection", "1");
                }
                else
                {
                    crTableConnectionProperty.Add("Trusted_Connection", "0");
                }
                crTableConnectionProperty.Add("UseDSNProperties", "False");

                crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
                crDatabaseTableProperty.Add("QE_DatabaseName", "");
                crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
                crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
                crDatabaseTableProperty.Add("QE_ServerDescription", strServerName);
                crDatabaseTableProperty.Add("QE_SQLDB", "True");

                crDatabaseTableProperty.Add("SSO Enabled", "False");

				if (WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "Set connection string done elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                //Set up connection info object		
                DataDefModel.ConnectionInfo crDatabaseTableConnection = new DataDefModel.ConnectionInfo();

                crDatabaseTableConnection.Attributes = crDatabaseTableProperty;
                crDatabaseTableConnection.Kind = DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                crDatabaseTableConnection.UserName = _SqlConnectionStringBuilder.UserID;
                crDatabaseTableConnection.Password = _SqlConnectionStringBuilder.Password;

                crDatabaseTable.ConnectionInfo = crDatabaseTableConnection;

				if (WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "Create connection info object done elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                foreach (DataDefModel.Table table in crDatabase.Tables)
                {

                    // Example: TblGUID ABC (3 characters) and the table name XYZ_Line give
                    // ABC_Line, since characters from position 4 on are kept. A name shorter than
                    // TblGUID.Length + 1 makes Substring throw outside the inner try, and the
                    // method ends.
                    crDatabaseTable.Name = this.TblGUID + "_" + table.Name.Substring(this.TblGUID.Length + 1);
                    crDatabaseTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crDatabaseTable.Name;
                    // The alias comes from the table name with '/' turned into '_', as in
                    // SetupMainReportDB.
                    crDatabaseTable.Alias = table.Name.Replace("/", "_");
                    
                    try
                    {
                        RCD.DatabaseController.SetTableLocation(table, crDatabaseTable);

                        //Check if table name is greater than 120 characters
                        if (crDatabaseTable.Alias.Length > 120)
                        {
                            TableAliases.Add(crDatabaseTable.Alias);
                            if (table.Alias.Replace("/", "_") != crDatabaseTable.Alias)
                            {
                                TableAliases.Add(table.Alias.Replace("/", "_"));
                            }
                        }
                        
                    }
                    catch 
                    {
                        // A table that cannot be moved is removed without any log entry.
                        RCD.DatabaseController.RemoveTable(table.Alias);
                    }

					if (WriteTraceTimes)
					{
						elapsedMs = timedCaller.ElapsedMilliseconds;
						timedCaller.Stop();
						Message = "Set Table location for table " + crDatabaseTable.Alias + " done elapsed time in ms:" + elapsedMs;
						Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
						timedCaller.Reset();
						timedCaller.Start();
					}
                }

                // Read again before the alias lookups. Unlike SetupMainReportDB, the links are not
                // cleared and the report is not verified first.
                sycciDatabase = RCD.DatabaseController.Database;

                foreach (string alias in TableAliases)
                {

                    DataDefModel.ISCRTable aliasTableID = sycciDatabase.Tables.FindTableByAlias(alias);

                    if (aliasTableID != null)
                    {
                        // The same 26-hex-digit alias as in SetupMainReportDB, with no tail added.
                        string Name = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "");
                        NewTableAliases.Add(Name, alias);
                        AliasForTableLinks.Add(alias, Name);

                        RCD.DatabaseController.ModifyTableAlias(aliasTableID, Name);
                    }
                }

				if (WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "Set table alias location done elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                if (NewTableAliases.Count > 0)
                {
                    SRS_New_TableAlias TableAliasChange = new SRS_New_TableAlias(RCD.SummaryInfo.Title, NewTableAliases, Reportdirectory);
                    TableAliasChange.CreateAliasFile();
                    TableAliasChange = null;
                }

				if (WriteTraceTimes)
				{
					elapsedMs = timedCaller.ElapsedMilliseconds;
					timedCaller.Stop();
					Message = "New alias table check done elapsed time in ms:" + elapsedMs;
					Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					timedCaller.Reset();
					timedCaller.Start();
				}

                crDatabase = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// For each subreport whose first table alias starts with documents_document, ignoring
        /// case, points every table at TblGUID plus the tail of its current name, shortens long
        /// aliases, and refreshes the report. The subreport's client document and connection info
        /// are created on its first qualifying table. Other subreports, and those with no tables,
        /// are left as they are. Joins are not rebuilt, and errors are rethrown.
        /// </summary>
        private void SetupSubreportDataSourceDocumentsSql(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
			Stopwatch timedCaller = null;
            try
            {
				if(WriteTraceTimes)
				{
					timedCaller = Stopwatch.StartNew();
				}

                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    NewTableAliases.Clear();
                    AliasForTableLinks.Clear();
                    string SubName = _ReportDocument.Subreports[i].Name;

					// Names the subreport being checked, with no time attached.
					if (WriteTraceTimes)
					{
						Message = "Checking datasource for sub report: " + SubName;
						Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
					}

					CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD = null;
					DataDefModel.Table crDatabaseTable = null;
					int index = 0;
					List<string> TableAliases = new List<string>();

					// NativeXmlDs ends true only when the loop runs to the end after the first
					// table passed the prefix test. A subreport with no tables leaves it false.
					bool NativeXmlDs = false;
					bool NativeXmlFirstTable = false;
					// The tables are read through the main document's SubreportController, by
					// subreport name.
					foreach (DataDefModel.Table table in _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(SubName).Tables)
					{
						NativeXmlDs = true;

						// Only the first table is tested. Once NativeXmlFirstTable is set, later
						// tables are processed whatever their alias.
						if (!NativeXmlFirstTable)
						{
							// For example, an alias of Documents_Document_Line passes the test and
							// one of Orders does not, which leaves this subreport unchanged.
							if (table.Alias.ToLower().StartsWith("documents_document"))
							{
								NativeXmlFirstTable = true;
							}
							else
							{
								NativeXmlDs = false;
								break;
							}
						}

						// Built on the first table only and reused for the rest of this subreport.
						if (SRCD == null)
						{
							SRCD = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);

							DataDefModel.Database crDatabase = SRCD.DatabaseController.Database;

							if (WriteTraceTimes)
							{
								elapsedMs = timedCaller.ElapsedMilliseconds;
								timedCaller.Stop();
								Message = "Get database controller done elapsed time in ms:" + elapsedMs;
								Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
								timedCaller.Reset();
								timedCaller.Start();
							}

							// crDatabaseTable is created here, so it stays null for a subreport
							// whose first table fails the test.
							crDatabaseTable = new DataDefModel.Table();
							DataDefModel.PropertyBag crDatabaseTableProperty = new DataDefModel.PropertyBag();
							DataDefModel.PropertyBag crTableConnectionProperty = new DataDefModel.PropertyBag();

							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
							}
							else
							{
								crTableConnectionProperty.Add("Connection String", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
							}

							crTableConnectionProperty.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
							crTableConnectionProperty.Add("Server", _SqlConnectionStringBuilder.DataSource);
							if (_SqlConnectionStringBuilder.IntegratedSecurity)
							{
								crTableConnectionProperty.Add("Trusted_Connection", "1");
							}
							else
							{
								crTableConnectionProperty.Add("Trusted_Connection", "0");
							}
							crTableConnectionProperty.Add("UseDSNProperties", "False");

							crDatabaseTableProperty.Add("Database DLL", "crdb_odbc.dll");
							crDatabaseTableProperty.Add("QE_DatabaseName", "");
							crDatabaseTableProperty.Add("QE_DatabaseType", "ODBC (RDO)");
							crDatabaseTableProperty.Add("QE_LogonProperties", crTableConnectionProperty);
							crDatabaseTableProperty.Add("QE_ServerDescription", strServerName);
							crDatabaseTableProperty.Add("QE_SQLDB", "True");

							crDatabaseTableProperty.Add("SSO Enabled", "False");

							if (WriteTraceTimes)
							{
								elapsedMs = timedCaller.ElapsedMilliseconds;
								timedCaller.Stop();
								Message = "Set connection string done elapsed time in ms:" + elapsedMs;
								Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
								timedCaller.Reset();
								timedCaller.Start();
							}

							//Set up connection info object		
							DataDefModel.ConnectionInfo crDatabaseTableConnection = new DataDefModel.ConnectionInfo();

							crDatabaseTableConnection.Attributes = crDatabaseTableProperty;
							crDatabaseTableConnection.Kind = DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
							crDatabaseTableConnection.UserName = _SqlConnectionStringBuilder.UserID;
							crDatabaseTableConnection.Password = _SqlConnectionStringBuilder.Password;

							crDatabaseTable.ConnectionInfo = crDatabaseTableConnection;

							if (WriteTraceTimes)
							{
								elapsedMs = timedCaller.ElapsedMilliseconds;
								timedCaller.Stop();
								Message = "Create connection info object done elapsed time in ms:" + elapsedMs;
								Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
								timedCaller.Reset();
								timedCaller.Start();
							}
						}

						// The same prefix swap as in SetupMainReportDBSql: TblGUID ABC and
						// XYZ_Line give ABC_Line. A shorter name throws outside the inner try, and
						// the outer catch rethrows.
						crDatabaseTable.Name = this.TblGUID + "_" + table.Name.Substring(this.TblGUID.Length + 1);
						crDatabaseTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crDatabaseTable.Name;
						// The alias is kept as it is; the '/' replacement is made on the data
						// definition after the move.
						crDatabaseTable.Alias = table.Alias;

						try
						{
							_ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[i].Name, table, crDatabaseTable);
							// index selects the matching table in the subreport's data definition.
							// It advances only after a successful move.
							SRCD.DataDefController.Database.Tables[index].Alias = SRCD.DataDefController.Database.Tables[index].Alias.Replace("/", "_");

							if (WriteTraceTimes)
							{
								elapsedMs = timedCaller.ElapsedMilliseconds;
								timedCaller.Stop();
								Message = "Set Table location for table " + crDatabaseTable.Alias + " done elapsed time in ms:" + elapsedMs;
								Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
								timedCaller.Reset();
								timedCaller.Start();
							}

							//Check if table name is greater than 120 characters
							if (crDatabaseTable.Alias.Length > 120)
							{
								TableAliases.Add(crDatabaseTable.Alias);
								if (table.Alias.Replace("/", "_") != crDatabaseTable.Alias)
								{
									TableAliases.Add(table.Alias.Replace("/", "_"));
								}
							}

							if (WriteTraceTimes)
							{
								elapsedMs = timedCaller.ElapsedMilliseconds;
								timedCaller.Stop();
								Message = "Table alias length check done for table " + crDatabaseTable.Alias + " done elapsed time in ms:" + elapsedMs;
								Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
								timedCaller.Reset();
								timedCaller.Start();
							}

							index++;

						}
						catch
						{
							throw;
						}
					}

					// Alias renaming, the alias file and the refresh happen only for subreports
					// that passed the first table test.
					if (NativeXmlDs)
					{
						foreach (string alias in TableAliases)
						{
						DataDefModel.ISCRTable aliasTableID = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables.FindTableByAlias(alias);

							if (aliasTableID != null)
							{
								// Same form as in the other subreport methods: 26 hex digits, the
								// table name's tail from its last '_', and a closing '_'.
								string Name = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "") + aliasTableID.Name.Substring(aliasTableID.Name.LastIndexOf("_")) + "_";
								NewTableAliases.Add(Name, alias);
								AliasForTableLinks.Add(alias, Name);
								SRCD.DatabaseController.ModifyTableAlias(aliasTableID, Name);
							}
						}

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Set table alias location done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						if (NewTableAliases.Count > 0)
						{
							SRS_New_TableAlias TableAliasChange = new SRS_New_TableAlias(_ReportDocument.Subreports[i].Name, NewTableAliases, Reportdirectory);
							TableAliasChange.CreateAliasFile();
							TableAliasChange = null;
						}

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "New alias table check done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}

						// One refresh per qualifying subreport; a subreport that did not qualify
						// causes none.
						RCD.RefreshReportDocument();

						if (WriteTraceTimes)
						{
							elapsedMs = timedCaller.ElapsedMilliseconds;
							timedCaller.Stop();
							Message = "Refresh report document done elapsed time in ms:" + elapsedMs;
							Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
							timedCaller.Reset();
							timedCaller.Start();
						}
					}
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Fills NewTableLink's fields and join type for one old subreport link. TablesInReport
        /// maps a table key to its '_id' field names joined by ';'. A table is looked up by the
        /// text after the last '_' of its alias; if that key is absent, the first key containing
        /// that text plus '_' is used, and the old link's alias is rewritten to that key, which the
        /// caller then copies. A table found neither way makes Split throw, and the caller skips
        /// the link.
        /// </summary>
        private void GetSrcNTrgFieldsFromLookUpTabelSubreport(DataDefModel.TableLink TblLink, DataDefModel.TableLink NewTableLink, Dictionary<string, string> TablesInReport)
        {
            try
            {
                //Get Target and Source table aliases
                string TargetTableAlias = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("_") + 1);
                // Example: Doc_Line gives the tail Line and Doc_Header gives Header.
                string SourceTableAlias = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("_") + 1);

                string TrgFields = null;
                string SrcFields = null;

                TablesInReport.TryGetValue(SourceTableAlias, out SrcFields);

                if (SrcFields == null)
                {
                    foreach (KeyValuePair<string, string> ks in TablesInReport)
                    {
                        // The fallback ignores case. The tail Line matches a key such as <26 hex
                        // digits>_Line_, the form given to a shortened subreport alias. When
                        // several keys match, the first one met in enumeration is used.
                        if (ks.Key.ToLower().Contains(SourceTableAlias.ToLower() + "_"))
                        {
                            SrcFields = ks.Value;
                            TblLink.SourceTableAlias = ks.Key;
                            break;
                        }
                    }
                }

                TablesInReport.TryGetValue(TargetTableAlias, out TrgFields);

                if (TrgFields == null)
                {
                    foreach (KeyValuePair<string, string> ks in TablesInReport)
                    {
                        if (ks.Key.ToLower().Contains(TargetTableAlias.ToLower() + "_"))
                        {
                            TrgFields = ks.Value;
                            TblLink.TargetTableAlias = ks.Key;
                            break;
                        }
                    }
                }


                // The tails are taken again, because the lookups above may have rewritten the
                // aliases to the matched keys.
                TargetTableAlias = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("_") + 1);
                SourceTableAlias = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("_") + 1);

                List<String> TrgList = new List<String>(TrgFields.Split(';'));
                List<String> SrcList = new List<String>(SrcFields.Split(';'));

                DataDefModel.Strings NewSrcField = new DataDefModel.Strings();
                DataDefModel.Strings NewTrgField = new DataDefModel.Strings();

                List<String> NewfromTables = new List<String>();

                // Field choice: if the source has <target>_Id, both sides use it; otherwise, if
                // the target has <source>_Id, both sides use that; otherwise both use Internal_ID.
                // Example: Header with Header_Id;Line_Id linked to Line gives Line_Id on both
                // sides. List.Contains is case-sensitive, so a field named Line_ID does not match.
                if (SrcList.Contains(TargetTableAlias + "_Id"))
                {
                    NewSrcField.Add(TargetTableAlias + "_Id");
                    NewTrgField.Add(TargetTableAlias + "_Id");
                }
                else if (TrgList.Contains(SourceTableAlias + "_Id"))
                {
                    NewSrcField.Add(SourceTableAlias + "_Id");
                    NewTrgField.Add(SourceTableAlias + "_Id");
                }
                else
                {
                    NewSrcField.Add("Internal_ID");
                    NewTrgField.Add("Internal_ID");
                }

                NewTableLink.SourceFieldNames = NewSrcField;
                NewTableLink.TargetFieldNames = NewTrgField;

                // The old link's join type is copied for the nine listed kinds; any other value
                // becomes an outer join.
                switch (TblLink.JoinType)
                {
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeEqualJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                    case DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                        break;
                    default:
                        NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Main report counterpart of the subreport lookup. Both tables are found by the text after
        /// the last '_' of their aliases, with no fallback, and the join is always an outer join.
        /// Each side uses &lt;target&gt;_Id when its own field list contains it, and Internal_ID
        /// otherwise, so the two sides can differ. A table missing from the map leaves Fields null,
        /// and Split throws; SetupTableLinks logs that and rethrows.
        /// </summary>
        private void GetSrcNTrgFieldsFromLookUpTabel(DataDefModel.TableLink TblLink, DataDefModel.TableLink NewTableLink, Dictionary<string, string> TablesInReport)
        {
            try
            {
                //Get Target and Source table aliases
                string SourceTableAlias = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("_") + 1);
                string TargetTableAlias = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("_") + 1);
                string Fields = string.Empty;
                TablesInReport.TryGetValue(SourceTableAlias, out Fields);

                List<String> ListObj = new List<String>(Fields.Split(';'));
                DataDefModel.Strings NewSrcField = new DataDefModel.Strings();
                DataDefModel.Strings NewTrgField = new DataDefModel.Strings();

                // Example: source Header with Header_Id;Line_Id and target Line with Line_Id give
                // Line_Id on both sides. A source without Line_Id gives Internal_ID on the source
                // side and Line_Id on the target side.
                if (ListObj.Contains(TargetTableAlias + "_Id"))
                {

                    NewSrcField.Add(TargetTableAlias + "_Id");

                }
                else
                {
                    NewSrcField.Add("Internal_ID");
                }

                Fields = string.Empty;

                TablesInReport.TryGetValue(TargetTableAlias, out Fields);


                ListObj = new List<String>(Fields.Split(';'));


                if (ListObj.Contains(TargetTableAlias + "_Id"))
                {

                    NewTrgField.Add(TargetTableAlias + "_Id");

                }
                else
                {
                    NewTrgField.Add("Internal_ID");
                }


                NewTableLink.SourceFieldNames = NewSrcField;
                NewTableLink.TargetFieldNames = NewTrgField;

                // The old link's join type is not carried over here.
                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Replaces every main report join with joins rebuilt from TblLinks, the copy taken before
        /// the links were cleared. It maps each table's key to its '_id' fields, derives the field
        /// pair for each old link through GetSrcNTrgFieldsFromLookUpTabel, and adds each link. It
        /// then drops links that touch a table listed under MainReport/TableName in
        /// xnRemoveTableLinks. Any failure to build or add a link is logged and rethrown.
        /// </summary>
        private void SetupTableLinks(DataDefModel.TableLinks TblLinks)
        {
            try
            {
                RCD.VerifyDatabase();
                (RCD.DatabaseController.Database).TableLinks.RemoveAll();

                // One TableLink object is refilled for every old link and passed to AddTableLink
                // each time.
                DataDefModel.TableLink NewTableLink = new DataDefModel.TableLink();

                //Pass table aliasses and their fields
                Dictionary<string, string> TablesInReport = new Dictionary<string, string>();
                string TmpAlias = null;
                string TmpFields = null;

                // Getting all table aliasses in report
                var Db = RCD.DatabaseController.Database;
                foreach (DataDefModel.Table table in Db.Tables)
                {
                    try
                    {
                        // Tables are keyed by the text after the last '_' of their alias.
                        // "Doc_Line" gives the key "Line", so two tables with the same tail share
                        // one key. A shortened alias is keyed by its long one, which the link
                        // clone still names.
                        TmpAlias = NewTableAliases.ContainsKey(table.Alias) ? NewTableAliases[table.Alias] : table.Alias;
                        TmpAlias = TmpAlias.Substring(TmpAlias.LastIndexOf("_") + 1);

                        // Field names ending in _id, ignoring case, are joined with ';', and the
                        // trailing ';' is cut: Header_Id and Line_ID give Header_Id;Line_ID. Each
                        // table needs at least one such field; otherwise TmpFields is still null
                        // at the Substring call, and the method throws.
                        for (int j = 0; j < table.DataFields.Count; j++)
                        {
                            if (table.DataFields[j].Name.ToLower().EndsWith("_id"))
                            {
                                TmpFields += table.DataFields[j].Name + ";";
                            }
                        }
                        TmpFields = TmpFields.Substring(0, TmpFields.Length - 1);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    try
                    {

                        // A second table with the same key makes Add throw; that table is skipped,
                        // so the first table with a given key keeps it.
                        TablesInReport.Add(TmpAlias, TmpFields);
                    }
                    catch (Exception Ex)
                    {
                        TmpFields = null;
                        continue;
                    }

                    TmpAlias = null;
                    TmpFields = null;
                }

                clsDebug.WriteDebug("Start add table ", "links\n");

                foreach (DataDefModel.TableLink TblLink in TblLinks)
                {
                    try
                    {
                        // Fills the field names and join type for this link. A lookup failure
                        // throws and ends the method through the catch below.
                        GetSrcNTrgFieldsFromLookUpTabel(TblLink, NewTableLink, TablesInReport);
						// Link aliases keep their full form, with '/' turned into '_', even though
						// the lookup above used only the tail. A shortened alias is then replaced
						// by its short one.
						NewTableLink.TargetTableAlias = GetUpdatedTableAlias(TblLink.TargetTableAlias.Replace("/", "_"));
						NewTableLink.SourceTableAlias = GetUpdatedTableAlias(TblLink.SourceTableAlias.Replace("/", "_"));

						(RCD.DatabaseController).AddTableLink(NewTableLink);

                        // Details of each added link are written only when clsDebug.PrintDebug is
                        // set.
                        if (clsDebug.PrintDebug)
                        {
                            clsDebug.WriteDebug("SourceTableAlias: ", NewTableLink.SourceTableAlias);

                            string tmp = null;

                            foreach (string s in NewTableLink.SourceFieldNames)
                            {
                                tmp += s + " ";
                            }

                            clsDebug.WriteDebug("SourceFieldNames: ", tmp);
                            clsDebug.WriteDebug("TargetTableAlias: ", NewTableLink.TargetTableAlias);
                            tmp = null;

                            foreach (string s in NewTableLink.TargetFieldNames)
                            {
                                tmp += s + " ";
                            }

                            clsDebug.WriteDebug("TargetFieldNames: ", tmp + "\n");
                        }

                    }
                    catch (Exception ex)
                    {
                        clsDebug.WriteDebug("Error: Failed to add table link: ", ex.Message);
                        throw ex;
                    }

                }
                // Removal runs after all links are added. Listed names are lowercased and compared
                // with both the source and the target alias of every link.
                if (xnRemoveTableLinks != null)
                {
                    List<string> Removetablelinks = new List<string>();

                    foreach (XmlNode TblName in xnRemoveTableLinks.SelectNodes("MainReport/TableName"))
                    {
                        Removetablelinks.Add(TblName.InnerText.ToLower());
                    }
                    foreach (DataDefModel.TableLink tblinks in RCD.DatabaseController.Database.TableLinks)
                    {
                        if ((Removetablelinks.Contains(tblinks.SourceTableAlias.ToLower())) ||
                        (Removetablelinks.Contains(tblinks.TargetTableAlias.ToLower())))
                        {
                            RCD.DatabaseController.RemoveTableLink(tblinks);
                        }
                        
                    }
                    // Cleared after one use, so any later call on this object removes nothing. The
                    // entry methods retarget subreports first, so SetupSubreportTableLinks reads
                    // the list before this point.
                    xnRemoveTableLinks = null;
                    Removetablelinks = null;
                }

                TablesInReport = null;

                clsDebug.WriteDebug("", "\n");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rebuilds one subreport's joins from a copy of its current links. It builds the
        /// key-to-'_id'-fields map from crDatabase's tables, clears the links, adds one new link
        /// for each old link whose tables are found, then drops links that touch any
        /// SubReport/TableName listed in xnRemoveTableLinks. Links whose tables cannot be matched
        /// are skipped, and an error while adding a link is logged and rethrown.
        /// </summary>
        private void SetupSubreportTableLinks(CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD, DataDefModel.Database crDatabase)
        {
            try
            {

                // The copy is taken before the RemoveAll below, so the old links are still
                // available to rebuild from.
                DataDefModel.TableLinks TblLinks = SRCD.DataDefController.Database.TableLinks.Clone(true);

                //Pass table aliasses and their fields
                Dictionary<string, string> TablesInReport = new Dictionary<string, string>();
                string TmpFields = null;
                SRCD.DataDefController.Database.TableLinks.RemoveAll();

                //Getting all table aliasses in report
				string LookUpTblName = null;
                foreach (DataDefModel.Table table in crDatabase.Tables)
                {
					// A table whose alias ends with '_', the form given to shortened subreport
					// aliases, is keyed by its whole alias. Any other table is keyed by the text
					// after its last '_', so Doc_Line gives Line.
					if (table.Alias.EndsWith("_"))
					{
						LookUpTblName = table.Alias;
					}
					else
					{
						LookUpTblName = table.Alias.Substring(table.Alias.LastIndexOf("_") + 1);
					}

                    for (int j = 0; j < table.DataFields.Count; j++)
                    {
                        if (table.DataFields[j].Name.ToLower().EndsWith("_id"))
                        {
                            TmpFields += table.DataFields[j].Name + ";";
                        }

                    }
                    // As in SetupTableLinks, a table with no field ending in _id leaves TmpFields
                    // null, and this Substring throws, ending the method through the outer catch.
                    TmpFields = TmpFields.Substring(0, TmpFields.Length - 1);

                    try
                    {

                        // Duplicate keys are skipped, so the first table with a given key keeps
                        // it.
                        TablesInReport.Add(LookUpTblName, TmpFields);
                    }
                    catch (Exception Ex)
                    {
                        TmpFields = null;
                        continue;
                    }

                    LookUpTblName = null;
                    TmpFields = null;
                }

                foreach (DataDefModel.TableLink TblLink in TblLinks)
                {
                    try
                    {
                        DataDefModel.TableLink NewTableLink = new DataDefModel.TableLink();
                        try
                        {
                            // A failure to match this link's tables skips only this link.
                            GetSrcNTrgFieldsFromLookUpTabelSubreport(TblLink, NewTableLink, TablesInReport);
                        }
                        catch (Exception ex)
                        {
                            continue;
                        }

                        // The aliases are read from the old link after the lookup, which may have
                        // rewritten them to matched keys, and '/' becomes '_'. AliasForTableLinks
                        // is not consulted here.
                        NewTableLink.TargetTableAlias = TblLink.TargetTableAlias.Replace("/", "_");
                        NewTableLink.SourceTableAlias = TblLink.SourceTableAlias.Replace("/", "_");

                        SRCD.DatabaseController.AddTableLink(NewTableLink);

                    }
                    catch (Exception ex)
                    {
                        clsDebug.WriteDebug("Error: " + ex.Message, "");
                        clsDebug.WriteDebug("Source: " + LookUpTblName, "");
                        throw ex;
                    }
                }

                if (xnRemoveTableLinks != null)
                {
                    List<string> Removetablelinks = new List<string>();

                    // The same SubReport/TableName list applies to every subreport, and this
                    // method does not clear it.
                    foreach (XmlNode TblName in xnRemoveTableLinks.SelectNodes("SubReport/TableName"))
                    {
                        Removetablelinks.Add(TblName.InnerText.ToLower());
                    }

                    foreach (DataDefModel.TableLink tblinks in SRCD.DatabaseController.Database.TableLinks)
                    {
                        if ((Removetablelinks.Contains(tblinks.SourceTableAlias.ToLower())) ||
                        (Removetablelinks.Contains(tblinks.TargetTableAlias.ToLower())))
                        {
                            SRCD.DatabaseController.RemoveTableLink(tblinks);
                        }
                        
                    }
                    Removetablelinks = null;
                }
            }
            catch (Exception ex)
            {
                clsDebug.WriteDebug("Error: SetupSubreportTableLinks - " + ex.Message, "");
                throw ex;
            }
        }

        /// <summary>
        /// Replaces a subreport's joins with TableLink nodes from XML. Each node gives
        /// TargetTableAlias, SourceTableAlias, SourceFields/SourceField and
        /// TargetFields/TargetField lists, and a JoinType naming an enum member. The aliases pass
        /// through GetUpdatedTableAlias. A node without TargetTableAlias is skipped, and a link the
        /// controller rejects is logged and skipped; any other error is logged and rethrown.
        /// </summary>
        private void AddSubreportCustomTableLinks(XmlNodeList xnSubRPTTableLinks, CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD)
        {
            try
            {
                if (xnSubRPTTableLinks != null)
                {
                    XmlNodeList xnSourceField = null;
                    XmlNodeList xnTargetField = null;

                    SRCD.DataDefController.Database.TableLinks.Clone(true);
                    // All existing links are removed before the XML ones are added.
                    SRCD.DataDefController.Database.TableLinks.RemoveAll();

                    foreach (XmlNode xnTblLink in xnSubRPTTableLinks)
                    {
                        try
                        {
                            DataDefModel.TableLink NewTableLink = new DataDefModel.TableLink();

                            if (xnTblLink.SelectSingleNode("TargetTableAlias") == null)
                                continue;

                            // Trailing whitespace is cut here; GetUpdatedTableAlias then removes
                            // CR LF pairs, trims, and maps a long alias to its short one.
                            NewTableLink.TargetTableAlias = GetUpdatedTableAlias(xnTblLink.SelectSingleNode("TargetTableAlias").InnerText.TrimEnd());
                            NewTableLink.SourceTableAlias = GetUpdatedTableAlias(xnTblLink.SelectSingleNode("SourceTableAlias").InnerText.TrimEnd());

                            xnSourceField = xnTblLink.SelectNodes("SourceFields/SourceField");

                            foreach (XmlNode xnSrcField in xnSourceField)
                            {
                                NewTableLink.SourceFieldNames.Add(xnSrcField.InnerText);
                            }

                            xnTargetField = xnTblLink.SelectNodes("TargetFields/TargetField");

                            foreach (XmlNode xnTrgField in xnTargetField)
                            {
                                NewTableLink.TargetFieldNames.Add(xnTrgField.InnerText);
                            }

                            // The text must match a member name exactly, including case. Anything
                            // else, including an empty JoinType, gives an outer join, while a
                            // missing JoinType node throws.
                            switch (xnTblLink.SelectSingleNode("JoinType").InnerText)
                            {
                                case "crTableJoinTypeEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterOrEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterThanJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                                    break;
                                case "crTableJoinTypeLeftOuterJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                                    break;
                                case "crTableJoinTypeLessOrEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                                    break;
                                case "crTableJoinTypeLessThanJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                                    break;
                                case "crTableJoinTypeNotEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                                    break;
                                case "crTableJoinTypeOuterJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                                case "crTableJoinTypeRightOuterJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                                    break;
                                default:
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                            }

                            try
                            {
                                SRCD.DatabaseController.AddTableLink(NewTableLink);
                            }
                            catch (Exception ex)
                            {
                                clsDebug.WriteDebug("Error: SRCD.DatabaseController.AddTableLink" + ex.Message, " Src" +
                                 NewTableLink.TargetTableAlias + " Trg " + NewTableLink.TargetTableAlias);
                                continue;
							}
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                clsDebug.WriteDebug("Error: AddSubreportCustomTableLinks - " + ex.Message, "");
                throw ex;
            }
        }

        /// <summary>
        /// Works like AddSubreportCustomTableLinks on the children of MainReport/TableLinks, but
        /// without the skip for a node that lacks TargetTableAlias: such a node throws and ends the
        /// method. Rejected links are logged and skipped, and other errors are rethrown without
        /// logging.
        /// </summary>
        private void AddSubreportCustomTableLinksDocuments(XmlNodeList xnSubRPTTableLinks, CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD)
        {
            try
            {
                if (xnSubRPTTableLinks != null)
                {
                    XmlNodeList xnSourceField = null;
                    XmlNodeList xnTargetField = null;

                    SRCD.DataDefController.Database.TableLinks.Clone(true);
                    SRCD.DataDefController.Database.TableLinks.RemoveAll();

                    foreach (XmlNode xnTblLink in xnSubRPTTableLinks)
                    {
                        try
                        {
                            DataDefModel.TableLink NewTableLink = new DataDefModel.TableLink();

                            NewTableLink.TargetTableAlias = GetUpdatedTableAlias(xnTblLink.SelectSingleNode("TargetTableAlias").InnerText.TrimEnd());
                            NewTableLink.SourceTableAlias = GetUpdatedTableAlias(xnTblLink.SelectSingleNode("SourceTableAlias").InnerText.TrimEnd());

                            xnSourceField = xnTblLink.SelectNodes("SourceFields/SourceField");

                            foreach (XmlNode xnSrcField in xnSourceField)
                            {
                                NewTableLink.SourceFieldNames.Add(xnSrcField.InnerText);
                            }

                            xnTargetField = xnTblLink.SelectNodes("TargetFields/TargetField");

                            foreach (XmlNode xnTrgField in xnTargetField)
                            {
                                NewTableLink.TargetFieldNames.Add(xnTrgField.InnerText);
                            }

                            switch (xnTblLink.SelectSingleNode("JoinType").InnerText)
                            {
                                case "crTableJoinTypeEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterOrEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterThanJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                                    break;
                                case "crTableJoinTypeLeftOuterJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                                    break;
                                case "crTableJoinTypeLessOrEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                                    break;
                                case "crTableJoinTypeLessThanJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                                    break;
                                case "crTableJoinTypeNotEqualJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                                    break;
                                case "crTableJoinTypeOuterJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                                case "crTableJoinTypeRightOuterJoin":
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                                    break;
                                default:
                                    NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                            }

                            try
                            {
                                SRCD.DatabaseController.AddTableLink(NewTableLink);
                            }
                            catch (Exception ex)
                            {
                                clsDebug.WriteDebug("Error: AddSubreportCustomTableLinksDocuments - SRCD.DatabaseController.AddTableLink" + ex.Message, " Src" +
                                 NewTableLink.TargetTableAlias + " Trg " + NewTableLink.TargetTableAlias);
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Main report version of the custom joins. It verifies the database, removes every link,
        /// then adds one link for each MainReport TableLink node, in the same XML form as the
        /// subreport methods, with aliases mapped through GetUpdatedTableAlias. A link the
        /// controller rejects is logged and skipped. A malformed node throws and is rethrown, and
        /// the links added before it stay.
        /// </summary>
        private void AddCustomTableLinks(XmlNodeList xnMainRPTTableLinks)
        {
            try
            {
                RCD.VerifyDatabase();
                (RCD.DatabaseController.Database).TableLinks.RemoveAll();

                if (xnMainRPTTableLinks != null)
                {
                    XmlNodeList xnSourceField = null;
                    XmlNodeList xnTargetField = null;

                    foreach (XmlNode xnTblLink in xnMainRPTTableLinks)
                    {
                        DataDefModel.TableLink NewTableLink = new DataDefModel.TableLink();

                        NewTableLink.TargetTableAlias = GetUpdatedTableAlias(xnTblLink.SelectSingleNode("TargetTableAlias").InnerText.TrimEnd());
                        NewTableLink.SourceTableAlias = GetUpdatedTableAlias(xnTblLink.SelectSingleNode("SourceTableAlias").InnerText.TrimEnd());

                        xnSourceField = xnTblLink.SelectNodes("SourceFields/SourceField");

                        foreach (XmlNode xnSrcField in xnSourceField)
                        {
                            NewTableLink.SourceFieldNames.Add(xnSrcField.InnerText);
                        }

                        xnTargetField = xnTblLink.SelectNodes("TargetFields/TargetField");

                        foreach (XmlNode xnTrgField in xnTargetField)
                        {
                            NewTableLink.TargetFieldNames.Add(xnTrgField.InnerText);
                        }

                        switch (xnTblLink.SelectSingleNode("JoinType").InnerText)
                        {
                            case "crTableJoinTypeEqualJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                                break;
                            case "crTableJoinTypeGreaterOrEqualJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                                break;
                            case "crTableJoinTypeGreaterThanJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                                break;
                            case "crTableJoinTypeLeftOuterJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                                break;
                            case "crTableJoinTypeLessOrEqualJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                                break;
                            case "crTableJoinTypeLessThanJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                                break;
                            case "crTableJoinTypeNotEqualJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                                break;
                            case "crTableJoinTypeOuterJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                break;
                            case "crTableJoinTypeRightOuterJoin":
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                                break;
                            default:
                                NewTableLink.JoinType = DataDefModel.CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                break;
                        }

                        // A rejected link is logged, and the loop goes on with the next node.
                        try
                        {
                            RCD.DatabaseController.AddTableLink(NewTableLink);
                        }
                        catch (Exception exx)
                        {
                            clsDebug.WriteDebug("Error: AddSubreportCustomTableLinksDocuments - SRCD.DatabaseController.AddTableLink" + exx.Message, " Src" +
                             NewTableLink.TargetTableAlias + " Trg " + NewTableLink.TargetTableAlias);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Cleans an alias taken from XML and maps it to its short form. Example: "
        /// Documents_Document_Line\r\n" becomes Documents_Document_Line, and if that alias was
        /// shortened, its short alias is returned instead. An alias not found in AliasForTableLinks
        /// comes back cleaned, and a null alias throws.
        /// </summary>
        private string GetUpdatedTableAlias(string Alias)
        {
            try
            {
                string NewAlias = null;
                // CR LF pairs are removed anywhere in the text, not only at the ends, before the
                // surrounding whitespace is trimmed.
                Alias = Alias.Replace("\r\n", "");
                Alias = Alias.Trim();
                if (AliasForTableLinks.ContainsKey(Alias))
                {
                    AliasForTableLinks.TryGetValue(Alias, out NewAlias);
                    return NewAlias;
                }
                else
                {
                    return Alias;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Parses SRSSQLConnString into _SqlConnectionStringBuilder. A null or empty string raises
        /// InvalidProgramException, and a malformed one is rejected by SqlConnectionStringBuilder's
        /// own parsing; both are rethrown.
        /// </summary>
        private void GetConnStringBuilder()
        {
            try
            {
                if (string.IsNullOrEmpty(SRSSQLConnString))
                {
                    throw new InvalidProgramException("The SQL connection string is invalid - YOU ARE PASSING NULL OR AN EMPTY STRING");
                }

                _SqlConnectionStringBuilder = new SqlConnectionStringBuilder(this.SRSSQLConnString);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sets RootElementName to the name of the XML file's first element. If the first content
        /// node is not an element, RootElementName keeps its earlier value.
        /// </summary>
        private void GetRootTableName()
        {
            try
            {
				//Using this reader avoids all large string operations vs  using Xdocs when character entities are used.
				using (XmlReader reader = XmlReader.Create(XMLFilename))
                {
					// MoveToContent first skips the declaration, comments, processing instructions
					// and whitespace. reader.Name keeps any namespace prefix, e.g. x:Documents.
					if (reader.MoveToContent() == XmlNodeType.Element)
					{
						RootElementName = reader.Name;
					}
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
     }
}
