/*
 * Points a Crystal report and its subreports at SQL Server tables whose names carry a per-run
 * prefix, then rebuilds the table joins to match the new tables. The constructor saves and clears
 * each subreport's links. SetupReportSQLDataSource then parses the connection string, reads the
 * first element name of an XML file, relocates the subreports' tables, and finally relocates the
 * main report's tables and puts the saved subreport links back. Tables whose name matches that
 * element are removed instead of relocated. Each join is rebuilt from a copy of the old links, on
 * a shared "<Table>_Id" field where one exists and on "Internal_ID" otherwise. LogonReport is a
 * separate entry point that only logs the main report and each subreport on to the server.
 */
using System;
using System.Data.SqlClient;
using CrystalDecisions.Shared;
using System.Collections.Generic;
using System.Xml;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using Table = CrystalDecisions.ReportAppServer.DataDefModel.Table;
using ConnectionInfo = CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo;
using Database = CrystalDecisions.ReportAppServer.DataDefModel.Database;
using TableLinks = CrystalDecisions.ReportAppServer.DataDefModel.TableLinks;
using TableLink = CrystalDecisions.ReportAppServer.DataDefModel.TableLink;
using CrystalDecisions.CrystalReports.Engine;

namespace ZENVIVIK
{
    /// <summary>
    /// State is filled in two stages. The constructor captures the document, connection string, XML
    /// path, prefix and subreport links. SetupReportSQLDataSource then adds the parsed connection
    /// and the root element name before any table is touched.
    /// </summary>
    public class SRS_Setup_SQL_Datasource
    {
        /// <summary>
        /// Client-document view of _ReportDocument, taken in the constructor; the setup methods
        /// fetch it again from _ReportDocument if it is null. All main-report table and link
        /// changes go through its DatabaseController.
        /// </summary>
        private ISCDReportClientDocument RCD;
        private ReportDocument _ReportDocument { get; set; }
        private SqlConnectionStringBuilder _SqlConnectionStringBuilder { get; set; }
        private String SRSSQLConnString { get; set; }
        private String XMLFilename { get; set; }
        private String RootElementName { get; set; }
        /// <summary>
        /// Prefix placed, followed by "_", in front of the last "/" segment of every relocated
        /// table name and alias, and of the matching link aliases. For example, with "G1",
        /// "Order/Item" becomes "Order_G1_Item". It is public, so it can change between
        /// construction and setup; SRS_GetNewTable and SetupTableLinks both read its current value.
        /// </summary>
        public String TblGUID { get; set; }

        /// <summary>
        /// Parallel lists filled together in the constructor: _SubreportLinks[j] holds the links
        /// saved for the subreport named SubreportsWithLinks[j]. SetupMainReportDB walks both by
        /// the same index to restore each link set, so they must keep the same length and order.
        /// </summary>
        List<SubreportLinks> _SubreportLinks = new List<SubreportLinks>();
        List<string> SubreportsWithLinks = new List<string>();

        /// <summary>
        /// The document, the connection string, the XML path and the prefix are only stored here.
        /// The connection string and the XML file are not read until SetupReportSQLDataSource or
        /// LogonReport runs.
        /// </summary>
        public SRS_Setup_SQL_Datasource(String SQLConnString, ref ReportDocument reportdocument, String xmlfilename, String tblguid)
        {
            try
            {
                _ReportDocument = reportdocument;
                if (_ReportDocument != null)
                {
                    RCD = _ReportDocument.ReportClientDocument;

                    for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                    {
                        SubreportLinks slink = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name);
                        _SubreportLinks.Add(slink);
                        SubreportsWithLinks.Add(_ReportDocument.Subreports[i].Name);
                        // RemoveAll is called on the result of a second GetSubreportLinks call.
                        // The object kept in slink from the first call is the one
                        // SetupMainReportDB later hands back to SetSubreportLinks.
                        _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name).RemoveAll();
                    }
                
                }
                else
                {
                    // Thrown inside the try and passed on by the catch, so callers get
                    // InvalidProgramException and none of the later fields are set.
                    throw new InvalidProgramException("The report document is null or not created.");
                }
             
                SRSSQLConnString = SQLConnString;
                XMLFilename = xmlfilename;
                TblGUID = tblguid;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Order matters. GetConnStringBuilder and GetRootTableName must run first, because both
        /// setup steps read _SqlConnectionStringBuilder and RootElementName. Subreports are
        /// relocated before the main report, and the saved subreport links are only restored at the
        /// end of SetupMainReportDB, after both sides have their new tables. Both calls pass false
        /// for integrated security, so the user ID and password from the connection string are
        /// used.
        /// </summary>
        public void SetupReportSQLDataSource()
        {
            try
            {
                GetConnStringBuilder();
                GetRootTableName();
                SetupSubreportDataSource(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                SetupMainReportDB(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Walks the main report's tables once. A table whose name matches RootElementName is
        /// removed; every other table is moved to the prefixed table built by SRS_GetNewTable, and
        /// one that cannot be moved is removed. Only after that loop are the live links cleared and
        /// rebuilt from the clone, the saved subreport links restored, and the database verified.
        /// </summary>
        private void SetupMainReportDB(String strServerName, String strDatabaseName, String strUserName, String strPassword, Boolean UseIntegratedSecurity)
        {
            try
            {
                DatabaseController rcd_dbc = null;
                ConnectionInfo crConnectionInfo = new ConnectionInfoClass();
                Table crtable = null;

                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }
                Database database = RCD.DatabaseController.Database;
                rcd_dbc = RCD.DatabaseController;

                SubreportController rcd_sbc = RCD.SubreportController;

                // Links are cloned before the tables are relocated, because relocation and removal
                // change the live link list. After each removal the dropped table's links are taken
                // out of this clone, so they are not rebuilt and the others keep their "/" aliases.
                TableLinks AllNewTableLinks = database.TableLinks.Clone(true);
                foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table table in database.Tables)
                {
                    // Both sides go through ToLower, so "Root" and "ROOT" match. If RemoveTable
                    // throws, the empty catch lets the table fall through to the relocation below
                    // like any other table.
                    if (table.Name.ToLower() == RootElementName.ToLower())
                    {
                        try
                        {
                            rcd_dbc.RemoveTable(table.Alias);
                            RemoveLinksOfTable(AllNewTableLinks, table.Alias);
                            continue;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    ConnectionInfo crConInfoOld = table.ConnectionInfo.Clone(true);

                    crtable = (Table)table.Clone(false);
                    PropertyBag propertyBag_QE_LogonProperties = new PropertyBagClass();
                    PropertyBag propertyBag_DBProperties = new PropertyBagClass();

                    propertyBag_DBProperties.Add("Connect Timeout", "10000");
                    propertyBag_DBProperties.Add("Data Source", strServerName);
                    propertyBag_DBProperties.Add("General Timeout", "10000");
                    propertyBag_DBProperties.Add("Initial Catalog", strDatabaseName);
                    if (UseIntegratedSecurity)
                    {
                        propertyBag_DBProperties.Add("Integrated Security", true);
                    }
                    else
                    {
                        propertyBag_DBProperties.Add("Integrated Security", false);
                    }
                    propertyBag_DBProperties.Add("Locale Identifier", "1033");
                    propertyBag_DBProperties.Add("OLE DB Services", "-5");
                    propertyBag_DBProperties.Add("Provider", "SQLNCLI11");
                    propertyBag_DBProperties.Add("Tag with column collation when possible", "0");
                    propertyBag_DBProperties.Add("Use DSN Default Properties", false);
                    propertyBag_DBProperties.Add("Use Encryption for Data", "0");


                    propertyBag_QE_LogonProperties.Add("Database DLL", "crdb_ado.dll");
                    propertyBag_QE_LogonProperties.Add("QE_DatabaseName", strDatabaseName);
                    propertyBag_QE_LogonProperties.Add("QE_DatabaseType", "OLE DB (ADO)");
                    propertyBag_QE_LogonProperties.Add("QE_LogonProperties", propertyBag_DBProperties);
                    propertyBag_QE_LogonProperties.Add("QE_ServerDescription", strServerName);
                    propertyBag_QE_LogonProperties.Add("SSO Enabled", false);

                    crConnectionInfo.Attributes = propertyBag_QE_LogonProperties;
                    crConnectionInfo.UserName = strUserName;
                    crConnectionInfo.Password = strPassword;
                    crConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                    crtable.ConnectionInfo = crConnectionInfo;

                    // The target handed to SetTableLocation is the table SRS_GetNewTable builds
                    // from the old one. It carries the prefixed name and alias, a dbo-qualified
                    // name and its own connection.
                    crtable = SRS_GetNewTable(table, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);

                    try
                    {
                        rcd_dbc.SetTableLocation(table, crtable);
                    }
                    catch (Exception exerr)
                    {
                        // A table that cannot be relocated is removed instead of failing the whole
                        // report, and its links are taken out of the link clone.
                        rcd_dbc.RemoveTable(table.Alias);
                        RemoveLinksOfTable(AllNewTableLinks, table.Alias);
                    }
                    crtable = null;
                }
                //clear all tablelinks
                database.TableLinks.RemoveAll();

                //Setup tablelinks
                SetupTableLinks(AllNewTableLinks);

                //Setup subreport tablelinks
                try
                {
                    for (int j = 0; j < SubreportsWithLinks.Count; j++)
                    {
                        // Index j pairs each subreport name with the link set the constructor
                        // saved for it. A failure is rethrown and leaves the remaining subreports
                        // without their links.
                        rcd_sbc.SetSubreportLinks(SubreportsWithLinks[j], _SubreportLinks[j]);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }


                database = null;
                rcd_dbc = null;

                // Verified again after the subreport links are back, in addition to the two verify
                // calls inside SetupTableLinks.
                RCD.VerifyDatabase();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void SetupSQLReport(String strServerName, String strDatabaseName, String strUserName, String strPassword, Boolean UseIntegratedSecurity)
        {
            try
            {
                List<SubreportLinks> _SubreportLinks = new List<SubreportLinks>();
                List<string> SubreportsWithLinks = new List<string>();
                try
                {
                    for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                    {
                        SubreportLinks slink = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name);
                        _SubreportLinks.Add(slink);
                        _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name).RemoveAll();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                DatabaseController rcd_dbc = null;
                ConnectionInfo crConnectionInfo = new ConnectionInfoClass();
                Table crtable = null;

                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }
                Database database = RCD.DatabaseController.Database;
                rcd_dbc = RCD.DatabaseController;

                SubreportController rcd_sbc = RCD.SubreportController;

                TableLinks AllNewTableLinks = database.TableLinks.Clone(true);
                foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table table in database.Tables)
                {
                    ConnectionInfo crConInfoOld = table.ConnectionInfo.Clone(true);
                    crtable = (Table)table.Clone(false);
                    PropertyBag propertyBag_QE_LogonProperties = new PropertyBagClass();
                    PropertyBag propertyBag_DBProperties = new PropertyBagClass();

                    propertyBag_DBProperties.Add("Connect Timeout", "10000");
                    propertyBag_DBProperties.Add("Data Source", strServerName);
                    propertyBag_DBProperties.Add("General Timeout", "10000");
                    propertyBag_DBProperties.Add("Initial Catalog", strDatabaseName);
                    if (UseIntegratedSecurity)
                    {
                        propertyBag_DBProperties.Add("Integrated Security", true);
                    }
                    else
                    {
                        propertyBag_DBProperties.Add("Integrated Security", false);
                    }
                    propertyBag_DBProperties.Add("Locale Identifier", "1033");
                    propertyBag_DBProperties.Add("OLE DB Services", "-5");
                    propertyBag_DBProperties.Add("Provider", "SQLNCLI11");
                    propertyBag_DBProperties.Add("Tag with column collation when possible", "0");
                    propertyBag_DBProperties.Add("Use DSN Default Properties", false);
                    propertyBag_DBProperties.Add("Use Encryption for Data", "0");


                    propertyBag_QE_LogonProperties.Add("Database DLL", "crdb_ado.dll");
                    propertyBag_QE_LogonProperties.Add("QE_DatabaseName", strDatabaseName);
                    propertyBag_QE_LogonProperties.Add("QE_DatabaseType", "OLE DB (ADO)");
                    propertyBag_QE_LogonProperties.Add("QE_LogonProperties", propertyBag_DBProperties);
                    propertyBag_QE_LogonProperties.Add("QE_ServerDescription", strServerName);
                    propertyBag_QE_LogonProperties.Add("SSO Enabled", false);

                    crConnectionInfo.Attributes = propertyBag_QE_LogonProperties;
                    crConnectionInfo.UserName = strUserName;
                    crConnectionInfo.Password = strPassword;
                    crConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                    crtable.ConnectionInfo = crConnectionInfo;

                    crtable = SRS_GetNewTable(table, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);

                    try
                    {
                        rcd_dbc.SetTableLocation(table, crtable);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    crtable = null;
                }

                //Setup tablelinks
                SetupTableLinks(AllNewTableLinks);

                //Setup subreport tablelinks
                try
                {
                    for (int j = 0; j < SubreportsWithLinks.Count; j++)
                    {
                        rcd_sbc.SetSubreportLinks(SubreportsWithLinks[j], _SubreportLinks[j]);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                database = null;
                rcd_dbc = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a new table object for crTableOld and returns it without adding it to the report;
        /// the callers pass it to SetTableLocation. The old name must contain "/", because
        /// otherwise LastIndexOf returns -1 and Substring(0, -1) throws. Name and Alias are both
        /// derived from the old Name, not from the old alias.
        /// </summary>
        Table SRS_GetNewTable(Table crTableOld, String Server, String DB, String User, String Password, Boolean UseIntegratedSecurity)
        {
            Table crTableLogOnInfo;
            ConnectionInfo crConnectionInfo;
            PropertyBag crPropertyBagCrendential;
            PropertyBag crPropertyBagQEProps;
            PropertyBag crPropertyBagQELogProps;
            Table crReturnTable;

            try
            {
                crTableLogOnInfo = new TableClass();
                crConnectionInfo = new ConnectionInfoClass();
                crTableLogOnInfo.ConnectionInfo.UserName = User;
                crTableLogOnInfo.ConnectionInfo.Password = Password;

                crTableLogOnInfo.ConnectionInfo.Kind = crTableOld.ConnectionInfo.Kind;

                // TblGUID plus "_" goes in front of the last "/" segment. For example, old name
                // "Order/Item" with TblGUID "G1" gives "Order/G1_Item"; Alias gets the same value
                // on the next line.
                crTableLogOnInfo.Name = crTableOld.Name.Substring(0, crTableOld.Name.LastIndexOf("/")) + "/" + TblGUID + "_" + crTableOld.Name.Substring(crTableOld.Name.LastIndexOf("/") + 1);

                crTableLogOnInfo.Alias = crTableOld.Name.Substring(0, crTableOld.Name.LastIndexOf("/")) + "/" + TblGUID + "_" + crTableOld.Name.Substring(crTableOld.Name.LastIndexOf("/") + 1);
                // Logs on through the main report's DatabaseController with the given credentials,
                // including when the table belongs to a subreport.
                RCD.DatabaseController.LogonEx(Server, DB, User, Password);
                crPropertyBagCrendential = crTableLogOnInfo.ConnectionInfo.Attributes;

                // Kind was copied from the old table, so only a table already of the CRQE kind
                // gets the OLE DB connection built here. Any other table keeps just the user name,
                // password and kind set above.
                if (crTableLogOnInfo.ConnectionInfo.Kind == CrConnectionInfoKindEnum.crConnectionInfoKindCRQE)
                {
                    crPropertyBagQELogProps = new PropertyBagClass();
                    crPropertyBagQEProps = new PropertyBagClass();

                    // These two bags become the new table's connection attributes. The inner bag
                    // holds the OLE DB settings, with timeouts of 15 and 0, and is nested under
                    // "QE_LogonProperties" in the outer bag.
                    crPropertyBagQELogProps.Add("Connect Timeout", "15");
                    crPropertyBagQELogProps.Add("Data Source", Server);
                    crPropertyBagQELogProps.Add("General Timeout", "0");
                    crPropertyBagQELogProps.Add("Initial Catalog", DB);
                    if (UseIntegratedSecurity)
                    {
                        crPropertyBagQELogProps.Add("Integrated Security", true);
                    }
                    else
                    {
                        crPropertyBagQELogProps.Add("Integrated Security", false);
                    }
                    crPropertyBagQELogProps.Add("Locale Identifier", "1033");
                    crPropertyBagQELogProps.Add("OLE DB Services", "-5");
                    crPropertyBagQELogProps.Add("Provider", "SQLNCLI11");
                    crPropertyBagQELogProps.Add("Tag with column collation when possible", "0");
                    crPropertyBagQELogProps.Add("Use DSN Default Properties", false);
                    crPropertyBagQELogProps.Add("Use Encryption for Data", "0");

                    crPropertyBagQEProps.Add("Database DLL", "crdb_ado.dll");
                    crPropertyBagQEProps.Add("QE_DatabaseName", DB);
                    crPropertyBagQEProps.Add("QE_DatabaseType", "OLE DB (ADO)");
                    crPropertyBagQEProps.Add("QE_LogonProperties", crPropertyBagQELogProps);
                    crPropertyBagQEProps.Add("QE_ServerDescription", Server);
                    crPropertyBagQEProps.Add("SSO Enabled", false);

                    crPropertyBagCrendential.set_Item("QE_LogonProperties", crPropertyBagQELogProps);
                    crConnectionInfo.Attributes = crPropertyBagQEProps;
                    crConnectionInfo.UserName = User;
                    crConnectionInfo.Password = Password;
                    crConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                    crTableLogOnInfo.ConnectionInfo = crConnectionInfo;
                }

                // The qualified name uses only the prefixed last segment. For example, with DB
                // "Reports", "Order/G1_Item" gives "Reports.dbo.G1_Item", so the table is looked
                // up in the dbo schema of that database.
                crTableLogOnInfo.QualifiedName = DB + ".dbo." + crTableLogOnInfo.Name.Substring(crTableLogOnInfo.Name.LastIndexOf("/") + 1);
                // Replacing "/" with "_" gives "Order_G1_Item" as both Alias and Name. The link
                // code takes the text after the last "_" of such an alias, here "Item", as its
                // lookup key. That works only when the old last segment has no "_" of its own.
                crTableLogOnInfo.Alias = crTableLogOnInfo.Alias.Replace("/", "_");
                crTableLogOnInfo.Name = crTableLogOnInfo.Name.Replace("/", "_");
                crReturnTable = crTableLogOnInfo;
            }
            catch (Exception exerr)
            {
                throw exerr;
            }

            return crReturnTable;
        }

        CrystalDecisions.Shared.ConnectionInfo SRS_GetConnectionInfo(String serverName, String databaseName, String userID, String password)
        {
            CrystalDecisions.Shared.ConnectionInfo connectionInfo = new CrystalDecisions.Shared.ConnectionInfo();

            connectionInfo.ServerName = serverName;
            connectionInfo.DatabaseName = databaseName;
            connectionInfo.UserID = userID;
            connectionInfo.Password = password;

            return connectionInfo;
        }

        /// <summary>
        /// Chooses the join field for one subreport link and writes it into NewTableLink together
        /// with the join type. Table names are the text after the last "_" of each alias, matching
        /// the keys SetupSubreportDataSource builds. The target's name fills STName and the
        /// source's fills TTName, so STabels holds the target's _Id fields and TTabels the
        /// source's.
        /// </summary>
        private void GetSrcNTrgFieldsFromLookUpTabelSubreport(TableLink TblLink, TableLink NewTableLink, Dictionary<string, string> TablesInReport)
        {
            try
            {
                string SrcTableName, TrgtTableName; SrcTableName = null; TrgtTableName = null;
                SrcTableName = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("_") + 1);
                TrgtTableName = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("_") + 1);

                string STName; string TTName; STName = null; TTName = null;
                // If either name is missing from TablesInReport, TryGetValue leaves null and the
                // Split below throws NullReferenceException. Every table a link names must
                // therefore still be in the subreport.
                TablesInReport.TryGetValue(TrgtTableName, out STName);
                TablesInReport.TryGetValue(SrcTableName, out TTName);

                List<String> STabels = new List<string>();
                List<String> TTabels = new List<string>();

                STabels = new List<string>(STName.Split(';'));
                TTabels = new List<string>(TTName.Split(';'));

                Strings TrgtFields;
                Strings SrcFields;
                TrgtFields = new StringsClass();
                SrcFields = new StringsClass();


                // Joins on "<Source>_Id" when the target has that field, and otherwise on
                // "<Target>_Id" when the source has it; Contains is case-sensitive. For example,
                // with source "Customer" and target "Order" whose fields are
                // "Order_Id;Customer_Id", STabels contains "Customer_Id", so both sides use
                // Customer_Id.
                if (STabels.Contains(SrcTableName + "_Id"))
                {
                    SrcFields.Add(SrcTableName + "_Id");
                    TrgtFields.Add(SrcTableName + "_Id");


                }
                else if (TTabels.Contains(TrgtTableName + "_Id"))
                {
                    SrcFields.Add(TrgtTableName + "_Id");
                    TrgtFields.Add(TrgtTableName + "_Id");
                }
                else
                {
                    // Fallback when neither side has the other's _Id field. Unlike the main-report
                    // version, the join type is still copied from the old link here.
                    SrcFields.Add("Internal_ID");
                    TrgtFields.Add("Internal_ID");
                }

                NewTableLink.SourceFieldNames = SrcFields;
                NewTableLink.TargetFieldNames = TrgtFields;

                // Copies the join type for the nine kinds listed; any other kind, such as an
                // advanced join, becomes an outer join.
                if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeOuterJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                }
                else
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Main-report counterpart working on links cloned before relocation. Names are the text
        /// after the last "/" of each alias, so "Order/Item" gives "Item", the same key
        /// SetupTableLinks took from the relocated alias "Order_G1_Item". Here STabels holds the
        /// source's _Id fields and TTabels the target's.
        /// </summary>
        private void GetSrcNTrgFieldsFromLookUpTabel(TableLink TblLink, TableLink NewTableLink, Dictionary<string, string> TablesInReport)
        {
            try
            {
                string SrcTableName, TrgtTableName; SrcTableName = null; TrgtTableName = null;
                SrcTableName = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("/") + 1);
                TrgtTableName = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("/") + 1);

                string STName; string TTName; STName = null; TTName = null;
                TablesInReport.TryGetValue(SrcTableName, out STName);
                // A name missing from TablesInReport leaves null here, and the Split below then
                // throws NullReferenceException. This is why links of removed tables must be taken
                // out of the clone first.
                TablesInReport.TryGetValue(TrgtTableName, out TTName);

                List<String> STabels = new List<string>();
                List<String> TTabels = new List<string>();

                STabels = new List<string>(STName.Split(';'));
                TTabels = new List<string>(TTName.Split(';'));

                Strings TrgtFields;
                Strings SrcFields;
                TrgtFields = new StringsClass();
                SrcFields = new StringsClass();


                // Joins on "<Target>_Id" when the source has it, and otherwise on "<Source>_Id"
                // when the target has it. For example, with source "Order" holding
                // "Order_Id;Customer_Id" and target "Customer", STabels contains "Customer_Id", so
                // both sides use Customer_Id.
                if (STabels.Contains(TrgtTableName + "_Id"))
                {
                    SrcFields.Add(TrgtTableName + "_Id");
                    TrgtFields.Add(TrgtTableName + "_Id");


                }
                else if (TTabels.Contains(SrcTableName + "_Id"))
                {
                    SrcFields.Add(SrcTableName + "_Id");
                    TrgtFields.Add(SrcTableName + "_Id");
                }
                else
                {
                    SrcFields.Add("Internal_ID");
                    TrgtFields.Add("Internal_ID");

                    // In this fallback the old link itself, the clone entry passed in by
                    // SetupTableLinks, is set to an outer join. The mapping below therefore gives
                    // the new link an outer join as well.
                    TblLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;

                }

                NewTableLink.SourceFieldNames = SrcFields;
                NewTableLink.TargetFieldNames = TrgtFields;

                if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeOuterJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                }
                else if (TblLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin)
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                }
                else
                {
                    NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes from a link clone every link that names the given table alias.
        /// </summary>
        private static void RemoveLinksOfTable(TableLinks TblLinks, string Alias)
        {
            // Walks from the end so that removing index i does not shift links still to be
            // checked. Aliases are compared exactly, case included, against the alias the table
            // had before relocation.
            for (int i = TblLinks.Count - 1; i >= 0; i--)
            {
                if (TblLinks[i].SourceTableAlias == Alias || TblLinks[i].TargetTableAlias == Alias)
                {
                    TblLinks.Remove(i);
                }
            }
        }

        /// <summary>
        /// Rebuilds the main report's links from TblLinks after every table has been relocated. It
        /// first builds TablesInReport. Then, for each old link, it asks
        /// GetSrcNTrgFieldsFromLookUpTabel for fields and join type, rewrites both aliases and adds
        /// the link. A failure on any link is rethrown, and the links after it are not added.
        /// </summary>
        private void SetupTableLinks(TableLinks TblLinks)
        {
            try
            {
                RCD.VerifyDatabase();
                RCD.DatabaseController.Database.TableLinks.RemoveAll();

                int NumOfTables = RCD.DataDefController.Database.Tables.Count;
                int NumTblLinksCrDb = RCD.DataDefController.Database.TableLinks.Count;
                int NmOftablelinks = TblLinks.Count;

                Dictionary<string, string> TablesInReport = new Dictionary<string, string>();

                String tableName, strFields;
                tableName = null; strFields = null;
                Database crDatabase = RCD.DatabaseController.Database;
                // Builds TablesInReport. The key is the alias text after the last "_", and the
                // value is the ";"-joined names of fields ending in "_id" in any case. For
                // example, alias "Order_G1_Item" with fields Item_Id, Order_Id and Name gives
                // "Item" -> "Item_Id;Order_Id". Two tables with the same key make Add throw
                // ArgumentException.
                foreach (Table tbl in crDatabase.Tables)
                {
                    tableName = tbl.Alias.Substring(tbl.Alias.LastIndexOf("_") + 1);

                    for (int fldcount = 0; fldcount < tbl.DataFields.Count; fldcount++)
                    {
                        if (tbl.DataFields[fldcount].Name.ToLower().EndsWith("_id"))//just adding _Id frlds
                        {
                            strFields = strFields + tbl.DataFields[fldcount].Name + ";";
                        }
                    }
                    // Drops the trailing ";". A table with no _id field leaves strFields null, and
                    // this call then throws NullReferenceException, so every table needs at least
                    // one such field.
                    strFields = strFields.Substring(0, strFields.Length - 1);

                    TablesInReport.Add(tableName, strFields);
                    // Reset so the next table's field list does not start with this table's
                    // fields.
                    tableName = null;
                    strFields = null;

                }

                // TblLinks is a clone taken before the tables were relocated, so its aliases still
                // hold "/"; TblGUID plus "_" is put before the last segment and "/" turned into "_",
                // as SRS_GetNewTable names the relocated tables.
                foreach (CrystalDecisions.ReportAppServer.DataDefModel.TableLink CurrTableLink in TblLinks)
                {
                    try
                    {
                        TableLink NewTableLink = new TableLinkClass();
                        // The lookup reads only CurrTableLink, so the aliases set on NewTableLink
                        // afterwards do not affect which fields are chosen.
                        GetSrcNTrgFieldsFromLookUpTabel(CurrTableLink, NewTableLink, TablesInReport);

                        NewTableLink.TargetTableAlias = CurrTableLink.TargetTableAlias.Insert(CurrTableLink.TargetTableAlias.LastIndexOf("/") + 1, TblGUID + "_").Replace("/", "_");
                        NewTableLink.SourceTableAlias = CurrTableLink.SourceTableAlias.Insert(CurrTableLink.SourceTableAlias.LastIndexOf("/") + 1, TblGUID + "_").Replace("/", "_");
                        RCD.DatabaseController.AddTableLink(NewTableLink);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }


                RCD.VerifyDatabase();
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        private String GetTableJoinType(TableLink CurrTableLink)
        {
            try
            {
                String jointype = null;
                if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeAdvance)
                {
                    jointype = "-> Advanced ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeEqualJoin)
                {
                    jointype = "-> = ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin)
                {
                    jointype = "-> >= ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin)
                {
                    jointype = "-> > ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin)
                {
                    jointype = "-> LOJ ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin)
                {
                    jointype = "-> <= ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin)
                {
                    jointype = "-> < ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin)
                {
                    jointype = "-> != ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeOuterJoin)
                {
                    jointype = "-> OJ ->";
                }
                else if (CurrTableLink.JoinType == CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin)
                {
                    jointype = "-> ROJ ->";
                }
                return jointype;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Throws InvalidProgramException for a null or empty string. Otherwise
        /// SqlConnectionStringBuilder parses it and throws ArgumentException for a malformed
        /// string. Keys absent from the string, such as User ID, read back as empty strings.
        /// </summary>
        private void GetConnStringBuilder()
        {
            try
            {
                if (String.IsNullOrEmpty(SRSSQLConnString))
                {
                    throw new InvalidProgramException("The SQL connection string is invalid");
                }
                _SqlConnectionStringBuilder = new SqlConnectionStringBuilder(SRSSQLConnString);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Logs the main report on first, then each subreport, with the server, database, user ID
        /// and password from the connection string. It parses the string itself and does not read
        /// the XML file, so it does not depend on SetupReportSQLDataSource having run. Subreports
        /// are reached by name through RCD, which the constructor set.
        /// </summary>
        public void LogonReport()
        {
            try
            {
                GetConnStringBuilder();
                _ReportDocument.ReportClientDocument.DatabaseController.LogonEx(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password);
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    RCD.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name).DatabaseController.LogonEx(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Reads the XML file only as far as its first element and stores that element's name,
        /// which is the document's root. If the file has no element, RootElementName keeps its
        /// previous value, null on a fresh instance, and the name comparisons in the setup methods
        /// then throw. A file that cannot be opened, or is malformed before its first element,
        /// makes XmlReader throw.
        /// </summary>
        private void GetRootTableName()
        {
            try
            {
                using (XmlReader xmlReader = XmlReader.Create(XMLFilename))
                {
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            RootElementName = xmlReader.Name;
                            break;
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
        /// Handles each subreport in turn. It removes root-named tables, relocates the rest to the
        /// tables SRS_GetNewTable builds and turns "/" in their aliases into "_". It then clones
        /// the subreport's links, clears them and rebuilds them from the clone. Unlike the main
        /// report, a table that fails to relocate is not removed; the exception is rethrown and
        /// ends the run.
        /// </summary>
        private void SetupSubreportDataSource(String strServerName, String strDatabaseName, String strUserName, String strPassword, Boolean UseIntegratedSecurity)
        {
            try
            {               
                ConnectionInfo crConnectionInfo = new ConnectionInfoClass();
                Table crtable = null;
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    SubreportClientDocument SubreportClientDoc = null;
                    SubreportClientDoc = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);
                    int Tblcount = 0;
                    // Tables are read through SubreportController.GetSubreportDatabase, while
                    // removal and alias renaming go through the subreport's own client document
                    // fetched above.
                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table table in _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables)
                    {
                        try
                        {
                            // Same case-insensitive match as in the main report. If RemoveTable
                            // throws, the table is relocated like any other.
                            if (table.Name.ToLower() == RootElementName.ToLower())
                            {
                                try
                                {
                                    SubreportClientDoc.DatabaseController.RemoveTable(table.Alias);
                                    continue;
                                }
                                catch (Exception)
                                {
                                }
                            }
                            
                            ConnectionInfo crConInfoOld = table.ConnectionInfo.Clone(true);

                            crtable = (Table)table.Clone(false);
                            PropertyBag propertyBag_QE_LogonProperties = new PropertyBagClass();
                            PropertyBag propertyBag_DBProperties = new PropertyBagClass();

                            propertyBag_DBProperties.Add("Connect Timeout", "10000");
                            propertyBag_DBProperties.Add("Data Source", strServerName);
                            propertyBag_DBProperties.Add("General Timeout", "10000");
                            propertyBag_DBProperties.Add("Initial Catalog", strDatabaseName);
                            if (UseIntegratedSecurity)
                            {
                                propertyBag_DBProperties.Add("Integrated Security", true);
                            }
                            else
                            {
                                propertyBag_DBProperties.Add("Integrated Security", false);
                            }
                            propertyBag_DBProperties.Add("Locale Identifier", "1033");
                            propertyBag_DBProperties.Add("OLE DB Services", "-5");
                            propertyBag_DBProperties.Add("Provider", "SQLNCLI11");
                            propertyBag_DBProperties.Add("Tag with column collation when possible", "0");
                            propertyBag_DBProperties.Add("Use DSN Default Properties", false);
                            propertyBag_DBProperties.Add("Use Encryption for Data", "0");


                            propertyBag_QE_LogonProperties.Add("Database DLL", "crdb_ado.dll");
                            propertyBag_QE_LogonProperties.Add("QE_DatabaseName", strDatabaseName);
                            propertyBag_QE_LogonProperties.Add("QE_DatabaseType", "OLE DB (ADO)");
                            propertyBag_QE_LogonProperties.Add("QE_LogonProperties", propertyBag_DBProperties);
                            propertyBag_QE_LogonProperties.Add("QE_ServerDescription", strServerName);
                            propertyBag_QE_LogonProperties.Add("SSO Enabled", false);

                            crConnectionInfo.Attributes = propertyBag_QE_LogonProperties;
                            crConnectionInfo.UserName = strUserName;
                            crConnectionInfo.Password = strPassword;
                            crConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                            crtable.ConnectionInfo = crConnectionInfo;

                            crtable = SRS_GetNewTable(table, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);

                            // Relocation of a subreport table goes through the main document's
                            // SubreportController, addressed by subreport name.
                            _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[i].Name, table, crtable);

                            // Tblcount indexes the subreport's table list and advances only after
                            // a table is relocated, so a removed root-named table does not use up
                            // an index.
                            SubreportClientDoc.DataDefController.Database.Tables[Tblcount].Alias = SubreportClientDoc.DataDefController.Database.Tables[Tblcount].Alias.Replace("/", "_");

                            Tblcount = Tblcount + 1;
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        crtable = null;
                    }
                    // Cloned after relocation, unlike in the main report. When the links are
                    // rebuilt below, these aliases are not given the TblGUID prefix again; only
                    // "/" is turned into "_".
                    TableLinks AllNewTableLinks = SubreportClientDoc.DataDefController.Database.TableLinks.Clone(true);

                    //clear all tablelinks
                    SubreportClientDoc.DataDefController.Database.TableLinks.RemoveAll();

                    try
                    {
                        // Errors from verifying the main document are swallowed so the subreport's
                        // links can still be rebuilt.
                        RCD.VerifyDatabase();
                    }
                    catch (Exception)
                    {

                    }

                    SubreportClientDoc = null;
                    SubreportClientDoc = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);
                    _ReportDocument.Refresh();
                    Dictionary<string, string> TablesInReport = new Dictionary<string, string>();

                    // Links are cleared again after the refresh, so only the links added below
                    // remain on the subreport.
                    SubreportClientDoc.DataDefController.Database.TableLinks.RemoveAll();

                    String tableName, strFields;
                    tableName = null; strFields = null;
                    Database crDatabase = SubreportClientDoc.DatabaseController.Database;
                    // Builds the lookup the same way as SetupTableLinks: the key is the text after
                    // the last "_" of the alias, and the value is the ";"-joined _id field names.
                    // A table without such a field makes Substring throw, and a repeated key makes
                    // Add throw.
                    foreach (Table tbl in crDatabase.Tables)
                    {
                        tableName = tbl.Alias.Substring(tbl.Alias.LastIndexOf("_") + 1);

                        for (int fldcount = 0; fldcount < tbl.DataFields.Count; fldcount++)
                        {
                            if (tbl.DataFields[fldcount].Name.ToLower().EndsWith("_id"))//just adding _Id frlds
                            {
                                strFields = strFields + tbl.DataFields[fldcount].Name + ";";
                            }
                        }
                        strFields = strFields.Substring(0, strFields.Length - 1);

                        TablesInReport.Add(tableName, strFields);
                        tableName = null;
                        strFields = null;

                    }


                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.TableLink CurrTableLink in AllNewTableLinks)
                    {
                        try
                        {
                            TableLink NewTableLink = new TableLinkClass();
                            // Uses the subreport variant, which reads names after the last "_" and
                            // looks up each side the other way round from the main-report variant.
                            GetSrcNTrgFieldsFromLookUpTabelSubreport(CurrTableLink, NewTableLink, TablesInReport);

                            NewTableLink.TargetTableAlias = CurrTableLink.TargetTableAlias.Replace("/", "_");
                            NewTableLink.SourceTableAlias = CurrTableLink.SourceTableAlias.Replace("/", "_");

                            // Added through the subreport's own DatabaseController. A failure is
                            // rethrown and ends the whole subreport setup, so later subreports are
                            // left as they were.
                            SubreportClientDoc.DatabaseController.AddTableLink(NewTableLink);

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
    }
}
