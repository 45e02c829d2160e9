/*
 * Restyles and translates a loaded Crystal report using settings held by the class.
 * ShowThemeOnReport walks the report's sections and numbers each kind in turn. ShowThemeSections
 * looks up a matching element in the XmlThemeFile document, colours the section and passes each
 * box, field, line and text object to a per-type method that reads attributes from a child
 * element. ApplyTranslation walks a report and its subreports recursively and rewrites text
 * through GetTranslateText, while getTranslation and GetUserDefined supply translated strings and
 * company-profile prompt captions; GetUserDefined reports a match through the shared
 * hasUserDefined field. RemoveReportSection uses the same index in both _ReportDocument and the
 * RCD client document.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using sysproreportingservices;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        #region private Methods
        /// <summary>
        /// Method to display user defined text.
        /// </summary>
        private string GetUserDefined(string transText, string textName)
        {
            try
            {
                // hasUserDefined is a field rather than a return value. It is cleared first so a
                // caller reading it after the call sees only this call's outcome, and every branch
                // that returns a prompt sets it.
                hasUserDefined = false;
                // Matching ignores case and works by prefix, so any text object name that begins
                // with a key matches; for example, "ApField1Caption" yields the AP Field1 prompt.
                // The first matching branch wins, so a new key that is a prefix of a later key
                // must come after it or be excluded. A null textName makes ToLower throw, and the
                // catch below rethrows it.
                if (textName.ToLower().StartsWith("apfield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.AP.UserDefinedPrompts.Field1;
                }
                else if (textName.ToLower().StartsWith("apfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.AP.UserDefinedPrompts.Field2;
                }
                else if (textName.ToLower().StartsWith("arfield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.AR.UserDefinedPrompts.Field1;
                }
                else if (textName.ToLower().StartsWith("arfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.AR.UserDefinedPrompts.Field2;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation1") && !textName.ToLower().StartsWith("assaltvaluation10"))
                {
                    // The second test keeps names starting with AssAltValuation10 out of this
                    // branch. Without it, "assaltvaluation10" would match the "assaltvaluation1"
                    // prefix and return AltValuation1 instead of reaching the AltValuation10
                    // branch below.
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation1;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation2;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation3"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation3;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation4"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation4;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation5"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation5;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation6"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation6;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation7"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation7;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation8"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation8;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation9"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation9;
                }
                else if (textName.ToLower().StartsWith("assaltvaluation10"))
                {
                    // Reached only for names starting with AssAltValuation10, because the
                    // AltValuation1 branch above rejects them.
                    hasUserDefined = true;
                    return SRS_COMPRF.ASS.UserDefinedPrompts.AltValuation10;
                }
                else if (textName.ToLower().StartsWith("eftsupplierfield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.EFT.UserDefinedPrompts.ApSupplierEFT.Field1;
                }
                else if (textName.ToLower().StartsWith("eftsupplierfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.EFT.UserDefinedPrompts.ApSupplierEFT.Field2;
                }
                else if (textName.ToLower().StartsWith("eftcashbookfield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.EFT.UserDefinedPrompts.CashBookEFT.Field1;
                }
                else if (textName.ToLower().StartsWith("eftcashbookfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.EFT.UserDefinedPrompts.CashBookEFT.Field2;
                }
                else if (textName.ToLower().StartsWith("eccreleaseprompt"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ECC.UserDefinedPrompts.ReleasePrompt;
                }
                else if (textName.ToLower().StartsWith("eccrevisionprompt"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ECC.UserDefinedPrompts.RevisionPrompt;
                }
                else if (textName.ToLower().StartsWith("eccshortreleaseprompt"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ECC.UserDefinedPrompts.ShortReleasePrompt;
                }
                else if (textName.ToLower().StartsWith("eccshortrevisionprompt"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ECC.UserDefinedPrompts.ShortRevisionPrompt;
                }
                else if (textName.ToLower().StartsWith("invstockcodefield1"))
                {
                    // Stock code, warehouse and alternate key prompts each come from their own INV
                    // group; the digit at the end of the key picks the field within that group.
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.StockCodes.Field1;
                }
                else if (textName.ToLower().StartsWith("invstockcodefield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.StockCodes.Field2;
                }
                else if (textName.ToLower().StartsWith("invstockcodefield3"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.StockCodes.Field3;
                }
                else if (textName.ToLower().StartsWith("invstockcodefield4"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.StockCodes.Field4;
                }
                else if (textName.ToLower().StartsWith("invstockcodefield5"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.StockCodes.Field5;
                }
                else if (textName.ToLower().StartsWith("invwarehousefield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.Warehouses.Field1;
                }
                else if (textName.ToLower().StartsWith("invwarehousefield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.Warehouses.Field2;
                }
                else if (textName.ToLower().StartsWith("invwarehousefield3"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.Warehouses.Field3;
                }
                else if (textName.ToLower().StartsWith("invalternatekeyfield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.AlternateKeys.Field1;
                }
                else if (textName.ToLower().StartsWith("invalternatekeyfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.INV.UserDefinedPrompts.AlternateKeys.Field2;
                }
                else if (textName.ToLower().StartsWith("cmsuserfield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.CMS.UserDefinedPrompts.Field1;
                }
                else if (textName.ToLower().StartsWith("cmsuserfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.CMS.UserDefinedPrompts.Field2;
                }
                else if (textName.ToLower().StartsWith("cmsuserfield3"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.CMS.UserDefinedPrompts.Field3;
                }
                else if (textName.ToLower().StartsWith("cmsuserfield4"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.CMS.UserDefinedPrompts.Field4;
                }
                else if (textName.ToLower().StartsWith("cmsuserfield5"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.CMS.UserDefinedPrompts.Field5;
                }
                else if (textName.ToLower().StartsWith("abcostingfield1"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ABCosting.UserDefinedPrompts.abCostingField1;
                }
                else if (textName.ToLower().StartsWith("abcostingfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ABCosting.UserDefinedPrompts.abCostingField2;
                }
                else if (textName.ToLower().StartsWith("abcostingfield3"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ABCosting.UserDefinedPrompts.abCostingField3;
                }
                //special for RF 
                else if (textName.ToLower().StartsWith("shortrevrelprompt"))
                {
                    // Joins the short revision and short release prompts with a slash; for
                    // example, prompts "Rev" and "Rel" give "Rev/Rel".
                    hasUserDefined = true;
                    return SRS_COMPRF.BOM.ECC.UserDefinedPrompts.ShortRevisionPrompt + "/" + SRS_COMPRF.BOM.ECC.UserDefinedPrompts.ShortReleasePrompt;
                }
                //special for CMS ACTIVITY
                else if (textName.ToLower().StartsWith("actfield1"))
                {
                    hasUserDefined = true;
                    // The activity keys read the CMS prompt group through its ActField members,
                    // separate from the cmsuserfield keys above.
                    return SRS_COMPRF.CMS.UserDefinedPrompts.ActField1;
                }
                else if (textName.ToLower().StartsWith("actfield2"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.CMS.UserDefinedPrompts.ActField2;
                }
                else if (textName.ToLower().StartsWith("actfield3"))
                {
                    hasUserDefined = true;
                    return SRS_COMPRF.CMS.UserDefinedPrompts.ActField3;
                }
                else
                {
                    // No key matched, so the caller's text comes back unchanged and the flag stays
                    // false; the caller can then tell that nothing was substituted.
                    hasUserDefined = false;
                    return transText;
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Translates through CCIObject.Translate and returns the input untouched when no
        /// translation object is set. With StripAmpersend, ampersands become tildes for the call
        /// and change back afterwards. For example, "Save &amp; Close" is sent as "Save ~ Close",
        /// and every tilde in the result then becomes an ampersand.
        /// </summary>
        private string getTranslation(string StringToTranslate, bool StripAmpersend)
        {
            try
            {
                if (this.CCIObject == null)
                {
                    // Shut off if we don't have language translations.
                    return StringToTranslate;
                }

                // The swap is skipped when the text already holds a tilde, because the reverse
                // replace would turn that tilde into an ampersand too. Such text is translated as
                // it stands, ampersands included.
                if (StripAmpersend && !StringToTranslate.Contains("~"))
                {
                    // Replace any existing ampersands.
                    string translatedRaw = CCIObject.Translate(StringToTranslate.Replace("&", "~"));

                    // Now put back the ampersands that we replaced.
                    return translatedRaw.Replace("~", "&");
                }
                else
                {
                    // Reached either when StripAmpersend is false or when the text contains a
                    // tilde.
                    return CCIObject.Translate(StringToTranslate);
                }
            }
            catch (Exception exp)
            {
                throw exp;

            }
        }



        /// <summary>
        /// Finds sections whose objects include one named zzzreportoptions. For each, it removes
        /// the section at the same index from the RCD report header area through the section
        /// controller, then refreshes the engine document. If anything was removed, all report
        /// header sections are then suppressed.
        /// </summary>
        private void RemoveReportSection()
        {
            try
            {
                CrystalDecisions.ReportAppServer.ReportDefModel.Section _Section;
                bool remove = false;
                // Count is read again on each pass rather than cached before the loop.
                for (Int32 x = 0; x < _ReportDocument.ReportDefinition.Sections.Count; x++)
                {
                    try
                    {
                        // The indexer throws when the object is missing rather than returning
                        // null. The catch below then moves on to the next section.
                        if (_ReportDocument.ReportDefinition.Sections[x].ReportObjects["zzzreportoptions"] != null)
                        {
                            // The index x found in the engine document is applied to the RCD
                            // report header area's sections.
                            _Section = RCD.ReportDefController.ReportDefinition.ReportHeaderArea.Sections[x];
                            RCD.ReportDefController.ReportSectionController.Remove(_Section);
                            remove = true;
                            _ReportDocument.Refresh();

                        }


                    }
                    catch (Exception)
                    {
                        // A section without the object, or a removal that throws, is skipped so
                        // the remaining sections are still checked.
                        continue;

                    }


                }
                // Headers are suppressed only after at least one removal; when no section carried
                // the options object, the report headers stay visible.
                if (remove)
                {

                    foreach (Section _Sec in _ReportDocument.ReportDefinition.Sections)
                    {

                        if (_Sec.Kind == AreaSectionKind.ReportHeader)
                        {
                            // Every report header section is suppressed, not only the one at the
                            // removed index.
                            _Sec.SectionFormat.EnableSuppress = true;
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                throw exp;

            }
        }

        void ShowThemeOnReport()
        {
            try
            {
                // Each section kind keeps its own counter, so the theme is looked up by names such
                // as Detail1, Detail2 or PageHeader1, in the order the sections are enumerated.
                int i_rhcounter = 0;
                int i_phcounter = 0;
                int i_ghcounter = 0;
                int i_detailcounter = 0;
                int i_pfcounter = 0;
                int i_rfcounter = 0;
                foreach (Section _section in _ReportDocument.ReportDefinition.Sections)
                {
                    switch (_section.Kind)
                    {
                        case AreaSectionKind.Detail:
                            i_detailcounter++;
                            ShowThemeSections(_section, XmlThemeFile, "Detail", i_detailcounter.ToString());
                            break;
                        // Group sections share one counter that rises on each header and falls
                        // after each footer, which pairs nested groups. Sections GH, GH, Detail,
                        // GF, GF get GroupHeader1, GroupHeader2, then GroupFooter2, GroupFooter1.
                        // A footer is styled with the current value before the decrement, which is
                        // why the order here differs from the other cases.
                        case AreaSectionKind.GroupFooter:
                            ShowThemeSections(_section, XmlThemeFile, "GroupFooter", i_ghcounter.ToString());
                            i_ghcounter--;
                            break;
                        case AreaSectionKind.GroupHeader:
                            i_ghcounter++;
                            ShowThemeSections(_section, XmlThemeFile, "GroupHeader", i_ghcounter.ToString());
                            break;
                        case AreaSectionKind.PageFooter:
                            i_pfcounter++;
                            ShowThemeSections(_section, XmlThemeFile, "PageFooter", i_pfcounter.ToString());
                            break;
                        case AreaSectionKind.PageHeader:
                            i_phcounter++;
                            ShowThemeSections(_section, XmlThemeFile, "PageHeader", i_phcounter.ToString());
                            break;
                        case AreaSectionKind.ReportFooter:
                            i_rfcounter++;
                            ShowThemeSections(_section, XmlThemeFile, "ReportFooter", i_rfcounter.ToString());
                            break;
                        case AreaSectionKind.ReportHeader:
                            i_rhcounter++;
                            ShowThemeSections(_section, XmlThemeFile, "ReportHeader", i_rhcounter.ToString());
                            break;
                        // Other section kinds get no theme.
                        default:
                            break;
                    }
                }

            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        void ShowThemeSections(Section _section, XmlDocument XmlThemeFile, string ItemName, string ItemNumber)
        {
            try
            {
                XmlNode _Node;
                if (XmlThemeFile.SelectSingleNode("//Theme/" + ItemName + " [@Name = '" + ItemName + ItemNumber + "']") != null)
                {
                    _Node = XmlThemeFile.SelectSingleNode("//Theme/" + ItemName + " [@Name = '" + ItemName + ItemNumber + "']");
                    ShowThemeObjects(_section, _Node);
                    if (_Node.Attributes.GetNamedItem("BackColor") != null)
                    {
                        // BackColor is parsed as a signed 32-bit Win32 colour value, which
                        // FromWin32 reads with red in the lowest byte, then green, then blue.
                        _section.SectionFormat.BackgroundColor = System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(_Node.Attributes.GetNamedItem("BackColor").Value.ToString()));

                    }
                }

            }
            catch (Exception exp)
            {
                throw exp;

            }
        }

        /// <summary>
        /// Each object is tested against all four types with separate if statements. Every match is
        /// styled from the same section element, so all objects of one type in a section share one
        /// style.
        /// </summary>
        void ShowThemeObjects(Section _section, XmlNode SectionNode)
        {
            try
            {

                // The count is taken once; the styling calls change object properties, not the
                // collection.
                Int32 reportObjectsCount = _section.ReportObjects.Count;
                for (int index = 0; index < reportObjectsCount; index++)
                {
                    if (_section.ReportObjects[index] is BoxObject)
                    {
                        BoxObject _BoxObject = (BoxObject)_section.ReportObjects[index];
                        showThemeBox(_BoxObject, SectionNode);
                    }
                    if (_section.ReportObjects[index] is FieldObject)
                    {
                        FieldObject _FieldObject = (FieldObject)_section.ReportObjects[index];
                        showThemeField(_FieldObject, SectionNode);
                    }
                    if (_section.ReportObjects[index] is LineObject)
                    {
                        LineObject _LineObject = (LineObject)_section.ReportObjects[index];
                        showThemeLine(_LineObject, SectionNode);
                    }
                    if (_section.ReportObjects[index] is TextObject)
                    {
                        TextObject _TextObject = (TextObject)_section.ReportObjects[index];
                        // Text objects whose name starts with Fuzzy (case-sensitive) keep their
                        // own formatting.
                        if (_TextObject.Name.StartsWith("Fuzzy"))
                        {
                            continue;
                        }
                        ShowThemeText(_TextObject, SectionNode);
                    }
                }

            }
            catch (Exception exp)
            {
                throw exp;

            }
        }

        /// <summary>
        /// Reads the first LineObject child of the section's theme element. ForeColor,
        /// LineThickness and LineStyle must all be present and numeric; otherwise the attribute
        /// lookup yields null or the parse throws, and the exception propagates.
        /// </summary>
        void showThemeLine(LineObject _LineObject, XmlNode SectionNode)
        {
            try
            {

                XmlNode _Node = SectionNode.SelectSingleNode("LineObject");
                if (_Node != null)
                {
                    _LineObject.LineColor = System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(_Node.Attributes.GetNamedItem("ForeColor").Value));
                    _LineObject.LineThickness = Int32.Parse(_Node.Attributes.GetNamedItem("LineThickness").Value);
                    // A LineStyle of 0 hides the line instead of styling it. Any other value is
                    // cast to the Crystal LineStyle enumeration and makes the line visible again,
                    // so one theme can hide lines and another can restore them.
                    if (Int32.Parse(_Node.Attributes.GetNamedItem("LineStyle").Value) == 0)
                    {
                        _LineObject.ObjectFormat.EnableSuppress = true;

                    }
                    else
                    {
                        _LineObject.ObjectFormat.EnableSuppress = false;
                        _LineObject.LineStyle = (CrystalDecisions.Shared.LineStyle)Int32.Parse(_Node.Attributes.GetNamedItem("LineStyle").Value);
                    }

                }

            }
            catch (Exception exp)
            {
                throw exp;

            }
        }

        /// <summary>
        /// ORs the optional Underline, StrikeThrough, Italic and Bold flags onto Regular; for
        /// example, Bold="true" with Italic="true" gives Bold | Italic. Each flag attribute that is
        /// present must parse as a Boolean, such as "True" or "false" in any case, or Boolean.Parse
        /// throws.
        /// </summary>
        void ShowThemeText(TextObject _TextObject, XmlNode SectionNode)
        {
            try
            {
                XmlNode _Node = SectionNode.SelectSingleNode("TextObject");
                Font TextFont = _TextObject.Font;
                if (_Node != null)
                {
                    System.Drawing.FontStyle fs = System.Drawing.FontStyle.Regular;
                    if (_Node.Attributes.GetNamedItem("Underline") != null)
                    {
                        if (Boolean.Parse(_Node.Attributes.GetNamedItem("Underline").Value))
                        {
                            fs |= FontStyle.Underline;

                        }
                    }
                    if (_Node.Attributes.GetNamedItem("StrikeThrough") != null)
                    {
                        if (Boolean.Parse(_Node.Attributes.GetNamedItem("StrikeThrough").Value))
                        {
                            fs |= FontStyle.Strikeout;

                        }
                    }
                    if (_Node.Attributes.GetNamedItem("Italic") != null)
                    {
                        if (Boolean.Parse(_Node.Attributes.GetNamedItem("Italic").Value))
                        {
                            fs |= FontStyle.Italic;

                        }
                    }
                    if (_Node.Attributes.GetNamedItem("Bold") != null)
                    {
                        if (Boolean.Parse(_Node.Attributes.GetNamedItem("Bold").Value))
                        {
                            fs |= FontStyle.Bold;

                        }
                    }

                    System.Drawing.FontFamily font = null;
                    Font _Font = null;
                    // A new font is built only when FontName is given, and FontSize must then be
                    // present too. Without FontName, the style flags are not applied and the
                    // object keeps its current font.
                    if (_Node.Attributes.GetNamedItem("FontName") != null)
                    {
                        font = new System.Drawing.FontFamily(_Node.Attributes.GetNamedItem("FontName").Value);
                        _Font = new Font(font, (float)Convert.ToDouble(_Node.Attributes.GetNamedItem("FontSize").Value), fs);
                        
                    }

                    if (_Font != null)
                    {
                        // The font and its family are disposed immediately after ApplyFont is
                        // called with them.
                        _TextObject.ApplyFont(_Font);
                        _Font.Dispose();
                        font.Dispose();
                    }

                    // BackColor and ForeColor are read whenever the TextObject element exists, so
                    // both are required. BackColor is parsed as unsigned, which accepts values
                    // above Int32.MaxValue. In the default unchecked context, the cast keeps the
                    // same 32 bits (4294967295 becomes -1) before FromOle converts the OLE colour.
                    _TextObject.Border.BackgroundColor = System.Drawing.ColorTranslator.FromOle((Int32)UInt32.Parse(SectionNode.SelectSingleNode("TextObject").Attributes.GetNamedItem("BackColor").Value));
                    _TextObject.Color = System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(SectionNode.SelectSingleNode("TextObject").Attributes.GetNamedItem("ForeColor").Value));

                }

            }
            catch (Exception exp)
            {
                throw exp;

            }
        }

        /// <summary>
        /// Works like ShowThemeText but for field objects, using the FieldObject child of the
        /// section element. SelectSingleNode is repeated for every attribute and returns the same
        /// first match each time.
        /// </summary>
        void showThemeField(FieldObject _FieldObject, XmlNode FieldNode)
        {
            try
            {
                System.Drawing.FontStyle fs = System.Drawing.FontStyle.Regular;

                if (FieldNode.SelectSingleNode("FieldObject") != null)
                {
                    if (FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("Underline") != null)
                    {
                        if (Boolean.Parse(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("Underline").Value))
                        {
                            fs |= System.Drawing.FontStyle.Underline;
                        }
                    }
                    if (FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("StrikeThrough") != null)
                    {
                        if (Boolean.Parse(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("StrikeThrough").Value))
                        {
                            fs |= FontStyle.Strikeout;

                        }
                    }
                    if (FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("Italic") != null)
                    {
                        if (Boolean.Parse(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("Italic").Value))
                        {
                            fs |= FontStyle.Italic;

                        }
                    }
                    if (FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("Bold") != null)
                    {
                        if (Boolean.Parse(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("Bold").Value))
                        {
                            fs |= FontStyle.Bold;

                        }
                    }

                    // ForeColor is optional here, unlike for text objects; BackColor below is
                    // still required once the FieldObject element exists.
                    if (FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("ForeColor") != null)
                    {
                        _FieldObject.Color = System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("ForeColor").Value));
                    }

                    System.Drawing.FontFamily font = null;
                    Font _Font = null;
                    if (FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("FontName") != null)
                    {
                        font = new System.Drawing.FontFamily(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("FontName").Value);
                        _Font = new Font(font, (float)Convert.ToDouble(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("FontSize").Value), fs);
                    }

                    if (_Font != null)
                    {
                        _FieldObject.ApplyFont(_Font);
                        _Font.Dispose();
                        font.Dispose();
                    }
                    _FieldObject.Border.BackgroundColor = System.Drawing.ColorTranslator.FromOle((Int32)UInt32.Parse(FieldNode.SelectSingleNode("FieldObject").Attributes.GetNamedItem("BackColor").Value));

                }

            }
            catch (Exception exp)
            {

                throw exp;

            }
        }

        /// <summary>
        /// Reads the first BoxObject child. ForeColor, LineStyle, LineThickness, BackColor and
        /// DropShadow are all required, and a missing or malformed one stops the method at that
        /// property, with earlier properties already applied.
        /// </summary>
        void showThemeBox(BoxObject _BoxObject, XmlNode SectionNode)
        {
            try
            {
                XmlNode _Node = SectionNode.SelectSingleNode("BoxObject");
                if (_Node != null)
                {
                    try
                    {
                        // ForeColor goes through Color.FromArgb, so the integer is read as alpha,
                        // red, green and blue from the high byte down; the fill colour below is
                        // parsed as an OLE colour instead.
                        _BoxObject.LineColor = System.Drawing.Color.FromArgb(Convert.ToInt32(_Node.Attributes.GetNamedItem("ForeColor").Value));
                        _BoxObject.LineStyle = (LineStyle)Int32.Parse(_Node.Attributes.GetNamedItem("LineStyle").Value);
                        _BoxObject.LineThickness = Int32.Parse(_Node.Attributes.GetNamedItem("LineThickness").Value);
                        _BoxObject.FillColor = System.Drawing.ColorTranslator.FromOle(((Int32)UInt32.Parse(_Node.Attributes.GetNamedItem("BackColor").Value)));
                        _BoxObject.Border.HasDropShadow = Boolean.Parse(_Node.Attributes.GetNamedItem("DropShadow").Value);
                    }
                    catch (Exception exp)
                    {


                        throw exp;
                    }
                }

            }
            catch (Exception exp)
            {
                throw exp;

            }
        }


        /// <summary>
        /// Translation work horse.
        /// </summary>
        private void ApplyTranslation(ReportDocument _TranslateDocument)
        {
            // For each section, it first recurses into every subreport object, then rewrites the
            // section's eligible text objects.
            try
            {
                // A null document ends the recursion without error.
                if (_TranslateDocument == null)
                    return;

                ReportObjects _ReportObjects;
                SubreportObject _SubReportObject;
                ReportDocument _SubReportDocument = null;
                //loop through each section
                foreach (Section _Section in _TranslateDocument.ReportDefinition.Sections)
                {
                    _ReportObjects = _Section.ReportObjects;
                    //loop through all subreport objects
                    foreach (ReportObject _ReportObject in _ReportObjects)
                    {
                        if (_ReportObject.Kind == ReportObjectKind.SubreportObject)
                        {
                            _SubReportObject = (SubreportObject)_ReportObject;
                            // OpenSubreport returns the subreport as a ReportDocument, and the
                            // recursive call translates it along with any subreports it contains.
                            _SubReportDocument = _SubReportObject.OpenSubreport(_SubReportObject.SubreportName);

                            ApplyTranslation(_SubReportDocument);
                        }
                    }

                    for (Int32 index = 0; index < _Section.ReportObjects.Count; index++)
                    {
                        if (_Section.ReportObjects[index] is TextObject)
                        {
                            // A failure on one text object is swallowed so the rest of the section
                            // and report are still translated.
                            try
                            {
                                TextObject _TextObject = (TextObject)_Section.ReportObjects[index];
                                // Objects whose name starts with notrans, in any case, keep their
                                // text.
                                if (_TextObject.Name.ToLower().StartsWith("notrans"))
                                {
                                    continue;
                                }

                                // What gets skipped depends on CanGrow. A fixed-size object is
                                // left alone if its text holds a square bracket, a brace or
                                // PageNumber; a can-grow object is skipped only for braces. For
                                // example, "Total [USD]" is translated only when CanGrow is on.
                                if (!_TextObject.ObjectFormat.EnableCanGrow)
                                {
                                    if (!_TextObject.Text.Contains("[") && !_TextObject.Text.Contains("]") && !_TextObject.Text.Contains("{") && !_TextObject.Text.Contains("}") && !_TextObject.Text.Contains("PageNumber"))
                                    {
                                        // The object's name is passed along with its text, and the
                                        // result replaces the text in place.
                                        _TextObject.Text = GetTranslateText(_TextObject.Text, _TextObject.Name);
                                    }
                                }
                                else
                                {
                                    if (!_TextObject.Text.Contains("{") && !_TextObject.Text.Contains("}"))
                                    {
                                        _TextObject.Text = GetTranslateText(_TextObject.Text, _TextObject.Name);
                                    }
                                }
                            }
                            catch (Exception)
                            {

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
        #endregion
    }
}
