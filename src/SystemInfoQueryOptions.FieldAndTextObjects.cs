/*
 * Turns report objects that show system information or query option fields into plain text holding
 * the looked-up values, and rebuilds text objects with their text translated. Each method works on
 * two views of the same report: the Report Application Server definition reached through RCD,
 * where objects are removed, added or modified, and the engine ReportDocument, where the same
 * object is found again by name to read or restore font, color and alignment. Values come from the
 * SystemInformation and QueryOptions dictionaries, keyed by the part after the dot in a field's
 * data source name. The subreport pass walks each subreport's objects, runs conditional formulas
 * on each, and hands field, text and chart objects to their own handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;
using TextObject = CrystalDecisions.CrystalReports.Engine.TextObject;
using ReportObject = CrystalDecisions.ReportAppServer.ReportDefModel.ReportObject;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        /// <summary>
        /// Replaces a system information or query options field with a text object holding its value
        /// </summary>
        private void SetupFieldObject(ReportObject _rasReportObject)
        {
            try
            {
                // The controller belongs to the main report definition, so this method only
                // changes objects of the main report.
                ReportObjectController _reportObjectController = ((ISCRReportDefController2) this.RCD.ReportDefController).ReportObjectController;
                CrystalDecisions.CrystalReports.Engine.FieldObject fieldObject = null;
                string[] arrQueries = null;
                string text;
                ParagraphTextElement paragraphTextElement = null;
                // One text object is built here and filled by whichever branch below matches; it
                // takes the source field's name, position, size and format.
                CrystalDecisions.ReportAppServer.ReportDefModel.TextObject textObject = new TextObjectClass();
                Paragraph paragraph = null;
                TextObject rptTextObject = null;
                System.Drawing.Font originalFont = null;
                System.Drawing.Color color;
                CrystalDecisions.ReportAppServer.ReportDefModel.FieldObject rasFieldObject = (CrystalDecisions.ReportAppServer.ReportDefModel.FieldObject) _rasReportObject;
                // Data source names containing "{@" are formula fields in Crystal syntax, and they
                // are left in place unchanged.
                if (rasFieldObject.DataSourceName.Contains("{@"))
                {
                    return;
                }
                if (rasFieldObject.DataSourceName.Contains("SystemInformation"))
                {
                    // The data source is stripped of its first and last characters and split on
                    // '.', so a name such as "{SystemInformation.PrintDate}" gives arrQueries[1] =
                    // "PrintDate", the key looked up in SystemInformation. A name with no '.'
                    // would leave arrQueries[1] out of range.
                    arrQueries = rasFieldObject.DataSourceName.Substring(1, rasFieldObject.DataSourceName.Length - 2).Split('.');
                    // Font and color are read from the engine's copy of the field before the RAS
                    // object is removed, and are put back on the new text object at the end.
                    fieldObject = (CrystalDecisions.CrystalReports.Engine.FieldObject)_ReportDocument.ReportDefinition.ReportObjects[rasFieldObject.Name];
                    originalFont = fieldObject.Font;
                    color = fieldObject.Color;
                    _reportObjectController.Remove(rasFieldObject);
                    // The paragraphs are cleared so the text object ends up with exactly one
                    // paragraph holding the looked-up value.
                    textObject.Paragraphs.RemoveAll();
                    paragraphTextElement = new ParagraphTextElementClass();
                    // If the key is missing, TryGetValue leaves text null and the new text element
                    // gets null text.
                    SystemInformation.TryGetValue(arrQueries[1], out text);
                    paragraphTextElement.Text = text;
                    paragraph = new ParagraphClass();
                    paragraph.ParagraphElements.Add(paragraphTextElement);
                    textObject.Paragraphs.Add(paragraph);
                    // Keeping the field's name lets the engine lookup after Add find the new text
                    // object under the same name.
                    textObject.Name = rasFieldObject.Name;
                    textObject.Left = rasFieldObject.Left;
                    textObject.Width = rasFieldObject.Width;
                    textObject.Format = rasFieldObject.Format;
                    textObject.Height = rasFieldObject.Height;
                    textObject.Top = rasFieldObject.Top;
                    textObject.Format.HorizontalAlignment = CrAlignmentEnum.crAlignmentHorizontalCenter;
                    // The text object goes into the section that held the field, with 0 passed as
                    // its index there.
                    _reportObjectController.Add(textObject, RCD.ReportDefinition.FindSectionByName(rasFieldObject.SectionName), 0);
                    // The new object is found again through the engine ReportDocument, where
                    // alignment, font and color are set with engine types.
                    rptTextObject = (TextObject)_ReportDocument.ReportDefinition.ReportObjects[textObject.Name];
                    // The source field's RAS alignment is mapped one to one onto the engine
                    // Alignment values; a value not listed leaves the engine alignment unchanged.
                    switch (rasFieldObject.Format.HorizontalAlignment)
                    {
                        case CrAlignmentEnum.crAlignmentDecimal:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.Decimal;
                            break;
                        case CrAlignmentEnum.crAlignmentDefault:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.DefaultAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentHorizontalCenter:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.HorizontalCenterAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentJustified:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.Justified;
                            break;
                        case CrAlignmentEnum.crAlignmentLeft:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentRight:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.RightAlign;
                            break;
                    }
                    // ApplyFont and Color restore the look read from the field before it was
                    // removed.
                    rptTextObject.ApplyFont(originalFont);
                    rptTextObject.Color = color;
                }
                // This is checked on its own, not as an else, and repeats the steps above with
                // values taken from QueryOptions.
                if (rasFieldObject.DataSourceName.Contains("QueryOptions"))
                {
                    // Parsed as above: "{QueryOptions.Region}" gives "QueryOptions.Region" after
                    // the braces are cut, so arrQueries[1] is "Region".
                    arrQueries = rasFieldObject.DataSourceName.Substring(1, rasFieldObject.DataSourceName.Length - 2).Split('.');
                    fieldObject = (CrystalDecisions.CrystalReports.Engine.FieldObject)_ReportDocument.ReportDefinition.ReportObjects[rasFieldObject.Name];
                    originalFont = fieldObject.Font;
                    color = fieldObject.Color;
                    _reportObjectController.Remove(rasFieldObject);
                    textObject.Paragraphs.RemoveAll();
                    paragraphTextElement = new ParagraphTextElementClass();
                    QueryOptions.TryGetValue(arrQueries[1], out text);
                    paragraphTextElement.Text = text;
                    paragraph = new ParagraphClass();
                    paragraph.ParagraphElements.Add(paragraphTextElement);
                    textObject.Paragraphs.Add(paragraph);
                    textObject.Name = rasFieldObject.Name;
                    textObject.Left = rasFieldObject.Left;
                    textObject.Width = rasFieldObject.Width;
                    textObject.Format = rasFieldObject.Format;
                    textObject.Height = rasFieldObject.Height;
                    textObject.Top = rasFieldObject.Top;
                    textObject.Format.HorizontalAlignment = CrAlignmentEnum.crAlignmentHorizontalCenter;
                    _reportObjectController.Add(textObject, RCD.ReportDefinition.FindSectionByName(rasFieldObject.SectionName), 0);
                    rptTextObject = (TextObject)_ReportDocument.ReportDefinition.ReportObjects[textObject.Name];
                    switch (rasFieldObject.Format.HorizontalAlignment)
                    {
                        case CrAlignmentEnum.crAlignmentDecimal:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.Decimal;
                            break;
                        case CrAlignmentEnum.crAlignmentDefault:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.DefaultAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentHorizontalCenter:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.HorizontalCenterAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentJustified:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.Justified;
                            break;
                        case CrAlignmentEnum.crAlignmentLeft:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentRight:
                            rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.RightAlign;
                            break;
                    }
                    rptTextObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                    rptTextObject.ApplyFont(originalFont);
                    rptTextObject.Color = color;
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Translate Text Object
        /// </summary>
        private void SetupTextObject(ReportObject _rasReportObject)
        {
            try
            {
                var oFldDataSource = string.Empty;
                var oTranslatedText = string.Empty;
                // The engine view of the same object, found by the RAS object's name; its font,
                // color and format are saved here before the RAS object is replaced.
                TextObject textObject = (TextObject)_ReportDocument.ReportDefinition.ReportObjects[_rasReportObject.Name];
                string text = "";
                bool endSpace = false;
                bool startSpace = false;
                bool paragraphHasElements = false;
                System.Drawing.Font originalFont = null;
                System.Drawing.Color color;
                CrystalDecisions.ReportAppServer.ReportDefModel.TextObject newTextObject = null;
                Paragraph paragraph = null;
                ParagraphFieldElement paragraphFieldElement = null;
                ParagraphTextElement paragraphTextElement = null;
                ParagraphFieldElement newFieldElement = null;
                CrystalDecisions.ReportAppServer.ReportDefModel.TextObject rasTextObject = (CrystalDecisions.ReportAppServer.ReportDefModel.TextObject)_rasReportObject;
                originalFont = textObject.Font;
                color = textObject.Color;
                CrystalDecisions.CrystalReports.Engine.ObjectFormat objectFormat = textObject.ObjectFormat;
                // A clone of the source with its paragraphs cleared becomes the target, and
                // paragraphs are then rebuilt from the source's elements.
                newTextObject = (CrystalDecisions.ReportAppServer.ReportDefModel.TextObject)((ISCRTextObject)rasTextObject).Clone(true);
                ((ISCRTextObject)newTextObject).Paragraphs.RemoveAll();
                // Each source paragraph gives at most one new paragraph, and each element at most
                // one text element and one field element in it, in source order.
                for (int i = 0; i < ((ISCRTextObject)rasTextObject).Paragraphs.Count; i++)
                {
                    for (int j = 0; j < ((ISCRTextObject)rasTextObject).Paragraphs[i].ParagraphElements.Count; j++)
                    {
                        if (((ISCRTextObject)rasTextObject).Paragraphs[i].ParagraphElements[j].Kind == CrParagraphElementKindEnum.crParagraphElementKindText)
                        {
                            ParagraphTextElement sourceTextElement = null;
                            sourceTextElement = (ParagraphTextElement)((ISCRTextObject)rasTextObject).Paragraphs[i].ParagraphElements[j];
                            // Text elements with null text produce no text and are skipped.
                            if (((ISCRParagraphTextElement)sourceTextElement).Text != null)
                            {
                                // endSpace and startSpace record edge spaces on the source text,
                                // so they can be put back around the translated text. Both are
                                // reset after each element.
                                if (((ISCRParagraphTextElement)sourceTextElement).Text.EndsWith(" "))
                                {
                                    endSpace = true;
                                }
                                if (((ISCRParagraphTextElement)sourceTextElement).Text.StartsWith(" "))
                                {
                                    startSpace = true;
                                }
                                // A text element that is a single space is kept as it is, without
                                // translation.
                                if (((ISCRParagraphTextElement)sourceTextElement).Text == " ")
                                {
                                    oTranslatedText += ((ISCRParagraphTextElement)sourceTextElement).Text;
                                }
                                else
                                {
                                    if (endSpace)
                                    {
                                        // With a trailing space, trailing white space is trimmed
                                        // before translation and one space is put back, so "Total
                                        // " is translated as "Total" and a single " " is appended
                                        // to the result.
                                        oTranslatedText = oTranslatedText + GetTranslateText(((ISCRParagraphTextElement)sourceTextElement).Text.TrimEnd(new char[0]), _rasReportObject.Name) + " ";
                                    }
                                    else
                                    {
                                        oTranslatedText += GetTranslateText(((ISCRParagraphTextElement)sourceTextElement).Text, _rasReportObject.Name);
                                    }
                                    if (startSpace)
                                    {
                                        // oTranslatedText is empty at the start of each element,
                                        // so this puts one space before this element's translation
                                        // only.
                                        oTranslatedText = " " + oTranslatedText;
                                    }
                                }
                            }
                        }
                        if (((ISCRTextObject)rasTextObject).Paragraphs[i].ParagraphElements[j].Kind == CrParagraphElementKindEnum.crParagraphElementKindField)
                        {
                            paragraphFieldElement = null;
                            paragraphFieldElement = (ParagraphFieldElement)((ISCRTextObject)rasTextObject).Paragraphs[i].ParagraphElements[j];
                            if (((ISCRParagraphFieldElement)paragraphFieldElement).DataSource != null)
                            {
                                // SystemInformation and QueryOptions fields become their looked-up
                                // value as plain text, so no field element is kept for them.
                                if (((ISCRParagraphFieldElement)paragraphFieldElement).DataSource.ToString().Contains("SystemInformation"))
                                {
                                    // Same key parsing as in SetupFieldObject:
                                    // "{QueryOptions.Key}" gives "Key" in arrQueries[1]. A missing key
                                    // gives null text and adds nothing.
                                    string[] arrQueries = ((ISCRParagraphFieldElement)paragraphFieldElement).DataSource.Substring(1, ((ISCRParagraphFieldElement)paragraphFieldElement).DataSource.Length - 2).Split('.');
                                    SystemInformation.TryGetValue(arrQueries[1], out text);
                                    oTranslatedText += text;
                                }
                                else if (((ISCRParagraphFieldElement)paragraphFieldElement).DataSource.ToString().Contains("QueryOptions"))
                                {
                                    string[] arrQueries = ((ISCRParagraphFieldElement)paragraphFieldElement).DataSource.Substring(1, ((ISCRParagraphFieldElement)paragraphFieldElement).DataSource.Length - 2).Split('.');
                                    QueryOptions.TryGetValue(arrQueries[1], out text);
                                    oTranslatedText += text;
                                }
                                else
                                {
                                    // Any other field keeps its data source, which makes the
                                    // source field element itself be added to the new paragraph
                                    // below.
                                    oFldDataSource = ((ISCRParagraphFieldElement)paragraphFieldElement).DataSource.ToString();
                                }
                            }
                        }
                        // A fresh text element is built for each source element, text or field,
                        // holding whatever text that element produced.
                        paragraphTextElement = new ParagraphTextElementClass();
                        ((ISCRParagraphTextElement)paragraphTextElement).Text = oTranslatedText;
                        newFieldElement = new ParagraphFieldElementClass();
                        ((ISCRParagraphFieldElement)newFieldElement).DataSource = oFldDataSource;
                        // The paragraph is created on the first element of a source paragraph and
                        // set back to null after that paragraph is finished.
                        if (paragraph == null)
                        {
                            paragraph = new ParagraphClass();
                        }
                        // Elements that give empty text and no kept field add nothing. paragraphHasElements
                        // records whether the paragraph got any element, so empty paragraphs are
                        // not added.
                        if (oTranslatedText != "")
                        {
                            paragraph.ParagraphElements.Add(paragraphTextElement);
                            paragraphHasElements = true;
                        }
                        if (oFldDataSource != "")
                        {
                            paragraph.ParagraphElements.Add(paragraphFieldElement);
                            paragraphHasElements = true;
                        }
                        // Per-element state is cleared so no text, field or space flag carries
                        // into the next element.
                        oTranslatedText = string.Empty;
                        oFldDataSource = string.Empty;
                        endSpace = false;
                        startSpace = false;
                    }
                    ((ISCRTextObject)newTextObject).TextObjectFormat = ((ISCRTextObject)rasTextObject).TextObjectFormat;
                    if (paragraphHasElements)
                    {
                        ((ISCRParagraphs)((ISCRTextObject)newTextObject).Paragraphs).Add(paragraph);
                    }
                    paragraphHasElements = false;
                    paragraph = null;
                }
                ((ISCRTextObject)newTextObject).Format.HorizontalAlignment = ((ISCRTextObject)rasTextObject).Format.HorizontalAlignment;
                // The source format is held so its alignment can still be mapped onto the engine
                // object after Modify.
                CrystalDecisions.ReportAppServer.ReportDefModel.ObjectFormat format = ((ISCRTextObject)rasTextObject).Format;
                ((ISCRReportObjectController)((ISCRReportDefController2)this.RCD.ReportDefController).ReportObjectController).Modify((ISCRReportObject)rasTextObject, (ISCRReportObject)newTextObject);
                oTranslatedText = string.Empty;
                oFldDataSource = string.Empty;
                // Same RAS-to-engine alignment mapping as in SetupFieldObject, applied to the
                // engine object found at the start.
                switch (((ISCRObjectFormat)format).HorizontalAlignment)
                {
                    case CrAlignmentEnum.crAlignmentDecimal:
                        textObject.ObjectFormat.HorizontalAlignment = Alignment.Decimal;
                        break;
                    case CrAlignmentEnum.crAlignmentDefault:
                        textObject.ObjectFormat.HorizontalAlignment = Alignment.DefaultAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentHorizontalCenter:
                        textObject.ObjectFormat.HorizontalAlignment = Alignment.HorizontalCenterAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentJustified:
                        textObject.ObjectFormat.HorizontalAlignment = Alignment.Justified;
                        break;
                    case CrAlignmentEnum.crAlignmentLeft:
                        textObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentRight:
                        textObject.ObjectFormat.HorizontalAlignment = Alignment.RightAlign;
                        break;
                }
                // Errors from Refresh are ignored, so the restoring steps below still run.
                try
                {
                    _ReportDocument.Refresh();
                }
                catch (Exception)
                {
                }
                // After the refresh, the font, color and format settings saved at the start are
                // applied again, so the rebuilt object keeps the look and behaviour of the source.
                textObject.ObjectFormat.Dispose();
                textObject.ApplyFont(originalFont);
                textObject.Color = color;
                // objectFormat was read before Modify; its alignment overrides the one set by the
                // mapping above.
                textObject.ObjectFormat.HorizontalAlignment = objectFormat.HorizontalAlignment;
                textObject.ObjectFormat.EnableSuppress = objectFormat.EnableSuppress;
                textObject.ObjectFormat.EnableKeepTogether = objectFormat.EnableKeepTogether;
                textObject.ObjectFormat.EnableCloseAtPageBreak = objectFormat.EnableCloseAtPageBreak;
                textObject.ObjectFormat.EnableCanGrow = objectFormat.EnableCanGrow;
                textObject.ObjectFormat.CssClass = objectFormat.CssClass;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        /// <summary>
        /// Translate Sub report fields
        /// </summary>
        private void SetupSubreportSystemInfo()
        {
            try
            {
                // With no subreports nothing is done.
                if (_ReportDocument.Subreports.Count > 0)
                {
                    ReportObjectController objReport = null;
                    for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                    {
                        // Each subreport is opened through the RAS subreport controller by its
                        // engine name, and its own report object controller is used for every
                        // object of that subreport.
                        objReport = ((ISCRReportDefController2)((ISCRSubreportClientDocument)((ISCRSubreportController)RCD.SubreportController).GetSubreport(_ReportDocument.Subreports[i].Name)).ReportDefController).ReportObjectController;
                        foreach (ReportObject _rasReportObject in ((ISCRReportObjectController)objReport).GetAllReportObjects())
                        {
                            // Every object first goes through SetupConditionalFormulas; kinds
                            // other than field, text and chart get nothing more.
                            SetupConditionalFormulas(_rasReportObject);
                            switch (((ISCRReportObject)_rasReportObject).Kind)
                            {
                                case CrReportObjectKindEnum.crReportObjectKindField:
                                    // The handlers get the subreport name and its controller,
                                    // since RCD.ReportDefController as used above reaches only the
                                    // main report.
                                    SetupSubReportFieldObject(_rasReportObject, _ReportDocument.Subreports[i].Name, objReport);
                                    break;
                                case CrReportObjectKindEnum.crReportObjectKindText:
                                    SetupSubReportTextObject(_rasReportObject, _ReportDocument.Subreports[i].Name, objReport);
                                    break;
                                case CrReportObjectKindEnum.crReportObjectKindChart:
                                    TranslateSubreportChartTitle(_rasReportObject, objReport);
                                    break;
                            }
                        }
                        objReport = null;
                    }
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }               
    }
}
