/*
 * Generic workbook contract: a result count, an enumeration of worksheets of the given type, and
 * number formats looked up by index.
 */
using System.Collections.Generic;

namespace ExcelDataReader.Core
{
    internal interface IWorkbook<TWorksheet>
        where TWorksheet : IWorksheet
    {
        int ResultsCount { get; }

        IEnumerable<TWorksheet> ReadWorksheets();

        NumberFormat.NumberFormatString GetNumberFormatString(int index);
    }
}
