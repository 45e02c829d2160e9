// Example: the library's main flow, run as a reporting service would run it, against the SQL Server
// stand-in. Start the stand-in first (mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe 14330),
// then: MONO_IOMAP=all mono examples/ZENVIVIK.Example/bin/Debug/net48/ZENVIVIK.Example.exe [server]
// where server defaults to 127.0.0.1,14330. The sample report, data and schema are in Sample/.
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using ZENVIVIK;

class Program
{
    static void Main(string[] args)
    {
        string server = args.Length > 0 ? args[0] : "127.0.0.1,14330";
        string user = "sa", password = "example", key = "R" + DateTime.Now.ToString("HHmmss");

        // The library writes beside the data XML, so the run works on a copy of the sample, in a
        // lower-case folder: the row-count file's path is the data XML's path lower-cased.
        string run = Path.Combine(Path.GetTempPath(), "zenvivik_example", key.ToLower());
        Directory.CreateDirectory(run);
        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample")))
        {
            File.Copy(file, Path.Combine(run, Path.GetFileName(file)));
        }
        string xml = Path.Combine(run, "Invoice.xml"), xsd = Path.Combine(run, "Invoice.xsd");

        string conn = SRS_DB_Manager.CheckIfTheDBExist(server, "master", user, password, false, "SRSDB");
        Console.WriteLine("1. Report database: " + conn);

        ReportDocument doc = new ReportDocument();
        doc.Load(Path.Combine(run, "Invoice.rpt"));
        SRS_SQL_Utilities sql = new SRS_SQL_Utilities(ref doc, conn, xml, key, "ADMIN");
        sql.CreateSQLTablesFromXSD(xsd, new List<string>());
        sql.PeformSQLBulkCopy(xml, xsd);
        Console.WriteLine("2. Run " + key + " logged, tables created and loaded:");
        Console.Write(File.ReadAllText(Path.Combine(run, "invoice.txt")));

        SRS_Setup_SQL_Datasource setup = new SRS_Setup_SQL_Datasource(conn, ref doc, xml, key);
        setup.SetupReportSQLDataSource();
        setup.LogonReport();
        Console.WriteLine("3. Report tables:");
        foreach (Table table in doc.ReportClientDocument.DatabaseController.Database.Tables)
        {
            Console.WriteLine("   " + table.Alias + " -> " + table.QualifiedName);
        }

        Console.WriteLine("4. Table links: " + new SRS_Serialize_Table_Links_To_XML(doc).SerializeTableLinksToXML());

        new SRS_Print_Library().PrintToPDFprinter(new PrinterSettings(), doc, doc.ReportClientDocument);
        string[] printed = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "CrystalPrintLog.txt"));
        Console.WriteLine("5. Printed: " + printed[printed.Length - 1]);

        SRS_DB_Manager.DropReportTables(key, server, "SRSDB", user, password, false);
        Console.WriteLine("6. Run tables dropped: " + !SRS_DB_Manager.CheckIfTableexist(key + "_Header", conn));
        doc.Close();
    }
}
