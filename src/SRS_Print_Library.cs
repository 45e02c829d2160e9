/*
 * Prints a report through its client document's print output controller. Printer, copies,
 * collation and page range come from the given PrinterSettings, and the job title is the report's
 * file name without its folder or extension.
 */
using System;
using System.Drawing.Printing;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.ReportAppServer.Controllers;

namespace ZENVIVIK
{
    public class SRS_Print_Library
    {
        public SRS_Print_Library()
        {
        }

        public void PrintToPDFprinter(PrinterSettings PS, ReportDocument _ReportDocument, ISCDReportClientDocument RCD)
        {
            try
            {
                PrintReportOptions o_PrintReportOptions = new PrintReportOptionsClass();

                // The printer name is read through DefaultPageSettings.PrinterSettings rather than
                // directly from PS.
                o_PrintReportOptions.PrinterName = PS.DefaultPageSettings.PrinterSettings.PrinterName;
                o_PrintReportOptions.NumberOfCopies = PS.Copies;
                o_PrintReportOptions.Collated = PS.Collate;
                if (PS.PrintRange != PrintRange.AllPages)
                {
                    o_PrintReportOptions.AddPrinterPageRange(PS.FromPage, PS.ToPage);
                }

                string fileName = _ReportDocument.FileName.ToString();
                // Keeps the text after the last backslash minus four characters. For
                // "C:\r\Sales.rpt" (length 14, last backslash at 4) the start is 5 and the length
                // is 14-3-6 = 5, giving "Sales".
                fileName = fileName.Substring(fileName.LastIndexOf(@"\") + 1, _ReportDocument.FileName.Length - 3 - (fileName.LastIndexOf(@"\") + 2));

                o_PrintReportOptions.JobTitle = fileName;

                RCD.PrintOutputController.PrintReport(o_PrintReportOptions);

            }
            catch (Exception Except)
            {
                // A bare throw passes the original exception and its stack trace to the caller.
                throw;
            }
        }
    }
}
