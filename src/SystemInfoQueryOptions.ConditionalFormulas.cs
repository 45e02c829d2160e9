/*
 * Rewrites the condition formulas attached to a single report object's format. The work is done by
 * SetupConditionalFormulas, which checks twelve condition-formula slots one after another: CSS
 * class, width and X offsets, display string, can-grow, close-at-page-break, keep-together,
 * suppress, horizontal alignment, hyperlink, rotation and tooltip. A slot's text is passed through
 * UpdateSystemInfoText only when it is non-empty and mentions one of three markers, and the result
 * is written back to that slot. Slots are handled independently and share no state apart from the
 * report object passed in.
 */
using System;
using CrystalDecisions.ReportAppServer.ReportDefModel;


namespace ZENVIVIK
{
  public partial class SystemInfoQueryOptions
  {
    /// <summary>
    /// Works entirely by side effect on _rasReportObject and returns nothing. Each
    /// condition-formula type gets the same guard, match and replace sequence, so a new formula
    /// type can be handled by copying one block and changing its enum value in every place. Each
    /// block fetches the formula again with get_Formula instead of keeping a local, so the check,
    /// the read and the write in a block all go through the same enum value.
    /// </summary>
    private void SetupConditionalFormulas(ReportObject _rasReportObject)
    {
      
     // The try covers every block, so a failure in a later slot leaves any earlier slots that were
     // already rewritten in their new state.
     try
    {

     // The IsNullOrEmpty guard must come before the Contains checks, because calling Contains on a
     // null Text would throw. An unset or blank CSS class formula is skipped and left untouched.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeCssClass).Text))
     {
       // The three markers are checked with string.Contains, which is ordinal and case-sensitive.
       // A formula holding "{QueryOptions.Name}" matches, while "queryoptions" does not. Matching
       // any one marker is enough, and the later checks are short-circuited once one succeeds.
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeCssClass).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeCssClass).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeCssClass).Text.Contains("TranslatedText"))
       {
         // The whole formula text goes to UpdateSystemInfoText, and the returned string replaces
         // it, not just the part that matched. A text that matched is rewritten once per call to
         // this method.
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeCssClass).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeCssClass).Text);
       }
     }


     // The width-delta formula is tested on its own. A marker found in the CSS class formula above
     // does not cause this slot to be rewritten, and no marker here affects the other slots.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaWidth).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaWidth).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaWidth).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaWidth).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaWidth).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaWidth).Text);
       }
     }


     // The X-offset formula follows the same pattern: it is skipped when its text is null or empty
     // and rewritten only on a marker match.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaX).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaX).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaX).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaX).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaX).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDeltaX).Text);
       }
     }


     // The display-string formula is often the one that produces visible text, but it is treated
     // no differently. The same three markers and the same rewrite apply.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDisplayString).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDisplayString).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDisplayString).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDisplayString).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDisplayString).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeDisplayString).Text);
       }
     }


     // Boolean-style formulas such as can-grow hold formula text just like the others, so a marker
     // inside a condition expression triggers the same whole-text rewrite.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCanGrow).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCanGrow).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCanGrow).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCanGrow).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCanGrow).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCanGrow).Text);
       }
     }


     // The close-at-page-break formula is handled with the identical guard-then-match sequence.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCloseAtPageBreak).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCloseAtPageBreak).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCloseAtPageBreak).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCloseAtPageBreak).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCloseAtPageBreak).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableCloseAtPageBreak).Text);
       }
     }


     // The keep-together formula is checked separately, even when an earlier slot has already been
     // rewritten in this call.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableKeepTogether).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableKeepTogether).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableKeepTogether).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableKeepTogether).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableKeepTogether).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableKeepTogether).Text);
       }
     }


     // The suppress formula decides visibility, but it goes through the same text rewrite with no
     // special handling.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableSuppress).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableSuppress).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableSuppress).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableSuppress).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableSuppress).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeEnableSuppress).Text);
       }
     }


     // The horizontal-alignment formula is processed the same way. An empty alignment formula
     // stays empty because the guard skips it.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHorizontalAlignment).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHorizontalAlignment).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHorizontalAlignment).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHorizontalAlignment).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHorizontalAlignment).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHorizontalAlignment).Text);
       }
     }


     // The hyperlink formula text is rewritten only when it contains one of the markers. Text
     // without a marker, such as a plain URL expression, is left as it is.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHyperlink).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHyperlink).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHyperlink).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHyperlink).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHyperlink).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeHyperlink).Text);
       }
     }


     // The rotation formula uses the same pattern as the other slots.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeRotation).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeRotation).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeRotation).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeRotation).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeRotation).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeRotation).Text);
       }
     }


     // The tooltip formula is the last of the twelve slots. After this block, every slot whose
     // text contained a marker has been replaced with the output of UpdateSystemInfoText.
     if (!string.IsNullOrEmpty(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeToolTipText).Text))
     {
       if (_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeToolTipText).Text.Contains("SystemInformation")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeToolTipText).Text.Contains("QueryOptions")
       || _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeToolTipText).Text.Contains("TranslatedText"))
       {
         _rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeToolTipText).Text = UpdateSystemInfoText(_rasReportObject.Format.ConditionFormulas.get_Formula(CrObjectFormatConditionFormulaTypeEnum.crObjectFormatConditionFormulaTypeToolTipText).Text);
       }
     }

    }
    catch (Exception ex)
    {
      // Any exception from reading, matching, rewriting or assigning a formula is not handled here
      // but passed on to the caller. Slots already rewritten before the failure are not restored.
      throw ex;

    }
    }
  }
}
