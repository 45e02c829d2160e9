using System;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using ZENVIVIK.DataModels;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.IO;

namespace ZENVIVIK
{
    /// <summary>
    /// Sends document-print requests to the reporting REST service and returns its output, or the
    /// path of an error file on failure.
    /// </summary>
    public class SRSDocumentPrinting : UserControl
    {
        private System.ComponentModel.IContainer components = null;

        #region Properties

        private bool ConnectedToService 
        { 
            get; 
            set; 
        }
        
        private string RESTAddress 
        { 
            get; 
            set; 
        }

        #endregion Properties

        #region Constructor

        public SRSDocumentPrinting()
        {
            InitializeComponent();
        }

        #endregion Constructor

        /// <summary>
        /// Processes Document Printing from the BELMEVEL Reporting Service
        /// </summary>
        /// <param name="Function"></param>
        /// <param name="XmlIn"></param>
        /// <returns></returns>
        public string ProcessReport(string Function, string XmlIn)
        {
            // An empty string is returned when the input XML file does not exist; nothing is sent
            // in that case.
            string Result = string.Empty;

            try
            {
                if (File.Exists(XmlIn))
                {
                    XmlDocument oXml = new XmlDocument();
                    oXml.Load(XmlIn);

                    // Get the SRS Service Url
                    string SRSServiceUrl = oXml.SelectSingleNode("//SRSServiceAddress").InnerText;

                    // Sets RESTAddress and ConnectedToService as side effects; the returned
                    // version text is not used.
                    GetSRSServiceVersion(SRSServiceUrl);

                    if (ConnectedToService)
                    {
                        // The whole request document goes URL-encoded into the query string, so its
                        // size is bounded by URL length limits. Since RESTAddress is extended here,
                        // each call must first reset it through GetSRSServiceVersion.
                        RESTAddress = RESTAddress + Function + "?XmlIn=" + WebUtility.UrlEncode(oXml.OuterXml);

                        using (WebClient client = new WebClient())
                        {
                            client.Credentials = CredentialCache.DefaultCredentials;

                            using (Stream stream = client.OpenRead(RESTAddress))
                            {
                                // Read timeouts are in milliseconds, so this allows 120 s per
                                // read.
                                stream.ReadTimeout = 120000;

                                using (var reader = new StreamReader(stream))
                                {
                                    return GetWCFOutputString(reader.ReadToEnd());
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new System.InvalidProgramException("Failed to connect to BELMEVEL Reporting Service");
                    }
                }
                else
                {
                    return Result;
                }
            }
            catch (Exception exCom)
            {
                // Every failure is reported through the same temp file, which is overwritten each
                // time; the caller gets the file path instead of the output.
                Result = Path.GetTempPath() + "SRS_Document_Print_Exception.xml";
                File.WriteAllText(Result, "<DocumentPrint><ERROR>" + System.Security.SecurityElement.Escape(exCom.Message) + "</ERROR></DocumentPrint>");
            }

            return Result;
        }

        /// <summary>
        /// Get the SRS Service Version
        /// </summary>
        /// <returns></returns>
        private string GetSRSServiceVersion(string BaseAddress)
        {
            // Test the connection
            try
            {
                if (!BaseAddress.EndsWith("/"))
                {
                    BaseAddress += "/";
                }
                if (!BaseAddress.ToLower().EndsWith("rest/"))
                {
                    BaseAddress += "Rest/";
                }

                RESTAddress = BaseAddress;

                BaseAddress = BaseAddress + "GetVersion";

                using (WebClient client = new WebClient())
                {
                    client.Credentials = CredentialCache.DefaultCredentials;

                    using (Stream stream = client.OpenRead(BaseAddress))
                    {
                        stream.ReadTimeout = 60000;

                        using (var reader = new StreamReader(stream))
                        {
                            // ConnectedToService is set on success and reset by a failed probe.
                            ConnectedToService = true;
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Callers must check ConnectedToService instead of this result to detect a
                // failure.
                ConnectedToService = false;
                return null;
            }

        }

        /// <summary>
        /// Strip non-used text from the WCF output string
        /// </summary>
        /// <param name="OutputString"></param>
        /// <returns></returns>
        private string GetWCFOutputString(string OutputString)
        {
            try
            {
                // Strip from start
                OutputString = OutputString.Substring(OutputString.IndexOf(">") + 1);

                // Strip from end
                OutputString = OutputString.Replace("</string>", "");

                // Restore "<", ">" and "&"; "&" last, so that an entity of the output itself,
                // wrapped as "&amp;lt;", comes back as "&lt;".
                OutputString = OutputString.Replace("&lt;", "<");
                OutputString = OutputString.Replace("&gt;", ">");
                OutputString = OutputString.Replace("&amp;", "&");

                return OutputString;
            }
            catch (Exception exGWOS)
            {
                throw exGWOS;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

    }
}
