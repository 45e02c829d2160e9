/*
 * Runs the jobs that repoint the tables of Crystal Reports files, then checks the result in the
 * report's data definition. Each test gets fresh copies of Invoice.xml and Invoice.xsd in its own
 * temp folder, removed in Dispose, because the ODBC job writes alias files beside the data XML.
 * The jobs change doc in place through a ref parameter. Tables and Links then flatten the main
 * report or a subreport into strings that are compared whole. The link serializer's output is also
 * fed back to the ODBC job as custom links.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using SqlServerStandIn;
using Xunit;

namespace ZENVIVIK.Tests
{
    /// <summary>
    /// The report data-source jobs run on report files of Data/DataSource. Invoice.rpt has the root
    /// table Documents, Header and DetailLine (linked DetailLine to Header, and Header to Documents),
    /// the subreport Lines on crdb_adoplus.dll and the subreport Notes on crdb_xml.dll.
    /// </summary>
    public class ReportDataSourceTests : IDisposable
    {
        /// <summary>
        /// Server, database and login that the jobs write into each table: the asserts expect SRV1,
        /// SRSDB and srs.
        /// </summary>
        private const string Conn = "Data Source=SRV1;Initial Catalog=SRSDB;User ID=srs;Password=pw";
        // The ODBC root-table check goes to a closed port of 127.0.0.1: it throws, and the job goes on.
        private const string Unreachable = "Data Source=127.0.0.1,1;Initial Catalog=SRSDB;User ID=srs;Password=pw;Connect Timeout=1";
        /// <summary>
        /// Long enough that the ODBC job swaps it for 26 hex characters and writes the pair to a
        /// text file beside the data XML; the serializer reads that file to restore it.
        /// </summary>
        private const string LongAlias = "Documents_Document_DetailData_DetailLine_SerialNumberAllocationsForStockedAndNonStockedLinesIncludingReturnsAndTransfers_Serial";
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "DataSource");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and its own
        /// copies.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ZenvivikDataSource" + Guid.NewGuid().ToString("N"));
        private readonly string xml;
        private readonly string xsd;
        /// <summary>
        /// Not readonly: the jobs take it by ref, and some tests load another report file into it
        /// first.
        /// </summary>
        private ReportDocument doc;

        public ReportDataSourceTests()
        {
            Directory.CreateDirectory(dir);
            xml = Path.Combine(dir, "Invoice.xml");
            xsd = Path.Combine(dir, "Invoice.xsd");
            File.Copy(Path.Combine(Data, "Invoice.xml"), xml);
            File.Copy(Path.Combine(Data, "Invoice.xsd"), xsd);
            doc = Load("Invoice.rpt");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static ReportDocument Load(string name)
        {
            ReportDocument report = new ReportDocument();
            report.Load(Path.Combine(Data, name));
            return report;
        }

        /// <summary>
        /// The main report's data definition, or that of the named subreport.
        /// </summary>
        private Database Db(string subreport = null)
        {
            return subreport == null ? doc.ReportClientDocument.DatabaseController.Database
                : doc.ReportClientDocument.SubreportController.GetSubreportDatabase(subreport);
        }

        /// <summary>"Name|QualifiedName|Alias" of each table.</summary>
        private string Tables(string subreport = null)
        {
            return string.Join("; ", Db(subreport).Tables.Select(t => t.Name + "|" + t.QualifiedName + "|" + t.Alias));
        }

        /// <summary>"Source.Fields>Target.Fields Join" of each link.</summary>
        private string Links(string subreport = null)
        {
            // The join type loses its crTableJoinType prefix, e.g. crTableJoinTypeLeftOuterJoin
            // prints as LeftOuterJoin.
            return string.Join("; ", Db(subreport).TableLinks.Select(l => l.SourceTableAlias + "." + string.Join(",", l.SourceFieldNames)
                + ">" + l.TargetTableAlias + "." + string.Join(",", l.TargetFieldNames) + " " + l.JoinType.ToString().Replace("crTableJoinType", "")));
        }

        private static Dictionary<string, object> Values(PropertyBag bag)
        {
            // Throws if the field is missing or is not a Dictionary<string, object>.
            return (Dictionary<string, object>)typeof(PropertyBag).GetField("values", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bag);
        }

        /// <summary>"key=value" pairs of a table's QE_LogonProperties (the stand-in's bag has no public reader).</summary>
        private static string LogonProperties(Table table)
        {
            // The logon properties are a bag nested inside the connection attributes, so two reads
            // are needed.
            return string.Join(" | ", Values((PropertyBag)Values(table.ConnectionInfo.Attributes)["QE_LogonProperties"]).Select(kv => kv.Key + "=" + kv.Value));
        }

        private SRS_Setup_ODBC_DataSource Odbc()
        {
            // With Unreachable as the last argument, the root-table check throws, so the job keeps
            // the root table and relocates it with the others.
            return new SRS_Setup_ODBC_DataSource(Conn, ref doc, xml, "abc", "", "", Unreachable);
        }

        private static XmlNode Node(string text)
        {
            // Returns the root element, the form in which the jobs take link and removal lists.
            XmlDocument x = new XmlDocument();
            x.LoadXml(text);
            return x.DocumentElement;
        }

        [Fact]
        public void XmlJobPointsCrqeMainTablesAndXmlSubreportTablesAtTheDataFiles()
        {
            SRS_XML_DSSetup setup = new SRS_XML_DSSetup(xml, xsd, ref doc) { isDocument = true };
            setup.SetupLegacyReportingXmlAndWebService();

            // Tables[1] and Tables[2] are Header and DetailLine, the CRQE tables; Tables[0] is the
            // root Documents.
            Table header = Db().Tables[1];
            // The server description becomes the XML path and the XSD path, separated by a space.
            Assert.Equal(xml + " " + xsd, header.ConnectionInfo.Attributes.get_StringValue("QE_ServerDescription"));
            Assert.Equal("Local Schema File=" + xsd + " | Local XML File=" + xml, LogonProperties(header));
            Assert.Equal(xml + " " + xsd, Db().Tables[2].ConnectionInfo.Attributes.get_StringValue("QE_ServerDescription"));
            // Not CRQE (the root table), or a subreport not on crdb_xml.dll (Lines): left alone.
            Assert.Equal("", Db().Tables[0].ConnectionInfo.Attributes.get_StringValue("QE_ServerDescription"));
            Assert.Equal("", Db("Lines").Tables[0].ConnectionInfo.Attributes.get_StringValue("QE_ServerDescription"));
            Table balance = Db("Notes").Tables[0];
            // The XML job rewrites the Notes table path with underscores as
            // Balance_Brought_Forward; where a job leaves it alone, as the ODBC job does below, it
            // reads BalanceBroughtForward.
            Assert.Equal("Documents/Document/DetailData/DetailLine/Balance_Brought_Forward", balance.QualifiedName);
            Assert.Equal("Local Schema File=" + xsd + " | Local XML File=" + xml, LogonProperties(balance));
            // The links are not rebuilt: they keep the slash-path aliases, the X and DocNo fields
            // and the join types in the file.
            Assert.Equal("Documents/Document/DetailLine.X>Documents/Document/Header.X LeftOuterJoin; Documents/Document/Header.DocNo>Documents.DocNo EqualJoin", Links());
        }

        [Fact]
        public void XmlJobNamesTheMissingFileOrReport()
        {
            string missing = Path.Combine(dir, "missing.xml");
            // Each missing input throws InvalidProgramException whose message names the missing
            // path, or names ReportDocument when the report is null.
            Assert.Contains(missing, Assert.Throws<InvalidProgramException>(() => new SRS_XML_DSSetup(missing, xsd, ref doc).SetupLegacyReportingXmlAndWebService()).Message);
            Assert.Contains(missing, Assert.Throws<InvalidProgramException>(() => new SRS_XML_DSSetup(xml, missing, ref doc).SetupLegacyReportingXmlAndWebService()).Message);
            ReportDocument none = null;
            Assert.Contains("ReportDocument", Assert.Throws<InvalidProgramException>(() => new SRS_XML_DSSetup(xml, xsd, ref none).SetupLegacyReportingXmlAndWebService()).Message);
        }

        [Fact]
        public void SqlJobRelocatesEveryTableOverOleDbAndRebuildsTheLinks()
        {
            SRS_Setup_SQL_Datasource setup = new SRS_Setup_SQL_Datasource(Conn, ref doc, xml, "abc");
            // LogonReport runs only after the tables have been relocated.
            setup.SetupReportSQLDataSource();
            setup.LogonReport();

            // The root table (named like the data XML's root) is removed with its link.
            Assert.Equal("Documents_Document_abc_Header|SRSDB.dbo.abc_Header|Documents_Document_abc_Header; "
                + "Documents_Document_abc_DetailLine|SRSDB.dbo.abc_DetailLine|Documents_Document_abc_DetailLine", Tables());
            // Of the report's DetailLine to Header link, only the fields change, from X to
            // Header_Id; LeftOuterJoin is kept.
            Assert.Equal("Documents_Document_abc_DetailLine.Header_Id>Documents_Document_abc_Header.Header_Id LeftOuterJoin", Links());
            // The Lines subreport gets the same tables as the main report, and its link keeps
            // EqualJoin.
            Assert.Equal(Tables(), Tables("Lines"));
            Assert.Equal("Documents_Document_abc_DetailLine.Header_Id>Documents_Document_abc_Header.Header_Id EqualJoin", Links("Lines"));
            // The key goes before the last part of the alias, so the path alias ends in
            // _DetailLine_abc_BalanceBroughtForward.
            Assert.Equal("Documents_Document_DetailData_DetailLine_abc_BalanceBroughtForward|SRSDB.dbo.abc_BalanceBroughtForward|Documents_Document_DetailData_DetailLine_abc_BalanceBroughtForward", Tables("Notes"));
            Table header = Db().Tables[0];
            // Relocated tables use crdb_ado.dll with SRV1 as the server description, and the OLE
            // DB logon properties checked below come from Conn.
            Assert.Equal("crdb_ado.dll", header.ConnectionInfo.Attributes.get_StringValue("Database DLL"));
            Assert.Equal("SRV1", header.ConnectionInfo.Attributes.get_StringValue("QE_ServerDescription"));
            Assert.Contains("Connect Timeout=15 | Data Source=SRV1 | General Timeout=0 | Initial Catalog=SRSDB | Integrated Security=False | Locale Identifier=1033 | OLE DB Services=-5 | Provider=SQLNCLI11", LogonProperties(Db("Lines").Tables[1]));
            Assert.Equal("srs", Db("Notes").Tables[0].ConnectionInfo.UserName);
            // The subreport link field keeps its slash-path name.
            Assert.Equal(new[] { "{Documents/Document/Header.DocNo}" }, doc.ReportClientDocument.SubreportController.GetSubreportLinks("Lines"));
            // LogonReport logged the subreport on: the stand-in keeps the last LogonEx arguments.
            object report = typeof(ReportDocument).GetField("report", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(doc.Subreports["Notes"]);
            Assert.Equal(new[] { "SRV1", "SRSDB", "srs", "pw" }, (string[])report.GetType().GetField("Logon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(report));
        }

        [Fact]
        public void SqlJobRebuildsTheLinksWhenTheRootTableIsNotFirst()
        {
            // Long.rpt's main report lists Header, then the root table Documents, then Serial.
            doc = Load("Long.rpt");
            new SRS_Setup_SQL_Datasource(Conn, ref doc, xml, "S4711").SetupReportSQLDataSource();

            // The key goes after the last underscore, so the alias ending in _Serial becomes one
            // ending in _S4711_Serial.
            string serial = LongAlias.Insert(LongAlias.LastIndexOf('_') + 1, "S4711_");
            // Header and Serial remain; the root table is dropped even though it was second.
            Assert.Equal("Documents_Document_S4711_Header; " + serial, string.Join("; ", Db().Tables.Select(t => t.Alias)));
            Assert.Equal(serial + ".Header_Id>Documents_Document_S4711_Header.Header_Id EqualJoin", Links());
        }

        [Fact]
        public void OdbcJobRelocatesTablesOverOdbcAndRebuildsTheLinks()
        {
            Odbc().SetupReportODBCDataSource();

            // The root table's existence check fails (no server), so it is relocated like the others.
            Assert.Equal("abc_Documents|SRSDB.dbo.abc_Documents|Documents; abc_Header|SRSDB.dbo.abc_Header|Documents_Document_Header; "
                + "abc_DetailLine|SRSDB.dbo.abc_DetailLine|Documents_Document_DetailLine", Tables());
            // Main-report links are rebuilt as OuterJoin on Header_Id, and Header now joins the
            // root on Internal_ID; the Lines link stays EqualJoin.
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id OuterJoin; "
                + "Documents_Document_Header.Internal_ID>Documents.Internal_ID OuterJoin", Links());
            Assert.Equal("abc_Header|SRSDB.dbo.abc_Header|Documents_Document_Header; abc_DetailLine|SRSDB.dbo.abc_DetailLine|Documents_Document_DetailLine", Tables("Lines"));
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id EqualJoin", Links("Lines"));
            Table line = Db("Lines").Tables[1];
            Assert.Equal("crdb_odbc.dll", line.ConnectionInfo.Attributes.get_StringValue("Database DLL"));
            // Logon properties for the SQL Server ODBC driver, built from the server and database
            // in Conn, without a trusted connection.
            Assert.Equal("Connection String=Driver={SQL Server};Server=SRV1;Database=SRSDB | Database=SRSDB | Server=SRV1 | Trusted_Connection=0 | UseDSNProperties=False", LogonProperties(line));
            // Notes is on crdb_xml.dll: left alone.
            Assert.Equal("Documents/Document/DetailData/DetailLine/BalanceBroughtForward", Db("Notes").Tables[0].QualifiedName);
        }

        [Fact]
        public void OdbcJobRemovesTheRootTableThatTheDatabaseLacks()
        {
            // A running server with an empty SRSDB makes the root-table check succeed and find no
            // abc_Documents.
            using (TdsServer server = new TdsServer(0))
            {
                server.Start();
                // No catalog here: CREATE DATABASE runs against the default database, and the
                // job's string adds Initial Catalog=SRSDB.
                string sql = "Data Source='127.0.0.1," + server.Port + "';User Id=sa;Password=x;Integrated Security=False";
                using (SqlConnection conn = new SqlConnection(sql))
                using (SqlCommand cmd = new SqlCommand("CREATE DATABASE SRSDB", conn))
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                try
                {
                    SRS_Setup_ODBC_DataSource setup = new SRS_Setup_ODBC_DataSource(Conn, ref doc, xml, "abc", "", "", sql + ";Initial Catalog=SRSDB");
                    // A later instance for another database leaves this one on its own.
                    ReportDocument other = Load("Invoice.rpt");
                    new SRS_Setup_ODBC_DataSource(Conn, ref other, xml, "abc", "", "", Unreachable);
                    setup.SetupReportODBCDataSource();
                }
                finally
                {
                    // Pools are cleared before the server is disposed, so no pooled connection
                    // outlives it.
                    SqlConnection.ClearAllPools();
                }
            }

            // The root table and its Internal_ID link are gone.
            Assert.Equal("abc_Header|SRSDB.dbo.abc_Header|Documents_Document_Header; abc_DetailLine|SRSDB.dbo.abc_DetailLine|Documents_Document_DetailLine", Tables());
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id OuterJoin", Links());
        }

        [Fact]
        public void OdbcJobJoinsOnTheIdFieldsAfterTwoTablesOfOneName()
        {
            // Archive.rpt has Header, Archive/Header (keyed "Header" too) and DetailLine, in the
            // main report and in the subreport Lines.
            doc = Load("Archive.rpt");
            Odbc().SetupReportODBCDataSource();

            // Even with two tables keyed Header, the link joins DetailLine to
            // Documents_Document_Header on Header_Id.
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id OuterJoin", Links());
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id EqualJoin", Links("Lines"));
        }

        [Fact]
        public void OdbcJobRemovesTheListedLinksAfterTheDefaultRebuild()
        {
            SRS_Setup_ODBC_DataSource setup = Odbc();
            // In the main report, drop links that touch Documents; in subreports, drop links that
            // touch Documents_Document_Header.
            setup.xnRemoveTableLinks = Node("<RemoveTableLinks><MainReport><TableName>Documents</TableName></MainReport>"
                + "<SubReport><TableName>Documents_Document_Header</TableName></SubReport></RemoveTableLinks>");
            setup.SetupReportODBCDataSource();

            // Removal runs after the default rebuild: only the link to the root leaves the main
            // report, and Lines loses its one link.
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id OuterJoin", Links());
            Assert.Equal("", Links("Lines"));
        }

        [Fact]
        public void OdbcJobTakesCustomLinksFromXmlAndSkipsUnknownAliases()
        {
            SRS_Setup_ODBC_DataSource setup = Odbc();
            setup.xnTableLinks = Node(File.ReadAllText(Path.Combine(Data, "Links.xml")));
            setup.SetupReportODBCDataSource();

            // The main report holds only the custom link, DetailLine.X to Header.DocNo as
            // LeftOuterJoin, and Lines holds its own RightOuterJoin.
            Assert.Equal("Documents_Document_DetailLine.X>Documents_Document_Header.DocNo LeftOuterJoin", Links());
            Assert.Equal("Documents_Document_Header.X>Documents_Document_DetailLine.X RightOuterJoin", Links("Lines"));
        }

        [Fact]
        public void OdbcJobRebuildsTheLinksThatTheLinkXmlLeavesOut()
        {
            SRS_Setup_ODBC_DataSource setup = Odbc();
            // HasTableLinks is true, but no report part is listed.
            setup.xnTableLinks = Node("<TableJoins HasTableLinks='true'/>");
            setup.SetupReportODBCDataSource();

            // The result matches a run with no link XML at all.
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id OuterJoin; "
                + "Documents_Document_Header.Internal_ID>Documents.Internal_ID OuterJoin", Links());
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id EqualJoin", Links("Lines"));
        }

        [Fact]
        public void OdbcDocumentJobRebuildsTheLinksWhenTheLinkXmlHasNoMainReport()
        {
            SRS_Setup_ODBC_DataSource setup = Odbc();
            // SubReports is present, but MainReport is missing.
            setup.xnTableLinks = Node("<TableJoins HasTableLinks='true'><SubReports/></TableJoins>");
            setup.SetupDocumentODBCDataSource();

            // Lines still gets the default Header_Id link.
            Assert.Equal("Documents_Document_DetailLine.Header_Id>Documents_Document_Header.Header_Id EqualJoin", Links("Lines"));
        }

        [Fact]
        public void OdbcDocumentJobGivesSubreportsTheMainReportsCustomLinks()
        {
            SRS_Setup_ODBC_DataSource setup = Odbc();
            setup.xnTableLinks = Node(File.ReadAllText(Path.Combine(Data, "Links.xml")));
            setup.SetupDocumentODBCDataSource();

            // The document job relocates Lines the same way the report job does.
            Assert.Equal("abc_Header|SRSDB.dbo.abc_Header|Documents_Document_Header; abc_DetailLine|SRSDB.dbo.abc_DetailLine|Documents_Document_DetailLine", Tables("Lines"));
            Assert.Equal("Documents_Document_DetailLine.X>Documents_Document_Header.DocNo LeftOuterJoin", Links("Lines"));
            // The main report and Lines end up with the same custom link.
            Assert.Equal(Links("Lines"), Links());
        }

        [Fact]
        public void OdbcDocumentSqlJobRelocatesPrefixedTablesAndLeavesTheLinks()
        {
            doc = Load("Prefixed.rpt");
            // Prefixed.rpt's tables carry an xyz_ prefix.
            Odbc().SetupDocumentODBCDataSourceSql();

            // The main report's alias is rebuilt from the old table name.
            Assert.Equal("abc_Header|SRSDB.dbo.abc_Header|xyz_Header; abc_DetailLine|SRSDB.dbo.abc_DetailLine|xyz_DetailLine", Tables());
            // Links keep the xyz_ aliases and their fields: this job does not rebuild them.
            Assert.Equal("xyz_DetailLine.Header_Id>xyz_Header.Header_Id EqualJoin", Links());
            // Lines is relocated to abc_DetailLine over crdb_odbc.dll, while its alias stays.
            Assert.Equal("abc_DetailLine|SRSDB.dbo.abc_DetailLine|Documents_Document_DetailLine", Tables("Lines"));
            Assert.Equal("crdb_odbc.dll", Db("Lines").Tables[0].ConnectionInfo.Attributes.get_StringValue("Database DLL"));
            // The first alias of Other does not start with documents_document: left alone.
            Assert.Equal("xyz_Header|xyz_Header|Header", Tables("Other"));
        }

        [Fact]
        public void OdbcJobShortensLongAliasesAndTheSerializerReadsThemBack()
        {
            doc = Load("Long.rpt");
            Odbc().SetupReportODBCDataSource();

            // Tables[1] of Serials is the table that had LongAlias.
            Table serial = Db("Serials").Tables[1];
            // In the subreport the short alias is 26 hex characters followed by _Serial_.
            Assert.Matches("^[0-9a-f]{26}_Serial_$", serial.Alias);
            Assert.Equal("abc_Serial|SRSDB.dbo.abc_Serial", serial.Name + "|" + serial.QualifiedName);
            Assert.Equal(serial.Alias + ".Header_Id>Documents_Document_Header.Header_Id EqualJoin", Links("Serials"));
            // Serials.txt, named after the subreport, gets one short:long line per run.
            Assert.Equal(serial.Alias + ":" + LongAlias + Environment.NewLine, File.ReadAllText(Path.Combine(dir, "Serials.txt")));

            // ReportDirectory, given with a trailing separator, points the serializer at the alias
            // files, and the serializer writes LongAlias back in place of the short alias.
            string links = new SRS_Serialize_Table_Links_To_XML(doc) { ReportDirectory = dir + Path.DirectorySeparatorChar }.SerializeTableLinksToXML();
            XElement link = XElement.Parse(links).Element("SubReports").Element("SubReport").Element("TableLinks").Element("TableLink");
            Assert.Equal(LongAlias, link.Element("SourceTableAlias").Value.Trim());

            // Fed back as custom links, the long alias names the new short alias of the next run.
            doc = Load("Long.rpt");
            SRS_Setup_ODBC_DataSource again = Odbc();
            again.xnTableLinks = Node(links);
            again.SetupReportODBCDataSource();
            // The new run's link uses its own short alias, so the long name in the link XML was
            // matched to the table.
            Assert.Equal(Db("Serials").Tables[1].Alias + ".Header_Id>Documents_Document_Header.Header_Id EqualJoin", Links("Serials"));
        }

        [Fact]
        public void SerializerReadsAnAliasFileOfSeveralRuns()
        {
            // Each run appends its line to Long.txt and Serials.txt.
            for (int run = 0; run < 2; run++)
            {
                doc = Load("Long.rpt");
                Odbc().SetupReportODBCDataSource();
            }

            string links = new SRS_Serialize_Table_Links_To_XML(doc) { ReportDirectory = dir + Path.DirectorySeparatorChar }.SerializeTableLinksToXML();
            // After two runs each file holds two lines; the long alias is still restored in both
            // the main-report and Serials links, and the Header alias is left as it is.
            Assert.Equal(new[] { LongAlias, "Documents_Document_Header", LongAlias }, XElement.Parse(links).Descendants("SourceTableAlias").Select(e => e.Value));
        }

        [Fact]
        public void OdbcJobKeepsEveryMainReportLinkWhenAnAliasIsShortened()
        {
            doc = Load("Long.rpt");
            Odbc().SetupReportODBCDataSource();

            // Tables[2] of the main report is Serial.
            Table serial = Db().Tables[2];
            // In the main report the short alias has no _Serial_ suffix.
            Assert.Matches("^[0-9a-f]{26}$", serial.Alias);
            // Both main-report links survive, the shortened one included.
            Assert.Equal(serial.Alias + ".Header_Id>Documents_Document_Header.Header_Id OuterJoin; "
                + "Documents_Document_Header.Internal_ID>Documents.Internal_ID OuterJoin", Links());
        }

        [Fact]
        public void SerializerWritesTheLinksOfAReportFile()
        {
            // Built from a report path instead of a loaded document.
            string links = new SRS_Serialize_Table_Links_To_XML(Path.Combine(Data, "Invoice.rpt")) { ReportDirectory = dir + Path.DirectorySeparatorChar }.SerializeTableLinksToXML();

            // Aliases come out as the file's slash paths, and join types keep the full
            // crTableJoinType name; Notes, which has no links, still gets an empty TableLinks.
            Assert.Equal("<TableJoins HasTableLinks='true'><MainReport><TableLinks>"
                + "<TableLink><TargetTableAlias>Documents/Document/Header</TargetTableAlias><TargetFields><TargetField>X</TargetField></TargetFields>"
                + "<SourceTableAlias>Documents/Document/DetailLine</SourceTableAlias><SourceFields><SourceField>X</SourceField></SourceFields>"
                + "<JoinType>crTableJoinTypeLeftOuterJoin</JoinType></TableLink>"
                + "<TableLink><TargetTableAlias>Documents</TargetTableAlias><TargetFields><TargetField>DocNo</TargetField></TargetFields>"
                + "<SourceTableAlias>Documents/Document/Header</SourceTableAlias><SourceFields><SourceField>DocNo</SourceField></SourceFields>"
                + "<JoinType>crTableJoinTypeEqualJoin</JoinType></TableLink></TableLinks></MainReport>"
                + "<SubReports><SubReport Name='Lines'><TableLinks>"
                + "<TableLink><TargetTableAlias>Documents/Document/Header</TargetTableAlias><TargetFields><TargetField>X</TargetField></TargetFields>"
                + "<SourceTableAlias>Documents/Document/DetailLine</SourceTableAlias><SourceFields><SourceField>X</SourceField></SourceFields>"
                + "<JoinType>crTableJoinTypeEqualJoin</JoinType></TableLink></TableLinks></SubReport>"
                + "<SubReport Name='Notes'><TableLinks></TableLinks></SubReport></SubReports></TableJoins>", links);
        }
    }
}
