/*
 * Declares a type with only an empty constructor; it loads nothing.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace IDXService
{
    public class LoadXlsxFile
    {
        public LoadXlsxFile()
        {
        }
    }
}
