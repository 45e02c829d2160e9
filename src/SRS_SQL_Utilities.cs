/*
 * Loads XML data into SQL Server tables and repoints a Crystal report, and its subreports, at
 * those tables. CreateSQLTablesFromXSD creates one table per schema table, named as TableGUID, an
 * underscore and the table name, and adds an Internal_ID identity column to each.
 * PeformSQLBulkCopy then fills those same names from the XML file. The report-side methods swap
 * each report table for a new OLE DB (ADO) table from SRS_GetNewTable and rebuild the table links
 * with "/" in aliases replaced by "_". The constructors set the shared state: the report document,
 * its client document RCD, the connection string and TableGUID. Table creation and bulk copy must
 * run with the same TableGUID, or the destination names will not match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Drawing.Printing;

//-----------------------for moving database---------
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Xml;

//------------------------crystal----------------------
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportSource;

//---------------------for object model---------------
using CrystalDecisions.ReportAppServer.DataDefModel;

namespace ZENVIVIK
{
    /// <summary>
    /// The connection-string-only constructor leaves TableGUID null until a caller sets it, so the
    /// names built from it then start with a bare underscore, for example "_Order".
    /// </summary>
    public class SRS_SQL_Utilities
    {
        // Properties
        private string _SQLConnectionString { get; set; }
        /// <summary>
        /// This is the report whose main and subreport tables the Setup methods repoint. Only the
        /// second constructor sets it.
        /// </summary>
        private ReportDocument _ReportDocument { get; set; }
        /// <summary>
        /// GetConnStringBuilder fills this by parsing _SQLConnectionString.
        /// </summary>
        private SqlConnectionStringBuilder _SqlConnectionStringBuilder { get; set; }

        private List<string> SubreportsWithLinks = new List<string>();
        private bool IsXmlLoaded { get; set; }

        // From the Constructor
        private CrystalDecisions.ReportAppServer.ClientDoc.ISCDReportClientDocument RCD;
        private string _XMLFileName;
        public string TableGUID { get; set; }

        /// <summary>
        /// Stores only the connection string. The report document, RCD and TableGUID stay unset, so
        /// this form serves the SQL-side work of table creation and bulk copy.
        /// </summary>
        public SRS_SQL_Utilities(string SRSSQLConnString)
        {
            _SQLConnectionString = SRSSQLConnString;
        }

        /// <summary>
        /// The document is checked before anything else is stored, so a null report throws
        /// InvalidProgramException with no other field set. After that, RCD caches the report's
        /// client document for the report-side methods, and the run is logged.
        /// </summary>
        public SRS_SQL_Utilities(ref ReportDocument RPTDocument,
            string SQLConnString, string xmlfilename, string tblguid, string BELMEVELOperator)
        {
            try
            {
                _ReportDocument = RPTDocument;
                if (_ReportDocument != null)
                {
                    // Later methods also re-read ReportClientDocument when RCD is null, but this
                    // early copy lets SRS_GetNewTable call RCD.DatabaseController directly.
                    RCD = _ReportDocument.ReportClientDocument;
                }
                else
                {
                    throw new InvalidProgramException("The Report Document is null or not created.");
                }
                _SQLConnectionString = SQLConnString;
                _XMLFileName = xmlfilename;
                TableGUID = tblguid;
                // This runs last because the log insert needs both the connection string and
                // TableGUID to be in place.
                AddReportToLogTable(BELMEVELOperator, TableGUID);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Inserts one row per report run, using the SQL text stored as the InsertReportLogItem
        /// resource. Any exception, from opening the connection through executing the command, is
        /// caught and dropped. A log failure therefore never stops construction of the utility.
        /// </summary>
        private void AddReportToLogTable(string BELMEVELOperator, string TableGUID)
        {
            try
            {
                string debuglog = "N";
                // The debug flag is recorded as "Y" or "N" in the @DebugMode parameter.
                if (clsDebug.PrintDebug)
                {
                    debuglog = "Y";
                }
                else
                {
                    debuglog = "N";
                }

                string sqlString = Properties.Resources.InsertReportLogItem;

                using (SqlConnection conn = new SqlConnection(_SQLConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(sqlString, conn))
                    {
                        // A null operator or table key is sent as an empty string, so the
                        // parameters never carry a null.
                        cmd.Parameters.AddWithValue("@Operator", BELMEVELOperator ?? string.Empty);
                        cmd.Parameters.AddWithValue("@TableKey", TableGUID ?? string.Empty);
                        // The date is sent as an eight-digit local-date string, year then month
                        // then day, not as a DateTime value.
                        cmd.Parameters.AddWithValue("@ReportDate", DateTime.Now.ToString("yyyyMMdd"));
                        cmd.Parameters.AddWithValue("@DebugMode", debuglog);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception)
            {
            }

        }

        /// <summary>
        /// Builds the empty SQL tables described by an XSD file. If the file does not exist, the
        /// method returns without doing anything and without reporting it. Every table is created
        /// on one open connection. All Internal_ID identity columns are then added in a single
        /// batch. The report links built by SetupTableLinks and SubreportDB join on this
        /// Internal_ID column.
        /// </summary>
        public void CreateSQLTablesFromXSD(string XSDFileName, List<string> ColumnExceptionList)
        {
            try
            {
                List<string> TablesCreated = new List<string>();
                string AlterSQLData = null;

                if (System.IO.File.Exists(XSDFileName))
                {
                    // ReadXmlSchema loads only table and column definitions, with no rows. Each
                    // DataTable therefore carries just the shape that CreateFromDataTable turns
                    // into SQL.
                    using (DataSet xsdDataset = new DataSet())
                    {
                        //--reads from XSD file
                        xsdDataset.ReadXmlSchema(XSDFileName);

                        using (SqlConnection conn = new SqlConnection(_SQLConnectionString))
                        {
                            conn.Open();

                            SRS_SQL_TableCreator SqlTC = new SRS_SQL_TableCreator(conn);
                            // The exception list is assigned through the type name, so it is
                            // shared by every SRS_SQL_TableCreator until it is assigned again.
                            SRS_SQL_TableCreator.ColumnExceptionList = ColumnExceptionList;

                            for (int i = 0; i < xsdDataset.Tables.Count; i++)
                            {
                                // The creator receives the bare schema table name, with TableGUID
                                // passed separately. The name recorded below uses the same
                                // TableGUID_Name form that PeformSQLBulkCopy writes to.
                                SqlTC.DestinationTableName = xsdDataset.Tables[i].TableName;

                                SqlTC.CreateFromDataTable(xsdDataset.Tables[i], TableGUID);
                                TablesCreated.Add(TableGUID + "_" + xsdDataset.Tables[i].TableName);
                            }


                            foreach (string TableName in TablesCreated)
                            {
                                // Builds one statement per created table, each ending in a
                                // newline, and sends them all in a single command. For TableGUID
                                // "abc" with tables Order and Line, the batch is "ALTER TABLE
                                // [dbo].[abc_Order] ADD ..." followed by "ALTER TABLE
                                // [dbo].[abc_Line] ADD ...". The identity column numbers rows 1,
                                // 2, 3 and so on, in the order they are inserted.
                                AlterSQLData = AlterSQLData + "ALTER TABLE [dbo].["
                                + TableName
                                + "] ADD [Internal_ID] [int] IDENTITY(1, 1) NOT NULL \n";
                            }



                            // The batch is empty only when the schema held no tables. In that case
                            // no command is sent.
                            if (!string.IsNullOrEmpty(AlterSQLData))
                            {
                                using (SqlCommand cmd = new SqlCommand(AlterSQLData, conn))
                                {
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            SqlTC = null;
                        }
                    }
                }
                TablesCreated = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Copies each XML table into its matching [dbo].[TableGUID_Name] SQL table. Only tables
        /// that also appear in the XSD are copied, and only the columns both files share. Double
        /// columns are rewritten first to use the decimal character given in the XML. There is no
        /// transaction, so if one table fails, the tables before it stay written. The failure ends
        /// the whole load.
        /// </summary>
        public void PeformSQLBulkCopy(string XMLFileName, string XSDFileName)
        {
            StreamWriter LogFile = null;
            try
            {
                if (System.IO.File.Exists(XMLFileName))
                {
                    // Replace is case-sensitive, so lowercasing first lets ".XML" match as well.
                    // For example, "C:\Data\Run.XML" becomes "c:\data\run.txt". Note that the
                    // whole path is lowercased, not only the extension.
                    string LogFileName = XMLFileName.ToLower().Replace(".xml", ".txt");
                    string DecCharToUse = ".";
                    string strValue = string.Empty;

                    XmlDocument SysInfoXmlDocument = new XmlDocument();
                    SysInfoXmlDocument.Load(XMLFileName);
                    // The XPath is relative to the root element, so SystemInformation must be a
                    // direct child of the root. When either node is missing, the separator stays
                    // ".".
                    if (SysInfoXmlDocument.DocumentElement.SelectSingleNode("SystemInformation") != null)
                    {
                        if (SysInfoXmlDocument.DocumentElement.SelectSingleNode("SystemInformation/DecCharToUse") != null)
                        {
                            DecCharToUse = SysInfoXmlDocument.DocumentElement.SelectSingleNode("SystemInformation/DecCharToUse").InnerText;
                        }
                    }

                    SysInfoXmlDocument = null;

                    // The StreamWriter constructor overwrites any existing log file at that path.
                    LogFile = new StreamWriter(LogFileName);
                    //--load the main datasource (also schema info)
                    using (DataSet xmlDataset = new DataSet())
                    {
                        //-----load the dataset
                        xmlDataset.ReadXml(XMLFileName);

                        //-----load the dataset
                        using (DataSet xsdDataset = new DataSet())
                        {
                            // The schema is read into a separate DataSet. It only decides which
                            // tables and columns are copied and which columns count as Double.
                            xsdDataset.ReadXmlSchema(XSDFileName);

                            using (SqlConnection conn = new SqlConnection(_SQLConnectionString))
                            {
                                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                                {
                                    // One opened connection serves the SqlBulkCopy for every table
                                    // in the loop.
                                    conn.Open();

                                    for (int i = 0; i < xmlDataset.Tables.Count; i++)
                                    {
                                        try
                                        {
                                            // The destination name matches the names made in
                                            // CreateSQLTablesFromXSD. For example, TableGUID "abc"
                                            // and XML table "Order" give "[dbo].[abc_Order]".
                                            bulkCopy.DestinationTableName = "[dbo].["
                                                + TableGUID
                                                + "_"
                                                + xmlDataset.Tables[i].TableName
                                                + "]";

                                            // The lookup returns null when the schema has no table
                                            // of that name. Such an XML table is skipped entirely,
                                            // with no log line and no copy.
                                            DataTable XSDDT = xsdDataset.Tables[xmlDataset.Tables[i].TableName];
                                            if (XSDDT != null)
                                            {
                                                // Writes one line per copied table, for example
                                                // "Order records in table: 12".
                                                LogFile.WriteLine(XSDDT.TableName + " records in table: " + xmlDataset.Tables[i].Rows.Count);
                                                foreach (DataColumn dc in xmlDataset.Tables[i].Columns)
                                                {
                                                    if (XSDDT != null)
                                                    {
                                                        // Only columns found in the schema get a mapping,
                                                        // and once any mapping exists SqlBulkCopy sends only
                                                        // the mapped columns. XML-only columns are therefore
                                                        // dropped. Internal_ID, which is absent from the
                                                        // XML, is left for the server to fill.
                                                        if (XSDDT.Columns.Contains(dc.Caption))
                                                        {
                                                            bulkCopy.ColumnMappings.Add(dc.Caption, dc.Caption);
                                                            // The type comes from the schema, because the XML
                                                            // side was loaded without it. Each value in such a
                                                            // column is rewritten as text in place before the
                                                            // copy.
                                                            if (XSDDT.Columns[dc.Caption].DataType.FullName == "System.Double")
                                                            {
                                                                try
                                                                {
                                                                    DataTable dt = new DataTable();
                                                                    // dt refers to the XML table itself, so the
                                                                    // rewritten values are the ones WriteToServer sends.
                                                                    dt = xmlDataset.Tables[i];
                                                                    // Select() with no filter returns every row as an
                                                                    // array. This lets the loop assign to the rows while
                                                                    // it walks them.
                                                                    foreach (DataRow rw in dt.Select())
                                                                    {
                                                                        // DBNull.ToString() also yields "", so null and
                                                                        // empty values both become zero. With DecCharToUse
                                                                        // ",", an empty value becomes "0,00" and "3.5"
                                                                        // becomes "3,5".
                                                                        if (rw[dc.Caption].ToString() == "")
                                                                        {
                                                                            rw[dc.Caption] = FixDecimal("0.00", DecCharToUse);
                                                                        }
                                                                        else
                                                                        {
                                                                            strValue = rw[dc.Caption].ToString();
                                                                            rw[dc.Caption] = FixDecimal(strValue, DecCharToUse);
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
                                                }

                                                // Mappings accumulate on the shared SqlBulkCopy.
                                                // Clearing them after each table keeps one table's
                                                // columns out of the next table's copy.
                                                bulkCopy.WriteToServer(xmlDataset.Tables[i]);
                                                bulkCopy.ColumnMappings.Clear();
                                                XSDDT.Dispose();
                                                XSDDT = null;
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // The mappings are cleared before rethrowing, so the
                                            // copier holds no leftover columns.
                                            bulkCopy.ColumnMappings.Clear();
                                            throw ex;
                                        }

                                    }
                                }

                            }
                            // On the normal path the log is closed here. The finally block closes
                            // it only when an exception skipped this step.
                            LogFile.Close();
                            LogFile.Dispose();
                            LogFile = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // This runs only when the log is still open, meaning an exception left the body
                // before the close above.
                if (LogFile != null)
                {
                    LogFile.Close();
                }
            }
        }

        /// <summary>
        /// Replaces every "." with the given separator. For example, "1234.56" with "," gives
        /// "1234,56". With "." the value comes back unchanged.
        /// </summary>
        private string FixDecimal(string strValue, string decimalSeperator)
        {
            return strValue.Replace(".", decimalSeperator);
        }

        /// <summary>
        /// Bulk loads one DataTable into a SQL table named exactly XMLDT.TableName, with no
        /// TableGUID prefix. It first tries with columns mapped by caption where the schema has
        /// them. On any failure it clears the mappings and tries once more with none, which makes
        /// SqlBulkCopy match columns by position. A second failure is rethrown. A null XSDDT also
        /// means no mappings, so columns are copied by position.
        /// </summary>
        private void PerformBulkLoadData(DataTable XMLDT, DataTable XSDDT)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_SQLConnectionString))
                {
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
                    {
                        conn.Open();

                        try
                        {
                            // Unlike PeformSQLBulkCopy, no TableGUID prefix is added here, so the
                            // caller's table name must already be the SQL name.
                            bulkCopy.DestinationTableName = XMLDT.TableName;

                            foreach (DataColumn dc in XMLDT.Columns)
                            {
                                if (XSDDT != null)
                                {
                                    if (XSDDT.Columns.Contains(dc.Caption))
                                    {
                                        bulkCopy.ColumnMappings.Add(dc.Caption, dc.Caption);
                                    }
                                }
                            }

                            bulkCopy.WriteToServer(XMLDT);
                            bulkCopy.ColumnMappings.Clear();

                            XSDDT?.Dispose();
                            XSDDT = null;
                        }
                        catch (Exception)
                        {
                            bulkCopy.ColumnMappings.Clear();

                            try
                            {
                                bulkCopy.WriteToServer(XMLDT);
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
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
        /// Repoints the main report's tables while keeping the subreport links. It first saves each
        /// subreport's links and name under matching indexes and clears them. It then swaps every
        /// main-report table for one from SRS_GetNewTable and rebuilds the main links through
        /// SetupTableLinks. Finally it restores each subreport's saved links by the same index.
        /// </summary>
        private void SetupSQLReport(string strServerName, string strDatabaseName,
                                           string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                List<CrystalDecisions.ReportAppServer.ReportDefModel.SubreportLinks> SubreportLinksList = new List<CrystalDecisions.ReportAppServer.ReportDefModel.SubreportLinks>();
                List<string> names = new List<string>();

                try
                {
                    for (int subr = 0; subr < _ReportDocument.Subreports.Count; subr++)
                    {
                        // The links object and the subreport name are added at the same position,
                        // so names[k] and SubreportLinksList[k] belong together when they are
                        // restored below.
                        CrystalDecisions.ReportAppServer.ReportDefModel.SubreportLinks Rlinks = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[subr].Name);
                        SubreportLinksList.Add(Rlinks);
                        names.Add(_ReportDocument.Subreports[subr].Name);
                        _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[subr].Name).RemoveAll();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                DatabaseController dbCtrl;
                CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo newConnInfo = new ConnectionInfoClass();

                //--Main Report
                CrystalDecisions.ReportAppServer.DataDefModel.Table crTableOld = null;
                // The report-side methods can run with RCD unset, so the client document is read
                // from the report here.
                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }

                CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase = RCD.DatabaseController.Database;
                dbCtrl = RCD.DatabaseController;
                SubreportController srCtrl = RCD.SubreportController;

                // The main links are cloned before any table location changes. SetupTableLinks
                // then builds the new links from the aliases held in this copy.
                CrystalDecisions.ReportAppServer.DataDefModel.TableLinks crTableLinks = crDatabase.TableLinks.Clone(true);

                foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table crTable in crDatabase.Tables)
                {
                    crTable.ConnectionInfo.Clone(true);
                    crTableOld = (CrystalDecisions.ReportAppServer.DataDefModel.Table)crTable.Clone(false);

                    CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag logonProps = new PropertyBagClass();
                    CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag crLogonProps = new PropertyBagClass();

                    crLogonProps.Add("Connect Timeout", "10000");
                    crLogonProps.Add("Data Source", strServerName);
                    crLogonProps.Add("General Timeout", "10000");
                    crLogonProps.Add("Initial Catalog", strDatabaseName);
                    if (UseIntegratedSecurity)
                    {
                        crLogonProps.Add("Integrated Security", true);
                    }
                    else
                    {
                        crLogonProps.Add("Integrated Security", false);
                    }

                    crLogonProps.Add("Locale Identifier", "1033");
                    crLogonProps.Add("OLE DB Services", "-5");
                    crLogonProps.Add("Provider", "SQLOLEDB");
                    crLogonProps.Add("Tag with column collation when possible", "0");
                    crLogonProps.Add("Use DSN Default Properties", false);
                    crLogonProps.Add("Use Encryption for Data", "0");

                    logonProps.Add("Database DLL", "crdb_ado.dll");
                    logonProps.Add("QE_DatabaseName", strDatabaseName);
                    logonProps.Add("QE_DatabaseType", "OLE DB (ADO)");
                    logonProps.Add("QE_LogonProperties", crLogonProps);
                    logonProps.Add("QE_ServerDescription", strServerName);
                    logonProps.Add("SSO Enabled", false);

                    newConnInfo.Attributes = logonProps;
                    newConnInfo.UserName = strUserName;
                    newConnInfo.Password = strPassword;
                    newConnInfo.Kind = CrystalDecisions.ReportAppServer.DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                    crTableOld.ConnectionInfo = newConnInfo;
                    // The table actually handed to SetTableLocation is the one SRS_GetNewTable
                    // builds, with its own connection info and slash-free name and alias.
                    crTableOld = SRS_GetNewTable(crTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);

                    try
                    {
                        // SetTableLocation takes the report's current table and its replacement.
                        // Each main-report table is swapped one at a time inside the loop.
                        dbCtrl.SetTableLocation(crTable, crTableOld);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    crTableOld = null;

                } //end of foreach loop

                // pass the tablelinks clone with the new Alias names
                SetupTableLinks(crTableLinks);

                // Each subreport gets back the links saved for it in the first loop. This pairs
                // entries by index, so both lists must still line up.
                for (int subcount = 0; subcount < names.Count; subcount++)
                {
                    try
                    {
                        RCD.SubreportController.SetSubreportLinks(names[subcount], SubreportLinksList[subcount]);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }



                crDatabase = null;
                dbCtrl = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// For each subreport, swaps every table through that subreport's own DatabaseController,
        /// then rebuilds its table links. The rebuilt links keep the original field names but
        /// replace "/" with "_" in both aliases. This differs from SubreportDB, which rejoins
        /// everything on Internal_ID.
        /// </summary>
        private void SetupSubreportDataSource(string strServerName, string strDatabaseName,
                                              string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo newConnInfo = new ConnectionInfoClass();

                for (int subcount = 0; subcount < _ReportDocument.Subreports.Count; subcount++)
                {
                    SubreportClientDocument scd = null;
                    // scd is the subreport's client document. Its DatabaseController performs the
                    // table swaps below.
                    scd = RCD.SubreportController.GetSubreport(_ReportDocument.Subreports[subcount].Name);

                    RCD.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subcount].Name);

                    CrystalDecisions.ReportAppServer.DataDefModel.Table crTableOld = null;

                    // Tables in subreport
                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table crTable in _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subcount].Name).Tables)
                    {
                        try
                        {
                            crTable.ConnectionInfo.Clone(true);
                            crTableOld = (CrystalDecisions.ReportAppServer.DataDefModel.Table)crTable.Clone(false);

                            CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag logonProps = new PropertyBagClass();
                            CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag crLogonProps = new PropertyBagClass();

                            crLogonProps.Add("Connect Timeout", "10000");
                            crLogonProps.Add("Data Source", strServerName);
                            crLogonProps.Add("General Timeout", "10000");
                            crLogonProps.Add("Initial Catalog", strDatabaseName);
                            if (UseIntegratedSecurity)
                            {
                                crLogonProps.Add("Integrated Security", true);
                            }
                            else
                            {
                                crLogonProps.Add("Integrated Security", false);
                            }
                            crLogonProps.Add("Locale Identifier", "1033");
                            crLogonProps.Add("OLE DB Services", "-5");
                            crLogonProps.Add("Provider", "SQLOLEDB");
                            crLogonProps.Add("Tag with column collation when possible", "0");
                            crLogonProps.Add("Use DSN Default Properties", false);
                            crLogonProps.Add("Use Encryption for Data", "0");

                            logonProps.Add("Database DLL", "crdb_ado.dll");
                            logonProps.Add("QE_DatabaseName", strDatabaseName);
                            logonProps.Add("QE_DatabaseType", "OLE DB (ADO)");
                            logonProps.Add("QE_LogonProperties", crLogonProps);
                            logonProps.Add("QE_ServerDescription", strServerName);
                            logonProps.Add("SSO Enabled", false);

                            newConnInfo.Attributes = logonProps;
                            newConnInfo.UserName = strUserName;
                            newConnInfo.Password = strPassword;
                            newConnInfo.Kind = CrystalDecisions.ReportAppServer.DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                            crTableOld.ConnectionInfo = newConnInfo;
                            // As in the main-report methods, SRS_GetNewTable supplies the
                            // replacement table that is actually used.
                            crTableOld = SRS_GetNewTable(crTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);

                            try
                            {
                                scd.DatabaseController.SetTableLocation(crTable, crTableOld);
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }

                            crTableOld = null;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }

                    // The links are read after the tables are swapped, so they refer to the
                    // subreport's current tables.
                    CrystalDecisions.ReportAppServer.DataDefModel.TableLinks tblLinks = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subcount].Name).TableLinks;
                    int telinksremoved = 0;

                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.TableLink crTableLink in tblLinks)
                    {
                        try
                        {
                            CrystalDecisions.ReportAppServer.DataDefModel.TableLink newTblLink = new TableLinkClass();
                            Strings srcFieldNames = new StringsClass();
                            Strings destFieldNames = new StringsClass();

                            // The source and target field names are copied one by one, unchanged,
                            // into new Strings collections for the rebuilt link.
                            foreach (string s in crTableLink.SourceFieldNames)
                            {
                                srcFieldNames.Add(s);
                            }
                            foreach (string s in crTableLink.TargetFieldNames)
                            {
                                destFieldNames.Add(s);
                            }

                            newTblLink.JoinType = (CrystalDecisions.ReportAppServer.DataDefModel.CrTableJoinTypeEnum)3;

                            newTblLink.SourceFieldNames = srcFieldNames;
                            newTblLink.TargetFieldNames = destFieldNames;
                            // The aliases lose their "/" so they match the names SRS_GetNewTable
                            // gave the swapped tables. For example, "Orders/Line" becomes
                            // "Orders_Line".
                            newTblLink.TargetTableAlias = crTableLink.TargetTableAlias.Replace("/", "_");
                            newTblLink.SourceTableAlias = crTableLink.SourceTableAlias.Replace("/", "_");

                            // Each pass removes the link at index 0 and appends the rebuilt copy.
                            // The links are therefore handled from the front, with each rebuilt
                            // one moved to the end.
                            _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subcount].Name).TableLinks.Remove(0);
                            _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subcount].Name).TableLinks.Add(newTblLink);
                            telinksremoved++;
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
        /// Builds the replacement table for a report table. It keeps the old table's connection
        /// kind, name and alias, and logs on to the target server through the main report's
        /// DatabaseController. For a CRQE-kind connection it also fills in OLE DB (ADO) logon
        /// properties. Finally it points QualifiedName at the dbo schema of the given database and
        /// strips "/" from the name and alias.
        /// </summary>
        private CrystalDecisions.ReportAppServer.DataDefModel.Table SRS_GetNewTable(CrystalDecisions.ReportAppServer.DataDefModel.Table crTableOld,
                                                                                string Server, string DB, string User,
                                                                                string Password, bool UseIntegratedSecurity)
        {
            try
            {
                CrystalDecisions.ReportAppServer.DataDefModel.Table newTable = new TableClass();
                CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo newConnectionInfo = new ConnectionInfoClass();

                newTable.ConnectionInfo.UserName = User;
                newTable.ConnectionInfo.Password = Password;
                // The kind is taken from the old table, so the CRQE branch below runs only when
                // the original table already used that kind.
                newTable.ConnectionInfo.Kind = crTableOld.ConnectionInfo.Kind;
                newTable.Name = crTableOld.Name;
                newTable.Alias = crTableOld.Alias;

                // The logon always goes through the main report's controller, even when the table
                // being built belongs to a subreport.
                RCD.DatabaseController.LogonEx(Server, DB, User, Password);

                // pb is the new table's own attribute bag. It gets the logon properties below
                // before the whole ConnectionInfo is replaced.
                CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag pb = newTable.ConnectionInfo.Attributes;

                if (newTable.ConnectionInfo.Kind == CrystalDecisions.ReportAppServer.DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE)
                {

                    CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag crLogonProps = new PropertyBagClass();
                    CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag logonProps = new PropertyBagClass();

                    // The timeouts here, "15" and "0", differ from the "10000" values the calling
                    // methods put in their own property bags.
                    crLogonProps.Add("Connect Timeout", "15");
                    crLogonProps.Add("Data Source", Server);
                    crLogonProps.Add("General Timeout", "0");
                    crLogonProps.Add("Initial Catalog", DB);
                    if (UseIntegratedSecurity)
                    {
                        crLogonProps.Add("Integrated Security", true);
                    }
                    else
                    {
                        crLogonProps.Add("Integrated Security", false);
                    }
                    crLogonProps.Add("Locale Identifier", "1033");
                    crLogonProps.Add("OLE DB Services", "-5");
                    crLogonProps.Add("Provider", "SQLOLEDB");
                    crLogonProps.Add("Tag with column collation when possible", "0");
                    crLogonProps.Add("Use DSN Default Properties", false);
                    crLogonProps.Add("Use Encryption for Data", "0");


                    logonProps.Add("Database DLL", "crdb_ado.dll");
                    logonProps.Add("QE_DatabaseName", DB);
                    logonProps.Add("QE_DatabaseType", "OLE DB (ADO)");
                    logonProps.Add("QE_LogonProperties", crLogonProps);
                    logonProps.Add("QE_ServerDescription", Server);
                    logonProps.Add("SSO Enabled", false);

                    pb.set_Item("QE_LogonProperties", crLogonProps);

                    newConnectionInfo.Attributes = logonProps;
                    newConnectionInfo.UserName = User;
                    newConnectionInfo.Password = Password;
                    newConnectionInfo.Kind = CrystalDecisions.ReportAppServer.DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                    // This replaces the ConnectionInfo whose attribute bag pb was edited above, so
                    // the new table ends with the new connection info and its logonProps.
                    newTable.ConnectionInfo = newConnectionInfo;
                }

                // Takes the part after the last "/", or the whole name when there is none, since
                // LastIndexOf returns -1 and -1 + 1 is 0. With DB "Rpt", "Orders/Line" gives
                // "Rpt.dbo.Line" and "Orders" gives "Rpt.dbo.Orders".
                newTable.QualifiedName = DB + ".dbo." + newTable.Name.Substring((newTable.Name.LastIndexOf("/") + 1));
                newTable.Alias = crTableOld.Alias.Replace("/", "_");
                // Name and Alias are reset from the old table with "/" replaced by "_". The
                // callers' link rebuilding replaces slashes the same way so that the aliases
                // match.
                newTable.Name = crTableOld.Name.Replace("/", "_");

                return newTable;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Wraps server, database, user and password in a Shared.ConnectionInfo. It sets no
        /// integrated-security flag.
        /// </summary>
        private CrystalDecisions.Shared.ConnectionInfo SRS_GetConnectionInfo(string serverName,
                                                                             string databaseName, string userID, string password)
        {
            CrystalDecisions.Shared.ConnectionInfo conInfo = new CrystalDecisions.Shared.ConnectionInfo();

            conInfo.ServerName = serverName;
            conInfo.DatabaseName = databaseName;
            conInfo.UserID = userID;
            conInfo.Password = password;

            return conInfo;
        }

        /// <summary>
        /// Parses the stored connection string into _SqlConnectionStringBuilder. A null or empty
        /// string throws InvalidProgramException. A malformed string makes the
        /// SqlConnectionStringBuilder constructor throw instead.
        /// </summary>
        private void GetConnStringBuilder()
        {

            try
            {
                if (String.IsNullOrEmpty(_SQLConnectionString))
                {
                    throw new InvalidProgramException("The SQL connection string is invalid");
                }
                else
                {
                    _SqlConnectionStringBuilder = new SqlConnectionStringBuilder(_SQLConnectionString);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// For each subreport, swaps every table through SubreportController.SetTableLocation and
        /// renames the matching table alias to be slash-free. It then replaces every table link
        /// with one that joins Internal_ID to Internal_ID. Rows in linked tables are thus matched
        /// by the identity numbers assigned when CreateSQLTablesFromXSD added that column and the
        /// bulk copy filled it.
        /// </summary>
        private void SubreportDB(string strServerName, string strDatabaseName,
                                              string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo newConnInfo = new ConnectionInfoClass();

                CrystalDecisions.ReportAppServer.DataDefModel.Table crTableOld = null;

                // Loop for each subreport
                for (int subcount = 0; subcount < _ReportDocument.Subreports.Count; subcount++)
                {
                    //get subreport DataDefController
                    SubreportClientDocument scd = null;
                    // scd gives access to the subreport's DataDefController, whose tables are
                    // renamed by index and whose links are read below.
                    scd = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[subcount].Name);

                    //set the TableCounter back to 0
                    int TableCounter = 0;
                    // Tables in subreport
                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table crTable in _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subcount].Name).Tables)
                    {
                        try
                        {
                            crTable.ConnectionInfo.Clone(true);
                            crTableOld = (CrystalDecisions.ReportAppServer.DataDefModel.Table)crTable.Clone(false);

                            CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag logonProps = new PropertyBagClass();
                            CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag crLogonProps = new PropertyBagClass();

                            crLogonProps.Add("Connect Timeout", "10000");
                            crLogonProps.Add("Data Source", strServerName);
                            crLogonProps.Add("General Timeout", "10000");
                            crLogonProps.Add("Initial Catalog", strDatabaseName);
                            if (UseIntegratedSecurity)
                            {
                                crLogonProps.Add("Integrated Security", true);
                            }
                            else
                            {
                                crLogonProps.Add("Integrated Security", false);
                            }
                            crLogonProps.Add("Locale Identifier", "1033");
                            crLogonProps.Add("OLE DB Services", "-5");
                            crLogonProps.Add("Provider", "SQLOLEDB");
                            crLogonProps.Add("Tag with column collation when possible", "0");
                            crLogonProps.Add("Use DSN Default Properties", false);
                            crLogonProps.Add("Use Encryption for Data", "0");

                            logonProps.Add("Database DLL", "crdb_ado.dll");
                            logonProps.Add("QE_DatabaseName", strDatabaseName);
                            logonProps.Add("QE_DatabaseType", "OLE DB (ADO)");
                            logonProps.Add("QE_LogonProperties", crLogonProps);
                            logonProps.Add("QE_ServerDescription", strServerName);
                            logonProps.Add("SSO Enabled", false);

                            newConnInfo.Attributes = logonProps;
                            newConnInfo.UserName = strUserName;
                            newConnInfo.Password = strPassword;
                            newConnInfo.Kind = CrystalDecisions.ReportAppServer.DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                            crTableOld.ConnectionInfo = newConnInfo;
                            crTableOld = SRS_GetNewTable(crTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);

                            // The swap goes through the main document's SubreportController,
                            // naming the subreport, rather than through scd's own
                            // DatabaseController.
                            _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[subcount].Name, crTable, crTableOld);

                            // After the swap, the table at the same position gets "/" replaced by
                            // "_" in its alias. For example, "Orders/Line" becomes "Orders_Line".
                            scd.DataDefController.Database.Tables[TableCounter].Alias = scd.DataDefController.Database.Tables[TableCounter].Alias.Replace("/", "_");
                            TableCounter++;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }

                        crTableOld = null;

                    }



                    CrystalDecisions.ReportAppServer.DataDefModel.TableLinks tblLinks = scd.DataDefController.Database.TableLinks;
                    //now go through the table links and run through the links again... (argh..)
                    scd = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[subcount].Name);
                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.TableLink crTableLink in tblLinks)
                    {
                        int telinksremoved = 0;

                        try
                        {
                            {
                                CrystalDecisions.ReportAppServer.DataDefModel.TableLink newTblLink = new TableLinkClass();
                                Strings srcFieldNames = new StringsClass();
                                Strings destFieldNames = new StringsClass();

                                // The original field names are discarded. Every rebuilt link joins
                                // on Internal_ID at both ends.
                                srcFieldNames.Add("Internal_ID");
                                destFieldNames.Add("Internal_ID");

                                newTblLink.JoinType = (CrystalDecisions.ReportAppServer.DataDefModel.CrTableJoinTypeEnum)3;
                                newTblLink.SourceFieldNames = srcFieldNames;
                                newTblLink.TargetFieldNames = destFieldNames;
                                newTblLink.TargetTableAlias = crTableLink.TargetTableAlias.Replace("/", "_");
                                newTblLink.SourceTableAlias = crTableLink.SourceTableAlias.Replace("/", "_");

                                // The original link is removed before its rebuilt replacement is
                                // added, so each subreport ends with one link per original link.
                                scd.DatabaseController.RemoveTableLink(crTableLink);
                                scd.DatabaseController.AddTableLink(newTblLink);
                            }

                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            telinksremoved++;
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
        /// Repoints the main report's tables only. It swaps each table for one from
        /// SRS_GetNewTable, rebuilds the links on Internal_ID through SetupTableLinks, then
        /// verifies the database. Unlike SetupSQLReport, it neither saves nor restores subreport
        /// links.
        /// </summary>
        private void SetupMainReportDB(string strServerName, string strDatabaseName,
                                              string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                //--Main Report
                CrystalDecisions.ReportAppServer.DataDefModel.Table crTableOld = null;
                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }

                CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo newConnInfo = new ConnectionInfoClass();
                CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase = RCD.DatabaseController.Database;
                DatabaseController dbCtrl = RCD.DatabaseController;
                SubreportController srCtrl = RCD.SubreportController;

                // The links are cloned before the table swaps, so SetupTableLinks can read the
                // original aliases after the tables have been renamed.
                CrystalDecisions.ReportAppServer.DataDefModel.TableLinks crTableLinks = crDatabase.TableLinks.Clone(true);

                foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table crTable in crDatabase.Tables)
                {
                    crTable.ConnectionInfo.Clone(true);
                    crTableOld = (CrystalDecisions.ReportAppServer.DataDefModel.Table)crTable.Clone(false);

                    CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag logonProps = new PropertyBagClass();
                    CrystalDecisions.ReportAppServer.DataDefModel.PropertyBag crLogonProps = new PropertyBagClass();

                    crLogonProps.Add("Connect Timeout", "10000");
                    crLogonProps.Add("Data Source", strServerName);
                    crLogonProps.Add("General Timeout", "10000");
                    crLogonProps.Add("Initial Catalog", strDatabaseName);
                    if (UseIntegratedSecurity)
                    {
                        crLogonProps.Add("Integrated Security", true);
                    }
                    else
                    {
                        crLogonProps.Add("Integrated Security", false);
                    }

                    crLogonProps.Add("Locale Identifier", "1033");
                    crLogonProps.Add("OLE DB Services", "-5");
                    crLogonProps.Add("Provider", "SQLOLEDB");
                    crLogonProps.Add("Tag with column collation when possible", "0");
                    crLogonProps.Add("Use DSN Default Properties", false);
                    crLogonProps.Add("Use Encryption for Data", "0");

                    logonProps.Add("Database DLL", "crdb_ado.dll");
                    logonProps.Add("QE_DatabaseName", strDatabaseName);
                    logonProps.Add("QE_DatabaseType", "OLE DB (ADO)");
                    logonProps.Add("QE_LogonProperties", crLogonProps);
                    logonProps.Add("QE_ServerDescription", strServerName);
                    logonProps.Add("SSO Enabled", false);

                    newConnInfo.Attributes = logonProps;
                    newConnInfo.UserName = strUserName;
                    newConnInfo.Password = strPassword;
                    newConnInfo.Kind = CrystalDecisions.ReportAppServer.DataDefModel.CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                    crTableOld.ConnectionInfo = newConnInfo;
                    // The replacement table comes from SRS_GetNewTable, which also performs a
                    // logon against the target server.
                    crTableOld = SRS_GetNewTable(crTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);

                    try
                    {
                        dbCtrl.SetTableLocation(crTable, crTableOld);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    crTableOld = null;

                } //end of foreach loop

                // pass the tablelinks clone with the new Alias names
                SetupTableLinks(crTableLinks);

                crDatabase = null;
                dbCtrl = null;

                // This is the final verification, after both the tables and the links have been
                // replaced.
                RCD.VerifyDatabase();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Replaces all of the main report's table links. Each link in the given collection becomes
        /// a new link joining Internal_ID to Internal_ID between the same two aliases, with "/"
        /// changed to "_". The database is verified before the links are removed and again after
        /// they are added.
        /// </summary>
        private void SetupTableLinks(CrystalDecisions.ReportAppServer.DataDefModel.TableLinks TblLinks)
        {
            try
            {
                // The callers invoke this only after every table location has been swapped, so the
                // verification covers the new tables.
                RCD.VerifyDatabase();

                //--Main Report
                //remove the current table links
                RCD.DatabaseController.Database.TableLinks.RemoveAll();

                for (int i = 0; i < RCD.DatabaseController.Database.Tables.Count; i++)
                {
                    string TableName = RCD.DatabaseController.Database.Tables[i].Alias;
                }

                // The loop walks the clone taken before the swaps, not the live collection emptied
                // just above. This means every original link is still available to rebuild.
                foreach (CrystalDecisions.ReportAppServer.DataDefModel.TableLink crTableLink in TblLinks)
                {
                    try
                    {
                        CrystalDecisions.ReportAppServer.DataDefModel.TableLink newTblLink = new TableLinkClass();
                        Strings srcFieldNames = new StringsClass();
                        Strings destFieldNames = new StringsClass();

                        srcFieldNames.Add("Internal_ID");
                        destFieldNames.Add("Internal_ID");

                        newTblLink.JoinType = (CrystalDecisions.ReportAppServer.DataDefModel.CrTableJoinTypeEnum)3;

                        newTblLink.SourceFieldNames = srcFieldNames;
                        newTblLink.TargetFieldNames = destFieldNames;
                        // The aliases in the clone may still contain "/". Replacing it makes them
                        // match the renamed tables, for example "Orders/Line" becomes
                        // "Orders_Line".
                        newTblLink.TargetTableAlias = crTableLink.TargetTableAlias.Replace("/", "_");
                        newTblLink.SourceTableAlias = crTableLink.SourceTableAlias.Replace("/", "_");

                        // Each link is added through the DatabaseController. An error adding any
                        // link is rethrown and stops the remaining links from being added.
                        RCD.DatabaseController.AddTableLink(newTblLink);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                // The second verification checks the report against the rebuilt links.
                RCD.VerifyDatabase();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
