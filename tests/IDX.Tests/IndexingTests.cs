/*
 * The whole-instance tests write files into the instance's folder and poll searches or database
 * counts, while a few tests call IDX helpers such as IndexData and CalculateSecondsSinceEpoch with
 * no instance at all. Named pipes control the timing: a reader of a FIFO blocks until Feed writes
 * to it, which holds an indexing pass or the optimizer on one known file while the test switches
 * indexing off. Tests that run the optimizer themselves first call LetTheOptimizerGoIdle, so its
 * worker sleeps and does not race them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IDXService.Tests
{
    public class IndexingTests
    {
        [Fact]
        public void EveryKindOfFileIsIndexedAndSearchedByOccurrences()
        {
            using (Instance instance = new Instance())
            {
                // an unknown type is indexed once its extension is allowed: by its file name
                Instance.Send("SISKO-SEVEN-ONE-GREEN-UPDATE-FILE-EXTENSIONS .txt,.docx,.pdf,.jpg,.xyz");
                // Waiting until neither the extension-change flag nor the full-rebuild flag is set
                // keeps the folder add below from overlapping the work the extension change
                // starts.
                Assert.True(Instance.WaitFor(() => !IDX.ChangeInFileExtensionsDetected && !IDX.QueueFullRebuild));
                string text = instance.WriteText("plain.txt", "apple apple apple banana");
                string docx = instance.WriteDocx("letter.docx", "apple banana kiwi");
                DateTime written = new DateTime(2020, 1, 1);
                // A fixed last-write time lets the check below tell whether reading the document
                // touched the file.
                File.SetLastWriteTime(docx, written);
                string pdf = instance.WritePdf("paper.pdf", "apple cherry");
                string image = Path.Combine(instance.Folder, "photo.jpg");
                // Three bytes are enough here, because the image is expected to be found by its
                // file name, photo, and not by its content.
                File.WriteAllBytes(image, new byte[] { 0xFF, 0xD8, 0xFF });
                string unknown = Path.Combine(instance.Folder, "mystery.xyz");
                File.WriteAllBytes(unknown, new byte[] { 1, 2, 3 });
                instance.AddFolder();
                // The text, docx and pdf files all contain apple, so three hits means all three
                // were read.
                Assert.True(Instance.WaitFor(() => Instance.Search("apple").FilesFound == 3));

                // plain.txt holds apple three times and each other file holds it once, so ranking
                // by occurrences puts it first.
                Assert.Equal(text, Instance.Search("apple").Files[0]);
                Assert.Equal(new[] { docx }, Instance.Search("kiwi").Files);
                // reading a document leaves it as it was
                Assert.Equal(written, File.GetLastWriteTime(docx));
                Assert.Equal(new[] { pdf }, Instance.Search("cherry").Files);
                Assert.Equal(new[] { image }, Instance.Search("photo").Files);
                Assert.Equal(new[] { unknown }, Instance.Search("mystery").Files);

                Assert.Equal(2, Instance.Search("kiwi cherry").FilesFound);
                // Without exact match, each word finds its own file, giving 2. With exact match,
                // no single file holds both kiwi and cherry, giving 0.
                Assert.Equal(0, Instance.Search("kiwi cherry", true).FilesFound);
                Assert.Equal(new[] { pdf }, Instance.Search("cherry", true).Files);

                // Two characters fall short of the minimum of three, so the search is refused with
                // this message.
                IDX.SearchResults tooShort = Instance.Search("ap");
                Assert.False(tooShort.Success);
                Assert.Equal("please enter at least 3 characters", tooShort.StatusMessage);
            }
        }

        [Fact]
        public void AnIndexingPassEndsWhenSwitchedOffOrWhenItFails()
        {
            using (Instance instance = new Instance())
            {
                instance.AddFolder();
                // Waiting for one watcher makes sure indexing is switched off only after the
                // folder is watched.
                Assert.True(Instance.WaitFor(() => IDX.watchedFolders.Count == 1));
                Instance.Send("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED");
                string pipe = instance.MakeFifo("pipe.txt");
                // With indexing off, new files still get Document rows, first the pipe and then
                // queued.txt, but their content is not read.
                Assert.True(Instance.WaitFor(() => Instance.Scalar("SELECT COUNT(*) FROM Document") == 1));
                instance.WriteText("queued.txt", "queued");
                Assert.True(Instance.WaitFor(() => Instance.Scalar("SELECT COUNT(*) FROM Document") == 2));
                Instance.Send("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED");
                // Once indexing is back on, the pass opens the pipe first and blocks there until a
                // writer comes.
                Assert.True(Instance.WaitFor(() => IDX.CurrentDocumentBeingIndexed == pipe));

                // switched off while the pass reads the first file, the pass ends and the rest waits
                Instance.Send("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED");
                // Feeding releases the blocked read. The pass must then notice it is switched off
                // and end within 5 seconds without reading queued.txt, whose checksum stays 0.
                Assert.True(Instance.Feed(pipe, "piped"));
                Assert.True(Instance.WaitFor(() => !IDX.IndexingInProgress, 5));
                Assert.Equal(0, Instance.Scalar("SELECT LastWriteChecksum FROM Document WHERE DocumentName='queued.txt'"));
                // The pipe is removed so the next pass cannot block on it again.
                File.Delete(pipe);
                Instance.Send("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED");
                Assert.True(Instance.WaitFor(() => Instance.Search("queued").FilesFound == 1));

                // a pass that fails does not keep the next ones from running
                IDX.FlushToDisk("ALTER TABLE Document RENAME TO DocumentAside;", LogType.Master);
                // Passes in the two seconds while the table is renamed away fail. Once the name is
                // back, a new file must still be indexed.
                Thread.Sleep(2000);
                IDX.FlushToDisk("ALTER TABLE DocumentAside RENAME TO Document;", LogType.Master);
                instance.WriteText("later.txt", "later");
                Assert.True(Instance.WaitFor(() => Instance.Search("later").FilesFound == 1));
            }
        }

        [Fact]
        public void StopWordsAreListedAndNotIndexed()
        {
            using (Instance instance = new Instance())
            {
                // ADD-STOPWORD replies with the whole stop word list, and on a fresh instance that
                // list holds just the added word.
                Assert.Equal(new[] { "zebra" }, Instance.Send<List<string>>("SISKO-SEVEN-ONE-GREEN-ADD-STOPWORD zebra"));
                Assert.Equal(new[] { "zebra" }, Instance.Send<List<string>>("SISKO-SEVEN-ONE-GREEN-GET-STOPWORDS"));
                instance.WriteText("animals.txt", "zebra lion");
                instance.AddFolder();
                Assert.True(Instance.WaitFor(() => Instance.Search("lion").FilesFound == 1));
                // zebra shares a file with lion yet gets no hit, so it was dropped during
                // indexing.
                Assert.Equal(0, Instance.Search("zebra").FilesFound);

                // Removing the only stop word leaves the returned list empty.
                Assert.Empty(Instance.Send<List<string>>("SISKO-SEVEN-ONE-GREEN-REMOVE-STOPWORD zebra"));
            }
        }

        [Fact]
        public void OptimizerIndexesTheWholeDocumentAndMergesDuplicateElements()
        {
            using (Instance instance = new Instance())
            {
                // With the worker idle, only the test's own OptimizerService calls decide when the
                // file gets optimized.
                Instance.LetTheOptimizerGoIdle();
                instance.WriteText("long.txt", string.Join(" ", Enumerable.Range(1, 150).Select(i => "word" + i)));
                instance.AddFolder();
                Assert.True(Instance.WaitFor(() => Instance.Search("word99").FilesFound == 1));
                // the first pass stops at 100 words and leaves the document to the optimizer
                Assert.Equal(0, Instance.Search("word150").FilesFound);
                // Optimized stays 0 until the optimizer has read the rest of the document.
                Assert.Equal(0, Instance.Scalar("SELECT Optimized FROM Document"));

                Optimizer.OptimizerService optimizer = new Optimizer.OptimizerService();
                optimizer.OptimizeFile();
                Assert.True(Instance.WaitFor(() => Instance.Search("word150").FilesFound == 1));
                Assert.Equal(1, Instance.Scalar("SELECT Optimized FROM Document"));

                // One past the highest id cannot collide, so the inserted second word7 element and
                // its occurrence for document 1 form a true duplicate.
                long duplicateId = Instance.Scalar("SELECT MAX(CAST(Id AS INTEGER)) FROM Element") + 1;
                IDX.FlushToDisk(string.Format("INSERT INTO Element(Id, ElementValue, Optimized) VALUES('{0}', 'word7', 0);INSERT INTO Occurence(DocumentId, ElementId, OccurenceCount) VALUES(1, {0}, 1);", duplicateId), LogType.Master);
                // Looping until nothing is left finishes the merge before the asserts run.
                while (optimizer.AreThereAnyElementsLeftToOptimize())
                {
                    optimizer.OptimizeElement();
                }
                Assert.Equal(1, Instance.Scalar("SELECT COUNT(*) FROM Element WHERE ElementValue='word7'"));
                Assert.Equal(0, Instance.Scalar("SELECT COUNT(*) FROM Occurence WHERE ElementId=" + duplicateId));
                // After the merge one word7 element remains, the duplicate's occurrence is gone,
                // and an exact search still finds the file once.
                Assert.Equal(1, Instance.Search("word7", true).FilesFound);

                // switched off while the optimizer reads a document, it leaves the document for later
                string pipe = instance.MakeFifo("pipe.txt");
                // Feed returns only after the indexer has opened the pipe and read it, so the file
                // then waits for the optimizer with just its first words indexed.
                Assert.True(Instance.Feed(pipe, string.Join(" ", Enumerable.Range(1, 150).Select(i => "piped" + i))));
                Assert.True(Instance.WaitFor(() => optimizer.AreThereAnyFilesLeftToOptimize()));
                // OptimizeFile runs on another task because it blocks reading the pipe until the
                // next Feed.
                Task optimizing = Task.Run(() => optimizer.OptimizeFile());
                Assert.True(Instance.WaitFor(() => IDX.CurrentDocumentBeingIndexed == pipe));
                Instance.Send("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED");
                Assert.True(Instance.Feed(pipe, "piped"));
                // The optimizer has up to 10 seconds to return after the switch-off and the next
                // assert expects Optimized still 0, so the document is left for a later run.
                Assert.True(optimizing.Wait(10000));
                Assert.Equal(0, Instance.Scalar("SELECT Optimized FROM Document WHERE DocumentName='pipe.txt'"));
                Instance.Send("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED");
                // Indexing is switched back on and the pipe removed, so no later read blocks on
                // it.
                File.Delete(pipe);
            }
        }

        [Fact]
        public void LargeFilesAreIndexedByTheLargeFileWorker()
        {
            using (Instance instance = new Instance())
            {
                Instance.LetTheOptimizerGoIdle();
                // Lowering the threshold to 1 MB lets a text just over OneMBInBytes count as
                // large.
                Instance.Send("SISKO-SEVEN-ONE-GREEN-UPDATE-MAX-THREADS {\"MinSizeForLargeFilesInMB\":1}");
                StringBuilder big = new StringBuilder();
                // The text is ASCII, so its character count equals its byte count, and the loop
                // ends 1000 characters past OneMBInBytes. The marker word bigending lands at the
                // very end.
                while (big.Length < IDX.OneMBInBytes + 1000)
                {
                    big.Append("filler words repeated ");
                }
                instance.WriteText("big.txt", big.Append("bigending").ToString());
                // The 1200 distinct words exceed the 1000 words the optimizer handles itself.
                instance.WriteText("many.txt", string.Join(" ", Enumerable.Range(1, 1200).Select(i => "term" + i)));
                instance.AddFolder();
                Assert.True(Instance.WaitFor(() => Instance.Search("term50").FilesFound == 1));

                // over 1000 words, the optimizer hands the document on
                new Optimizer.OptimizerService().OptimizeFile();
                // big.txt and many.txt are both expected to wait on the list for the large-file
                // worker.
                Assert.Equal(2, IDX.LargeDocuments.Count);
                // the worker idles about a minute when it starts with nothing to do
                Assert.True(Instance.WaitFor(() => Instance.Search("bigending").FilesFound == 1 && Instance.Search("term1200").FilesFound == 1, 120));
            }
        }

        [Fact]
        public void ExtensionAnalyzerNamesTheRealTypeOfAMisnamedFile()
        {
            using (Instance instance = new Instance())
            {
                // A PDF saved under a .docx name must fail as Word content, and the analyzer is
                // then expected to log its real type.
                string misnamed = instance.WritePdf("report.docx", "hidden");
                instance.AddFolder();
                // ReadLog puts today's date into the log path. Polling first for the phrase waits
                // until the line is written, and only then is the full text checked.
                Assert.True(Instance.WaitFor(() => Instance.ReadLog(IDX.indexingLog).Contains("might be a PDF file")));
                Assert.Contains(misnamed + " - File does not appear to be a .DOCX file. The extension analyzer suggests it might be a PDF file", Instance.ReadLog(IDX.indexingLog));
            }
        }

        [Fact]
        public void IndexDataKeepsWordsWithinTheBoundsUpToTheCap()
        {
            IDX.generalSettings = new IDX.GeneralSettings();
            IDX.stopWords.Clear();
            // No instance runs here, so settings are reset and the stop word list holds one entry.
            // It is capitalized, yet the lowercase skipped in the text is still dropped.
            IDX.stopWords.Add("Skipped");

            // Traced: The and THE fold to the, counted 2. über is stored with ü as &#252;. ab and
            // 12 are too short. The semicolon splits 1234 from skipped, which is a stop word. The
            // run of 51 x characters is too long. With a cap of 100 words the cap is not reached.
            IDX.IndexingPackets packets = IDX.IndexData("The THE über ab 12 1234;skipped " + new string('x', 51), 100, true);
            Assert.Equal(new Dictionary<string, int> { { "the", 2 }, { "&#252;ber", 1 }, { "1234", 1 } }, packets.Elements.ToDictionary(e => e.Key, e => e.Value));
            Assert.False(packets.WordCountReached);

            // A cap of 2 keeps alpha and beta and drops gamma, which sets WordCountReached.
            // IsLargeFile follows the third argument.
            IDX.IndexingPackets capped = IDX.IndexData("alpha beta gamma", 2, true);
            Assert.Equal(new[] { "alpha", "beta" }, capped.Elements.Select(e => e.Key));
            Assert.True(capped.WordCountReached);
            Assert.True(capped.IsLargeFile);
            Assert.False(IDX.IndexData("alpha beta gamma", 2, false).IsLargeFile);
            // Two words under a cap of two do not set the flag, so it is set only when a word is
            // left over.
            Assert.False(IDX.IndexData("alpha beta", 2, true).WordCountReached);
            // The shared stop word list is cleared so later tests in this process do not inherit
            // it.
            IDX.stopWords.Clear();
        }

        [Fact]
        public void SecondsSinceEpochAreCountedInUniversalTime()
        {
            Assert.Equal(0, IDX.CalculateSecondsSinceEpoch(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
            // One day after the epoch counts as 86400 seconds, and a time before the epoch gives a
            // negative count.
            Assert.Equal(86400, IDX.CalculateSecondsSinceEpoch(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc)));
            Assert.True(IDX.CalculateSecondsSinceEpoch(new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)) < 0);
        }

        [Fact]
        public void ElementIdsAreNeverReusedAfterAReload()
        {
            using (Instance instance = new Instance())
            {
                instance.WriteText("first.txt", "oldword");
                instance.AddFolder();
                Assert.True(Instance.WaitFor(() => Instance.Search("oldword").FilesFound == 1));
                // The highest id is read before every Element row is deleted and the elements are
                // reloaded from the now empty table.
                long highest = Instance.Scalar("SELECT MAX(CAST(Id AS INTEGER)) FROM Element");
                IDX.FlushToDisk("DELETE FROM Element;", LogType.Master);
                IDX.LoadElements();

                instance.WriteText("second.txt", "newword");
                Assert.True(Instance.WaitFor(() => Instance.Search("newword").FilesFound == 1));
                // Every id handed out after the reload must be above the old highest, so numbering
                // does not restart from the emptied table.
                Assert.True(Instance.Scalar("SELECT MIN(CAST(Id AS INTEGER)) FROM Element") > highest);
            }
        }
    }
}
