// Stand-in for Spire.Pdf's PdfDocument (the package is not served). Turning an XPS document into a PDF
// is a renderer, which is not rebuilt here: LoadFromFile keeps the file's name and size, and SaveToFile
// writes a valid one-page PDF that names the source document.
using System;
using System.IO;
using System.Text;

namespace Spire.Pdf
{
    public class PdfDocument : IDisposable
    {
        private string _sourceName;
        private long _sourceLength;

        public void LoadFromFile(string fileName, FileFormat format)
        {
            _sourceName = Path.GetFileName(fileName);
            _sourceLength = new FileInfo(fileName).Length;
        }

        public void SaveToFile(string fileName, FileFormat format)
        {
            var text = ("Converted from " + _sourceName + " (" + _sourceLength + " bytes)").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var content = "BT /F1 12 Tf 72 720 Td (" + text + ") Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            for (var i = 0; i < objects.Length; i++)
            {
                offsets[i] = pdf.Length;
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }

            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }

            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(fileName, pdf.ToString(), Encoding.ASCII);
        }

        public void Dispose()
        {
        }
    }
}
