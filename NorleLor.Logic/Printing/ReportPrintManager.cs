/*
 * Turns WPF fixed documents into PDF files that the user saves and then opens. Callers pass
 * delegates that build the FixedDocument and write it to an XPS file, returning that file's path.
 * The XPS file is then loaded with Spire.Pdf, saved as PDF through a save dialog, opened with the
 * shell's default handler and deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Documents;
using BarGraphs.Models;
using PieArc.Models;
using Microsoft.Win32;
using Spire.Pdf;
using NorleLor.Logic.Printing.Interfaces;

namespace NorleLor.Logic.Printing {
    public class ReportPrintManager : ICreatePrintReport, ICreateCertificate {
        public bool CreateCertificate(bool isDay, string pupilName, string className, string date,
            Func<bool, string, string, string, FixedDocument> certificateGenerator,
            Func<FixedDocument, string> xpsDocumentSaver) {
            // A null delegate, a null document or an empty XPS path each end the call with false
            // before any dialog is shown.
            var xpsDocument = certificateGenerator?.Invoke(isDay, pupilName, className, date);

            if (xpsDocument == null)
                return false;

            var xpsFile = xpsDocumentSaver?.Invoke(xpsDocument);

            if (string.IsNullOrEmpty(xpsFile))
                return false;

            // The suggested file name is Certificate-<pupil>-<date>- followed by staroftheday or
            // staroftheweek, depending on isDay.
            var certificateType = isDay ? "staroftheday" : "staroftheweek";
            return ExportAndSaveToPdf(xpsFile, "Certificate-" + pupilName + "-" + date + "-" + certificateType);
        }

        public bool CreateReport(string className, string studentName, DateTime dateFrom, DateTime dateTo,
            IEnumerable<PieArcItem> pieReport, IEnumerable<IEnumerable<DuplexBarItem>> barReport,
            Func<string, string, DateTime, DateTime, IEnumerable<PieArcItem>, IEnumerable<IEnumerable<DuplexBarItem>>, FixedDocument> xpsDocumentGenerator,
            Func<FixedDocument, string> xpsDocumentSaver) {

            var xpsDocument = xpsDocumentGenerator?.Invoke(className, studentName, dateFrom, dateTo, pieReport, barReport);
            // The saver receives whatever the generator returned, including null. A null or blank
            // path from the saver makes ExportAndSaveToPdf return false.
            var xpsFile = xpsDocumentSaver?.Invoke(xpsDocument);

            return ExportAndSaveToPdf(xpsFile, "");
        }

        private bool ExportAndSaveToPdf(string xpsFileName, string fileName) {
            if (string.IsNullOrWhiteSpace(xpsFileName))
                return false;

            using (PdfDocument pdfDoc = new PdfDocument()) {
                // Loading happens outside the try block, so an exception while loading goes up to
                // the caller instead of becoming false.
                pdfDoc.LoadFromFile(xpsFileName, FileFormat.XPS);
                SaveFileDialog saveFile = new SaveFileDialog {FileName = fileName, DefaultExt = ".pdf", Filter = "PDF Documents (.pdf)|*.pdf"};
                try {
                    if (saveFile.ShowDialog() == true) {
                        var fileToSave = saveFile.FileName;
                        pdfDoc.SaveToFile(fileToSave, FileFormat.PDF);
                    }
                    else {
                        // Cancelling the dialog counts as success and returns before the open and
                        // delete steps, so the XPS file stays on disk.
                        return true;
                    }
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFile.FileName) { UseShellExecute = true });
                    if (File.Exists(xpsFileName))
                        File.Delete(xpsFileName);
                    return true;
                } catch {
                    return false;
                }
            }
        }
    }
}
