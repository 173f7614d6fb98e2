using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace IDXService.Tests
{
    /// <summary>
    /// An IDX instance started as the service starts it, on a fresh instance folder, with a folder
    /// of its own for test files; requests go over its named pipe.
    /// </summary>
    internal class Instance : MasterService
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "idx-tests", Guid.NewGuid().ToString("N"));

        public Instance(bool fresh = true)
        {
            IDX.SetInstanceName();
            if (fresh)
            {
                Directory.Delete(IDX.instancePath, true);
                IDX.generalSettings = new IDX.GeneralSettings();
            }
            // clear what an earlier instance in this process left in the statics
            IDX.stopWords.Clear();
            IDX.SqlElements.Clear();
            IDX.LargeDocuments.Clear();
            IDX.watchedFolders.ForEach(watcher => watcher.Dispose());
            IDX.watchedFolders.Clear();
            IDX.ReadyToOptimize = false;
            Directory.CreateDirectory(Folder);
            OnStart(null);
            Assert.True(WaitFor(() => IDX.ReadyToOptimize));
        }

        protected override void Dispose(bool disposing)
        {
            WaitFor(() => !IDX.IndexingInProgress && IDX.SqlElements.Count == 0 && !IDX.QueueFullRebuild);
            // the listener comes back after each request; once stopped, the one waiting on the
            // pipe serves a last, empty line, and the workers see the stop within a second
            Thread.Sleep(500);
            OnStop();
            Thread.Sleep(1500);
            Task.Run(() => Send(string.Empty)).Wait(5000);
            Directory.Delete(Folder, true);
            base.Dispose(disposing);
        }

        public static string Send(string request, string pipeName = null)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName ?? IDX.CrestadoroInstanceName, PipeDirection.InOut))
                    {
                        client.Connect(1000);
                        StreamWriter writer = new StreamWriter(client);
                        writer.WriteLine(request);
                        writer.Flush();
                        return new StreamReader(client).ReadLine();
                    }
                }
                catch (Exception e) when ((e is IOException || e is TimeoutException) && attempt < 10)
                {
                    // on Unix the listener's socket is new for each request: a client that comes
                    // before it exists, or while the last one is closing, tries again
                    Thread.Sleep(200);
                }
            }
        }

        public static T Send<T>(string request)
        {
            return JsonConvert.DeserializeObject<T>(Send(request));
        }

        public static IDX.SearchResults Search(string phrase, bool exactMatchOnly = false)
        {
            return Send<IDX.SearchResults>((exactMatchOnly ? "SISKO-SEVEN-ONE-GREEN-SEARCH-EXACT-MATCH " : "SISKO-SEVEN-ONE-GREEN-SEARCH-ALL-OPTIONS ") + phrase);
        }

        public void AddFolder()
        {
            Send("SISKO-SEVEN-ONE-GREEN-ADD-FOLDER " + Folder);
        }

        /// <summary>
        /// The optimizer's worker looks at the index up to a second after the ready signal; with
        /// nothing to do it idles a minute, so that a test can drive the optimizer itself.
        /// </summary>
        public static void LetTheOptimizerGoIdle()
        {
            Thread.Sleep(2000);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Reads one number from an instance database on a connection of the test's own.
        /// </summary>
        public static long Scalar(string sql, string database = "Index")
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Path.Combine(IDX.instancePath, database + ".db")))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return Convert.ToInt64(command.ExecuteScalar());
                }
            }
        }

        public static string ReadLog(string logPath)
        {
            string path = logPath.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd"));
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public string WriteText(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A named pipe in the folder: whoever reads it waits until the test writes to it.
        /// </summary>
        public string MakeFifo(string name)
        {
            string path = Path.Combine(Folder, name);
            Process.Start("mkfifo", path).WaitForExit();
            return path;
        }

        /// <summary>
        /// Writes to a named pipe once its reader has opened it, from another process: Mono's share
        /// rules keep a process from writing to a file that it reads.
        /// </summary>
        public static bool Feed(string fifo, string text)
        {
            Process writer = Process.Start(new ProcessStartInfo("dd", "status=none of=" + fifo) { UseShellExecute = false, RedirectStandardInput = true });
            writer.StandardInput.Write(text);
            writer.StandardInput.Close();
            return writer.WaitForExit(30000);
        }

        public string WriteDocx(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            using (WordprocessingDocument document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                document.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body(new Paragraph(new Run(new Text(text)))));
            }
            return path;
        }

        public string WritePdf(string name, string text)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(text, 12, new PdfPoint(25, 700), font);
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, builder.Build());
            return path;
        }
    }
}
