/*
 * Indexes only the file name, e.g. "reports/q1.final.pdf" gives "q1.final".
 */
using System.IO;

namespace IDXService
{
    public class LoadUnknownFile
    {
        public static string Load(string documentPath)
        {
            return Path.GetFileNameWithoutExtension(documentPath);
        }
    }
}
