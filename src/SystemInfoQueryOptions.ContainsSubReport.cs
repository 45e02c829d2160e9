/*
 * Checks a Crystal Reports section's report objects and reports whether any of them is a
 * subreport.
 */
using System;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.CrystalReports.Engine;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using sysproreportingservices;
using Microsoft.Win32;

namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        #region InspectReportSections

        /// <summary>
        /// Returns true when at least one object in the section has the subreport kind, and false
        /// when none does or the section has no objects.
        /// </summary>
        private bool ContainsSubReport(CrystalDecisions.ReportAppServer.ReportDefModel.Section section)
        {
            bool containsSubReport = false;
            try
            {
                // Every object is visited even after a match, so one subreport among many still
                // yields true.
                foreach (ISCRReportObject reportObject in section.ReportObjects)
                {
                    // If it's a subreport, flag it
                    if (reportObject.Kind == CrReportObjectKindEnum.crReportObjectKindSubreport)
                    {
                        containsSubReport = true;
                    }
                }
                return containsSubReport;
            }
            catch (System.Exception ex)
            {
                // Any error raised while reading the section's objects reaches the caller.
                throw ex;
            }
        }

        #endregion
    }
}
