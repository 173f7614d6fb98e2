/*
 * Pulls the text of every page of a PDF into one space-separated string. Load clears a static
 * buffer, then scans each page's content with Extract, which walks nested containers recursively
 * and appends each text string it finds. Because the buffer is static, each Load call discards the
 * previous document's text. Any failure while opening or reading returns an empty string and
 * reports the path and exception to the extension checker.
 */
using System;
using org.pdfclown.documents.contents.composition;
using org.pdfclown.documents.contents;
using org.pdfclown.files;
using org.pdfclown.documents;
using org.pdfclown.tools;
using org.pdfclown.objects;
using org.pdfclown.documents.contents.objects;
using org.pdfclown.documents.contents.fonts;

namespace IDXService
{
    public class LoadPdfFile
    {
        /// <summary>
        /// Extract fills this and Load reads it; Load clears it before each document.
        /// </summary>
        static string extractedText = string.Empty;

        private static void Extract(ContentScanner level, PrimitiveComposer composer, string documentPath)
        {
            // Any exception ends the scan of this level silently and keeps the text appended so
            // far.
            try
            {
                if (level == null)
                {
                    return;
                }

                // Each MoveNext advances to the next content object at this nesting level;
                // containers recurse into their child level so that nested text is also collected.
                for (; level.MoveNext(); )
                {
                    ContentObject content = level.Current;
                    if (content is Text)
                    {
                        foreach (org.pdfclown.documents.contents.ContentScanner.TextStringWrapper textString in ((org.pdfclown.documents.contents.ContentScanner.TextWrapper)level.CurrentWrapper).TextStrings)
                        {
                            // Every string gets a trailing space, so the strings "Hello" and
                            // "World" give "Hello World ".
                            extractedText += (textString.Text + " ");
                        }
                    }
                    else
                        if (content is ContainerObject)
                    {
                        Extract(level.ChildLevel, composer, documentPath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static string Load(string documentPath)
        {
            string text = string.Empty;
            extractedText = String.Empty;

            try
            {
                using (File file = new File(documentPath))
                {
                    org.pdfclown.documents.Document document = file.Document;

                    // Prepare to stamp the document!
                    PageStamper stamper = new PageStamper();

                    // For each page into the document...
                    if (document.Pages.Count > 0)
                    {
                        foreach (org.pdfclown.documents.Page page in document.Pages)
                        {
                            // ...prepare the page stamper!
                            stamper.Page = page;

                            // ...extract the content parser!
                            Extract(new ContentScanner(page), stamper.Foreground, documentPath);

                            stamper.Flush();
                        }
                    }
                }

                // This is read only after the file is disposed; on an exception it is skipped, and
                // an empty string is returned even if some pages were already scanned.
                text = extractedText;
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
