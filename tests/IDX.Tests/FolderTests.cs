/*
 * Each test drives a fresh instance through its named pipe and checks how folders, file changes,
 * rebuilds and the licence affect the index. A test writes files into the instance's own folder,
 * adds that folder, then polls searches or reads row counts straight from the Index database.
 * Indexing runs on the instance's own workers, so every check that follows a change goes through
 * WaitFor, which retries every 200 milliseconds for up to 30 seconds; a direct assertion would
 * race the indexer.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IDXService.Tests
{
    public class FolderTests
    {
        [Fact]
        public void FoldersAreAddedListedAndRemovedWithTheirDocuments()
        {
            using (Instance instance = new Instance())
            {
                instance.WriteText("kept.txt", "walnut");
                // The reply to ADD-FOLDER is the folder list as JSON, and Assert.Single requires
                // it to hold exactly the folder just added.
                List<IDX.Folder> added = Instance.Send<List<IDX.Folder>>("SISKO-SEVEN-ONE-GREEN-ADD-FOLDER " + instance.Folder);
                Assert.Equal(instance.Folder, Assert.Single(added).FolderPath);
                Assert.True(Instance.WaitFor(() => Instance.Search("walnut").FilesFound == 1));

                IDX.Folder listed = Assert.Single(Instance.Send<List<IDX.Folder>>("SISKO-SEVEN-ONE-GREEN-GET-FOLDERS"));
                // Removing by the listed id returns the remaining folders, which must be none. The
                // folder's Document and Occurence rows must then be gone from the database, not
                // only missing from search results.
                Assert.Empty(Instance.Send<List<IDX.Folder>>("SISKO-SEVEN-ONE-GREEN-REMOVE-FOLDER " + listed.FolderId));
                Assert.Equal(0, Instance.Scalar("SELECT COUNT(*) FROM Document"));
                Assert.Equal(0, Instance.Scalar("SELECT COUNT(*) FROM Occurence"));
                Assert.Equal(0, Instance.Search("walnut").FilesFound);
            }
        }

        [Fact]
        public void NewChangedAndDeletedFilesChangeTheIndex()
        {
            using (Instance instance = new Instance())
            {
                string changed = instance.WriteText("changed.txt", "pumpkin");
                string deleted = instance.WriteText("deleted.txt", "turnip");
                instance.AddFolder();
                Assert.True(Instance.WaitFor(() => Instance.Search("pumpkin").FilesFound == 1 && Instance.Search("turnip").FilesFound == 1));

                string created = instance.WriteText("created.txt", "radish");
                Assert.True(Instance.WaitFor(() => Instance.Search("radish").FilesFound == 1));
                // Files holds full paths, so the hit must be the very file the test wrote.
                Assert.Equal(created, Instance.Search("radish").Files[0]);

                File.WriteAllText(changed, "parsnip");
                Assert.True(Instance.WaitFor(() => Instance.Search("parsnip").FilesFound == 1));
                // The old word must no longer match, so a rewrite replaces the file's occurrences
                // instead of adding to them.
                Assert.Equal(0, Instance.Search("pumpkin").FilesFound);

                File.Delete(deleted);
                Assert.True(Instance.WaitFor(() => Instance.Search("turnip").FilesFound == 0));

                // the orphan check takes the deleted file's row away
                IDX.OrphanCheck();
                Assert.Equal(0, Instance.Scalar("SELECT COUNT(*) FROM Document WHERE DocumentPath='ORPHANEDFILE'"));
                // Of the three files only changed.txt and created.txt remain, which leaves two
                // Document rows.
                Assert.Equal(2, Instance.Scalar("SELECT COUNT(*) FROM Document"));
            }
        }

        [Fact]
        public void RebuildIndexTrawlsEveryFolderAgain()
        {
            using (Instance instance = new Instance())
            {
                instance.WriteText("kept.txt", "almond");
                instance.AddFolder();
                Assert.True(Instance.WaitFor(() => Instance.Search("almond").FilesFound == 1));
                // Deleting the rows directly leaves the folder watched but the word unsearchable,
                // so only the rebuild can bring the row back. The count of one that follows shows
                // the rebuild does not add a duplicate.
                IDX.FlushToDisk("DELETE FROM Document;", LogType.Master);
                Assert.Equal(0, Instance.Search("almond").FilesFound);

                Instance.Send("SISKO-SEVEN-ONE-GREEN-REBUILD-INDEX");
                Assert.True(Instance.WaitFor(() => Instance.Search("almond").FilesFound == 1));
                Assert.Equal(1, Instance.Scalar("SELECT COUNT(*) FROM Document"));
            }
        }

        [Fact]
        public void LicenceIsRefusedAndTheBasicEditionStopsAtTheHundredthFile()
        {
            using (Instance instance = new Instance())
            {
                IDX.SearchResults licence = Instance.Send<IDX.SearchResults>("SISKO-SEVEN-ONE-GREEN-ADD-LICENSE ANY-KEY");
                Assert.False(licence.Success);
                // The licence server refuses every key, so even a direct licence check must leave
                // IsActivated false.
                IDX.DoLicenseCheck();
                Assert.False(Instance.Send<IDX.IndexStatus>("SISKO-SEVEN-ONE-GREEN-GET-INDEX-STATUS").CustomSettings.IsActivated);

                for (int i = 0; i < 150; i++)
                {
                    instance.WriteText("file" + i + ".txt", "content " + i);
                }
                instance.AddFolder();
                // The count is polled for equality with 100 although 150 files were written, so
                // the basic edition must stop there and log the breach.
                Assert.True(Instance.WaitFor(() => Instance.Scalar("SELECT COUNT(*) FROM Document") == 100));
                Assert.Contains("FI Breach Set", Instance.ReadLog(IDX.masterLog));

                instance.WriteText("late.txt", "latecomer");
                // This shorter 3-second wait must time out, because a file added after the cap
                // must not raise the count above 100.
                Assert.False(Instance.WaitFor(() => Instance.Scalar("SELECT COUNT(*) FROM Document") > 100, 3));
            }
        }
    }
}
