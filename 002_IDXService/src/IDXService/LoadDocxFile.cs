/*
 * Extracts a Word document's body text for indexing; any failure yields an empty string and passes
 * the path and exception text to the extension checker.
 */
using System;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;

namespace IDXService
{
    public class LoadDocxFile
    {
        public static string Load(string documentPath)
        {
            string text = string.Empty;

            try
            {
                using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(documentPath, false))
                {
                    // InnerText joins all descendant text with no separators, so paragraph
                    // boundaries are lost in the result.
                    text = wordDoc.MainDocumentPart.Document.Body.InnerText;
                }
            }
            catch (Exception ex)
            {
                text = String.Empty;
                BadExtensionAnalyzer.ExtensionChecker.Analyze(documentPath, ex.ToString());
            }
            return text;
        }
    }
}
