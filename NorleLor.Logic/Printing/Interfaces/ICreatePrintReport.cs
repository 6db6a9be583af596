/*
 * Declares printing a class and student report over a date range, where pie and bar data are
 * passed in with caller-supplied functions that build the fixed document from those values and
 * save it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using BarGraphs.Models;
using PieArc.Models;

namespace NorleLor.Logic.Printing.Interfaces
{
    public interface ICreatePrintReport
    {
        bool CreateReport(string className, string studentName, DateTime dateFrom, DateTime dateTo, IEnumerable<PieArcItem> pieReport, IEnumerable<IEnumerable<DuplexBarItem>> barReport, System.Func<string,string,DateTime,DateTime,IEnumerable<PieArcItem>,IEnumerable<IEnumerable<DuplexBarItem>>,FixedDocument> xpsDocumentGenerator, System.Func<FixedDocument,string> xpsDocumentSaver);
    }
}
