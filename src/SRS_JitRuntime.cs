/*
 * Loads a template report on a worker thread and keeps it in one static ReportDocument. Jit first
 * checks the Java runtime registry and the Crystal config file, then writes the template report,
 * XML data and schema from resources into an SRSTemp folder under the temp path when they are
 * missing, loads the report and hands it to SRS_XML_DSSetup to set its XML data source.
 * JitRASServer instead stores a server string and opens the template through the client document
 * on that report application server. Both thread methods call Dispose before replacing the shared
 * document, and both catch and ignore every error.
 */
using System;
using System.Threading;
using System.IO;
using ZENVIVIK.Properties;
using Microsoft.Win32;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using System.Windows.Forms;
using System.Diagnostics;
using System.Xml;

namespace ZENVIVIK
{
    public class SRS_JitRuntime
    {
        /// <summary>
        /// Passed unchanged as the options argument of the client document's Open call in
        /// NewThreadForServer.
        /// </summary>
        private const int ReportOpenOption = 4194304;

        /// <summary>
        /// The single document shared by both thread methods and Dispose, so loading a new one
        /// releases the previous one.
        /// </summary>
        static ReportDocument RepDoc;
        /// <summary>
        /// Stored statically because the ThreadStart delegate takes no arguments; the worker thread
        /// reads it when it runs.
        /// </summary>
        static string RASServer { get; set; }
        public static void Jit()
        {
            // The thread is not joined, so Jit returns before any loading happens.
            Thread MyThread = new Thread(new ThreadStart(NewThread));
            MyThread.Start();
        }

        private static void NewThread()
        {
            try
            {
                // GetPathToJavaEXE handles its own exceptions, so loading continues whatever the
                // Java check finds.
                GetPathToJavaEXE();

                // GetTempPath ends with a directory separator, so these paths fall inside the
                // SRSTemp folder under the temp directory.
                string ReportXML = Path.GetTempPath() + @"SRSTemp\tem_srs_xml_out.xml";
                string ReportXSD = Path.GetTempPath() + @"SRSTemp\tem_srs_xsd_out.xsd";
                string TemplateReportPath = Path.GetTempPath() + @"SRSTemp\tem_srs.rpt";

                if (!Directory.Exists(Path.GetTempPath() + "SRSTemp"))
                {
                    Directory.CreateDirectory(Path.GetTempPath() + "SRSTemp");
                }

                if (Directory.Exists(Path.GetTempPath() + "SRSTemp"))
                {
                    // Each file is written only when absent, so a file left from an earlier run is
                    // reused as it is.
                    if (!File.Exists(TemplateReportPath))
                    {
                        File.WriteAllBytes(TemplateReportPath, Properties.Resources.tem_srs);
                    }

                    if (!File.Exists(ReportXML))
                    {
                        File.WriteAllText(ReportXML, Properties.Resources.tem_srs_xml_out);
                    }

                    if (!File.Exists(ReportXSD))
                    {
                        File.WriteAllText(ReportXSD, Properties.Resources.tem_srs_xsd_out);
                    }

                    Dispose();
                    RepDoc = new ReportDocument();

                    RepDoc.Load(TemplateReportPath);

                    // RepDoc is passed by reference, so the setup class is able to reassign the
                    // static field.
                    SRS_XML_DSSetup srs_XML_DSSetup = new SRS_XML_DSSetup(ReportXML, ReportXSD, ref RepDoc);
                    srs_XML_DSSetup.SetupReportXmlAndWebServiceDataSource();
                }
            }
            catch (Exception Except)
            {
            }
        }

        /// <summary>
        /// Does nothing when no document is held; it then sets RepDoc to null, so a second call has
        /// no effect.
        /// </summary>
        public static void Dispose()
        {
            if (RepDoc != null)
            {
                RepDoc.Close();
                RepDoc.Dispose();
                RepDoc = null;
            }
        }

        public static void JitRASServer(string ServerAndPortNumber)
        {
            try
            {
                RASServer = ServerAndPortNumber;
                Thread MyThread = new Thread(new ThreadStart(NewThreadForServer));
                MyThread.Start();
            }
            catch (Exception Ex)
            {
            }
        }

        private static void NewThreadForServer()
        {
            try
            {
                string TemplateReportPath = Path.GetTempPath() + @"SRSTemp\tem_srs.rpt";

                if (!Directory.Exists(Path.GetTempPath() + "SRSTemp"))
                {
                    Directory.CreateDirectory(Path.GetTempPath() + "SRSTemp");
                }

                if (Directory.Exists(Path.GetTempPath() + "SRSTemp"))
                {
                    if (!File.Exists(TemplateReportPath))
                    {
                        File.WriteAllBytes(TemplateReportPath, Properties.Resources.tem_srs);
                    }

                    // Releases the previous shared document before replacing it.
                    Dispose();
                    RepDoc = new ReportDocument();

                    // Open takes the document name as a ref object, hence the object local.
                    object docName = TemplateReportPath;
                    ISCDReportClientDocument RCD = RepDoc.ReportClientDocument;
                    // The server must be set on the client document before Open so the report is
                    // opened on that server.
                    RCD.ReportAppServer = RASServer;
                    RCD.Open(ref docName, ReportOpenOption);
                }
            }
            catch (Exception Exp)
            {
            }
        }

        /// <summary>
        /// Gets the config file path from GetCommonDir and acts only when the file exists, has a
        /// JavaDir element whose text differs from the Java bin folder that was found, and that
        /// configured folder has no Java.exe. It then asks the user and, on Yes, starts
        /// SRSRuntimeFix.exe from the application folder; it never writes the XML itself.
        /// </summary>
        private static void SetJavaVariableInConfigFile(string SRS_JAVA_HOME)
        {
            try
            {
                String strCommonDirPath = GetCommonDir();
                if (File.Exists(strCommonDirPath))
                {
                    XmlDocument docCrConfigFile = new XmlDocument();

                    docCrConfigFile.Load(strCommonDirPath);

                    if (docCrConfigFile.DocumentElement.SelectSingleNode("//JavaDir") != null)
                    {
                        if (docCrConfigFile.DocumentElement.SelectSingleNode("//JavaDir").InnerText != SRS_JAVA_HOME)
                        {
                            if (!File.Exists(docCrConfigFile.DocumentElement.SelectSingleNode("//JavaDir").InnerText + @"\Java.exe"))
                            {
                                DialogResult drRepairCRConf = MessageBox.Show("SRS has detected that your CRConfig file needs to be repaired before proceeding to process reports. \nProceed to repair CRConfig.xml file?", "SRS Runtime Check", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);

                                if (drRepairCRConf == DialogResult.Yes)
                                {
                                    Process.Start(Application.StartupPath + @"\SRSRuntimeFix.exe");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Reads the first registry key, or the second one if that is absent, and checks each
        /// version subkey's JavaHome plus \bin for java.exe. The first folder that has it goes to
        /// SetJavaVariableInConfigFile and ends the search. The exception thrown when neither key
        /// exists is caught by this method's own handler, so callers receive no error.
        /// </summary>
        public static void GetPathToJavaEXE()
        {
            try
            {
                RegistryKey oKeyEnvironment = null;
                string sJavaHome = null;

                using (oKeyEnvironment = Registry.LocalMachine.OpenSubKey("Software\\JavaSoft\\Java Runtime Environment"))
                {
                    if (oKeyEnvironment == null)
                    {
                        oKeyEnvironment = Registry.LocalMachine.OpenSubKey("Software\\JavaSoft\\Prefs");
                    }

                    if (oKeyEnvironment != null)
                    {
                        string[] oVersions = oKeyEnvironment.GetSubKeyNames();
                        RegistryKey oKeyVersion = null;

                        foreach (string oVersion in oVersions)
                        {
                            using (oKeyVersion = oKeyEnvironment.OpenSubKey(oVersion))
                            {
                                //If we find it in the registry, we can stop
                                sJavaHome = oKeyVersion.GetValue("JavaHome").ToString();
                                if (sJavaHome != null)
                                {
                                    sJavaHome = sJavaHome + @"\bin";
                                    if (File.Exists(sJavaHome + @"\java.exe"))
                                    {
                                        SetJavaVariableInConfigFile(sJavaHome);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new InvalidProgramException("The Java Runtime for SYSPRO Reporting Services has not been installed. Please ensure SYSPRO Reporting Services has been installed.");
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Takes the CommonFiles value, its name matched case-insensitively, and rebuilds that path
        /// segment by segment, adding a backslash after each one. It stops at the first segment
        /// that matches the folder name in the comparison below, case-insensitively, and appends
        /// common\4.0\java\CrConfig.xml. When no segment matches, the result is the whole rebuilt
        /// path; when the key or folder is missing, or an error occurs, it is an empty string.
        /// </summary>
        private static string GetCommonDir()
        {
            try
            {
                string sCommonFilesPath = string.Empty;
                string sCommonDirPath = string.Empty;

                RegistryKey oKeyEnvironment;
                using (oKeyEnvironment = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Business Objects\Suite 12.0\Crystal Reports"))
                {
                    if (oKeyEnvironment != null)
                    {
                        string[] oValueNames = new string[oKeyEnvironment.ValueCount];
                        oValueNames = oKeyEnvironment.GetValueNames();

                        foreach (string sValue in oValueNames)
                        {
                            if (sValue.ToLower() == "commonfiles")
                            {
                                sCommonFilesPath = oKeyEnvironment.GetValue(sValue).ToString();
                                break;
                            }
                        }
                    }
                }
                if (Directory.Exists(sCommonFilesPath))
                {
                    string[] sArrPath = sCommonFilesPath.Split(new char[] { '\\' });

                    foreach (string sPath in sArrPath)
                    {
                        sCommonDirPath += sPath + @"\";
                        if (sPath.ToLower() == "business objects")
                        {
                            sCommonDirPath += "common"
                            + @"\" + "4.0"
                            + @"\" + "java"
                            + @"\" + "CrConfig.xml";
                            break;
                        }
                    }
                }

                return sCommonDirPath;
            }
            catch (Exception)
            {
                return "";
            }
        }



    }
}
