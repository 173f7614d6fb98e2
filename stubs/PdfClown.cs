// Stand-in for the PDF library org.pdfclown, which NuGet does not serve. It holds only what
// LoadPdfFile and ExtensionChecker use, and reads the PDF with the NuGet package PdfPig: the
// content scanner of a page yields one text object whose text strings are the page's words.
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;

namespace org.pdfclown.files
{
    /// <summary>
    /// A PDF file opened from its path. A file that is not a PDF throws here.
    /// </summary>
    public class File : IDisposable
    {
        private readonly PdfDocument pdfDocument;

        public File(string path)
        {
            pdfDocument = PdfDocument.Open(path);
            Document = new documents.Document(pdfDocument.GetPages().Select(page => new documents.Page(page)).ToList());
        }

        public documents.Document Document { get; }

        public void Dispose()
        {
            pdfDocument.Dispose();
        }
    }
}

namespace org.pdfclown.documents
{
    public class Document
    {
        internal Document(IList<Page> pages)
        {
            Pages = pages;
        }

        public IList<Page> Pages { get; }
    }

    public class Page
    {
        internal Page(UglyToad.PdfPig.Content.Page page)
        {
            Words = page.GetWords().Select(word => word.Text).ToList();
        }

        internal IList<string> Words { get; }
    }
}

namespace org.pdfclown.tools
{
    /// <summary>
    /// Nothing is stamped on the pages: Flush has nothing to write.
    /// </summary>
    public class PageStamper
    {
        public documents.Page Page { get; set; }

        public documents.contents.composition.PrimitiveComposer Foreground { get; } = new documents.contents.composition.PrimitiveComposer();

        public void Flush()
        {
        }
    }
}

namespace org.pdfclown.documents.contents.composition
{
    public class PrimitiveComposer
    {
    }
}

namespace org.pdfclown.documents.contents.objects
{
    public abstract class ContentObject
    {
    }

    public class Text : ContentObject
    {
    }

    public abstract class ContainerObject : ContentObject
    {
    }
}

namespace org.pdfclown.documents.contents
{
    using org.pdfclown.documents.contents.objects;

    /// <summary>
    /// Scans one level of a page's content: a single text object holding the page's words.
    /// </summary>
    public class ContentScanner
    {
        private readonly List<ContentObject> objects = new List<ContentObject>();
        private readonly List<object> wrappers = new List<object>();
        private int index = -1;

        public ContentScanner(Page page)
        {
            objects.Add(new Text());
            wrappers.Add(new TextWrapper(page.Words.Select(word => new TextStringWrapper(word)).ToList()));
        }

        public bool MoveNext()
        {
            index++;
            return index < objects.Count;
        }

        public ContentObject Current => objects[index];

        public object CurrentWrapper => wrappers[index];

        /// <summary>
        /// The scanned content holds no container objects, so there is no level below.
        /// </summary>
        public ContentScanner ChildLevel => null;

        public class TextWrapper
        {
            internal TextWrapper(IList<TextStringWrapper> textStrings)
            {
                TextStrings = textStrings;
            }

            public IList<TextStringWrapper> TextStrings { get; }
        }

        public class TextStringWrapper
        {
            internal TextStringWrapper(string text)
            {
                Text = text;
            }

            public string Text { get; }
        }
    }
}

namespace org.pdfclown.objects
{
    // LoadPdfFile imports this namespace; none of its types are used.
    internal static class NamespaceMarker
    {
    }
}

namespace org.pdfclown.documents.contents.fonts
{
    // LoadPdfFile imports this namespace; none of its types are used.
    internal static class NamespaceMarker
    {
    }
}
