using System;
using System.IO;
using System.Text;
using System.Security;
using System.Collections.Generic;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.ClientDoc;

namespace ZENVIVIK
{
    /// <summary>
    /// SRS_Serialize_Table_Links_To_XML: Method to seriliaze table links from a report to an XML formated string result. (Both "main" and "subreport")
    /// </summary>
    public class SRS_Serialize_Table_Links_To_XML
    {
        /// <summary>
        /// ReportDocument Object <see cref="ReportDocument"/>. Used to gain a reference to the report by passing it in, or by created the report *object* by passing in the file path of the rpt to open.
        /// </summary>
        private ReportDocument _ReportDocument { get; set; }

        /// <summary>
        /// ISRCReportClientDocument Object <see cref="ISCDReportClientDocument"/>. Used to get a reference to the report client document object to have access to more data objects.
        /// </summary>
        private ISCDReportClientDocument RCD { get; set; }
        /// <summary>
        /// A directory (full path) where the report and subreports reside. Needed when we want to use [suberport].txt files to replace table aliases to "egg shell" unique table names.
        /// </summary>
        public string ReportDirectory { get; set; }

        private Dictionary<string, string> NewTableAliases = new Dictionary<string, string>();

        public SRS_Serialize_Table_Links_To_XML(ReportDocument RD)
        {
            this._ReportDocument = RD;
            // Both constructors take RCD from the report document, and all main-report link reads
            // go through it.
            this.RCD = _ReportDocument.ReportClientDocument;
        }
        public SRS_Serialize_Table_Links_To_XML(string RDFilePath)
        {
            this._ReportDocument = new ReportDocument();
            // Loads the rpt from disk; this instance owns the document it creates.
            this._ReportDocument.Load(RDFilePath);
            this.RCD = _ReportDocument.ReportClientDocument;
        }
        /// <summary>
        /// SerializeTableLinksToXML: Begins processing and serializing the table links to an XML formated string result.
        /// </summary>
        /// <returns>string</returns>
        public string SerializeTableLinksToXML()
        {
            // The main report block is left out when it has no links, but SubReports is always
            // written, even empty. The attribute is "true" whatever the content.
            return "<TableJoins HasTableLinks='true'>" + GenerateTableLinksForMainReport() + GenerateTableLinksForSubReports() + "</TableJoins>";
        }
        /// <summary>
        /// GenerateTableLinksForMainReport: Processes and returns surfaced table links on the main report.
        /// </summary>
        /// <returns>string</returns>
        private string GenerateTableLinksForMainReport()
        {
            try
            {
                StringBuilder sXML = new StringBuilder();

                if (RCD.Database.TableLinks.Count > 0)
                {
                    // Looked up by the report title plus ".txt" in ReportDirectory, so
                    // ReportDirectory needs a trailing separator. The file is only read when the
                    // report has at least one link.
                    LoadNewTableAliasList(ReportDirectory + RCD.SummaryInfo.Title + ".txt");

                    sXML.Append("<MainReport>");
                    sXML.Append("<TableLinks>");
                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.TableLink oTableLink in RCD.Database.TableLinks)
                    {
                        sXML.Append("<TableLink>");

                        sXML.Append("<TargetTableAlias>" + SecurityElement.Escape(GetCorrectTableAlias(oTableLink.TargetTableAlias)) + "</TargetTableAlias>");

                        sXML.Append("<TargetFields>");

                        foreach (string sTarget in oTableLink.TargetFieldNames)
                        {
                            // Field names and aliases are XML-escaped, so names containing
                            // characters such as "<" or "&" are read back unchanged.
                            sXML.Append("<TargetField>" + SecurityElement.Escape(sTarget) + "</TargetField>");
                        }

                        sXML.Append("</TargetFields>");

                        sXML.Append("<SourceTableAlias>" + SecurityElement.Escape(GetCorrectTableAlias(oTableLink.SourceTableAlias)) + "</SourceTableAlias>");

                        sXML.Append("<SourceFields>");

                        foreach (string sSource in oTableLink.SourceFieldNames)
                        {
                            sXML.Append("<SourceField>" + SecurityElement.Escape(sSource) + "</SourceField>");
                        }

                        sXML.Append("</SourceFields>");

                        sXML.Append("<JoinType>" + oTableLink.JoinType.ToString() + "</JoinType>");

                        sXML.Append("</TableLink>");
                    }
                    sXML.Append("</TableLinks>");
                    sXML.Append("</MainReport>");
                }

                return sXML.ToString();
            }
            catch (Exception x)
            {
                throw x;
            }
        }
        /// <summary>
        /// GenerateTableLinksForSubReports: Processes and returns surfaced table links on the sub reports, if any sub reports exist.
        /// </summary>
        /// <returns>string</returns>
        private string GenerateTableLinksForSubReports()
        {
            try
            {
                StringBuilder sXML = new StringBuilder();

                // Each subreport gets a SubReport element with an empty TableLinks when it has no
                // links, unlike the main report.
                sXML.Append("<SubReports>");
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    SubreportClientDocument oSubRpt = null;

                    // The subreport client document is fetched by the name from the ReportDocument
                    // subreports list, which ties the two views of the report together.
                    oSubRpt = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);

                    CrystalDecisions.ReportAppServer.DataDefModel.Database _SubreportDatabase = oSubRpt.DatabaseController.Database;

                    // Subreports use their subreport name instead of a title for the file name.
                    // The file is loaded before any links are written so every alias in this
                    // subreport uses its mappings.
                    LoadNewTableAliasList(ReportDirectory + _ReportDocument.Subreports[i].Name + ".txt");

                    sXML.Append("<SubReport Name='" + SecurityElement.Escape(_ReportDocument.Subreports[i].Name) + "'>");
                    sXML.Append("<TableLinks>");
                    foreach (CrystalDecisions.ReportAppServer.DataDefModel.TableLink oTableLink in oSubRpt.DataDefController.Database.TableLinks)
                    {
                        sXML.Append("<TableLink>");

                        sXML.Append("<TargetTableAlias>" + SecurityElement.Escape(GetCorrectTableAlias(oTableLink.TargetTableAlias)) + "</TargetTableAlias>");

                        sXML.Append("<TargetFields>");

                        foreach (string sTarget in oTableLink.TargetFieldNames)
                        {
                            sXML.Append("<TargetField>" + SecurityElement.Escape(sTarget) + "</TargetField>");
                        }

                        sXML.Append("</TargetFields>");

                        sXML.Append("<SourceTableAlias>" + SecurityElement.Escape(GetCorrectTableAlias(oTableLink.SourceTableAlias)) + "</SourceTableAlias>");

                        sXML.Append("<SourceFields>");

                        foreach (string sSource in oTableLink.SourceFieldNames)
                        {
                            sXML.Append("<SourceField>" + SecurityElement.Escape(sSource) + "</SourceField>");
                        }

                        sXML.Append("</SourceFields>");

                        sXML.Append("<JoinType>" + oTableLink.JoinType.ToString() + "</JoinType>");

                        sXML.Append("</TableLink>");
                    }
                    sXML.Append("</TableLinks>");
                    sXML.Append("</SubReport>");
                }
                sXML.Append("</SubReports>");

                return sXML.ToString();
            }
            catch (Exception x)
            {
                throw x;
            }
        }

        /// <summary>
        /// LoadNewTableAliasList: Given a [report].txt or [subreport].txt file, load up the cache dictionary with new table names.
        /// Format: *OldTableName*:*NewTableName*
        /// </summary>
        private void LoadNewTableAliasList(string FileName)
        {
            try
            {
                // Cleared for every file so one report's renames never carry into the next. A
                // report without a file therefore keeps its original aliases.
                NewTableAliases.Clear();
                if (File.Exists(FileName))
                {
                    string Content = File.ReadAllText(FileName);

                    // Colons, commas and line breaks all split, so "A:B,C:D" on one line or on
                    // two gives A, B, C, D and entries pair up by position.
                    string[] Aliases = Content.Split(new char[] { ':', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    // Steps two at a time, taking each odd entry as the new name for the even
                    // entry before it. A trailing old name without a new one is left out. A
                    // repeated old alias makes Add throw.
                    for (int i = 0; i + 1 < Aliases.Length; i = i + 2)
                    {
                        string sOldAlias = Aliases[i];
                        string sNewAlias = Aliases[i + 1];
                        NewTableAliases.Add(sOldAlias, sNewAlias);
                    }
                }
            }
            catch(Exception x)
            {
                throw x;
            }
        }
        /// <summary>
        /// GetCorrectTableAlias: Given a table alias, return either back the alias if nothing is in the dictionary, or return the uniquely named alias.
        /// </summary>
        private string GetCorrectTableAlias(string Alias)
        {
            try
            {
                string sNewName = null;
                // A lookup finds an alias only on an exact, case-sensitive match with the key as
                // read from the file, including any spaces left in it.
                if (NewTableAliases.ContainsKey(Alias))
                {
                    NewTableAliases.TryGetValue(Alias, out sNewName);
                    return sNewName;
                }
                else
                    return Alias;
            }
            catch(Exception x)
            {
                throw x;
            }
        }
    }
}
