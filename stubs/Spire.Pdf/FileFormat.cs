// Stand-in for Spire.Pdf's FileFormat (the package is not served): the two formats ReportPrintManager uses.
namespace Spire.Pdf
{
    public enum FileFormat
    {
        XPS,
        PDF,
    }
}
