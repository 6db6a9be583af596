/*
 * Declares certificate creation using caller-supplied functions that build the fixed document and
 * save it.
 */
using System.Windows.Documents;

namespace NorleLor.Logic.Printing.Interfaces
{
    public interface ICreateCertificate
    {
        bool CreateCertificate(bool isDay, string pupilName, string className, string date, System.Func<bool, string, string, string, FixedDocument> certificateGenerator, System.Func<FixedDocument, string> xpsDocumentSaver);
    }
}
