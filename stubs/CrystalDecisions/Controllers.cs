/*
 * Controllers here are thin views over a shared Report model. Each controller property builds a
 * new controller around the same Report, so edits go straight into the report's table, link,
 * field, section and object lists and stay on the ReportDocument. Table and object changes look
 * the target up first by reference, then by alias or name, and throw ArgumentException when
 * neither matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using ReportDocument = CrystalDecisions.CrystalReports.Engine.ReportDocument;

namespace CrystalDecisions.ReportAppServer.ClientDoc
{
    public interface ISCDReportClientDocument
    {
        string ReportAppServer { get; set; }
        void Open(ref object documentPath, int options);
        void VerifyDatabase();
        void RefreshReportDocument();
        Database Database { get; }
        SummaryInfo SummaryInfo { get; }
        ReportDefinition ReportDefinition { get; }
        DatabaseController DatabaseController { get; }
        DataDefController DataDefController { get; }
        ReportDefController ReportDefController { get; }
        SubreportController SubreportController { get; }
        PrintOutputController PrintOutputController { get; }
    }

    /// <summary>The client-document view of a ReportDocument's report.</summary>
    internal sealed class ClientDocument : ISCDReportClientDocument
    {
        readonly ReportDocument document;

        internal ClientDocument(ReportDocument document) { this.document = document; }

        Report R => document.R;

        public string ReportAppServer { get; set; }

        /// <summary>Loads the file as ReportDocument.Load does; the options are not used.</summary>
        public void Open(ref object documentPath, int options) => document.Load((string)documentPath);

        /// <summary>
        /// Does nothing in this stub; Crystal Reports checks the report's tables against the
        /// database here.
        /// </summary>
        public void VerifyDatabase() { }

        /// <summary>
        /// Does nothing in this stub, so the report is not refreshed as Crystal Reports would
        /// refresh it.
        /// </summary>
        public void RefreshReportDocument() { }

        public Database Database => R.Database;
        public SummaryInfo SummaryInfo => R.SummaryInfo;
        public ReportDefinition ReportDefinition => R.ReportDefinition;
        public DatabaseController DatabaseController => new DatabaseController(R);
        public DataDefController DataDefController => new DataDefController(R);
        public ReportDefController ReportDefController => new ReportDefController(R);
        public SubreportController SubreportController => new SubreportController(R);
        public PrintOutputController PrintOutputController => new PrintOutputController(R);
    }
}

namespace CrystalDecisions.ReportAppServer.Controllers
{
    public class PrintReportOptions
    {
        internal readonly List<string> pageRanges = new List<string>();

        public int NumberOfCopies { get; set; } = 1;
        public bool Collated { get; set; }
        public string PrinterName { get; set; }
        public string JobTitle { get; set; }

        public void AddPrinterPageRange(int from, int to) => pageRanges.Add(from + "-" + to);
    }

    public class PrintReportOptionsClass : PrintReportOptions { }

    /// <summary>Stands in for a printer: each job becomes one line of the print log.</summary>
    public class PrintOutputController
    {
        internal static readonly string LogPath = Path.Combine(Path.GetTempPath(), "CrystalPrintLog.txt");

        readonly Report report;

        internal PrintOutputController(Report report) { this.report = report; }

        /// <summary>
        /// Nothing is printed in this stub, unlike Crystal Reports. Each call appends one
        /// tab-separated line (printer, copies, collated, pages, title, report file) to
        /// CrystalPrintLog.txt in the temp folder, with pages "all" when no range was added. The
        /// printer name is not checked.
        /// </summary>
        public void PrintReport(PrintReportOptions options)
        {
            string pages = options.pageRanges.Count == 0 ? "all" : string.Join(",", options.pageRanges);
            File.AppendAllText(LogPath, string.Join("\t", "printer=" + options.PrinterName, "copies=" + options.NumberOfCopies,
                "collated=" + options.Collated, "pages=" + pages, "title=" + options.JobTitle, "file=" + report.FileName) + "\n");
        }
    }

    public class DatabaseController
    {
        readonly Report report;

        internal DatabaseController(Report report) { this.report = report; }

        public Database Database => report.Database;

        /// <summary>Model S1; see StandIn.cs.</summary>
        public void SetTableLocation(ISCRTable currentTable, ISCRTable newTable)
        {
            Table table = Slot(currentTable);
            string oldAlias = table.Alias;
            table.Name = newTable.Name;
            table.QualifiedName = newTable.QualifiedName;
            table.Alias = newTable.Alias;
            table.ConnectionInfo = newTable.ConnectionInfo.Clone(true);
            RenameLinkEnds(oldAlias, table.Alias);
            // Unlike Crystal Reports, no fields are read from the new table's database. The only
            // field this stub adds is Internal_ID, and only for the ODBC or ADO database DLLs, at
            // most once per table.
            string dll = table.ConnectionInfo.Attributes.get_StringValue("Database DLL").ToLowerInvariant();
            if ((dll == "crdb_odbc.dll" || dll == "crdb_ado.dll") && !table.DataFields.items.Any(f => f.Name == "Internal_ID"))
                table.DataFields.items.Add(new Field("Internal_ID"));
        }

        /// <summary>Drops the table and every link that names it.</summary>
        public void RemoveTable(string alias)
        {
            Table table = report.Database.Tables.items.FirstOrDefault(t => t.Alias == alias) ?? throw new ArgumentException("No table has the alias " + alias);
            report.Database.Tables.items.Remove(table);
            report.Database.TableLinks.items.RemoveAll(l => l.SourceTableAlias == alias || l.TargetTableAlias == alias);
        }

        /// <summary>
        /// Only stores the four values on the report; unlike Crystal Reports, no connection to the
        /// server is made or tested.
        /// </summary>
        public void LogonEx(string server, string database, string user, string password) =>
            report.Logon = new[] { server, database, user, password };

        /// <summary>Adds a copy; throws when either alias names no table of the report.</summary>
        public void AddTableLink(TableLink link)
        {
            foreach (string alias in new[] { link.SourceTableAlias, link.TargetTableAlias })
                if (report.Database.Tables.FindTableByAlias(alias) == null)
                    throw new ArgumentException("The link names no table of the report: " + alias);
            report.Database.TableLinks.items.Add(link.Copy());
        }

        public void RemoveTableLink(TableLink link)
        {
            List<TableLink> links = report.Database.TableLinks.items;
            int index = links.FindIndex(l => l == link || l.SameAs(link));
            if (index < 0)
                throw new ArgumentException("The report has no such link.");
            links.RemoveAt(index);
        }

        public void ModifyTableAlias(ISCRTable table, string newAlias)
        {
            Table slot = Slot(table);
            string oldAlias = slot.Alias;
            slot.Alias = newAlias;
            RenameLinkEnds(oldAlias, newAlias);
        }

        Table Slot(ISCRTable table) =>
            report.Database.Tables.items.FirstOrDefault(t => t == table)
            ?? report.Database.Tables.items.FirstOrDefault(t => t.Alias == table.Alias)
            ?? throw new ArgumentException("The report has no table with the alias " + table.Alias);

        void RenameLinkEnds(string oldAlias, string newAlias)
        {
            foreach (TableLink link in report.Database.TableLinks.items)
            {
                if (link.SourceTableAlias == oldAlias)
                    link.SourceTableAlias = newAlias;
                if (link.TargetTableAlias == oldAlias)
                    link.TargetTableAlias = newAlias;
            }
        }
    }

    public interface ISCRSubreportController
    {
        SubreportClientDocument GetSubreport(string name);
    }

    public class SubreportController : ISCRSubreportController
    {
        readonly Report report;

        internal SubreportController(Report report) { this.report = report; }

        public SubreportClientDocument GetSubreport(string name) => new SubreportClientDocument(report.Subreport(name));

        public Database GetSubreportDatabase(string name) => report.Subreport(name).Database;

        public void SetTableLocation(string name, ISCRTable currentTable, ISCRTable newTable) =>
            new DatabaseController(report.Subreport(name)).SetTableLocation(currentTable, newTable);

        /// <summary>A copy of the subreport's links.</summary>
        public SubreportLinks GetSubreportLinks(string name) => report.Subreport(name).SubreportLinks.Copy();

        /// <summary>Replaces the subreport's links with a copy of these.</summary>
        public void SetSubreportLinks(string name, SubreportLinks links) => report.Subreport(name).SubreportLinks = links.Copy();
    }

    public interface ISCRSubreportClientDocument
    {
        ReportDefController ReportDefController { get; }
    }

    public class SubreportClientDocument : ISCRSubreportClientDocument
    {
        readonly Report report;

        internal SubreportClientDocument(Report report) { this.report = report; }

        public DatabaseController DatabaseController => new DatabaseController(report);
        public DataDefController DataDefController => new DataDefController(report);
        public ReportDefController ReportDefController => new ReportDefController(report);
    }

    public interface ISCRDataDefController
    {
        ISCRDataDefinition DataDefinition { get; }
        ISCRFormulaFieldController FormulaFieldController { get; }
    }

    public class DataDefController : ISCRDataDefController
    {
        readonly Report report;

        internal DataDefController(Report report) { this.report = report; }

        public Database Database => report.Database;
        public ISCRDataDefinition DataDefinition => new DataDefinition(report);
        public ISCRFormulaFieldController FormulaFieldController => new FormulaFieldController(report);
    }

    public interface ISCRFormulaFieldController
    {
        void Modify(ISCRFormulaField oldField, ISCRFormulaField newField);
    }

    internal sealed class FormulaFieldController : ISCRFormulaFieldController
    {
        readonly Report report;

        internal FormulaFieldController(Report report) { this.report = report; }

        /// <summary>Puts a copy of the new field in the old one's place.</summary>
        public void Modify(ISCRFormulaField oldField, ISCRFormulaField newField)
        {
            List<Field> fields = report.FormulaFields.items;
            var old = (FormulaField)oldField;
            int index = fields.IndexOf(old);
            if (index < 0)
                index = fields.FindIndex(f => f.Name == old.Name);
            if (index < 0)
                throw new ArgumentException("The report has no formula field " + old.Name);
            fields[index] = newField.Clone(true);
        }
    }

    public interface ISCRReportDefController2
    {
        ReportObjectController ReportObjectController { get; }
        void ModifyChartObject(ChartObject oldChart, ChartObject newChart);
    }

    public class ReportDefController : ISCRReportDefController2
    {
        readonly Report report;

        internal ReportDefController(Report report) { this.report = report; }

        public ReportDefinition ReportDefinition => report.ReportDefinition;
        public ReportSectionController ReportSectionController => new ReportSectionController(report);
        public ReportObjectController ReportObjectController => new ReportObjectController(report);

        public void ModifyChartObject(ChartObject oldChart, ChartObject newChart) => ReportObjectController.Modify(oldChart, newChart);
    }

    public class ReportSectionController
    {
        readonly Report report;

        internal ReportSectionController(Report report) { this.report = report; }

        public void Add(Section section, Area area, int index) => area.Sections.items.Insert(index, section);

        public void Remove(Section section)
        {
            Area area = report.ReportDefinition.areas.FirstOrDefault(a => a.Sections.items.Contains(section))
                ?? throw new ArgumentException("The section is not in the report.");
            area.Sections.items.Remove(section);
        }
    }

    public interface ISCRReportObjectController
    {
        IReadOnlyList<ReportObject> GetAllReportObjects();
        void Modify(ISCRReportObject oldObject, ISCRReportObject newObject);
    }

    public class ReportObjectController : ISCRReportObjectController
    {
        readonly Report report;

        internal ReportObjectController(Report report) { this.report = report; }

        /// <summary>A snapshot of the report's objects in report order (subreport objects, not their contents).</summary>
        public IReadOnlyList<ReportObject> GetAllReportObjects() => report.AllObjects.ToArray();

        /// <summary>Inserts a copy of the object into the section at the index.</summary>
        public void Add(ReportObject reportObject, Section section, int index)
        {
            ReportObject copy = reportObject.Clone(true);
            copy.section = section;
            section.objects.Insert(index, copy);
        }

        public void Remove(ReportObject reportObject)
        {
            Section section = Locate(reportObject, out int index);
            section.objects.RemoveAt(index);
        }

        /// <summary>Puts a copy of the new object in the old one's place.</summary>
        public void Modify(ISCRReportObject oldObject, ISCRReportObject newObject)
        {
            Section section = Locate(oldObject, out int index);
            ReportObject copy = ((ReportObject)newObject).Clone(true);
            copy.section = section;
            section.objects[index] = copy;
        }

        Section Locate(ISCRReportObject reportObject, out int index)
        {
            foreach (Section section in report.ReportDefinition.AllSections)
            {
                index = section.objects.IndexOf(reportObject as ReportObject);
                if (index >= 0)
                    return section;
            }
            foreach (Section section in report.ReportDefinition.AllSections)
            {
                index = section.objects.FindIndex(o => o.Name == reportObject.Name);
                if (index >= 0)
                    return section;
            }
            throw new ArgumentException("The report has no object named " + reportObject.Name);
        }
    }
}
