/*
 * Lets string values decode themselves to text using an Encoding the caller chooses.
 */
using System.Text;

namespace ExcelDataReader.Core.BinaryFormat
{
    internal interface IXlsString
    {
        string GetValue(Encoding encoding);
    }
}
