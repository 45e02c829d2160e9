/*
 * Loads one report XML file into three string dictionaries (system information, query options and
 * translated text) and then pushes those values into a Crystal Reports document through its RAS
 * client document. SetupSystemInformation drives the work: it optionally removes a report section,
 * parses the XML with a forward-only reader, visits every report object by kind, then handles
 * formula fields, subreports, theme, translation and paper size in that order. The chart-title
 * helpers edit a deep clone of a chart and hand the original and the clone to a RAS controller, so
 * the change is applied as a modification of that object.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Xml;

using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ClientDoc;
using Database = CrystalDecisions.ReportAppServer.DataDefModel.Database;
using ReportObject = CrystalDecisions.ReportAppServer.ReportDefModel.ReportObject;
using ChartObject = CrystalDecisions.ReportAppServer.ReportDefModel.ChartObject;

using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;

using sysproreportingservices;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        /// <summary>
        /// Name of the XML file's first element, captured by SetupSystemInformation; it stays empty
        /// until that method runs.
        /// </summary>
        private string XmlRootNode = string.Empty;
        /// <summary>
        /// Keys are child element names from the XML blocks; the first occurrence of a name wins,
        /// because a duplicate Add throws and the exception is swallowed.
        /// </summary>
        public Dictionary<string, string> SystemInformation;
        public Dictionary<string, string> QueryOptions;
        public Dictionary<string, string> TranslatedText;

        /// <summary>
        /// Both are set at the start of SetupSystemInformation; TranslateChartTitle reads RCD, so
        /// it works only after that method has run.
        /// </summary>
        private ReportDocument _ReportDocument;
        private ISCDReportClientDocument RCD;

        private string _strGetUserDefined = String.Empty;

        private bool hasUserDefined = false;

        /// <summary>
        /// The four fields below are fixed by the constructor; PaperSize 1 selects Letter and 2
        /// selects A4, and any other value leaves the report's own size.
        /// </summary>
        private sysproreportingservices.sysproreportingservices CCIObject;
        private bool ShowCoverSheet;
        private XmlDocument XmlThemeFile;
        private int PaperSize;

        #region " Constructors "
        /// <summary>
        /// SystemInformation object
        /// </summary>
        public SystemInfoQueryOptions(sysproreportingservices.sysproreportingservices _CCIObject, bool _ShowCoverSheet, XmlDocument _XmlThemeFile, int _PaperSize)
        {
            // The dictionaries start empty so parsing can Add to them; the SystemInformation block
            // is read only while its dictionary is still empty.
            SystemInformation = new Dictionary<string, string>();
            QueryOptions = new Dictionary<string, string>();
            TranslatedText = new Dictionary<string, string>();

            CCIObject = _CCIObject;
            ShowCoverSheet = _ShowCoverSheet;
            XmlThemeFile = _XmlThemeFile;
            PaperSize = _PaperSize;
        }
        #endregion

        #region " Properties "
        #endregion

        #region " Methods "
        #region " SetupSystemInformation "
        /// <summary>
        /// Order matters: the dictionaries are filled from the XML before any report object is
        /// visited, so each Setup and translation step sees the parsed values.
        /// </summary>
        internal void SetupSystemInformation(string XMLFilename, ReportDocument _reportDocument)
        {
            ReportObject rasReportObject;
            ReportObjectController rasReportObjectController;

            try
            {
                _ReportDocument = _reportDocument;
                RCD = _ReportDocument.ReportClientDocument;

                try
                {
                    // A failed removal is retried once; if the retry also fails, the error is
                    // swallowed and processing continues with the section still in place.
                    if (!ShowCoverSheet)
                        RemoveReportSection();
                }
                catch (System.Exception)
                {
                    //Try again
                    try { RemoveReportSection(); }
                    catch (System.Exception)
                    {
                    }
                }

                string strNodeName = String.Empty;

                using (XmlReader reader = XmlReader.Create(XMLFilename))
                {
                    // MoveToContent skips the declaration, comments and whitespace, so the root
                    // element's name is recorded.
                    if (reader.MoveToContent() == XmlNodeType.Element)
                    {
                        XmlRootNode = reader.Name;
                    }

                    while (reader.Read())
                    {
                        // The Count check means a later SystemInformation block is ignored once
                        // one has produced entries; a self-closing block is skipped by the
                        // IsEmptyElement test.
                        if ((SystemInformation.Count == 0) && (reader.Name == "SystemInformation") && !reader.IsEmptyElement)
                        {
                            while (reader.Read())
                            {
                                // Reaching the block's own end tag ends this inner loop.
                                if (reader.Name == "SystemInformation" && !reader.IsStartElement())
                                    break;

                                // Text and whitespace nodes have an empty Name, so only element
                                // and end-tag nodes get through; a child's end tag then fails
                                // IsStartElement and adds nothing.
                                if (!string.IsNullOrEmpty(reader.Name))
                                {
                                    strNodeName = reader.Name;
                                    if (reader.IsEmptyElement)
                                    {
                                        // A self-closing child such as <A/> is stored as an empty
                                        // string.
                                        try { SystemInformation.Add(strNodeName, ""); }
                                        catch (System.Exception) { }
                                    }
                                    else
                                    {
                                        if (reader.IsStartElement())
                                        {
                                            // Steps onto the child's text; for <A></A> the reader
                                            // lands on the end tag, whose Value is empty, so "" is
                                            // stored, and a child that holds elements also gets ""
                                            // while its inner elements become keys of their own.
                                            reader.Read();
                                            try
                                            {
                                                // Line feeds are removed rather than replaced, so
                                                // "Line1\nLine2" is stored as "Line1Line2".
                                                if (reader.Value.Contains("\n"))
                                                {
                                                    SystemInformation.Add(strNodeName, reader.Value.Replace("\n", ""));
                                                }
                                                else
                                                {
                                                    SystemInformation.Add(strNodeName, reader.Value);
                                                }
                                            }
                                            catch (System.Exception) { }
                                        }
                                    }
                                }
                            }
                        }

                        // After this block the outer loop breaks, so a SystemInformation block
                        // that comes after QueryOptions in the file is never read.
                        if (reader.Name == "QueryOptions")
                        {
                            // A self-closing block has no end tag for the loop below to stop at.
                            if (reader.IsEmptyElement)
                                break;
                            while (reader.Read())
                            {
                                if (reader.Name == "QueryOptions" && !reader.IsStartElement())
                                    break;

                                if (!string.IsNullOrEmpty(reader.Name))
                                {
                                    strNodeName = reader.Name;
                                    if (reader.IsEmptyElement)
                                    {
                                        try { QueryOptions.Add(strNodeName, ""); }
                                        catch (System.Exception) { }
                                    }
                                    else
                                    {
                                        if (reader.IsStartElement())
                                        {
                                            reader.Read();
                                            try
                                            {
                                                // "$delim$" is 7 characters, and Substring(8) drops
                                                // it plus one more character, so "$delim$,A,B"
                                                // becomes "A,B"; a bare "$delim$" makes Substring
                                                // throw, the catch swallows it and no key is added.
                                                if (reader.Value.StartsWith("$delim$"))
                                                {
                                                    QueryOptions.Add(strNodeName, reader.Value.Substring(8));
                                                }
                                                else
                                                {
                                                    // Only leading whitespace is trimmed; trailing
                                                    // whitespace and line feeds are kept.
                                                    QueryOptions.Add(strNodeName, reader.Value.TrimStart());
                                                }
                                            }
                                            catch (System.Exception) { }

                                        }
                                    }
                                }
                            }
                            // The scan stops at the end of the first QueryOptions block; with no
                            // such block the loop reads to the end of the file and the
                            // TranslatedText search below finds nothing.
                            break;
                        }
                    }

                    // The search runs forward from the current reader position, so TranslatedText
                    // is found only if it follows QueryOptions in the file.
                    if (reader.ReadToFollowing("TranslatedText"))
                    {
                        if (reader.Name == "TranslatedText" && !reader.IsEmptyElement)
                        {
                            while (reader.Read())
                            {
                                if (reader.Name == "TranslatedText" && !reader.IsStartElement())
                                    break;

                                if (!string.IsNullOrEmpty(reader.Name))
                                {
                                    strNodeName = reader.Name;
                                    if (reader.IsEmptyElement)
                                    {
                                        try { TranslatedText.Add(strNodeName, ""); }
                                        catch (System.Exception) { }
                                    }
                                    else
                                    {
                                        if (reader.IsStartElement())
                                        {
                                            reader.Read();
                                            try
                                            {
                                                // Translated values are left-trimmed only; unlike
                                                // system information, their line feeds are kept.
                                                TranslatedText.Add(strNodeName, reader.Value.TrimStart());
                                            }
                                            catch (System.Exception) { }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    reader.Close();
                }

                // The report-definition controller of the RAS document lists every report object
                // in the main report.
                rasReportObjectController = ((ISCRReportDefController2)RCD.ReportDefController).ReportObjectController;

                foreach (object reportObject in ((ISCRReportObjectController)rasReportObjectController).GetAllReportObjects())
                {
                    rasReportObject = (ReportObject)reportObject;

                    // Conditional formulas are set up for every object, whatever its kind, before
                    // the kind-specific step.
                    SetupConditionalFormulas(rasReportObject);

                    switch (rasReportObject.Kind)
                    {
                        case CrReportObjectKindEnum.crReportObjectKindField:
                            SetupFieldObject(rasReportObject);
                            break;
                        case CrReportObjectKindEnum.crReportObjectKindText:
                            SetupTextObject(rasReportObject);
                            break;
                        case CrReportObjectKindEnum.crReportObjectKindChart:
                            TranslateChartTitle(rasReportObject);
                            break;
                        // Cross-tabs, like any kind not listed, get only the conditional-formula
                        // step.
                        case CrReportObjectKindEnum.crReportObjectKindCrossTab:
                            break;
                    }
                }

                // Formula fields and subreports are handled only after all main-report objects
                // have been visited.
                SetupFormulaFields();

                #region " Process Subreports "
                SetupSubreportSystemInfo();
                #endregion

                #region " Theme "
                // The theme step runs only when a theme document was given to the constructor.
                if (XmlThemeFile != null)
                    ShowThemeOnReport();
                #endregion

                #region " Translation "
                // Translation runs after every setup step, so text set up by those steps is also
                // translated.
                ApplyTranslation(_ReportDocument);
                #endregion

                #region " Papersize "
                // Only 1 (Letter) and 2 (A4) change the paper size; any other value keeps what the
                // report already has.
                switch (PaperSize)
                {
                    case 1:
                        _ReportDocument.PrintOptions.PaperSize = CrystalDecisions.Shared.PaperSize.PaperLetter;
                        break;
                    case 2:
                        _ReportDocument.PrintOptions.PaperSize = CrystalDecisions.Shared.PaperSize.PaperA4;
                        break;
                }
                #endregion
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region " TranslateChartTitle "
        /// <summary>
        /// Translates the title texts of a main-report chart by editing a deep clone and then
        /// passing the original and the clone to ModifyChartObject on the report-definition
        /// controller.
        /// </summary>
        private void TranslateChartTitle(ReportObject rasReportObject)
        {
            try
            {
                ChartObject chartObject = (ChartObject)rasReportObject;
                // Clone(true) makes a deep copy, so the text options can be changed on the copy
                // while the original still identifies the chart to modify.
                ChartObject clonedChartObject = (ChartObject)chartObject.Clone(true);

                //Get Chart Title
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.Title))
                {
                    // An empty title is skipped, so getTranslation is never called for it and it
                    // stays empty; the source text is read from the original, which equals the
                    // clone's value at this point.
                    clonedChartObject.ChartStyle.TextOptions.Title = getTranslation(chartObject.ChartStyle.TextOptions.Title, false);
                }

                //Get GroupTitle
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.GroupTitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.GroupTitle = getTranslation(chartObject.ChartStyle.TextOptions.GroupTitle, false);
                }

                //Get DataTitle
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.DataTitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.DataTitle = getTranslation(chartObject.ChartStyle.TextOptions.DataTitle, false);
                }

                //Get Footnote
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.Footnote))
                {
                    clonedChartObject.ChartStyle.TextOptions.Footnote = getTranslation(chartObject.ChartStyle.TextOptions.Footnote, false);
                }

                //Get Series Title
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.SeriesTitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.SeriesTitle = getTranslation(chartObject.ChartStyle.TextOptions.SeriesTitle, false);
                }

                //Get Subtitle
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.Subtitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.Subtitle = getTranslation(chartObject.ChartStyle.TextOptions.Subtitle, false);
                }

                ((ISCRReportDefController2)RCD.ReportDefController).ModifyChartObject(chartObject, clonedChartObject);
            }
            catch (System.Exception) { throw; }
        }
        #endregion

        #region " TranslateSubreportChartTitle "
        /// <summary>
        /// Does the same as TranslateChartTitle for a chart inside a subreport, but applies the
        /// change through the object controller passed in rather than through RCD.
        /// </summary>
        private void TranslateSubreportChartTitle(ReportObject rasReportObject, ReportObjectController rasObjectController)
        {
            try
            {
                ChartObject chartObject = (ChartObject)rasReportObject;
                // As above, the deep clone takes the edits and the original marks which chart
                // Modify replaces.
                ChartObject clonedChartObject = (ChartObject)chartObject.Clone(true);


                //Get Chart Title
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.Title))
                {
                    // Each of the six text options is translated only when non-empty, so blank
                    // chart texts stay blank.
                    clonedChartObject.ChartStyle.TextOptions.Title = getTranslation(chartObject.ChartStyle.TextOptions.Title, false);
                }

                //Get GroupTitle
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.GroupTitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.GroupTitle = getTranslation(chartObject.ChartStyle.TextOptions.GroupTitle, false);
                }

                //Get DataTitle
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.DataTitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.DataTitle = getTranslation(chartObject.ChartStyle.TextOptions.DataTitle, false);
                }

                //Get Footnote
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.Footnote))
                {
                    clonedChartObject.ChartStyle.TextOptions.Footnote = getTranslation(chartObject.ChartStyle.TextOptions.Footnote, false);
                }

                //Get Series Title
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.SeriesTitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.SeriesTitle = getTranslation(chartObject.ChartStyle.TextOptions.SeriesTitle, false);
                }

                //Get Subtitle
                if (!string.IsNullOrEmpty(clonedChartObject.ChartStyle.TextOptions.Subtitle))
                {
                    clonedChartObject.ChartStyle.TextOptions.Subtitle = getTranslation(chartObject.ChartStyle.TextOptions.Subtitle, false);
                }

                ((ISCRReportObjectController)rasObjectController).Modify(chartObject, clonedChartObject);
            }
            catch (System.Exception) { throw; }

        }
        #endregion
        #endregion
    }
}
