/*
 * Holds an in-memory report definition: areas of named sections, each section holding report
 * objects whose formats keep condition formulas by kind, with text objects built from paragraphs
 * of text and field elements. Section and object lists are read as array snapshots, so changing
 * the model while enumerating one does not disturb the loop. Copy and Clone rebuild formats,
 * formula tables, paragraphs and chart text, so a copy shares none of these with its source. A
 * cloned section's objects are set to point back to the new section.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CrystalDecisions.Shared;
using Border = CrystalDecisions.CrystalReports.Engine.Border;

namespace CrystalDecisions.ReportAppServer.ReportDefModel
{
    // Same order as Shared.ReportObjectKind: the two convert by value. Nothing here makes cross-tabs.
    public enum CrReportObjectKindEnum
    {
        crReportObjectKindField, crReportObjectKindText, crReportObjectKindLine, crReportObjectKindBox,
        crReportObjectKindSubreport, crReportObjectKindChart, crReportObjectKindCrossTab
    }

    // Same order as Shared.Alignment: the two convert by value.
    public enum CrAlignmentEnum
    {
        crAlignmentDefault, crAlignmentLeft, crAlignmentHorizontalCenter, crAlignmentRight, crAlignmentJustified, crAlignmentDecimal
    }

    public enum CrParagraphElementKindEnum { crParagraphElementKindText, crParagraphElementKindField }

    public enum CrObjectFormatConditionFormulaTypeEnum
    {
        crObjectFormatConditionFormulaTypeCssClass, crObjectFormatConditionFormulaTypeDeltaWidth,
        crObjectFormatConditionFormulaTypeDeltaX, crObjectFormatConditionFormulaTypeDisplayString,
        crObjectFormatConditionFormulaTypeEnableCanGrow, crObjectFormatConditionFormulaTypeEnableCloseAtPageBreak,
        crObjectFormatConditionFormulaTypeEnableKeepTogether, crObjectFormatConditionFormulaTypeEnableSuppress,
        crObjectFormatConditionFormulaTypeHorizontalAlignment, crObjectFormatConditionFormulaTypeHyperlink,
        crObjectFormatConditionFormulaTypeRotation, crObjectFormatConditionFormulaTypeToolTipText
    }

    public enum CrSectionAreaFormatConditionFormulaTypeEnum
    {
        crSectionAreaConditionFormulaTypeEnableHideForDrillDown, crSectionAreaConditionFormulaTypeGroupNumberPerPage,
        crSectionAreaConditionFormulaTypeEnableSuppressIfBlank, crSectionAreaConditionFormulaTypeEnableNewPageBefore,
        crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage, crSectionAreaConditionFormulaTypeEnableNewPageAfter,
        crSectionAreaConditionFormulaTypeEnableSuppress, crSectionAreaConditionFormulaTypeEnableUnderlaySection,
        crSectionAreaConditionFormulaTypeEnableKeepTogether, crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter,
        crSectionAreaConditionFormulaTypeBackgroundColor, crSectionAreaConditionFormulaTypeEnableClampPageFooter,
        crSectionAreaConditionFormulaTypeCssClass
    }

    public class SummaryInfo
    {
        public string Title { get; set; }
    }

    public class ConditionFormula
    {
        public string Text { get; set; } = "";
    }

    /// <summary>Condition formulas by kind; a formula never set reads as an empty one.</summary>
    public class ConditionFormulas<TKind>
    {
        Dictionary<TKind, ConditionFormula> formulas = new Dictionary<TKind, ConditionFormula>();

        /// <summary>How many formulas have text.</summary>
        public int Count => formulas.Values.Count(f => !string.IsNullOrEmpty(f.Text));

        public ConditionFormula this[TKind kind] => get_Formula(kind);

        public ConditionFormula get_Formula(TKind kind)
        {
            ConditionFormula formula;
            if (!formulas.TryGetValue(kind, out formula))
                formulas[kind] = formula = new ConditionFormula();
            return formula;
        }

        internal ConditionFormulas<TKind> Copy() => new ConditionFormulas<TKind>
        {
            formulas = formulas.ToDictionary(kv => kv.Key, kv => new ConditionFormula { Text = kv.Value.Text })
        };
    }

    public class SectionFormat
    {
        public ConditionFormulas<CrSectionAreaFormatConditionFormulaTypeEnum> ConditionFormulas { get; private set; } =
            new ConditionFormulas<CrSectionAreaFormatConditionFormulaTypeEnum>();

        internal bool enableSuppress;             // shown by the engine's SectionFormat
        internal Color backgroundColor;

        internal SectionFormat Copy()
        {
            var copy = (SectionFormat)MemberwiseClone();
            copy.ConditionFormulas = ConditionFormulas.Copy();
            return copy;
        }
    }

    public class Section
    {
        internal List<ReportObject> objects = new List<ReportObject>();

        public string Name { get; set; }
        public AreaSectionKind Kind { get; set; }
        public SectionFormat Format { get; private set; } = new SectionFormat();
        public IReadOnlyList<ReportObject> ReportObjects => objects.ToArray();

        /// <summary>
        /// The deep flag is ignored in this stub: every clone is deep, down to each object and
        /// format. The library's Clone copies child objects only when the flag is true.
        /// </summary>
        public Section Clone(bool deep)
        {
            var copy = (Section)MemberwiseClone();
            copy.Format = Format.Copy();
            copy.objects = objects.Select(o => o.Clone(true)).ToList();
            copy.objects.ForEach(o => o.section = copy);
            return copy;
        }
    }

    public class Sections : CrystalList<Section>
    {
        public int FindIndexOf(Section section) => items.IndexOf(section);
    }

    public class Area
    {
        internal Area(AreaSectionKind kind) { Kind = kind; }

        public AreaSectionKind Kind { get; }
        public Sections Sections { get; } = new Sections();
    }

    public class ReportDefinition
    {
        internal readonly List<Area> areas = new List<Area>();

        public IReadOnlyList<Area> Areas => areas.ToArray();

        public Area ReportHeaderArea => areas.FirstOrDefault(a => a.Kind == AreaSectionKind.ReportHeader);

        public Section FindSectionByName(string name) => AllSections.FirstOrDefault(s => s.Name == name);

        internal IEnumerable<Section> AllSections => areas.SelectMany(a => a.Sections.items);
    }

    public interface ISCRObjectFormat
    {
        CrAlignmentEnum HorizontalAlignment { get; }
    }

    public class ObjectFormat : ISCRObjectFormat
    {
        public CrAlignmentEnum HorizontalAlignment { get; set; }

        public ConditionFormulas<CrObjectFormatConditionFormulaTypeEnum> ConditionFormulas { get; private set; } =
            new ConditionFormulas<CrObjectFormatConditionFormulaTypeEnum>();

        // Shown by the engine's ObjectFormat.
        internal bool enableSuppress, enableKeepTogether, enableCloseAtPageBreak, enableCanGrow;
        internal string cssClass = "";

        internal ObjectFormat Copy()
        {
            var copy = (ObjectFormat)MemberwiseClone();
            copy.ConditionFormulas = ConditionFormulas.Copy();
            return copy;
        }
    }

    public interface ISCRReportObject
    {
        CrReportObjectKindEnum Kind { get; }
        string Name { get; }
    }

    /// <summary>A report object. Boxes, lines and subreport objects are plain ReportObjects of their kind.</summary>
    public class ReportObject : ISCRReportObject
    {
        internal ReportObject(CrReportObjectKindEnum kind) { Kind = kind; }

        public CrReportObjectKindEnum Kind { get; }
        public string Name { get; set; }
        ObjectFormat format = new ObjectFormat();
        public ObjectFormat Format { get => format; set => format = value.Copy(); }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        internal Section section;                 // where it was last placed
        // What the engine view shows besides the format.
        internal Font font;
        internal Color color = Color.Black;
        internal Border border = new Border();
        internal Color lineColor = Color.Black, fillColor;
        internal int lineThickness;
        internal LineStyle lineStyle = LineStyle.SingleLine;
        internal string subreportName;

        public ReportObject Clone(bool deep)
        {
            var copy = (ReportObject)MemberwiseClone();
            copy.Format = Format.Copy();
            copy.border = new Border { BackgroundColor = border.BackgroundColor, HasDropShadow = border.HasDropShadow };
            copy.CopyParts();
            return copy;
        }

        internal virtual void CopyParts() { }
    }

    public class ChartTextOptions
    {
        public string Title { get; set; }
        public string GroupTitle { get; set; }
        public string DataTitle { get; set; }
        public string Footnote { get; set; }
        public string SeriesTitle { get; set; }
        public string Subtitle { get; set; }

        internal ChartTextOptions Copy() => (ChartTextOptions)MemberwiseClone();
    }

    public class ChartStyle
    {
        public ChartTextOptions TextOptions { get; internal set; } = new ChartTextOptions();
    }

    public class ChartObject : ReportObject
    {
        internal ChartObject() : base(CrReportObjectKindEnum.crReportObjectKindChart) { }

        public ChartStyle ChartStyle { get; private set; } = new ChartStyle();

        internal override void CopyParts() =>
            ChartStyle = new ChartStyle { TextOptions = ChartStyle.TextOptions.Copy() };
    }

    public interface ISCRFieldObject
    {
        string DataSourceName { get; }
    }

    public class FieldObject : ReportObject, ISCRFieldObject
    {
        internal FieldObject() : base(CrReportObjectKindEnum.crReportObjectKindField) { }

        public string DataSourceName { get; internal set; }
        public string SectionName => section?.Name;
    }

    public class TextObjectFormat { }

    public interface ISCRTextObject : ISCRReportObject
    {
        ReportObject Clone(bool deep);
        Paragraphs Paragraphs { get; }
        TextObjectFormat TextObjectFormat { get; set; }
        ObjectFormat Format { get; }
    }

    public class TextObject : ReportObject, ISCRTextObject
    {
        internal TextObject() : base(CrReportObjectKindEnum.crReportObjectKindText) { }

        public Paragraphs Paragraphs { get; private set; } = new Paragraphs();
        public TextObjectFormat TextObjectFormat { get; set; } = new TextObjectFormat();

        internal override void CopyParts()
        {
            Paragraphs old = Paragraphs;
            Paragraphs = new Paragraphs();
            foreach (Paragraph p in old.items)
            {
                var copy = new Paragraph();
                copy.ParagraphElements.items.AddRange(p.ParagraphElements.items.Select(e => e.Copy()));
                Paragraphs.Add(copy);
            }
        }
    }

    public class TextObjectClass : TextObject { }

    public interface ISCRParagraphs
    {
        void RemoveAll();
        void Add(Paragraph paragraph);
        int Count { get; }
        Paragraph this[int index] { get; }
    }

    public class Paragraphs : CrystalList<Paragraph>, ISCRParagraphs
    {
        public void RemoveAll() => items.Clear();

        public void Add(Paragraph paragraph) => items.Add(paragraph);
    }

    public class Paragraph
    {
        public ParagraphElements ParagraphElements { get; } = new ParagraphElements();
    }

    public class ParagraphClass : Paragraph { }

    public interface ISCRParagraphElements
    {
        void Add(ParagraphElement element);
    }

    public class ParagraphElements : CrystalList<ParagraphElement>, ISCRParagraphElements
    {
        public void Add(ParagraphElement element) => items.Add(element);
    }

    public abstract class ParagraphElement
    {
        internal ParagraphElement(CrParagraphElementKindEnum kind) { Kind = kind; }

        public CrParagraphElementKindEnum Kind { get; }

        internal ParagraphElement Copy() => (ParagraphElement)MemberwiseClone();
    }

    public interface ISCRParagraphTextElement
    {
        string Text { get; set; }
    }

    public class ParagraphTextElement : ParagraphElement, ISCRParagraphTextElement
    {
        public ParagraphTextElement() : base(CrParagraphElementKindEnum.crParagraphElementKindText) { }

        public string Text { get; set; }
    }

    public class ParagraphTextElementClass : ParagraphTextElement { }

    public interface ISCRParagraphFieldElement
    {
        string DataSource { get; set; }
    }

    public class ParagraphFieldElement : ParagraphElement, ISCRParagraphFieldElement
    {
        public ParagraphFieldElement() : base(CrParagraphElementKindEnum.crParagraphElementKindField) { }

        public string DataSource { get; set; }
    }

    public class ParagraphFieldElementClass : ParagraphFieldElement { }

    /// <summary>A subreport's links to its main report, each kept as the text its file gives.</summary>
    public class SubreportLinks : CrystalList<string>
    {
        public void RemoveAll() => items.Clear();

        internal SubreportLinks Copy()
        {
            var copy = new SubreportLinks();
            copy.items.AddRange(items);
            return copy;
        }
    }

}
