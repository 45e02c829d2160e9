/*
 * Engine-side report API over a Report model loaded from a file or a manifest resource.
 * ReportDocument holds the model, and sections, objects and formats are views that read and write
 * it. Report objects keep only a name and find the current object by that name on each access. A
 * view therefore still works after a controller replaces the object, and it throws once the object
 * is removed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.Shared;
using Ras = CrystalDecisions.ReportAppServer.ReportDefModel;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : Component
    {
        internal Report report;
        ISCDReportClientDocument clientDocument;

        public ReportDocument() { }

        internal ReportDocument(Report report) { this.report = report; }

        internal Report R => report ?? throw new InvalidOperationException("No report is loaded.");

        /// <summary>Reads a report file in the stand-in's XML form (see StandIn.cs).</summary>
        public void Load(string fileName) => report = Report.Load(fileName);

        /// <summary>
        /// Only drops the model. Any later member that needs it throws InvalidOperationException,
        /// while FileName gives null.
        /// </summary>
        public void Close() => report = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Does nothing in this stub; in Crystal Reports, Refresh discards saved data so the next
        /// view or print queries the database again.
        /// </summary>
        public void Refresh() { }

        /// <summary>
        /// Empty here; no tables are checked against the database.
        /// </summary>
        public void VerifyDatabase() { }

        public string FileName => report?.FileName;

        public string Name => R.Name;

        /// <summary>The client-document view of this report: the same object on every call.</summary>
        public ISCDReportClientDocument ReportClientDocument => clientDocument ?? (clientDocument = new ClientDocument(this));

        public Subreports Subreports => new Subreports(R);

        public ReportDefinition ReportDefinition => new ReportDefinition(R);

        public PrintOptions PrintOptions => R.PrintOptions;
    }

    /// <summary>A typed report: loads the report embedded as the manifest resource FullResourceName.</summary>
    public class ReportClass : ReportDocument
    {
        public ReportClass()
        {
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(FullResourceName))
                report = Report.Load(stream ?? throw new FileNotFoundException("No manifest resource " + FullResourceName), ResourceName);
        }

        public virtual string ResourceName { get; set; }
        public virtual bool NewGenerator { get; set; }
        public virtual string FullResourceName { get; set; }
    }

    public class Subreports
    {
        readonly Report report;

        internal Subreports(Report report) { this.report = report; }

        public int Count => report.Subreports.Count;

        public ReportDocument this[int index] => new ReportDocument(report.Subreports[index]);

        public ReportDocument this[string name] => new ReportDocument(report.Subreport(name));
    }

    public class PrintOptions
    {
        public PaperSize PaperSize { get; set; }
    }

    public class ReportDefinition
    {
        readonly Report report;

        internal ReportDefinition(Report report) { this.report = report; }

        /// <summary>All sections in report order.</summary>
        public IReadOnlyList<Section> Sections => report.ReportDefinition.AllSections.Select(s => new Section(report, s)).ToArray();

        public ReportObjects ReportObjects => new ReportObjects(report, report.AllObjects);
    }

    public class Section
    {
        readonly Report report;
        readonly Ras.Section section;

        internal Section(Report report, Ras.Section section)
        {
            this.report = report;
            this.section = section;
        }

        public AreaSectionKind Kind => section.Kind;

        public SectionFormat SectionFormat => new SectionFormat(section.Format);

        public ReportObjects ReportObjects => new ReportObjects(report, section.objects);
    }

    public class SectionFormat
    {
        readonly Ras.SectionFormat format;

        internal SectionFormat(Ras.SectionFormat format) { this.format = format; }

        public bool EnableSuppress { get => format.enableSuppress; set => format.enableSuppress = value; }

        public Color BackgroundColor { get => format.backgroundColor; set => format.backgroundColor = value; }
    }

    public class ReportObjects : CrystalList<ReportObject>
    {
        internal ReportObjects(Report report, IEnumerable<Ras.ReportObject> objects) =>
            items.AddRange(objects.Select(o => ReportObject.For(report, o)));

        /// <summary>Throws when no object has the name.</summary>
        public ReportObject this[string name] =>
            items.FirstOrDefault(o => o.Name == name) ?? throw new ArgumentException("No report object is named " + name);
    }

    /// <summary>
    /// An engine view of the report object with this name: it reads and writes the object the report
    /// holds under that name when used.
    /// </summary>
    public class ReportObject
    {
        internal readonly Report report;

        internal ReportObject(Report report, string name)
        {
            this.report = report;
            Name = name;
        }

        internal static ReportObject For(Report report, Ras.ReportObject o)
        {
            switch (o.Kind)
            {
                case Ras.CrReportObjectKindEnum.crReportObjectKindField: return new FieldObject(report, o.Name);
                case Ras.CrReportObjectKindEnum.crReportObjectKindText: return new TextObject(report, o.Name);
                case Ras.CrReportObjectKindEnum.crReportObjectKindLine: return new LineObject(report, o.Name);
                case Ras.CrReportObjectKindEnum.crReportObjectKindBox: return new BoxObject(report, o.Name);
                case Ras.CrReportObjectKindEnum.crReportObjectKindSubreport: return new SubreportObject(report, o.Name);
                default: return new ReportObject(report, o.Name);
            }
        }

        /// <summary>
        /// Looked up on every access rather than held, so a Modify through the object controller is
        /// seen by views taken before it.
        /// </summary>
        internal Ras.ReportObject Current =>
            report.FindObject(Name) ?? throw new InvalidOperationException("The report no longer has an object named " + Name);

        public string Name { get; }

        public ReportObjectKind Kind => (ReportObjectKind)Current.Kind;

        public ObjectFormat ObjectFormat => new ObjectFormat(Current.Format);

        public Border Border => Current.border;
    }

    public class EngineObjectBase
    {
        /// <summary>Nothing to release in the stand-in.</summary>
        public void Dispose() { }
    }

    /// <summary>The engine view of one object format: it stays on the format it was taken from.</summary>
    public class ObjectFormat : EngineObjectBase
    {
        readonly Ras.ObjectFormat format;

        internal ObjectFormat(Ras.ObjectFormat format) { this.format = format; }

        public Alignment HorizontalAlignment
        {
            get => (Alignment)format.HorizontalAlignment;
            set => format.HorizontalAlignment = (Ras.CrAlignmentEnum)value;
        }

        public bool EnableSuppress { get => format.enableSuppress; set => format.enableSuppress = value; }
        public bool EnableKeepTogether { get => format.enableKeepTogether; set => format.enableKeepTogether = value; }
        public bool EnableCloseAtPageBreak { get => format.enableCloseAtPageBreak; set => format.enableCloseAtPageBreak = value; }
        public bool EnableCanGrow { get => format.enableCanGrow; set => format.enableCanGrow = value; }
        public string CssClass { get => format.cssClass; set => format.cssClass = value; }
    }

    public class Border
    {
        public Color BackgroundColor { get; set; }
        public bool HasDropShadow { get; set; }
    }

    public class FieldObject : ReportObject
    {
        internal FieldObject(Report report, string name) : base(report, name) { }

        public Font Font => Current.font;

        public Color Color { get => Current.color; set => Current.color = value; }

        public void ApplyFont(Font font) => Current.font = font;
    }

    public class TextObject : ReportObject
    {
        internal TextObject(Report report, string name) : base(report, name) { }

        public Font Font => Current.font;

        public Color Color { get => Current.color; set => Current.color = value; }

        public void ApplyFont(Font font) => Current.font = font;

        /// <summary>The paragraphs joined by "\r\n", with field elements shown as their data source.
        /// Setting it replaces the content with one paragraph of plain text.</summary>
        public string Text
        {
            get => string.Join("\r\n", Paragraphs.Select(p => string.Concat(p.ParagraphElements.Select(e =>
                e is Ras.ParagraphTextElement t ? t.Text : ((Ras.ParagraphFieldElement)e).DataSource))));
            set
            {
                var paragraph = new Ras.Paragraph();
                paragraph.ParagraphElements.Add(new Ras.ParagraphTextElement { Text = value });
                Paragraphs.RemoveAll();
                Paragraphs.Add(paragraph);
            }
        }

        Ras.Paragraphs Paragraphs => ((Ras.TextObject)Current).Paragraphs;
    }

    public class DrawingObject : ReportObject
    {
        internal DrawingObject(Report report, string name) : base(report, name) { }

        public Color LineColor { get => Current.lineColor; set => Current.lineColor = value; }
        public int LineThickness { get => Current.lineThickness; set => Current.lineThickness = value; }
        public LineStyle LineStyle { get => Current.lineStyle; set => Current.lineStyle = value; }
    }

    public class LineObject : DrawingObject
    {
        internal LineObject(Report report, string name) : base(report, name) { }
    }

    public class BoxObject : DrawingObject
    {
        internal BoxObject(Report report, string name) : base(report, name) { }

        public Color FillColor { get => Current.fillColor; set => Current.fillColor = value; }
    }

    public class SubreportObject : ReportObject
    {
        internal SubreportObject(Report report, string name) : base(report, name) { }

        public string SubreportName => Current.subreportName;

        public ReportDocument OpenSubreport(string subreportName) => new ReportDocument(report.Subreport(subreportName));
    }
}
