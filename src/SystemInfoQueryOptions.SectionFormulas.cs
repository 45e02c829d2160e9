using System;
using System.Collections.Generic;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.Data.OleDb;
using System.Windows.Forms;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.ReportDefModel;

namespace ZENVIVIK
{
	public partial class SystemInfoQueryOptions
	{

		/// <summary>
		/// For each section, checks twelve section condition formula types, one block per type. A
		/// formula is acted on when its text is non-empty and mentions SystemInformation,
		/// QueryOptions or TranslatedText. The section must also not be reported by
		/// ContainsSubReport. For a match, the formula is rewritten and the section is swapped out
		/// of its area for a clone at the same index.
		/// </summary>
		private void SetupSectionFormulasSystemInfo()
		{
		// Any exception ends the whole walk over areas and sections and goes to the caller. Swaps
		// already made stay in place.
		try
		{
		// Counter for placeholder section names. It is local to this call and is bumped each time
		// a placeholder is created.
		int DummyNumber = 0;
		// Areas are walked in the order RCD.ReportDefinition.Areas returns them, and the
		// placeholder counter carries on across areas.
		foreach (CrystalDecisions.ReportAppServer.ReportDefModel.Area RCDArea in RCD.ReportDefinition.Areas)
		{
		foreach (CrystalDecisions.ReportAppServer.ReportDefModel.Section RCDSection in RCDArea.Sections)
		{
		// The checks in every block below read this format, which is taken once before any swap
		// for this section.
		CrystalDecisions.ReportAppServer.ReportDefModel.SectionFormat RCDSectionFormat = RCDSection.Format;
		
		//We need to add .Count in the next line since formulas that are not set return an object even if they are not set
		if (RCDSectionFormat.ConditionFormulas.Count > 0)
		{
		//HideForDrillDown
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text))
		{
		// Contains is an ordinal, case-sensitive substring test. A name in a different case does
		// not match, while any text holding the name, even inside a longer word or a string
		// literal, does.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text.Contains("TranslatedText"))
		{
		// Sections for which ContainsSubReport is true are left unchanged, even when the formula
		// matches.
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		// The formula text is passed through UpdateSystemInfoText and written back to the same
		// formula type on RCDSection.
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableHideForDrillDown].Text);
		
		// The index is read before any Add or Remove, so it is the section's original position in
		// the area. Both the placeholder and the new section are inserted at it.
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		// A section is removed and re-added below. When it is the only section in its area, a
		// placeholder is inserted first so the area never has zero sections between the Remove and
		// the Add.
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		// Names run SRSDummy0, SRSDummy1, and so on. The counter is shared by every formula type
		// and every area in one call, so a placeholder left behind by a failed removal does not
		// share its name with a later one. The counter starts again at 0 on each call.
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		// The placeholder takes the area's kind so it matches the area it is inserted into.
		DummySection.Kind = RCDArea.Kind;
		// The placeholder is inserted at the section's old index, so the original shifts up one.
		// With the section alone at index 0: the placeholder goes to 0 and the section to 1.
		// Removing the section leaves the placeholder at 0. Adding the new section at 0 pushes the
		// placeholder to 1. The count is then 2 and the placeholder is removed, leaving the new
		// section at index 0.
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		// Structural changes go through the RAS ReportSectionController rather than through the
		// Sections collection itself.
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		// The section cloned at the start of this block goes back in at the old position, so the
		// order of sections in the area is kept.
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		// The placeholder is removed only when this swap created it and the area holds exactly two
		// sections, the placeholder and the new section. In any other case it stays in the area.
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		// A failure here is swallowed, so the placeholder section remains in the layout while
		// processing carries on.
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//GroupNumberPerPage
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeGroupNumberPerPage].Text))
		{
		// Same test as for HideForDrillDown, now for GroupNumberPerPage. Each formula type is
		// handled on its own, so a section whose formulas match several types goes through the
		// swap once per matching type.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeGroupNumberPerPage].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeGroupNumberPerPage].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeGroupNumberPerPage].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeGroupNumberPerPage].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeGroupNumberPerPage].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		// The placeholder check is repeated for each formula type. A section swapped by an earlier
		// block is looked up again here.
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//SuppressIfBlank
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text))
		{
		// Same test for SuppressIfBlank. A null or empty formula is skipped before any substring
		// test runs.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppressIfBlank].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		// The placeholder is again used only when the area holds a single section.
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//EnableNewPageBefore
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text))
		{
		// Same test for EnableNewPageBefore.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageBefore].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//PrintAtBottomOfPage
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text))
		{
		// Same test for PrintAtBottomOfPage.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnablePrintAtBottomOfPage].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//EnableNewPageAfter
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text))
		{
		// Same test for EnableNewPageAfter.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableNewPageAfter].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//EnableSuppress
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppress].Text))
		{
		// Same test for EnableSuppress.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppress].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppress].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppress].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppress].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppress].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//UnderlaySection
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text))
		{
		// Same test for UnderlaySection.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableUnderlaySection].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//KeepTogether
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableKeepTogether].Text))
		{
		// Same test for KeepTogether.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableKeepTogether].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableKeepTogether].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableKeepTogether].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableKeepTogether].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableKeepTogether].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//ResetPageNumberAfter
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text))
		{
		// Same test for ResetPageNumberAfter.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableResetPageNumberAfter].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//BackgroundColor
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeBackgroundColor].Text))
		{
		// Same test for BackgroundColor. Only the condition formula text is examined, not a fixed
		// colour value.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeBackgroundColor].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeBackgroundColor].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeBackgroundColor].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeBackgroundColor].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeBackgroundColor].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//ClampPageFooter
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text))
		{
		// Same test for ClampPageFooter.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableClampPageFooter].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		
		//CssClass
		if (!string.IsNullOrEmpty(RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeCssClass].Text))
		{
		// Same test for CssClass, the last of the twelve formula types checked for each section.
		if (RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeCssClass].Text.Contains("SystemInformation") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeCssClass].Text.Contains("QueryOptions") || RCDSectionFormat.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeCssClass].Text.Contains("TranslatedText"))
		{
		if (!ContainsSubReport(RCDSection))
		{
		//To access a property or method of an object embedded in an object, you need to use the Clone
		//method to get a copy of the top-level object before you can access its embedded objects' 
		//properties and methods. In this case, we are going to change the SectionFormat property
		//of the Section object - which is embedded in the Area object. 
		
		CrystalDecisions.ReportAppServer.ReportDefModel.Section NewlyCreatedSection = RCDSection.Clone(true);
		
		RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeCssClass].Text = UpdateSystemInfoText(RCDSection.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeCssClass].Text);
		
		int OldSectionIndex = RCDArea.Sections.FindIndexOf(RCDSection);
                
		CrystalDecisions.ReportAppServer.ReportDefModel.Section DummySection = null;
		if (RCDArea.Sections.Count == 1)
		{
		DummySection = new CrystalDecisions.ReportAppServer.ReportDefModel.Section();
		DummySection.Name = "SRSDummy" + DummyNumber.ToString();
		DummyNumber = DummyNumber + 1;
		DummySection.Kind = RCDArea.Kind;
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(DummySection, RCDArea, OldSectionIndex);
		}
		
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(RCDSection);
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Add(NewlyCreatedSection, RCDArea, OldSectionIndex);
		
		// As in the other blocks, a placeholder that cannot be removed stays in the area.
		if (RCDArea.Sections.Count == 2 && DummySection != null)
		{
		//In some versions this command throws an exception.  So, do a try catch around it here.
		try
		{
		_ReportDocument.ReportClientDocument.ReportDefController.ReportSectionController.Remove(DummySection);
		} catch (Exception ex)
		{
		}
		}
		}
		}
		}
		}
		}
		}
		} catch (Exception ex)
		{
		throw;
		}
		}
	}
}
