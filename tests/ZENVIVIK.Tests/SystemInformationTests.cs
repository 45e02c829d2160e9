/*
 * Loads the test report definition into a ReportDocument and runs one of the two setup entry
 * points on it. The results are read back in two ways: through the engine object model for text,
 * fonts and sections, and through the RAS controllers for object positions, charts and formulas. A
 * translator that knows a few French words records every text it is asked for, so tests can tell
 * translated text from untouched text. Edge cases use copies of the data or report file changed by
 * a regular expression and written to the temp folder. A static user-defined prompt is changed in
 * one test and put back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.Shared;
using sysproreportingservices;
using Xunit;
using Ras = CrystalDecisions.ReportAppServer.ReportDefModel;

namespace ZENVIVIK.Tests
{
    /// <summary>
    /// SystemInfoQueryOptions.SetupSystemInformation, run through its two public callers on
    /// Data/SystemInformation/Report.xml with Data.xml as the data file (and Theme.xml as theme).
    /// </summary>
    public class SystemInformationTests
    {
        /// <summary>
        /// The test data folder under the test assembly's base directory.
        /// </summary>
        static readonly string DataDir =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "SystemInformation");

        static string DataFile(string name) => Path.Combine(DataDir, name);

        /// <summary>The host's translator, with a few French words; records what it was asked.</summary>
        sealed class French : sysproreportingservices.sysproreportingservices
        {
            /// <summary>
            /// Keys must match exactly. Any other text is returned unchanged, so an untranslated
            /// result shows the translator was either not asked or had no word for it.
            /// </summary>
            static readonly Dictionary<string, string> Words = new Dictionary<string, string>
            {
                ["Printed by"] = "Imprimé par", ["on"] = "le", ["Qty:"] = "Qté :", ["Stock Valuation"] = "Valorisation du stock",
                ["Value by Warehouse"] = "Valeur par entrepôt", ["Sorted by warehouse"] = "Trié par entrepôt",
                ["Supplier field"] = "Champ fournisseur", ["Customer field"] = "Champ client",
            };

            /// <summary>
            /// Every request is recorded, including ones with no translation, so a test can prove a
            /// text was never sent.
            /// </summary>
            public readonly List<string> Asked = new List<string>();

            public override string Translate(string text)
            {
                Asked.Add(text);
                return Words.TryGetValue(text, out string word) ? word : text;
            }
        }

        /// <summary>
        /// The schema file is always Data.xsd. When a test passes a full temp path from Changed,
        /// Path.Combine in DataFile returns that rooted path unchanged.
        /// </summary>
        static ReportDocument LegacyJob(sysproreportingservices.sysproreportingservices cci, bool showCoverSheet, XmlDocument theme, int paperSize,
            string report = "Report.xml", string data = "Data.xml")
        {
            var doc = new ReportDocument();
            doc.Load(DataFile(report));
            new SRS_XML_DSSetup(DataFile(data), DataFile("Data.xsd"), ref doc).UseLegacyReporting(cci, showCoverSheet, theme, paperSize);
            return doc;
        }

        /// <summary>A copy of a file of the test data with a pattern replaced, in the temp folder.</summary>
        static string Changed(string name, string from, string to)
        {
            // Every call with the same name writes over the same temp file, which works only
            // because tests run one at a time.
            string path = Path.Combine(Path.GetTempPath(), "SystemInformation" + name);
            // Singleline lets ".*" span line breaks, so one pattern can replace a whole block. The
            // greedy match reaches the last closing tag.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(DataFile(name)), from, to, RegexOptions.Singleline));
            return path;
        }

        /// <summary>
        /// No cover sheet, no theme and paper size 0.
        /// </summary>
        static ReportDocument LegacyJob(sysproreportingservices.sysproreportingservices cci) => LegacyJob(cci, false, null, 0);

        /// <summary>
        /// The indexer throws ArgumentException for an unknown name, and the cast throws if the
        /// object is not text.
        /// </summary>
        static TextObject Text(ReportDocument doc, string name) => (TextObject)doc.ReportDefinition.ReportObjects[name];

        /// <summary>
        /// Single throws when the name is missing or appears more than once, so a renamed or
        /// duplicated object fails the test.
        /// </summary>
        static Ras.ReportObject RasObject(ReportDocument doc, string name) =>
            doc.ReportClientDocument.ReportDefController.ReportObjectController.GetAllReportObjects().Single(o => o.Name == name);

        static Ras.ReportObject SubRasObject(ReportDocument doc, string sub, string name) =>
            doc.ReportClientDocument.SubreportController.GetSubreport(sub).ReportDefController.ReportObjectController.GetAllReportObjects().Single(o => o.Name == name);

        static string Formula(ReportDocument doc, string name) =>
            doc.ReportClientDocument.DataDefController.DataDefinition.FormulaFields.Cast<FormulaField>().Single(f => f.Name == name).Text;

        /// <summary>
        /// Each section becomes its kind, with " suppressed" added when suppression is on, for
        /// example "ReportHeader suppressed".
        /// </summary>
        static string[] SectionKinds(ReportDocument doc) =>
            doc.ReportDefinition.Sections.Select(s => s.Kind + (s.SectionFormat.EnableSuppress ? " suppressed" : "")).ToArray();

        [Fact]
        public void UseLegacyReporting_PreparesReportAndSubreport()
        {
            var french = new French();
            // Paper size 2 here gives PaperA4.
            ReportDocument doc = LegacyJob(french, false, null, 2);

            // The cover section is gone and the rest of the report header is suppressed.
            Assert.Equal(new[] { "ReportHeader suppressed", "PageHeader", "Detail", "ReportFooter", "PageFooter" }, SectionKinds(doc));
            // The report-options object goes along with the cover section.
            Assert.Throws<ArgumentException>(() => doc.ReportDefinition.ReportObjects["zzzreportoptions"]);

            // Bound fields became text holding the values, with the field's place, font and alignment.
            TextObject company = Text(doc, "CompanyName1");
            Assert.Equal("Acme Ltd", company.Text);
            Assert.Equal(Alignment.LeftAlign, company.ObjectFormat.HorizontalAlignment);
            Assert.Equal(12f, company.Font.Size);
            Assert.Equal(Color.Navy.ToArgb(), company.Color.ToArgb());
            Ras.ReportObject rasCompany = RasObject(doc, "CompanyName1");
            // The new text object keeps the bound field's left, top, width and height: 120, 40,
            // 3000 and 220.
            Assert.Equal(new[] { 120, 40, 3000, 220 }, new[] { rasCompany.Left, rasCompany.Top, rasCompany.Width, rasCompany.Height });
            Assert.Equal("FG", Text(doc, "Warehouse1").Text);
            Assert.Equal(Alignment.LeftAlign, Text(doc, "Warehouse1").ObjectFormat.HorizontalAlignment);
            // A field that is not one of the replaced ones stays a FieldObject.
            Assert.IsType<FieldObject>(doc.ReportDefinition.ReportObjects["StockCode1"]);

            // Text objects are rebuilt with the values and translated; other fields in them are kept.
            Assert.Equal("Imprimé par ADMIN le 2024-03-01", Text(doc, "PrintedBy").Text);
            // Only the label is translated, "Qty:" to "Qté :". The field reference and the "pcs"
            // after it stay in the text.
            Assert.Equal(" Qté : {Report/StockLine.Qty}pcs", Text(doc, "QtyText").Text);
            Assert.Equal("Trié par entrepôt", Text(doc, "SortNote").Text);
            Assert.Equal(Alignment.RightAlign, Text(doc, "SortNote").ObjectFormat.HorizontalAlignment);
            Assert.Equal("Valorisation du stock", Text(doc, "FooterText").Text);
            var chart = (Ras.ChartObject)RasObject(doc, "ValueChart");
            Assert.Equal("Valeur par entrepôt", chart.ChartStyle.TextOptions.Title);
            Assert.Equal("Valorisation du stock", chart.ChartStyle.TextOptions.Footnote);

            // Formulas and condition formulas hold the quoted values.
            Assert.Equal("\"Stock Valuation\" + \" - \" + \"FG \"", Formula(doc, "Title"));
            // The condition formula's token becomes a quoted empty value, so it reads "" = "".
            Assert.Equal("\"\" = \"\"", RasObject(doc, "SortNote").Format.ConditionFormulas[Ras.CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableSuppress].Text);

            // The same object work in the subreport.
            ReportDocument totals = doc.Subreports["Totals"];
            Assert.Equal("Acme Ltd", Text(totals, "SubCompany").Text);
            Assert.Equal(Alignment.RightAlign, Text(totals, "SubCompany").ObjectFormat.HorizontalAlignment);
            Assert.Equal("Imprimé par ADMIN", Text(totals, "SubPrintedBy").Text);
            Assert.Equal("Valeur par entrepôt", ((Ras.ChartObject)SubRasObject(doc, "Totals", "SubChart")).ChartStyle.TextOptions.Title);

            Assert.Equal(PaperSize.PaperA4, doc.PrintOptions.PaperSize);
        }

        [Fact]
        public void OdbcConstructor_PreparesReportWithoutTranslator()
        {
            var doc = new ReportDocument();
            doc.Load(DataFile("Report.xml"));
            const string sql = "Data Source=127.0.0.1,1;Initial Catalog=SRS;User ID=srs;Password=srs";
            // This call takes no translator, keeps the cover sheet and gives Letter paper.
            new SRS_Setup_ODBC_DataSource(sql, ref doc, DataFile("Data.xml"), "T1", "", "", sql, null, true, null, 1);

            // The cover sheet is kept and nothing is suppressed.
            Assert.Equal(new[] { "ReportHeader", "ReportHeader", "PageHeader", "Detail", "ReportFooter", "PageFooter" }, SectionKinds(doc));
            Assert.Equal("Report options", Text(doc, "zzzreportoptions").Text);

            // Values are put in, and with no translator the text stays as designed.
            Assert.Equal("Acme Ltd", Text(doc, "CompanyName1").Text);
            Assert.Equal("Printed by ADMIN on 2024-03-01", Text(doc, "PrintedBy").Text);
            Assert.Equal("Value by Warehouse", ((Ras.ChartObject)RasObject(doc, "ValueChart")).ChartStyle.TextOptions.Title);
            Assert.Equal("Acme Ltd", Text(doc.Subreports["Totals"], "SubCompany").Text);
            Assert.Equal("\"Stock Valuation\" + \" - \" + \"FG \"", Formula(doc, "Title"));

            Assert.Equal(PaperSize.PaperLetter, doc.PrintOptions.PaperSize);
        }

        [Fact]
        public void Tokens_BecomeQuotedValuesAsReadFromTheDataFile()
        {
            ReportDocument doc = LegacyJob(new French());

            // SystemInformation values lose their line feeds; an empty element and a missing key give "".
            Assert.Equal("\"Company: \" + \"Acme Ltd\" + \", \" + \"1 High StSpringfield\" + \"\" + \"\"", Formula(doc, "Company"));
            // TranslatedText goes in untranslated, also in condition formulas; other formulas are untouched.
            Assert.Equal("\"Stock Valuation\"", RasObject(doc, "SortNote").Format.ConditionFormulas[Ras.CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeToolTipText].Text);
            // A formula with no tokens keeps its text exactly.
            Assert.Equal("{Report/StockLine.Qty} * 2", Formula(doc, "Qty"));
        }

        [Theory]
        [InlineData("<Fax/>", "<Fax/><CompanyName/>")]
        [InlineData("<SortBy/>", "<SortBy/><Warehouse/>")]
        [InlineData("</TranslatedText>", "<ReportTitle/></TranslatedText>")]
        public void RepeatedEmptyElement_KeepsTheFirstValue(string from, string to)
        {
            // The data file gets an empty duplicate of an element after the first one. With a null
            // translator, the formulas must still hold the first value, for example "Acme Ltd" and
            // "FG ".
            ReportDocument doc = LegacyJob(null, false, null, 0, data: Changed("Data.xml", from, to));

            Assert.Equal("\"Stock Valuation\" + \" - \" + \"FG \"", Formula(doc, "Title"));
            Assert.Equal("\"Company: \" + \"Acme Ltd\" + \", \" + \"1 High StSpringfield\" + \"\" + \"\"", Formula(doc, "Company"));
        }

        [Fact]
        public void SelfClosingBlock_HoldsNoValuesAndLeavesTheOtherBlocks()
        {
            // An empty QueryOptions block turns only its own value into "": the third part of
            // Title goes from "FG " to "".
            ReportDocument doc = LegacyJob(null, false, null, 0, data: Changed("Data.xml", "<QueryOptions>.*</QueryOptions>", "<QueryOptions/>"));
            Assert.Equal("\"Stock Valuation\" + \" - \" + \"\"", Formula(doc, "Title"));

            // An empty SystemInformation block empties the company values but leaves "FG " from
            // QueryOptions.
            doc = LegacyJob(null, false, null, 0, data: Changed("Data.xml", "<SystemInformation>.*</SystemInformation>", "<SystemInformation/>"));
            Assert.Equal("\"Stock Valuation\" + \" - \" + \"FG \"", Formula(doc, "Title"));
            Assert.Equal("\"Company: \" + \"\" + \", \" + \"\" + \"\" + \"\"", Formula(doc, "Company"));
        }

        [Theory]
        [InlineData("SystemInformation")]
        [InlineData("QueryOptions")]
        [InlineData("TranslatedText")]
        public void FormulaNamingABlockOutsideATag_GetsItsTagsReplaced(string word)
        {
            // Puts a block's name in plain text inside the formula, to check that it is not taken
            // for a tag and that the real tokens are still replaced.
            ReportDocument doc = LegacyJob(null, false, null, 0, report: Changed("Report.xml", "\"Company: \"", "\"" + word + ": \""));

            Assert.Equal("\"" + word + ": \" + \"Acme Ltd\" + \", \" + \"1 High StSpringfield\" + \"\" + \"\"", Formula(doc, "Company"));
        }

        [Fact]
        public void DelimQueryOption_DropsMarkerAndDelimiterOnly()
        {
            ReportDocument doc = LegacyJob(null);

            // "$delim$,C001,C002" and "$delim$;  A ; B ": the eight characters go, the rest is kept as is.
            Assert.Equal("\"C001,C002\" + \"/\" + \"  A ; B \" + \"/\" + \"C001,C002\"", Formula(doc, "Customers"));
            Assert.Equal("C001,C002", Text(doc, "Customers1").Text);
        }

        [Fact]
        public void UserDefinedPrompt_TakesThePlaceOfTheTranslation()
        {
            // The prompt is static, so this value holds for every report built until the finally
            // block below clears it.
            SRS_COMPRF.AP.UserDefinedPrompts.Field1 = "Supplier class";
            try
            {
                var french = new French();
                ReportDocument doc = LegacyJob(french);

                Assert.Equal("Supplier class", Text(doc, "APField1Label").Text);
                // With a prompt set, the label's designed text is never sent to the translator.
                Assert.DoesNotContain("Supplier field", french.Asked);
                // An empty prompt leaves the text to the translator.
                Assert.Equal("Champ client", Text(doc, "ARField1Label").Text);
            }
            finally
            {
                SRS_COMPRF.AP.UserDefinedPrompts.Field1 = string.Empty;
            }
        }

        [Fact]
        public void Theme_StylesTheSectionsItNames()
        {
            var theme = new XmlDocument();
            theme.Load(DataFile("Theme.xml"));
            ReportDocument doc = LegacyJob(null, false, theme, 0);
            // With the cover gone, the indexes are 0 report header, 1 page header, 2 detail, 3
            // report footer, 4 page footer.
            Section[] sections = doc.ReportDefinition.Sections.ToArray();

            // Sections are counted per kind after the cover went, so the header left is ReportHeader1.
            Assert.Equal(Color.Red.ToArgb(), sections[0].SectionFormat.BackgroundColor.ToArgb());
            Assert.Equal(Color.White.ToArgb(), sections[1].SectionFormat.BackgroundColor.ToArgb());

            // Page header: text objects, the replaced fields among them, take font and colours; Fuzzy* is left.
            foreach (string name in new[] { "CompanyName1", "PrintedBy" })
            {
                TextObject text = Text(doc, name);
                Assert.Equal(new object[] { 9f, FontStyle.Bold, Color.Red.ToArgb(), Color.White.ToArgb() },
                    new object[] { text.Font.Size, text.Font.Style, text.Color.ToArgb(), text.Border.BackgroundColor.ToArgb() });
            }
            Assert.Null(Text(doc, "FuzzyNote").Font);
            Assert.Equal(Color.Gray.ToArgb(), Text(doc, "FuzzyNote").Color.ToArgb());
            // The header line takes lime colour, thickness 20 and a double style, and stays
            // visible.
            var headerLine = (LineObject)doc.ReportDefinition.ReportObjects["HeaderLine"];
            Assert.Equal(new object[] { Color.Lime.ToArgb(), 20, LineStyle.DoubleLine, false },
                new object[] { headerLine.LineColor.ToArgb(), headerLine.LineThickness, headerLine.LineStyle, headerLine.ObjectFormat.EnableSuppress });

            // Detail: field objects take font and colours; line style 0 hides the line.
            var code = (FieldObject)doc.ReportDefinition.ReportObjects["StockCode1"];
            Assert.Equal(new object[] { 7f, FontStyle.Italic, Color.Blue.ToArgb(), Color.Yellow.ToArgb() },
                new object[] { code.Font.Size, code.Font.Style, code.Color.ToArgb(), code.Border.BackgroundColor.ToArgb() });
            Assert.True(doc.ReportDefinition.ReportObjects["DetailLine"].ObjectFormat.EnableSuppress);

            // The page footer has no entry in the theme.
            Assert.Null(Text(doc, "FooterText").Font);
            // With no theme entry, the footer's text font and the section background stay unset.
            Assert.Equal(Color.Empty, sections[4].SectionFormat.BackgroundColor);
        }
    }
}
