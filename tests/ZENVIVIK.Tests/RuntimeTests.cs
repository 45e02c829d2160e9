/*
 * Checks the Crystal runtime pieces one test at a time: the runtime check, the two warm-up jobs
 * that write the report template and its XML data into SRSTemp and open it, the print paths, the
 * typed template and the debug log. Warm-up results are read back by polling, because the report
 * may not be ready when the call returns. SRS_JitRuntime keeps its report in a private static
 * field, which the tests read by reflection and clear with Dispose. Fixed temp files and static
 * flags are shared between tests, so each test resets what it changes.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Microsoft.Win32;
using Xunit;
using ZENVIVIK.Resources;

// Jobs here share static state and fixed files in the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENVIVIK.Tests
{
    public class RuntimeTests
    {
        /// <summary>
        /// The folder the warm-up jobs write into; one test deletes it and another seeds it first.
        /// </summary>
        private static readonly string SRSTemp = Path.Combine(Path.GetTempPath(), "SRSTemp");
        /// <summary>
        /// The print calls add one tab-separated line per job to this file, and the print test
        /// compares them line by line.
        /// </summary>
        private static readonly string PrintLog = Path.Combine(Path.GetTempPath(), "CrystalPrintLog.txt");
        /// <summary>
        /// Reads the resource set that ships in the same assembly as clsDebug, so expected file
        /// contents come from the same source the jobs use.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager("ZENVIVIK.Properties.Resources", typeof(clsDebug).Assembly);
        /// <summary>
        /// The template's bytes: compared with the written tem_srs.rpt, and reused as the report
        /// the print test loads.
        /// </summary>
        private static readonly byte[] Template = (byte[])Resources.GetObject("tem_srs");

        /// <summary>
        /// Polls up to 200 times with 50 ms sleeps, about ten seconds in all, for work that is
        /// finished after the call returns.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            // A last check after the loop, so a timeout fails the test instead of letting the
            // asserts run on a half-made report.
            Assert.True(done());
        }

        /// <summary>
        /// Returns the QE_ServerDescription attribute of the first table's connection through the
        /// RAS model, or null when there is no table. The loop returns on its first pass, so only
        /// that first table is read.
        /// </summary>
        private static string TableServerDescription(ReportDocument doc)
        {
            foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table table in doc.ReportClientDocument.DatabaseController.Database.Tables)
            {
                return table.ConnectionInfo.Attributes.get_StringValue("QE_ServerDescription");
            }
            return null;
        }

        [Fact]
        public void IsRuntimeInstalledNamesTheLastMissingRuntime()
        {
            string installed;
            // With the JavaSoft key present only the Crystal message comes back; once it is gone,
            // the Java message is returned in its place.
            using (CheckCRRuntime check = new CheckCRRuntime())
            {
                // Creating a key under HKLM needs administrator rights; Close only releases the
                // handle, so the key stays.
                Registry.LocalMachine.CreateSubKey(@"Software\JavaSoft\Prefs").Close();
                try
                {
                    installed = check.IsRuntimeInstalled("", "");
                }
                finally
                {
                    // Removes the whole JavaSoft tree even when the call throws, so the second
                    // call sees no Java key.
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\JavaSoft");
                }

                Assert.StartsWith("The Crystal Runtime", installed);
                Assert.StartsWith("The Java Runtime", check.IsRuntimeInstalled("", ""));
            }
        }

        [Fact]
        public void WarmUpWritesTheTemplateAndSetsItUpOnItsData()
        {
            // Starting without the folder makes the job write all three files from resources
            // instead of keeping old copies.
            if (Directory.Exists(SRSTemp))
            {
                Directory.Delete(SRSTemp, true);
            }

            clsJitRuntime jit = new clsJitRuntime();
            jit.JitCRRuntimeForSRS("", "");
            // Built by concatenation with a backslash to match the job's stored string exactly,
            // since GetTempPath already ends in a separator.
            string xml = Path.GetTempPath() + "SRSTemp\\tem_srs_xml_out.xml";
            string xsd = Path.GetTempPath() + "SRSTemp\\tem_srs_xsd_out.xsd";
            // Ready means the data table points at both written files, joined by one space: the
            // XML path, then the XSD path.
            WaitFor(() => jit.RepDoc != null && TableServerDescription(jit.RepDoc) == xml + " " + xsd);

            Assert.Equal(Template, File.ReadAllBytes(Path.Combine(SRSTemp, "tem_srs.rpt")));
            Assert.Equal(Resources.GetString("tem_srs_xml_out"), File.ReadAllText(Path.Combine(SRSTemp, "tem_srs_xml_out.xml")));
            Assert.Equal(Resources.GetString("tem_srs_xsd_out"), File.ReadAllText(Path.Combine(SRSTemp, "tem_srs_xsd_out.xsd")));
            // DisposeRPT has to release the report and set RepDoc back to null.
            jit.DisposeRPT();
            Assert.Null(jit.RepDoc);
        }

        [Fact]
        public void JitKeepsFilesAlreadyInTheTempFolder()
        {
            Directory.CreateDirectory(SRSTemp);
            string xml = Path.Combine(SRSTemp, "tem_srs_xml_out.xml");
            // Seeded content that differs from the resource, to show an existing XML file is not
            // overwritten.
            File.WriteAllText(xml, "<Template><Item><Text>Kept</Text></Item></Template>");
            // With the template gone, the job must write it again while it leaves the XML file as
            // it is.
            File.Delete(Path.Combine(SRSTemp, "tem_srs.rpt"));

            SRS_JitRuntime.Jit();
            // RepDoc is private and static, so the test reads it through reflection.
            FieldInfo repDoc = typeof(SRS_JitRuntime).GetField("RepDoc", BindingFlags.NonPublic | BindingFlags.Static);
            // Only the start of the server description is checked, which is the path of the kept
            // XML file.
            WaitFor(() => repDoc.GetValue(null) is ReportDocument doc && TableServerDescription(doc) != null
                && TableServerDescription(doc).StartsWith(Path.GetTempPath() + "SRSTemp\\tem_srs_xml_out.xml"));

            Assert.True(File.Exists(Path.Combine(SRSTemp, "tem_srs.rpt")));
            Assert.Equal("<Template><Item><Text>Kept</Text></Item></Template>", File.ReadAllText(xml));
            SRS_JitRuntime.Dispose();
            Assert.Null(repDoc.GetValue(null));
        }

        [Fact]
        public void JitRASServerOpensTheTemplateOnTheServer()
        {
            FieldInfo repDoc = typeof(SRS_JitRuntime).GetField("RepDoc", BindingFlags.NonPublic | BindingFlags.Static);
            // Clears any report left by another test, so the wait below cannot succeed on an old
            // one.
            SRS_JitRuntime.Dispose();

            SRS_JitRuntime.JitRASServer("127.0.0.1:1566");
            WaitFor(() => repDoc.GetValue(null) is ReportDocument doc && doc.FileName != null);

            ReportDocument opened = (ReportDocument)repDoc.GetValue(null);
            Assert.Equal("127.0.0.1:1566", opened.ReportClientDocument.ReportAppServer);
            Assert.Equal(Path.GetTempPath() + "SRSTemp\\tem_srs.rpt", opened.FileName);
            SRS_JitRuntime.Dispose();
        }

        [Fact]
        public void PrintCallsReachThePrinterWithTheirSettings()
        {
            string folder = Path.Combine(Path.GetTempPath(), "SRSPrint");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "sales.rpt"), Template);
            ReportDocument doc = new ReportDocument();
            doc.Load(Path.GetTempPath() + "SRSPrint\\sales.rpt");
            // Pages 2 to 3 come out as "pages=2-3" in the log.
            PrinterSettings settings = new PrinterSettings { Copies = 2, Collate = true, PrintRange = PrintRange.SomePages, FromPage = 2, ToPage = 3 };
            // Deleting the log first leaves only this test's three lines in it.
            File.Delete(PrintLog);

            new SRS_Print_Library().PrintToPDFprinter(settings, doc, doc.ReportClientDocument);
            // The same settings object is changed between calls, so the second job must read the
            // range when it is called and log "pages=all".
            settings.PrintRange = PrintRange.AllPages;
            new SRS_Print_Library().PrintToPDFprinter(settings, doc, doc.ReportClientDocument);
            using (PrintDialog dialog = new PrintDialog { PrinterSettings = settings })
            {
                // Printing through the wrapper logs an empty title, while the two direct calls log
                // the file name, "sales".
                new SRS_Crystal_Wrapper(doc, dialog).PrintSRSReport();
            }

            // No printer is set, so the log holds the settings' default printer name.
            string printer = "printer=" + settings.PrinterName;
            string file = "file=" + Path.GetTempPath() + "SRSPrint\\sales.rpt";
            Assert.Equal(new[]
            {
                string.Join("\t", printer, "copies=2", "collated=True", "pages=2-3", "title=sales", file),
                string.Join("\t", printer, "copies=2", "collated=True", "pages=all", "title=sales", file),
                string.Join("\t", printer, "copies=2", "collated=True", "pages=all", "title=", file),
            }, File.ReadAllLines(PrintLog));
            doc.Close();
        }

        [Fact]
        public void TypedTemplateLoadsItsEightSections()
        {
            // The section properties' names do not follow their kinds: TSection4 is a report
            // header and TSection3 is the page footer.
            tem_srs report = (tem_srs)new Cachedtem_srs().CreateReport();

            Assert.Equal(
                new[] { AreaSectionKind.ReportHeader, AreaSectionKind.ReportHeader, AreaSectionKind.ReportHeader, AreaSectionKind.PageHeader,
                    AreaSectionKind.PageHeader, AreaSectionKind.Detail, AreaSectionKind.ReportFooter, AreaSectionKind.PageFooter },
                new[] { report.TSection4, report.ReportHeaderSection2, report.ReportHeaderSection1, report.TSection1,
                    report.TSection2, report.DetailSection1, report.ReportFooterSection1, report.TSection3 }.Select(s => s.Kind).ToArray());
        }

        [Fact]
        public void DebugFileIsTruncatedThenAppendedOnlyWhenPrintDebugIsOn()
        {
            string file = Path.GetTempPath() + "SRS_Performance.txt";
            // "old" must be gone after CreateDebug, which shows the file was truncated.
            File.WriteAllText(file, "old");
            try
            {
                clsDebug.PrintDebug = true;
                clsDebug.CreateDebug();
                // Each WriteDebug call adds one line with its two arguments joined by a space,
                // "Step 1".
                clsDebug.WriteDebug("Step", "1");
                clsDebug.WriteDebug("Step", "2");
                clsDebug.PrintDebug = false;
                // With PrintDebug off, CreateDebug leaves the file as it is and the WriteDebug
                // after it adds nothing.
                clsDebug.CreateDebug();
                clsDebug.WriteDebug("Step", "3");
            }
            finally
            {
                // PrintDebug is static, so it is reset even when a step throws, to keep it from
                // reaching other tests.
                clsDebug.PrintDebug = false;
            }

            Assert.Equal(new[] { "Step 1", "Step 2" }, File.ReadAllLines(file));
        }
    }
}
