/*
 * Rewrites subreport objects and formula fields of a loaded report so that placeholders naming
 * SystemInformation, QueryOptions or TranslatedText entries show their looked-up values, and
 * literal text in text objects is translated. Each placeholder is a braced path whose key follows
 * the first dot, and the key is read from the matching string dictionary that the class shares.
 * Field and text objects are edited through the report-definition controllers. After each edit,
 * the engine-side object of the same name in _ReportDocument.Subreports is fetched to put back the
 * font, color and alignment read before the edit. GetTranslateText feeds text objects, and
 * UpdateSystemInfoText feeds formula fields.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


using CrystalDecisions.Shared;

using CrystalDecisions.CrystalReports.Engine;


using System.Drawing;


using CrystalDecisions.ReportAppServer;
using CrystalDecisions.ReportSource;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CR = CrystalDecisions.CrystalReports.Engine;
using RAS = CrystalDecisions.ReportAppServer.ReportDefModel;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        #region Standard Code

        /// <summary>
        /// Replaces a SystemInformation field in the named subreport with a static text object that
        /// holds the looked-up value and keeps the field's name, position and size. Formula fields
        /// and fields naming other sources are left as they are.
        /// </summary>
        private void SetupSubReportFieldObject(RAS.ReportObject _rasReportObject, string subRptName, ReportObjectController rasObjectController)
        {
            try
            {
                CR.FieldObject rptFieldObject = null;
                string[] arrQueries = null;
                string strValue;
                RAS.ParagraphTextElement paraTextElement = null;
                RAS.TextObject _rasNewFieldObject = new RAS.TextObjectClass();
                RAS.Paragraph _rasFieldParagraph = null;
                CR.TextObject _rptFieldObject = null;


                Font originalFont_ = null;
                Color originalColor_ = default(Color);


                // The caller must pass a field object; any other kind makes this cast throw, and
                // the exception is rethrown.
                RAS.FieldObject _rasFieldObject = (RAS.FieldObject)_rasReportObject;

                // A data source containing "{@" is a formula reference, so it is skipped here;
                // formula text is rewritten by SetupFormulaFields.
                if (_rasFieldObject.DataSourceName.Contains("{@"))
                {
                    return;
                }

                if (_rasFieldObject.DataSourceName.Contains("SystemInformation"))
                {
                    // Dropping the first and last characters removes the braces, and splitting on
                    // dots makes element 1 the key. Example: "{Root/SystemInformation.Key}" gives
                    // "Root/SystemInformation.Key", then ["Root/SystemInformation", "Key"], so the
                    // lookup key is "Key". A key containing a further dot is cut at that dot.
                    string tempValue = ((ISCRFieldObject)_rasFieldObject).DataSourceName.Substring(1, _rasFieldObject.DataSourceName.Length - 2);

                    RAS.Section section;

                    arrQueries = tempValue.Split('.');



                    // Font and color are read from the engine-side object of the same name before
                    // the field is removed, because a lookup by that name afterwards finds the
                    // replacement instead.
                    rptFieldObject = ((CR.FieldObject)_ReportDocument.Subreports[subRptName].ReportDefinition.ReportObjects[((ISCRReportObject)_rasReportObject).Name]);
                    originalFont_ = rptFieldObject.Font;
                    originalColor_ = rptFieldObject.Color;



                    // The old field is removed before the new object is added under the same name.
                    rasObjectController.Remove(_rasFieldObject);
                    ((ISCRParagraphs)_rasNewFieldObject.Paragraphs).RemoveAll();
                    paraTextElement = new ParagraphTextElementClass();
                    // A missing key leaves strValue null, so the text element gets null text.
                    SystemInformation.TryGetValue(arrQueries[1], out strValue);
                    paraTextElement.Text = strValue;
                    _rasFieldParagraph = new ParagraphClass();
                    ((ISCRParagraphElements)_rasFieldParagraph.ParagraphElements).Add(paraTextElement);
                    ((ISCRParagraphs)_rasNewFieldObject.Paragraphs).Add(_rasFieldParagraph);
                    // Name, position, size and format are copied so the replacement takes the
                    // field's place, and alignment is then forced to centered.
                    _rasNewFieldObject.Name = _rasFieldObject.Name;
                    _rasNewFieldObject.Left = _rasFieldObject.Left;
                    _rasNewFieldObject.Width = _rasFieldObject.Width;
                    _rasNewFieldObject.Format = _rasFieldObject.Format;
                    _rasNewFieldObject.Height = _rasFieldObject.Height;
                    _rasNewFieldObject.Top = _rasFieldObject.Top;
                    _rasNewFieldObject.Format.HorizontalAlignment = CrAlignmentEnum.crAlignmentHorizontalCenter;
                    // The target section is found by the old field's section name in the
                    // subreport's own definition, and the object is added at index 0 of that
                    // section.
                    section = RCD.SubreportController.GetSubreport(subRptName).ReportDefController.ReportDefinition.FindSectionByName(_rasFieldObject.SectionName);
                    rasObjectController.Add(_rasNewFieldObject, section, 0);




                    // Fetched by the shared name, this is the engine-side view of the object just
                    // added; its font, color and alignment are set below from the values captured
                    // earlier.
                    _rptFieldObject = (CR.TextObject)_ReportDocument.Subreports[subRptName].ReportDefinition.ReportObjects[((ISCRTextObject)_rasNewFieldObject).Name];

                    // Maps the RAS alignment enum onto the engine Alignment enum; any value not
                    // listed leaves the engine alignment untouched.
                    switch (_rasFieldObject.Format.HorizontalAlignment)
                    {

                        case CrAlignmentEnum.crAlignmentDecimal:
                            _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.Decimal;
                            break;
                        case CrAlignmentEnum.crAlignmentDefault:
                            _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.DefaultAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentHorizontalCenter:
                            _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.HorizontalCenterAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentJustified:
                            _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.Justified;
                            break;
                        case CrAlignmentEnum.crAlignmentLeft:
                            _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                            break;
                        case CrAlignmentEnum.crAlignmentRight:
                            _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.RightAlign;
                            break;
                    }

                    _rptFieldObject.ApplyFont(originalFont_);
                    _rptFieldObject.Color = originalColor_;

                }


            }
            catch (Exception ecp)
            {
                // Any failure, such as an unknown subreport or object name, propagates to the
                // caller.
                throw ecp;
            }
        }
        /// <summary>
        /// Rebuilds a subreport text object: literal text runs are translated, SystemInformation
        /// and QueryOptions fields are replaced by their values, and other fields are kept. The
        /// rebuilt copy then replaces the original, and the engine-side formatting is put back.
        /// </summary>
        private void SetupSubReportTextObject(RAS.ReportObject _rasReportObject, string subRptName, ReportObjectController rasObjectController)
        {

            try
            {

                string strQueryName = "";
                string strTextQueryName = "";
                // The engine-side object is looked up by the RAS object's name; its font, color
                // and format are saved here and restored at the end.
                CR.TextObject _rptFieldObject = (CR.TextObject)_ReportDocument.Subreports[subRptName].ReportDefinition.ReportObjects[((ISCRReportObject)_rasReportObject).Name];
                string strValue = "";
                bool blnTrailing = false;
                bool blnLeading = false;
                bool blnParagraph = false;

                Font originalFont_ = null;
                Color originalColor_ = default(Color);


                string[] arrQueries = null;
                string[] arrTextQueries = null;
                RAS.TextObject _rasNewObject = null;
                RAS.TextObject _rasTextObject = null;
                RAS.Paragraph _rasNewParagraph = null;

                RAS.ParagraphTextElement _rasParaText = null;
                RAS.ParagraphTextElement paraTextElement = null;

                RAS.ParagraphFieldElement _rasQueryField = null;
                RAS.ParagraphFieldElement _rasTextField = null;

                _rasTextObject = (RAS.TextObject)_rasReportObject;

                originalFont_ = _rptFieldObject.Font;
                originalColor_ = _rptFieldObject.Color;
                // A deep clone keeps the object's settings, and its paragraphs are cleared so the
                // loop below can fill it with rebuilt ones.
                _rasNewObject = (RAS.TextObject)((ISCRTextObject)_rasTextObject).Clone(true);

                ((ISCRParagraphs)_rasNewObject.Paragraphs).RemoveAll();

                // Captured before the modify so its values can be copied back after the refresh.
                CR.ObjectFormat originalFormat = _rptFieldObject.ObjectFormat;

                // Get the DataField of each Paragraph
                for (int Num = 0; Num < ((ISCRParagraphs)_rasTextObject.Paragraphs).Count; Num++)
                {

                    // Get each element within the paragraphs */
                    for (int Nnum = 0; Nnum < ((ISCRParagraphs)_rasTextObject.Paragraphs)[Num].ParagraphElements.Count; Nnum++)
                    {

                        // Display text fields */
                        if (((ISCRParagraphs)_rasTextObject.Paragraphs)[Num].ParagraphElements[Nnum].Kind == CrParagraphElementKindEnum.crParagraphElementKindText)
                        {

                            paraTextElement = null;

                            paraTextElement = (RAS.ParagraphTextElement)((ISCRParagraphs)_rasTextObject.Paragraphs)[Num].ParagraphElements[Nnum];

                            if (((ISCRParagraphTextElement)paraTextElement).Text != null)
                            {
                                //If the text have spaces as the prefix or ending then make the sure its intact in the translation
                                if (((ISCRParagraphTextElement)paraTextElement).Text.EndsWith(" "))
                                {
                                    // Only one leading and one trailing space are kept:
                                    // GetTranslateText trims the text, and these flags add single
                                    // spaces back. Example: " Total " is trimmed at the end to "
                                    // Total" for the call, and the result becomes " " +
                                    // translation + " ".
                                    blnTrailing = true;
                                }
                                if (((ISCRParagraphTextElement)paraTextElement).Text.StartsWith(" "))
                                {
                                    blnLeading = true;
                                }
                                // A text element that is exactly one space is passed through
                                // untranslated.
                                if (((ISCRParagraphTextElement)paraTextElement).Text == " ")
                                {
                                    strTextQueryName += ((ISCRParagraphTextElement)paraTextElement).Text;
                                }
                                else
                                {

                                    if (blnTrailing)
                                    {
                                        strTextQueryName += GetTranslateText(((ISCRParagraphTextElement)paraTextElement).Text.TrimEnd(), ((ISCRReportObject)_rasReportObject).Name) + " ";
                                    }
                                    else
                                    {
                                        strTextQueryName += GetTranslateText(((ISCRParagraphTextElement)paraTextElement).Text, ((ISCRReportObject)_rasReportObject).Name);
                                    }
                                    if (blnLeading)
                                    {
                                        // Because strTextQueryName is reset after each element,
                                        // the leading space goes only before this element's text.
                                        strTextQueryName = " " + strTextQueryName;
                                    }
                                }

                            }

                        }

                        // Display data fields */
                        if (((ISCRParagraphs)_rasTextObject.Paragraphs)[Num].ParagraphElements[Nnum].Kind == CrParagraphElementKindEnum.crParagraphElementKindField)
                        {
                            _rasTextField = null;

                            _rasTextField = (RAS.ParagraphFieldElement)((ISCRParagraphs)_rasTextObject.Paragraphs)[Num].ParagraphElements[Nnum];

                            if (((ISCRParagraphFieldElement)_rasTextField).DataSource != null)
                            {
                                // The braces are stripped and element 1 after splitting on dots is
                                // the key, as in SetupSubReportFieldObject. A missing key appends
                                // nothing, since concatenating null adds no characters.
                                if (((ISCRParagraphFieldElement)_rasTextField).DataSource.ToString().Contains("SystemInformation"))
                                {
                                    string tempValue = ((ISCRParagraphFieldElement)_rasTextField).DataSource.Substring(1, ((ISCRParagraphFieldElement)_rasTextField).DataSource.Length - 2);
                                    arrQueries = tempValue.Split('.');
                                    SystemInformation.TryGetValue(arrQueries[1], out strValue);

                                    strTextQueryName += strValue;


                                }
                                else if (((ISCRParagraphFieldElement)_rasTextField).DataSource.ToString().Contains("QueryOptions"))
                                {
                                    // Same key extraction, looked up in QueryOptions instead.
                                    string tempValue = ((ISCRParagraphFieldElement)_rasTextField).DataSource.Substring(1, ((ISCRParagraphFieldElement)_rasTextField).DataSource.Length - 2);
                                    arrTextQueries = tempValue.Split('.');
                                    QueryOptions.TryGetValue(arrTextQueries[1], out strValue);

                                    strTextQueryName += strValue;


                                }
                                else
                                {
                                    // Any other field is kept: recording its data source makes the
                                    // original field element get added back below.
                                    strQueryName = ((ISCRParagraphFieldElement)_rasTextField).DataSource.ToString();
                                }
                            }
                        }


                        // Each source element yields at most one new element. A text element adds
                        // its text run when strTextQueryName is non-empty, and a field element
                        // adds the original field element when strQueryName is non-empty. A text
                        // element whose translation comes back empty is dropped.
                        _rasParaText = new ParagraphTextElementClass();
                        ((ISCRParagraphTextElement)_rasParaText).Text = strTextQueryName;

                        _rasQueryField = new ParagraphFieldElementClass();
                        ((ISCRParagraphFieldElement)_rasQueryField).DataSource = strQueryName;

                        //To have a single Paragraph object to add back to the TextObject object
                        if (_rasNewParagraph == null)
                        {
                            _rasNewParagraph = new ParagraphClass();
                        }

                        if (strTextQueryName != "")
                        {
                            ((ISCRParagraphElements)_rasNewParagraph.ParagraphElements).Add(_rasParaText);
                            blnParagraph = true;
                        }

                        if (strQueryName != "")
                        {
                            ((ISCRParagraphElements)_rasNewParagraph.ParagraphElements).Add(_rasTextField);
                            blnParagraph = true;
                        }


                        // State is cleared after each element so values from one element never
                        // leak into the next.
                        strTextQueryName = string.Empty;
                        strQueryName = string.Empty;
                        blnTrailing = false;
                        blnLeading = false;
                    }



                    ((ISCRTextObject)_rasNewObject).TextObjectFormat = ((ISCRTextObject)_rasTextObject).TextObjectFormat;
                    // A new paragraph is added only if some element produced output, so a source
                    // paragraph whose elements all came out empty does not appear in the copy.
                    if (blnParagraph)
                    {
                        ((ISCRParagraphs)_rasNewObject.Paragraphs).Add(_rasNewParagraph);
                    }

                    // Reset so the next source paragraph starts a fresh paragraph.
                    blnParagraph = false;
                    _rasNewParagraph = null;
                }

                //Copy the Text Alignment from original to new object
                ((ISCRTextObject)_rasNewObject).Format.HorizontalAlignment = ((ISCRTextObject)_rasTextObject).Format.HorizontalAlignment;



                //Copying the formatting to the new objects
                RAS.ObjectFormat rasOriginalFormat = ((ISCRTextObject)_rasReportObject).Format;



                // Swaps the original text object for the rebuilt copy through the subreport's
                // object controller.
                rasObjectController.Modify(_rasTextObject, _rasNewObject);



                strTextQueryName = string.Empty;
                strQueryName = string.Empty;

                // The alignment is read from the original RAS object's format and mapped onto the
                // engine enum; unlisted values leave it unchanged.
                switch (((ISCRObjectFormat)rasOriginalFormat).HorizontalAlignment)
                {

                    case CrAlignmentEnum.crAlignmentDecimal:
                        _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.Decimal;
                        break;
                    case CrAlignmentEnum.crAlignmentDefault:
                        _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.DefaultAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentHorizontalCenter:
                        _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.HorizontalCenterAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentJustified:
                        _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.Justified;
                        break;
                    case CrAlignmentEnum.crAlignmentLeft:
                        _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.LeftAlign;
                        break;
                    case CrAlignmentEnum.crAlignmentRight:
                        _rptFieldObject.ObjectFormat.HorizontalAlignment = Alignment.RightAlign;
                        break;
                }



                // Refresh failures are ignored so the formatting below is still applied.
                try
                {
                    _ReportDocument.Refresh();
                }
                catch (Exception)
                {
                }

                // Clean-up object
                _rptFieldObject.ObjectFormat.Dispose();



                // Font, color and the saved format values are put back on the engine object after
                // the refresh.
                _rptFieldObject.ApplyFont(originalFont_);
                _rptFieldObject.Color = originalColor_;

                _rptFieldObject.ObjectFormat.HorizontalAlignment = originalFormat.HorizontalAlignment;
                _rptFieldObject.ObjectFormat.EnableSuppress = originalFormat.EnableSuppress;
                _rptFieldObject.ObjectFormat.EnableKeepTogether = originalFormat.EnableKeepTogether;
                _rptFieldObject.ObjectFormat.EnableCloseAtPageBreak = originalFormat.EnableCloseAtPageBreak;
                _rptFieldObject.ObjectFormat.EnableCanGrow = originalFormat.EnableCanGrow;
                _rptFieldObject.ObjectFormat.CssClass = originalFormat.CssClass;

            }
            catch (Exception ecp)
            {
                throw ecp;
            }
        }

        /// <summary>
        /// Replaces each placeholder of the form "{XmlRootNode/SystemInformation.key}",
        /// "{XmlRootNode/QueryOptions.key}" or "{XmlRootNode/TranslatedText.key}" in formula text
        /// with the looked-up value in double quotes, so it becomes a string literal in the
        /// formula.
        /// </summary>
        private string UpdateSystemInfoText(string CurrentFormulaText)
        {

            string strQueryFinder;
            int iStartCount;
            int iEndCount;

            try
            {


                strQueryFinder = string.Empty;
                iStartCount = 0;
                iEndCount = 0;


                // Replace all the system queries
                while (CurrentFormulaText.Contains("{" + XmlRootNode + "/SystemInformation."))
                {
                    strQueryFinder = "{" + XmlRootNode + "/SystemInformation.";
                    // The start is just past the prefix, and the length runs to the next "}".
                    // Example: with XmlRootNode "Root", the prefix "{Root/SystemInformation." is
                    // 24 characters, so in "{Root/SystemInformation.Key}" the start is 24, "}"
                    // sits at 27 and the key is the 3 characters "Key". With no closing brace the
                    // length goes negative and Substring throws.
                    iStartCount = CurrentFormulaText.IndexOf(strQueryFinder) + strQueryFinder.Length;
                    iEndCount = CurrentFormulaText.IndexOf("}", iStartCount) - iStartCount;
                    // strQueryFinder is reused as the out value, which is why the prefix is
                    // rebuilt at the top of each pass. A missing key gives null, which becomes an
                    // empty quoted string in the replacement.
                    SystemInformation.TryGetValue(CurrentFormulaText.Substring(iStartCount, iEndCount), out strQueryFinder);
                    // Replace swaps every copy of this placeholder at once, so each pass removes
                    // at least one and the loop ends.
                    CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/SystemInformation." + CurrentFormulaText.Substring(iStartCount, iEndCount) + "}", "\"" + strQueryFinder + "\"");
                }



                // Replace all the Query Option
                while (CurrentFormulaText.Contains("{" + XmlRootNode + "/QueryOptions."))
                {
                    strQueryFinder = "{" + XmlRootNode + "/QueryOptions.";
                    iStartCount = CurrentFormulaText.IndexOf(strQueryFinder) + strQueryFinder.Length;
                    iEndCount = CurrentFormulaText.IndexOf("}", iStartCount) - iStartCount;
                    QueryOptions.TryGetValue(CurrentFormulaText.Substring(iStartCount, iEndCount), out strQueryFinder);
                    CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/QueryOptions." + CurrentFormulaText.Substring(iStartCount, iEndCount) + "}", "\"" + strQueryFinder + "\"");
                }

                // Replace all the Translated Texts
                if (TranslatedText.Count > 0)
                {
                    while (CurrentFormulaText.Contains("{" + XmlRootNode + "/TranslatedText."))
                    {
                        strQueryFinder = "{" + XmlRootNode + "/TranslatedText.";
                        iStartCount = CurrentFormulaText.IndexOf(strQueryFinder) + strQueryFinder.Length;
                        iEndCount = CurrentFormulaText.IndexOf("}", iStartCount) - iStartCount;
                        TranslatedText.TryGetValue(CurrentFormulaText.Substring(iStartCount, iEndCount), out strQueryFinder);
                        CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/TranslatedText." + CurrentFormulaText.Substring(iStartCount, iEndCount) + "}", "\"" + strQueryFinder + "\"");
                    }
                }
                return CurrentFormulaText;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rewrites every main-report formula field whose text mentions any of the three
        /// placeholder sources. It passes the text through UpdateSystemInfoText and commits an
        /// edited clone.
        /// </summary>
        private void SetupFormulaFields()
        {

            try
            {
                FormulaField formulaField_ = null;

                foreach (FormulaField fmlField in ((ISCRFields)((ISCRDataDefinition)((ISCRDataDefController)RCD.DataDefController).DataDefinition).FormulaFields))
                {
                    // Each field is cloned and the clone is edited, because Modify takes the
                    // existing field and its replacement.
                    formulaField_ = (FormulaField)((ISCRFormulaField)fmlField).Clone(true);
                    if (((ISCRFormulaField)fmlField).Text != null)
                    {
                        // This is a plain substring test, so a formula that mentions the word
                        // without a full placeholder is still modified, with its text returned
                        // unchanged.
                        if (((ISCRFormulaField)fmlField).Text.Contains("SystemInformation") || ((ISCRFormulaField)fmlField).Text.Contains("QueryOptions") || ((ISCRFormulaField)fmlField).Text.Contains("TranslatedText"))
                        {
                            ((ISCRFormulaField)formulaField_).Text = UpdateSystemInfoText(((ISCRFormulaField)formulaField_).Text);
                            ((ISCRFormulaFieldController)((ISCRDataDefController)RCD.DataDefController).FormulaFieldController).Modify(fmlField, formulaField_);
                        }
                    }

                }



            }
            catch (Exception ecp)
            {
                throw ecp;
            }
        }


        /// <summary>
        /// Replaces placeholders by walking the dictionaries instead of scanning the text.
        /// SystemInformation values go in double quotes and QueryOptions values in single quotes. A
        /// placeholder whose key is in neither dictionary stays in the text.
        /// </summary>
        private string ReplaceXpathQueries(string CurrentFormulaText)
        {
            try
            {
                foreach (KeyValuePair<string, string> item in SystemInformation)
                {
                    // Once the text lacks "{" or "}", no placeholder can remain, so the loop stops
                    // early.
                    if (CurrentFormulaText.Contains("{") && CurrentFormulaText.Contains("}"))
                    {

                        if (CurrentFormulaText.Contains("{" + XmlRootNode + "/SystemInformation." + item.Key + "}".ToLower()))
                        {
                            CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/SystemInformation." + item.Key + "}", "\"" + item.Value + "\"");
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                // The QueryOptions pass runs only when that word appears in the text.
                if (CurrentFormulaText.Contains("QueryOptions"))
                {

                    foreach (KeyValuePair<string, string> item in QueryOptions)
                    {
                        if (CurrentFormulaText.Contains("{") && CurrentFormulaText.Contains("}"))
                        {

                            if (CurrentFormulaText.Contains("{" + XmlRootNode + "/QueryOptions." + item.Key + "}".ToLower()))
                            {
                                CurrentFormulaText = CurrentFormulaText.Replace("{" + XmlRootNode + "/QueryOptions." + item.Key + "}", "'" + item.Value + "'");
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                }
                return CurrentFormulaText;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Translates one literal text run of the text object textName. A user-defined value wins;
        /// otherwise the trimmed text goes to getTranslation, with CR LF pairs handled around the
        /// call.
        /// </summary>
        private string GetTranslateText(string transText, string textName)
        {

            try
            {
                // Both ends are trimmed; callers that need surrounding spaces add them back.
                transText = transText.TrimStart().TrimEnd();

                // The shared flag is cleared first so that only a value GetUserDefined flags
                // during this call is used.
                hasUserDefined = false;

                _strGetUserDefined = GetUserDefined(transText, textName);
                // A user-defined value is returned only when it is flagged and non-empty; an empty
                // one falls through to normal translation.
                if (hasUserDefined && _strGetUserDefined != "")
                {
                    return _strGetUserDefined;
                }

                int tlen = transText.Length;
                if (tlen == 0)
                {
                    return transText;
                }
                // Both "\n" and "\r" must occur somewhere in the text for this branch. Each is
                // first turned into a two-character tag, so "\r\n" becomes "&r&n".
                if (transText.Contains("\n") && transText.Contains("\r"))
                {
                    string ttextWithTag = transText.Replace("\n", "&n");
                    ttextWithTag = ttextWithTag.Replace("\r", "&r");
                    int i = ttextWithTag.IndexOf("&r&n");
                    // i is measured in the tagged string while tlen is the trimmed length, and the
                    // checks compare the first tagged pair's position with 0 and with tlen - 2.
                    // Example: "Line1\r\nLine2" has its pair at 5, which is neither 0 nor 10, so
                    // it takes the last branch.
                    if (i == 0)
                    {
                        // For a leading pair, all pairs are removed, the rest is translated, and
                        // one CR LF is put back in front.
                        ttextWithTag = ttextWithTag.Replace("&r&n", "");
                        ttextWithTag = getTranslation(ttextWithTag, false);
                        return "\r\n" + ttextWithTag;
                    }
                    else if (i == tlen - 2)
                    {
                        // For a pair at that trailing position, all pairs are removed, the rest is
                        // translated, and one CR LF is appended.
                        ttextWithTag = ttextWithTag.Replace("&r&n", "");
                        ttextWithTag = getTranslation(ttextWithTag, false);
                        return ttextWithTag + "\r\n";
                    }
                    else
                    {
                        // Every pair becomes a space, so "Line1\r\nLine2" is translated as "Line1
                        // Line2"; a lone "\r" or "\n" stays in its tag form.
                        ttextWithTag = ttextWithTag.Replace("&r&n", " ");
                        return getTranslation(ttextWithTag, false);
                    }
                }
                else
                {
                    // Text without both characters goes straight to getTranslation.
                    return getTranslation(transText, false);
                }

            }


            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
