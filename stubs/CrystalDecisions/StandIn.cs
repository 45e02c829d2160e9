// STAND-IN for the Crystal Reports engine (CrystalDecisions.*), which can't be had here.
// It is a plain in-memory object model of one report and its subreports, with only the types and
// members the ZENVIVIK library uses. The real engine, its .rpt format, databases and printers are
// not rebuilt: a report is read from the plain XML form below, and no data is ever read or shown.
// The engine view (ReportDocument, ReportDefinition, Sections, ReportObjects, Subreports) and the
// client-document view (ReportClientDocument and its controllers) are two views of one Report
// object, so a change made through either is seen through the other.
//
// Semantic model: S1 (shared/notes/report-jobs.md §0.2), with these rules:
// - SetTableLocation(old, new) keeps the table in its slot (the same Table object) and copies into it
//   the new table's Name, QualifiedName, Alias and a deep copy of its ConnectionInfo. Link ends that
//   named the old alias are renamed to the new one. ModifyTableAlias renames in the same way.
//   RemoveTable drops the table and every link that names it. A table is found by reference, else by
//   alias; one not in the report throws. No database is read, so SetTableLocation never throws for a
//   missing target. The table keeps the fields its file lists, and gains an Internal_ID field (the
//   identity column the library gives every SQL table) when its new connection is an SQL Server one
//   ("Database DLL" crdb_odbc.dll or crdb_ado.dll).
// - AddTableLink stores a copy, and throws when either alias names no table of the report.
//   RemoveTableLink removes the link with the same aliases, fields and join type. The TableLinks
//   methods Add, Remove and RemoveAll change the live list directly.
// - Every collection is enumerated over a snapshot, so the library may change it inside its loops.
// - Clone copies deeply whatever its flag. GetSubreportLinks gives a copy; SetSubreportLinks stores one.
// - ReportObjectController.Add inserts a copy at the index; Modify puts a copy in the old object's
//   place. Objects are found by reference, else by name. Setting an object's Format stores a copy
//   of that format (copy semantics), so the object it was read from keeps its own.
// - Engine report objects are looked up by name on each use, so one fetched before a Modify addresses
//   the replacement. An engine ObjectFormat stays on the format it was taken from; its Dispose does
//   nothing. ReportObjects[name] throws for a missing name; FindTableByAlias gives null.
// - VerifyDatabase, RefreshReportDocument and Refresh change nothing. LogonEx only records its
//   arguments. Names and aliases are compared exactly (ordinal).
// - (CrTableJoinTypeEnum)3 is crTableJoinTypeOuterJoin, the outer join that the library's Internal_ID
//   rebuilds mean; a new TableLink is an equal join. (LineStyle)0 is NoLine. Alignment and
//   CrAlignmentEnum, and ReportObjectKind and CrReportObjectKindEnum, have the same order and are
//   converted by value.
// - PrintReport stands in for a printer: it appends one line per job to
//   Path.Combine(Path.GetTempPath(), "CrystalPrintLog.txt"), tab-separated:
//   printer=<name>  copies=<n>  collated=<True|False>  pages=<from-to,...|all>  title=<job title>  file=<report file>
// - ReportClass loads the manifest resource named FullResourceName from the derived class's assembly.
// - Beyond the names the library uses, there are only what the model needs to hold a report: the
//   base CrystalList<T> (Count, indexer, snapshot enumeration) of the collections, SubreportLinks as
//   such a list of the link texts its file gives, the enum members crReportObjectKindBox/Line
//   (boxes, lines and subreport objects are plain RAS ReportObjects of their kind),
//   crConnectionInfoKindUndefined (a new ConnectionInfo) and PaperSize.DefaultPaperSize.
//   PropertyBag.get_StringValue gives "" for a missing key. Fonts are null unless set.
//
// Report file (ReportDocument.Load, ISCDReportClientDocument.Open, ReportClass resource): XML.
// Enum values are written without their "cr..." prefix (kind="CRQE", join="LeftOuterJoin", align="Right").
//   <Report title="Invoice">                                  SummaryInfo.Title
//     <Table name="Doc/Header" alias="(name)" qualifiedName="(name)" kind="CRQE|Undefined">
//       <Property name="Database DLL">crdb_xml.dll</Property>  connection attribute (text)
//       <Property name="QE_LogonProperties"><Property name="Local XML File">a.xml</Property></Property>
//       <Field name="DocNo"/>                                  the table's data fields
//     </Table>
//     <TableLink source="Doc/Header" target="Doc/Line" join="EqualJoin"><Field source="X" target="X"/></TableLink>
//     <FormulaField name="Title">formula text</FormulaField>
//     <Section kind="ReportHeader|PageHeader|GroupHeader|Detail|GroupFooter|ReportFooter|PageFooter"
//              name="ReportHeaderSection1" suppress="false">
//       Objects, in order. Each has a name unique in its report, and may have left, top, width,
//       height, align, suppress, canGrow, keepTogether, closeAtPageBreak, cssClass, font, fontSize,
//       fontStyle ("Bold, Italic"), color (HTML form, default Black), and children
//       <ConditionFormula kind="EnableSuppress">formula text</ConditionFormula>.
//       <TextObject name="Text1"><Paragraph><Text>Printed by </Text><Field>{T.Operator}</Field></Paragraph></TextObject>
//       <FieldObject name="Field1" source="{Doc/Header.DocNo}"/>
//       <ChartObject name="Chart1" title="" subtitle="" groupTitle="" dataTitle="" seriesTitle="" footnote=""/>
//       <BoxObject name="Box1"/>  <LineObject name="Line1"/>  <SubreportObject name="Sub1" subreport="Lines"/>
//     </Section>
//     <Subreport name="Lines"> Table, TableLink, FormulaField, Section elements,
//       and <SubreportLink>text</SubreportLink> for its links to the main report </Subreport>
//   </Report>
// Consecutive sections of one kind form one area. Text content keeps its spaces. An engine
// TextObject's Text joins its paragraphs with "\r\n" and shows field elements as their data source.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.Shared;
using Engine = CrystalDecisions.CrystalReports.Engine;
using Ras = CrystalDecisions.ReportAppServer.ReportDefModel;

namespace CrystalDecisions
{
    /// <summary>One report (or subreport): the state that both views show.</summary>
    internal sealed class Report
    {
        internal string FileName;
        internal string Name = "";
        internal readonly Ras.SummaryInfo SummaryInfo = new Ras.SummaryInfo();
        internal readonly Database Database = new Database();
        internal readonly Ras.ReportDefinition ReportDefinition = new Ras.ReportDefinition();
        internal readonly Fields FormulaFields = new Fields();
        internal readonly List<Report> Subreports = new List<Report>();
        internal Ras.SubreportLinks SubreportLinks = new Ras.SubreportLinks();
        internal readonly Engine.PrintOptions PrintOptions = new Engine.PrintOptions();
        internal string[] Logon; // server, database, user, password of the last LogonEx

        internal IEnumerable<Ras.ReportObject> AllObjects => ReportDefinition.AllSections.SelectMany(s => s.objects);

        internal Ras.ReportObject FindObject(string name) => AllObjects.FirstOrDefault(o => o.Name == name);

        internal Report Subreport(string name) =>
            Subreports.FirstOrDefault(s => s.Name == name) ?? throw new ArgumentException("No subreport is named " + name);

        internal static Report Load(string path)
        {
            // Opened as a file, not as a URI, so the path means what it means to File.Exists.
            using (FileStream stream = File.OpenRead(path))
                return Load(stream, path);
        }

        internal static Report Load(Stream stream, string fileName)
        {
            Report r = Read(XDocument.Load(stream, LoadOptions.PreserveWhitespace).Root, "");
            r.FileName = fileName;
            return r;
        }

        static Report Read(XElement e, string name)
        {
            if (name == "" && e.Name != "Report")
                throw new InvalidDataException("A report file's root element must be <Report>.");
            var r = new Report { Name = name };
            r.SummaryInfo.Title = (string)e.Attribute("title") ?? "";
            foreach (XElement x in e.Elements())
            {
                switch (x.Name.LocalName)
                {
                    case "Table": r.Database.Tables.items.Add(ReadTable(x)); break;
                    case "TableLink": r.Database.TableLinks.items.Add(ReadLink(x)); break;
                    case "FormulaField": r.FormulaFields.items.Add(new FormulaField(Text(x, "name"), x.Value)); break;
                    case "Section": ReadSection(r, x); break;
                    case "SubreportLink": r.SubreportLinks.items.Add(x.Value); break;
                    case "Subreport": r.Subreports.Add(Read(x, Text(x, "name"))); break;
                    default: throw Unknown(x);
                }
            }
            return r;
        }

        static Table ReadTable(XElement x)
        {
            string name = Text(x, "name");
            var t = new Table { Name = name, Alias = (string)x.Attribute("alias") ?? name, QualifiedName = (string)x.Attribute("qualifiedName") ?? name };
            t.ConnectionInfo.Kind = Parse(x, "kind", "crConnectionInfoKind", CrConnectionInfoKindEnum.crConnectionInfoKindUndefined);
            ReadBag(x, t.ConnectionInfo.Attributes);
            foreach (XElement f in x.Elements("Field"))
                t.DataFields.items.Add(new Field(Text(f, "name")));
            return t;
        }

        static void ReadBag(XElement x, PropertyBag bag)
        {
            foreach (XElement p in x.Elements("Property"))
            {
                if (p.Elements("Property").Any())
                {
                    var inner = new PropertyBag();
                    ReadBag(p, inner);
                    bag.Add(Text(p, "name"), inner);
                }
                else
                    bag.Add(Text(p, "name"), p.Value);
            }
        }

        static TableLink ReadLink(XElement x)
        {
            var l = new TableLink { SourceTableAlias = Text(x, "source"), TargetTableAlias = Text(x, "target") };
            l.JoinType = Parse(x, "join", "crTableJoinType", CrTableJoinTypeEnum.crTableJoinTypeEqualJoin);
            foreach (XElement f in x.Elements("Field"))
            {
                l.SourceFieldNames.Add(Text(f, "source"));
                l.TargetFieldNames.Add(Text(f, "target"));
            }
            return l;
        }

        static void ReadSection(Report r, XElement x)
        {
            var kind = (AreaSectionKind)Enum.Parse(typeof(AreaSectionKind), Text(x, "kind"));
            var s = new Ras.Section { Name = Text(x, "name"), Kind = kind };
            s.Format.enableSuppress = (bool?)x.Attribute("suppress") ?? false;
            List<Ras.Area> areas = r.ReportDefinition.areas;
            if (areas.Count == 0 || areas[areas.Count - 1].Kind != kind)
                areas.Add(new Ras.Area(kind));
            areas[areas.Count - 1].Sections.items.Add(s);
            foreach (XElement o in x.Elements())
            {
                Ras.ReportObject obj = ReadObject(o);
                obj.section = s;
                s.objects.Add(obj);
            }
        }

        static Ras.ReportObject ReadObject(XElement x)
        {
            Ras.ReportObject o;
            switch (x.Name.LocalName)
            {
                case "TextObject":
                    var text = new Ras.TextObject();
                    foreach (XElement p in x.Elements("Paragraph"))
                    {
                        var paragraph = new Ras.Paragraph();
                        foreach (XElement e in p.Elements())
                        {
                            if (e.Name == "Text")
                                paragraph.ParagraphElements.Add(new Ras.ParagraphTextElement { Text = e.Value });
                            else if (e.Name == "Field")
                                paragraph.ParagraphElements.Add(new Ras.ParagraphFieldElement { DataSource = e.Value });
                            else
                                throw Unknown(e);
                        }
                        text.Paragraphs.Add(paragraph);
                    }
                    o = text;
                    break;
                case "FieldObject":
                    o = new Ras.FieldObject { DataSourceName = Text(x, "source") };
                    break;
                case "ChartObject":
                    var chart = new Ras.ChartObject();
                    Ras.ChartTextOptions t = chart.ChartStyle.TextOptions;
                    t.Title = (string)x.Attribute("title");
                    t.Subtitle = (string)x.Attribute("subtitle");
                    t.GroupTitle = (string)x.Attribute("groupTitle");
                    t.DataTitle = (string)x.Attribute("dataTitle");
                    t.SeriesTitle = (string)x.Attribute("seriesTitle");
                    t.Footnote = (string)x.Attribute("footnote");
                    o = chart;
                    break;
                case "BoxObject": o = new Ras.ReportObject(Ras.CrReportObjectKindEnum.crReportObjectKindBox); break;
                case "LineObject": o = new Ras.ReportObject(Ras.CrReportObjectKindEnum.crReportObjectKindLine); break;
                case "SubreportObject":
                    o = new Ras.ReportObject(Ras.CrReportObjectKindEnum.crReportObjectKindSubreport) { subreportName = Text(x, "subreport") };
                    break;
                default: throw Unknown(x);
            }
            o.Name = Text(x, "name");
            o.Left = (int?)x.Attribute("left") ?? 0;
            o.Top = (int?)x.Attribute("top") ?? 0;
            o.Width = (int?)x.Attribute("width") ?? 0;
            o.Height = (int?)x.Attribute("height") ?? 0;
            Ras.ObjectFormat f = o.Format;
            f.HorizontalAlignment = Parse(x, "align", "crAlignment", Ras.CrAlignmentEnum.crAlignmentDefault);
            f.enableSuppress = (bool?)x.Attribute("suppress") ?? false;
            f.enableCanGrow = (bool?)x.Attribute("canGrow") ?? false;
            f.enableKeepTogether = (bool?)x.Attribute("keepTogether") ?? false;
            f.enableCloseAtPageBreak = (bool?)x.Attribute("closeAtPageBreak") ?? false;
            f.cssClass = (string)x.Attribute("cssClass") ?? "";
            foreach (XElement c in x.Elements("ConditionFormula"))
                f.ConditionFormulas[(Ras.CrObjectFormatConditionFormulaTypeEnum)Enum.Parse(typeof(Ras.CrObjectFormatConditionFormulaTypeEnum),
                    "crObjectFormatConditionFormulaType" + Text(c, "kind"))].Text = c.Value;
            if (x.Attribute("font") != null)
                o.font = new Font((string)x.Attribute("font"), (float?)x.Attribute("fontSize") ?? 10f,
                    Parse(x, "fontStyle", "", FontStyle.Regular));
            if (x.Attribute("color") != null)
                o.color = ColorTranslator.FromHtml((string)x.Attribute("color"));
            return o;
        }

        static string Text(XElement x, string attribute) =>
            (string)x.Attribute(attribute) ?? throw new InvalidDataException("<" + x.Name + "> needs a " + attribute + " attribute.");

        static T Parse<T>(XElement x, string attribute, string prefix, T absent) where T : struct
        {
            string value = (string)x.Attribute(attribute);
            return value == null ? absent : (T)Enum.Parse(typeof(T), prefix + value);
        }

        static Exception Unknown(XElement x) => new InvalidDataException("Unknown element <" + x.Name + "> in a report file.");
    }
}
