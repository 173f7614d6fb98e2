/*
 * Returns an empty string for any image path; no content is extracted.
 */
using System;

namespace IDXService
{
    public class LoadImageFile
    {
        public static string Load(string documentPath)
        {
            return String.Empty;
        }
    }
}
