/*
 * Sends a loaded Crystal Reports document to the printer chosen in a Windows Forms print dialog.
 * The constructor keeps the document and dialog and takes the document's client document, whose
 * print output controller PrintSRSReport drives. The dialog's printer settings are read only when
 * PrintSRSReport runs, not at construction.
 */
using System;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.Controllers;

namespace ZENVIVIK
{
   public class SRS_Crystal_Wrapper
    {
       #region Properties

       ReportDocument _ReportDocument { get; set; }
       ISCDReportClientDocument RCD { get; set; }
       System.Windows.Forms.PrintDialog PD { get; set; }
       #endregion Properties

       #region Public Methods

       public SRS_Crystal_Wrapper(ReportDocument reportdocument, System.Windows.Forms.PrintDialog pd)
       {
           _ReportDocument = reportdocument;
           PD = pd;

           if (_ReportDocument != null)
           {
               // When the document is null, RCD stays unset and PrintSRSReport throws once it
               // reaches the print controller.
               RCD = _ReportDocument.ReportClientDocument;
           }
       }

       #endregion Public Methods

       public void PrintSRSReport()
       {
           // Create a new report options structure.
           try
           {
               // Copies, page range, collation and printer name come from the dialog's printer
               // settings. The page range is added only when the user did not pick all pages.
               PrintReportOptions PRO = new PrintReportOptionsClass();
               PRO.NumberOfCopies = PD.PrinterSettings.Copies;
               if (PD.PrinterSettings.PrintRange != System.Drawing.Printing.PrintRange.AllPages)
               {
                   // Prints only pages FromPage to ToPage, for example 2 and 5 print pages 2
                   // through 5.
                   PRO.AddPrinterPageRange(PD.PrinterSettings.FromPage, PD.PrinterSettings.ToPage);
               }
               PRO.Collated = PD.PrinterSettings.Collate;

               PRO.PrinterName = PD.PrinterSettings.PrinterName;


               RCD.PrintOutputController.PrintReport(PRO);
           }
           catch (Exception Ex)
           {
               // A bare throw passes the original exception and its stack trace to the caller.
               throw;
           }
       }

       private void PaperSize(PrintReportOptions PRO)
       {
       }
    }
}
