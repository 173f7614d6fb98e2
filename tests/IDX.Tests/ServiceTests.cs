/*
 * Tests the indexing service end to end through its named-pipe protocol: each test starts an
 * Instance, sends command strings with Instance.Send, and checks answers, logs, settings and
 * SQLite tables. Instance.Dispose, run by each using block, stops the workers, and the next test
 * starts again from a fresh instance unless fresh: false is passed. Some tests change shared
 * static state on IDX directly (settings, the SQL queue, table names), so each one restores what
 * it changed before it ends. The last test drives the separate discovery service through a small
 * subclass that exposes its start and stop hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace IDXService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartCreatesTheInstanceAndStopEndsEveryWorker()
        {
            Instance instance = new Instance();
            foreach (string file in new[] { "Folder.db", "Index.db", "Statistics.db", "StopWord.db", "GeneralSettings.json" })
            {
                Assert.True(File.Exists(Path.Combine(IDX.instancePath, file)), file);
            }
            // The count is 3 only when the Document, Element and Occurence tables have all been
            // created.
            Assert.Equal(3, Instance.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('Document','Element','Occurence')"));
            Assert.Contains("Startup sequence completed", Instance.ReadLog(IDX.masterLog));

            // Dispose is called by hand rather than in a using block because the shutdown log
            // lines are checked after it returns.
            instance.Dispose();
            Assert.Contains("All processes stopped, service terminated", Instance.ReadLog(IDX.masterLog));
            Assert.Contains("Shutdown", Instance.ReadLog(IDX.indexingLog));
            Assert.Contains("Stopped", Instance.ReadLog(IDX.searchLog));
        }

        [Fact]
        public void PingIsAnsweredAndOtherTextIsMalformed()
        {
            using (new Instance())
            {
                IDX.SearchResults ping = Instance.Send<IDX.SearchResults>("SISKO-SEVEN-ONE-GREEN");
                Assert.True(ping.Success);
                Assert.Equal("This is a Crestadoro instance", ping.StatusMessage);

                IDX.SearchResults other = Instance.Send<IDX.SearchResults>("hello");
                Assert.False(other.Success);
                Assert.Equal("malformed request", other.StatusMessage);

                // a request that fails gets an empty answer, and the next one is answered again
                IDX.FlushToDisk("ALTER TABLE Folder RENAME TO FolderAside;", LogType.Master, DatabaseType.Folder);
                // The send runs on a task and Wait(10000) bounds it, so a server that hangs fails
                // the assertion instead of blocking the test run.
                Task<string> failing = Task.Run(() => Instance.Send("SISKO-SEVEN-ONE-GREEN-GET-FOLDERS"));
                Assert.True(failing.Wait(10000));
                Assert.Null(failing.Result);
                // The table is renamed back before the last ping, which shows the server still
                // answers after a request that failed.
                IDX.FlushToDisk("ALTER TABLE FolderAside RENAME TO Folder;", LogType.Master, DatabaseType.Folder);
                Assert.True(Instance.Send<IDX.SearchResults>("SISKO-SEVEN-ONE-GREEN").Success);
            }
        }

        [Fact]
        public void StatusReportsCountsQueuesAndSettings()
        {
            using (Instance instance = new Instance())
            {
                instance.WriteText("one.txt", "alpha beta");
                instance.WriteText("two.txt", "alpha gamma");
                instance.AddFolder();
                // Indexing runs in the background, so WaitFor polls the search until both files
                // are in the index.
                Assert.True(Instance.WaitFor(() => Instance.Search("alpha").FilesFound == 2));

                IDX.IndexStatus status = Instance.Send<IDX.IndexStatus>("SISKO-SEVEN-ONE-GREEN-GET-INDEX-STATUS");
                Assert.Equal(2, status.DocumentsIndexed);
                Assert.Equal(0, status.DocumentsInQueue);
                // the file names "one" and "two" are words too
                Assert.Equal(5, status.ElementsInDictionary);
                Assert.True(status.IsIndexingAllowed);
                Assert.Equal(0, status.CurrentSqlQueue);
                // A MinLength of 3 is the default here, and IsActivated is false until custom
                // settings are switched on.
                Assert.Equal(3, status.CustomSettings.MinLength);
                Assert.False(status.CustomSettings.IsActivated);
                Assert.Contains(".txt", status.AllowedExtensions);
            }
        }

        [Fact]
        public void SettingsChangeAndSurviveARestart()
        {
            using (new Instance())
            {
                Instance.Send("SISKO-SEVEN-ONE-GREEN-UPDATE-MAX-THREADS {\"MinLength\":4,\"FirstPassMaxWordsToIndex\":20}");
                // Malformed JSON is only logged: the earlier update stays in force, as the restart
                // below shows with MinLength 4.
                Instance.Send("SISKO-SEVEN-ONE-GREEN-UPDATE-MAX-THREADS {nope");
                // The toggle flips IsIndexingAllowed from its default of true to false.
                Instance.Send("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED");
                Assert.Contains("error with custom settings update {nope", Instance.ReadLog(IDX.masterLog));
            }
            // With fresh: false the restarted instance keeps the files of the first one, so this
            // block reads the settings as they were saved.
            using (new Instance(fresh: false))
            {
                IDX.IndexStatus status = Instance.Send<IDX.IndexStatus>("SISKO-SEVEN-ONE-GREEN-GET-INDEX-STATUS");
                Assert.False(status.IsIndexingAllowed);
                Assert.Equal(4, status.CustomSettings.MinLength);
                Assert.Equal(20, status.CustomSettings.FirstPassMaxWordsToIndex);
                // MaxLength was not in the update JSON and stays at 50, so a partial update leaves
                // every field it does not name unchanged.
                Assert.Equal(50, status.CustomSettings.MaxLength);
            }
        }

        [Fact]
        public void FirstRunKeepsExistingGeneralSettings()
        {
            IDX.SetInstanceName();
            IDX.generalSettings = new IDX.GeneralSettings { MaxThreads = 7 };
            IDX.FlushGeneralSettings();
            IDX.generalSettings = new IDX.GeneralSettings();

            // Passing true asks for a first-run write, which must not overwrite the file saved
            // above with MaxThreads 7.
            IDX.FlushGeneralSettings(true);
            IDX.LoadGeneralSettings();
            Assert.Equal(7, IDX.generalSettings.MaxThreads);
        }

        [Fact]
        public void GetFileReturnsOnlyFilesOfWatchedFolders()
        {
            using (Instance instance = new Instance())
            {
                string inside = instance.WriteText("inside.txt", "inside text");
                string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                File.WriteAllText(outside, "outside text");
                // A umask of 0x3F strips all group and other permission bits, so secret.txt can be
                // read only by the user running the test; the previous mask is kept and restored
                // later.
                int mask = umask(0x3F);
                string secret = instance.WriteText("secret.txt", "secret text");
                // the pipe is open to every user, as its Windows rule makes it; its socket is made anew for each request
                umask(0);
                instance.AddFolder();

                IDX.SearchResults found = Instance.Send<IDX.SearchResults>("SISKO-SEVEN-ONE-GREEN-GET-FILE " + inside);
                Assert.True(found.Success);
                Assert.Equal("inside text", found.StatusMessage);

                IDX.SearchResults refused = Instance.Send<IDX.SearchResults>("SISKO-SEVEN-ONE-GREEN-GET-FILE " + outside);
                Assert.False(refused.Success);
                Assert.Equal("file not found", refused.StatusMessage);
                File.Delete(outside);

                // a file is read with the rights of the user who asks for it
                string perl = "$p = shift; for (1..25) { last if $s = IO::Socket::UNIX->new($p); select undef, undef, undef, 0.2 } print $s shift, qq(\\n); print scalar <$s>";
                // setpriv runs perl as uid and gid 65534 with no groups. The client retries the
                // connection up to 25 times at 0.2-second intervals, sends one request line, and
                // prints the one-line answer.
                Process client = Process.Start(new ProcessStartInfo("setpriv", string.Format("--reuid=65534 --regid=65534 --clear-groups perl -MIO::Socket::UNIX -e \"{0}\" {1} \"SISKO-SEVEN-ONE-GREEN-GET-FILE {2}\"", perl, Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + IDX.CrestadoroInstanceName), secret)) { UseShellExecute = false, RedirectStandardOutput = true });
                IDX.SearchResults denied = JsonConvert.DeserializeObject<IDX.SearchResults>(client.StandardOutput.ReadToEnd());
                // The mask is restored before the assertions run, so a failing assertion does not
                // leave the process mask at 0.
                umask(mask);
                Assert.False(denied.Success);
                Assert.DoesNotContain("secret text", denied.StatusMessage);
                // The same file is still served to the test's own user, so the refusal above comes
                // from the client's rights and not from the file being missing.
                Assert.True(Instance.Send<IDX.SearchResults>("SISKO-SEVEN-ONE-GREEN-GET-FILE " + secret).Success);
            }
        }

        [Fact]
        public void EachLogTypeHasItsOwnDatedFileAndEachSearchAStatisticsRow()
        {
            using (new Instance())
            {
                foreach (LogType logType in Enum.GetValues(typeof(LogType)))
                {
                    Log.WriteLog("entry of " + logType, logType);
                }
                // The array order must match the LogType values from 0 up, because the loop below
                // casts the index to LogType.
                string[] logs = { IDX.indexingLog, IDX.searchLog, IDX.masterLog, IDX.statisticsLog, IDX.sqlLog, IDX.optimizerLog };
                for (int i = 0; i < logs.Length; i++)
                {
                    // Log paths hold a ###date### placeholder, and today's date is put in its
                    // place to get the file of the day.
                    Assert.Contains(DateTime.Now.ToString("yyyy-MM-dd"), Path.GetFileName(logs[i].Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd"))));
                    Assert.Contains("entry of " + (LogType)i, Instance.ReadLog(logs[i]));
                    // The modulo wraps the last index back to 0, so each file is also checked for
                    // the absence of the next type's entry.
                    Assert.DoesNotContain("entry of " + (LogType)((i + 1) % logs.Length), Instance.ReadLog(logs[i]));
                }

                Instance.Search("nothing");
                Instance.Search("nothing else");
                // Each search writes one row to the Statistics database, so the two searches above
                // give a count of 2.
                Assert.Equal(2, Instance.Scalar("SELECT COUNT(*) FROM [Statistics] WHERE SearchPhrase LIKE 'nothing%'", "Statistics"));
            }
        }

        [Fact]
        public void QueuedSqlReachesTheDatabase()
        {
            using (new Instance())
            {
                IDX.SqlElements.Enqueue(new IDX.SqlElement { Sql = "INSERT INTO Document(Id, DocumentPath, LastWriteChecksum, DocumentName, Optimized) VALUES(500, 'queued', -5, 'queued', 1);" });
                // A background worker drains the queue, so the test polls until row 500 appears in
                // the Document table.
                Assert.True(Instance.WaitFor(() => Instance.Scalar("SELECT COUNT(*) FROM Document WHERE Id=500") == 1));
            }
        }

        [Fact]
        public void DiscoveryServiceStartsAndAnswersUnknownTextWithAnEmptyLine()
        {
            Discovery discovery = new Discovery();
            discovery.Start();
            // An unknown request on the discovery pipe gets an empty line back, which Send returns
            // as an empty string.
            Assert.Equal(string.Empty, Instance.Send("hello", "TorvadexDiscovery"));
            discovery.Stop();
        }

        [DllImport("libc")]
        private static extern int umask(int mask);

        /// <summary>
        /// OnStart and OnStop are protected, so this subclass exposes them to the test as Start and
        /// Stop.
        /// </summary>
        private class Discovery : DiscoveryService.MasterService
        {
            public void Start()
            {
                OnStart(null);
            }

            /// <summary>
            /// new hides the base Stop method, so this call runs OnStop directly.
            /// </summary>
            public new void Stop()
            {
                OnStop();
            }
        }
    }
}
