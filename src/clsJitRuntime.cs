using System;
using System.IO;

namespace ZENVIVIK
{
    /// <summary>
    /// Warms up the report engine on a background thread so the first real report does not pay the
    /// load cost; the loaded document is kept in RepDoc until DisposeRPT is called.
    /// </summary>
    public class clsJitRuntime
    {
        public CrystalDecisions.CrystalReports.Engine.ReportDocument RepDoc;

        // ********************************************************************
        //
        // Constructor
        //
        // ********************************************************************

        public clsJitRuntime()
        {

        }

        // ********************************************************************
        //
        // Jit the Crystal Runtime - this creates a thread that will attempt to
        // jit the Crystal Runtime - the saved product will prevent the CR
        // Runtime from creating a "hard fault" when a user creates a report
        //
        // ********************************************************************

        public void JitCRRuntimeForSRS(string Param1, string Param2)
        {
            // Jit the Crystal Runtime Dll's so the save report will not slow down
            // Create a thread to do this.  This reduces the Primary Thread
            // load
            System.Threading.Thread oNewThread = new System.Threading.Thread(NewThread);
            // Returns immediately; RepDoc stays null until the thread finishes, and any failure on
            // it is swallowed, so callers cannot tell whether warm-up succeeded.
            oNewThread.Start();
        }

        public void DisposeRPT()
        {
            // Safe to call more than once; after the first call RepDoc is null and later calls do
            // nothing.
            if (RepDoc != null)
            {
                RepDoc.Close();
                RepDoc.Dispose();
                RepDoc = null; 
            }
        }

        public void NewThread()
        {
            try
            {
                // Load the Jaba dll to ensure this process loaded in memory
                SRS_JitRuntime.GetPathToJavaEXE();

                // Copy the reports to the temp directory if they welon't already exist
                string XmlFile = Path.GetTempPath() + "SRSTemp\\tem_srs_xml_out.xml";
                string XsdFile = Path.GetTempPath() + "SRSTemp\\tem_srs_xsd_out.xsd";
                string RptFile = Path.GetTempPath() + "SRSTemp\\tem_srs.rpt";

                // Template files are written only when missing, so files already in the temp
                // folder are reused as they are, even if the embedded resources have changed.
                if (!Directory.Exists(Path.GetTempPath() + "SRSTemp"))
                {
                    Directory.CreateDirectory(Path.GetTempPath() + "SRSTemp");
                }

                if (Directory.Exists(Path.GetTempPath() + "SRSTemp"))
                {
                    if (!File.Exists(RptFile))
                    {
                        File.WriteAllBytes(RptFile, Properties.Resources.tem_srs);
                    }
                    if (!File.Exists(XmlFile))
                    {
                        File.WriteAllText(XmlFile, Properties.Resources.tem_srs_xml_out);
                    }
                    if (!File.Exists(XsdFile))
                    {
                        File.WriteAllText(XsdFile, Properties.Resources.tem_srs_xsd_out);
                    }

                    // The report must be loaded before the data source setup, which receives
                    // RepDoc by reference and may replace it.
                    DisposeRPT();
                    this.RepDoc = new CrystalDecisions.CrystalReports.Engine.ReportDocument();
                    this.RepDoc.Load(RptFile);

                    SRS_XML_DSSetup oDS = new SRS_XML_DSSetup(XmlFile, XsdFile, ref this.RepDoc);
                    oDS.SetupReportXmlAndWebServiceDataSource();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
