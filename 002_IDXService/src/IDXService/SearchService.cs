/*
 * Runs a background loop that keeps one named-pipe listener alive and answers line-based commands
 * from a client. The commands search the document index, list, add and remove watched folders and
 * stop words, report indexing status, change settings and return a file's contents. ServiceThread
 * sets _isRunning and enters LoopClients, which calls StartInstanceListener whenever
 * InstanceIsRunning is false. The listener task serves one request and clears that flag, so a
 * fresh pipe is made for the next client. Handlers use SQL Server when
 * serviceSettings.UseCustomSqlServer is true and the SQLite connections otherwise, and each reply
 * goes back as one line.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SQLite;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IDXService
{
    /// <summary>
    /// Instance fields only coordinate the service thread and the listener task; index data,
    /// settings and connections live in the static IDX members.
    /// </summary>
    class SearchService
    {
        /// <summary>
        /// Set by Stop and read by LoopClients, which ends on its next 100 ms tick once it is true.
        /// </summary>
        bool stopRequested = false;

        /// <summary>
        /// True while a listener task is pending: LoopClients sets it before calling
        /// StartInstanceListener, and the task clears it on exit, whether it served a request or
        /// failed, so LoopClients never starts a second listener while one is waiting.
        /// </summary>
        bool InstanceIsRunning;

        /// <summary>
        /// Set by ServiceThread before LoopClients runs; LoopClients loops only while it is true
        /// and clears it when a stop is requested.
        /// </summary>
        private bool _isRunning = false;

        public void Start()
        {
            // A background thread won't keep the process alive once the host's foreground threads
            // end.
            var thread = new Thread(ServiceThread) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            // Only the flag is set; a listener task already blocked waiting for a client isn't
            // touched, and the loop notices the flag within about 100 ms.
            stopRequested = true;
            return;
        }

        /// <summary>
        /// Deletes the word from the stop-word table and from the in-memory IDX.stopWords, then
        /// returns the table's contents as a JSON array. The table is matched on the lowercased
        /// HTML-encoded form, so "R&amp;D" deletes the row stored as "r&amp;amp;d".
        /// </summary>
        private static string RemoveStopWord(string stopWord)
        {
            if (!string.IsNullOrEmpty(stopWord))
            {
                IDX.FlushToDisk($@"DELETE FROM StopWords WHERE StopWord='{WebUtility.HtmlEncode(stopWord.ToLower())}';", LogType.Master, DatabaseType.StopWord);
            }
            // This runs even for an empty word, and removes the word as given rather than its
            // lowercased form, so the in-memory set and the table can differ in case.
            IDX.stopWords.Remove(stopWord);
            return GetStopWords();
        }
        /// <summary>
        /// Mirror of RemoveStopWord: the row is stored lowercased and HTML-encoded with IsNew set
        /// to 0, the in-memory set gets the word as given, and the full list is returned as JSON.
        /// </summary>
        private static string AddStopWord(string stopWord)
        {
            if (!string.IsNullOrEmpty(stopWord))
            {
                IDX.FlushToDisk($@"INSERT INTO StopWords(StopWord, IsNew) VALUES('{WebUtility.HtmlEncode(stopWord.ToLower())}', 0);", LogType.Master, DatabaseType.StopWord);
            }
            IDX.stopWords.Add(stopWord);
            return GetStopWords();
        }
        /// <summary>
        /// Reads every stop word from SQL Server or the SQLite stop-word database, undoes the HTML
        /// encoding they were stored with, and returns them as a JSON array of strings; an empty
        /// table gives "[]".
        /// </summary>
        private static string GetStopWords()
        {
            List<string> stopWords = new List<string>();
            if (IDX.serviceSettings.UseCustomSqlServer == true)
            {
                using (var command = new System.Data.SqlClient.SqlCommand("SELECT * FROM StopWords"))
                {
                    var data = IDX.InvokeCustomSqlDb(command);
                    foreach (System.Data.DataRow row in data.Rows)
                    {
                        stopWords.Add(WebUtility.HtmlDecode(row[@"StopWord"].ToString()));
                    }
                    return JsonConvert.SerializeObject(stopWords);
                }
            }
            using (SQLiteCommand command = IDX._stopWordConnection.CreateCommand())
            {
                command.CommandText = $@"SELECT * FROM StopWords";
                SQLiteDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // Column 0 is taken by position, so StopWord must be the first column of
                        // the StopWords table for SELECT * to work here.
                        stopWords.Add(WebUtility.HtmlDecode(reader.GetString(0)));
                    }
                }
                reader.Close();
            }
            return JsonConvert.SerializeObject(stopWords);
        }
        /// <summary>
        /// Returns the watched folders not flagged IsDeleted as a JSON array of IDX.Folder objects
        /// carrying only Id and path; RemoveFolder and IsInWatchedFolder deserialize this same
        /// string.
        /// </summary>
        private static string GetFolders()
        {
            List<IDX.Folder> folders = new List<IDX.Folder> { };
            if (IDX.serviceSettings.UseCustomSqlServer == true)
            {
                using (var command = new System.Data.SqlClient.SqlCommand("SELECT * FROM Folder WHERE IsDeleted=0"))
                {
                    var data = IDX.InvokeCustomSqlDb(command);
                    foreach (System.Data.DataRow row in data.Rows)
                    {
                        IDX.Folder f = new IDX.Folder()
                        {
                            FolderId = Convert.ToInt32(row["Id"]),
                            FolderPath = row["FolderPath"].ToString()
                        };
                        folders.Add(f);
                    }
                    return JsonConvert.SerializeObject(folders);
                }
            }
            using (SQLiteCommand command = IDX._folderConnection.CreateCommand())
            {
                command.CommandText = $@"SELECT * FROM Folder WHERE IsDeleted=0";
                SQLiteDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // In the SQLite branch Id and FolderPath are read by positions 0 and 1, so
                        // the Folder table's column order matters; the SQL Server branch reads
                        // them by name.
                        IDX.Folder f = new IDX.Folder
                        {
                            FolderId = reader.GetInt32(0),
                            FolderPath = reader.GetString(1)
                        };
                        folders.Add(f);
                    }
                }
                reader.Close();
            }
            return JsonConvert.SerializeObject(folders);
        }
        /// <summary>
        /// Removes a folder by id: looks up its path, collects the documents stored under that
        /// path, deletes their occurrence and document rows, deletes the folder row and disposes
        /// the matching FileSystemWatcher. Any exception, such as a non-numeric id or an id with no
        /// folder (First throws), is logged, and the current folder list is returned just as on
        /// success.
        /// </summary>
        private static string RemoveFolder(string folderId)
        {
            try
            {
                List<int> documentIdsToRemove = new List<int>();
                // Convert.ToInt32 turns a null string into 0 and throws FormatException on "" or
                // other non-numeric text, which the outer catch logs.
                int idToRemove = Convert.ToInt32(folderId);
                if (!string.IsNullOrEmpty(folderId))
                {
                    // The path is looked up in the same JSON GetFolders returns, so a folder
                    // already flagged IsDeleted isn't found and First throws.
                    string folderPath = JsonConvert.DeserializeObject<List<IDX.Folder>>(GetFolders()).Where(f => f.FolderId == idToRemove).First().FolderPath;
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        // documents are stored HTML-encoded; the folder's separator ends the prefix, and LIKE's wildcards are escaped
                        string folderPattern = WebUtility.HtmlEncode(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_").Replace("[", @"\[") + "%";
                        // Worked example on Windows: FolderPath C:\my_files becomes C:\my_files\,
                        // then C:\\my\_files\\ after escaping, plus a trailing %, so it matches
                        // C:\my_files\a.txt but not C:\my_files2\a.txt, and the underscore can't
                        // stand for any character. Both branches pass it as a parameter with
                        // ESCAPE '\'.
                        if (IDX.serviceSettings.UseCustomSqlServer == true)
                        {
                            using (var command = new System.Data.SqlClient.SqlCommand($@"SELECT Id FROM Document WHERE DocumentPath LIKE @folderPath ESCAPE '\'"))
                            {
                                command.Parameters.AddWithValue("@folderPath", folderPattern);
                                Log.WriteLog($@"removing folder matches for {folderPath}", LogType.SearchService);
                                var data = IDX.InvokeCustomSqlDb(command);
                                foreach (System.Data.DataRow row in data.Rows)
                                {
                                    documentIdsToRemove.Add(Convert.ToInt32(row["Id"]));
                                }
                            }
                        }
                        else
                        {
                            using (SQLiteCommand command = IDX._indexConnection.CreateCommand())
                            {
                                command.CommandText = $@"SELECT Id FROM Document WHERE DocumentPath LIKE @folderPath ESCAPE '\';";
                                command.Parameters.AddWithValue("@folderPath", folderPattern);
                                SQLiteDataReader reader = command.ExecuteReader();
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        documentIdsToRemove.Add(reader.GetInt32(0));
                                    }
                                }
                                reader.Close();
                            }
                        }
                    }
                    if (documentIdsToRemove.Count > 0)
                    {
                        // Each document's Occurence rows are deleted before its Document row, so
                        // no occurrence is left pointing at a removed document id.
                        foreach (int docId in documentIdsToRemove)
                        {
                            IDX.FlushToDisk($@"DELETE FROM Occurence WHERE DocumentId={docId}", LogType.Master, DatabaseType.Index);
                            IDX.FlushToDisk($@"DELETE FROM Document WHERE Id={docId}", LogType.Master, DatabaseType.Index);
                        }
                    }
                    IDX.FlushToDisk($@"DELETE FROM Folder WHERE Id={idToRemove}", LogType.Master, DatabaseType.Folder);

                    FileSystemWatcher folderToRemove = null;
                    foreach (FileSystemWatcher fsw in IDX.watchedFolders)
                    {
                        // The watcher is found by exact string equality with the stored path, so a
                        // watcher whose Path differs in trailing separator or case is left
                        // running.
                        if (fsw.Path == folderPath)
                        {
                            folderToRemove = fsw;
                        }
                    }
                    if (folderToRemove != null)
                    {
                        IDX.watchedFolders.Remove(folderToRemove);
                        folderToRemove.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLog("Error removing folder", LogType.SearchService);
                if (IDX.generalSettings.CustomSettings.DebugMode == true)
                {
                    Log.WriteLog(e.ToString(), LogType.SearchService);
                }
            }
            return GetFolders();
        }
        /// <summary>
        /// Tells whether a file lies inside a watched folder; GET-FILE calls it before returning
        /// contents. Both paths go through Path.GetFullPath, which resolves "..", and the folder
        /// path gets one trailing separator: for folder C:\Docs, C:\Docs\a\b.txt matches, while
        /// C:\Docs2\b.txt and C:\Docs\..\Windows\x.txt (resolved to C:\Windows\x.txt) don't. Case
        /// is ignored.
        /// </summary>
        private static bool IsInWatchedFolder(string filePath)
        {
            string fullPath = Path.GetFullPath(filePath);
            foreach (IDX.Folder folder in JsonConvert.DeserializeObject<List<IDX.Folder>>(GetFolders()))
            {
                // Path.GetFullPath throws on an empty string, so blank folder rows are skipped
                // instead of aborting the whole check.
                if (string.IsNullOrEmpty(folder.FolderPath))
                {
                    continue;
                }
                string basePath = Path.GetFullPath(folder.FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Inserts the folder with IsNew=1 and IsDeleted=0, doubling single quotes so O'Brien is
        /// written as O''Brien inside the SQL literal, then returns the updated folder list. The
        /// path isn't checked for existence or duplicates here.
        /// </summary>
        private static string AddFolder(string newFolder)
        {
            if (!string.IsNullOrEmpty(newFolder))
            {
                IDX.FlushToDisk($@"INSERT INTO Folder(FolderPath, IsNew, IsDeleted) VALUES('{newFolder.Replace("'", "''")}', 1, 0);", LogType.Master, DatabaseType.Folder);
            }
            // it is not recommended to change the collection of a foreach
            // due to the changes in the folder system, we need to force re-check of all items on the queue
            IDX.HasNewFolders = true;
            return GetFolders();
        }
        /// <summary>
        /// Builds a snapshot of indexer state from IDX and FileIndexingService and returns it as
        /// JSON.
        /// </summary>
        public string GetIndexingStatus()
        {
            // DocumentsIndexed is the total document count minus the queue: 1000 known documents
            // with 150 queued report 850. CurrentThreads and both word counts are always reported
            // as 0 here.
            IDX.IndexStatus indexStatus = new IDX.IndexStatus()
            {
                DocumentsIndexed = IDX.MainDocumentCount - FileIndexingService.IndexQueue.Count,
                DocumentsInQueue = FileIndexingService.IndexQueue.Count,
                ElementsInDictionary = IDX.MainElementCount,
                IsIndexingAllowed = IDX.generalSettings.IndexingAllowed,
                CurrentDocument = IDX.CurrentDocumentBeingIndexed,
                CurrentDocumentWordCount = 0,
                CurrentDocumentUniqueWordCount = 0,
                RebuildQueued = IDX.QueueFullRebuild,
                AllowedExtensions = IDX.generalSettings.AllowedExtensions,
                KnownExtensions = IDX.generalSettings.KnownExtensions,
                MaxThreads = IDX.generalSettings.MaxThreads,
                CurrentSqlQueue = IDX.SqlElements.Count,
                CurrentThreads = 0,
                OptimizerIsActive = IDX.OptimizerIsActive,
                CustomSettings = new IDX.CustomSettings()
                {
                    MinLength = IDX.generalSettings.CustomSettings.MinLength,
                    MaxLength = IDX.generalSettings.CustomSettings.MaxLength,
                    FirstPassMaxWordsToIndex = IDX.generalSettings.CustomSettings.FirstPassMaxWordsToIndex,
                    MinSizeForLargeFilesInMB = IDX.generalSettings.CustomSettings.MinSizeForLargeFilesInMB,
                    EnableExtensionAnalyzer = IDX.generalSettings.CustomSettings.EnableExtensionAnalyzer,
                    EnableThrottlingForSlowerSystems = IDX.generalSettings.CustomSettings.EnableThrottlingForSlowerSystems,
                    LicenseKey = IDX.generalSettings.Ravioli.LicenseKey,
                    IsActivated = IDX.generalSettings.Ravioli.HasLicense
                },
                LargeDocumentQueueCount = IDX.LargeDocuments.Count,
                EngineVersion = IDX.EngineVersion
            };
            // The indexer counts as active while anything is queued, a document is in progress, or
            // SQL statements are waiting; an empty queue with 3 pending SQL elements still reports
            // IsActive true.
            indexStatus.IsActive = (indexStatus.DocumentsInQueue > 0 || IDX.CurrentDocumentBeingIndexed.Length > 0 || IDX.SqlElements.Count > 0);
            // CurrentThreads is held within 0 to MaxThreads before serializing.
            if (indexStatus.CurrentThreads < 0)
            {
                indexStatus.CurrentThreads = 0;
            }
            if (indexStatus.CurrentThreads > IDX.generalSettings.MaxThreads)
            {
                indexStatus.CurrentThreads = IDX.generalSettings.MaxThreads;
            }
            return JsonConvert.SerializeObject(indexStatus);
        }
        /// <summary>
        /// Finds documents whose elements contain the phrase, ranks them by total occurrence count
        /// and returns an IDX.SearchResults as JSON with timing. Input is trimmed and HTML-encoded
        /// to match how elements are stored, and must then be longer than 2 characters; shorter
        /// input returns Success false with the 3-character message. A null search throws in Trim
        /// and comes back through the outer catch with the exception message.
        /// </summary>
        public string Search(string search, bool ExactMatchOnly = false)
        {
            DateTime searchStart = DateTime.Now;
            IDX.SearchResults searchResults = new IDX.SearchResults()
            {
                Success = false,
                StatusMessage = "please enter at least 3 characters"
            };

            try
            {
                search = WebUtility.HtmlEncode(search.Trim());
                if (!string.IsNullOrEmpty(search) && search.Length > 2)
                {
                    // Worked example: "red car" with ExactMatchOnly false gives LIKE '%red car%'
                    // OR LIKE '%red%' OR LIKE '%car%'; a single word, or ExactMatchOnly true,
                    // keeps just the whole-phrase clause.
                    string whereClause = "WHERE Element.ElementValue LIKE '%" + search + "%'";
                    if (ExactMatchOnly == false)
                    {
                        string[] searchWords = search.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (searchWords.Length > 1)
                        {
                            foreach (string word in searchWords)
                            {
                                whereClause = whereClause + " OR Element.ElementValue LIKE '%" + word + "%'";
                            }
                        }
                    }
                    if (IDX.serviceSettings.UseCustomSqlServer == true)
                    {
                        // SQL Server requires each selected column in GROUP BY, hence
                        // Document.Id,Document.DocumentPath here against Document.Id alone in the
                        // SQLite query. Both sum OccurenceCount over all matched elements, so a
                        // document hitting several words ranks higher.
                        using (var command = new System.Data.SqlClient.SqlCommand("SELECT Document.DocumentPath FROM Document INNER JOIN Occurence ON Document.Id=Occurence.DocumentId INNER JOIN Element ON Occurence.ElementId=Element.Id " + whereClause + " GROUP BY Document.Id,Document.DocumentPath ORDER BY SUM(Occurence.OccurenceCount) DESC"))
                        {
                            var data = IDX.InvokeCustomSqlDb(command);
                            if (data.Rows.Count > 0)
                            {
                                foreach (System.Data.DataRow row in data.Rows)
                                {
                                    // A row that fails to decode is logged and skipped so the
                                    // other results still come back.
                                    try
                                    {
                                        searchResults.Files.Add(WebUtility.HtmlDecode(row[0].ToString()));
                                    }
                                    catch (Exception e)
                                    {
                                        Log.WriteLog($@"search internal error {e}", LogType.SearchService);
                                    }
                                }
                                searchResults.FilesFound = searchResults.Files.Count;
                            }
                            else
                            {
                                Log.WriteLog($@"no matches for {search}", LogType.SearchService);
                            }
                            // Success means the query ran; the "no matches" message stays only
                            // when nothing was found, because it is replaced after the try when
                            // FilesFound is above 0.
                            searchResults.Success = true;
                            searchResults.StatusMessage = $@"no matches for '{search}'";
                        }
                    }
                    else
                    {
                        using (SQLiteCommand command = IDX._indexConnection.CreateCommand())
                        {
                            command.CommandText = $@"SELECT Document.DocumentPath FROM Document INNER JOIN Occurence ON Document.Id=Occurence.DocumentId INNER JOIN Element ON Occurence.ElementId=Element.Id " + whereClause + " GROUP BY Document.Id ORDER BY SUM(Occurence.OccurenceCount) DESC";
                            SQLiteDataReader reader = command.ExecuteReader();
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    try
                                    {
                                        searchResults.Files.Add(WebUtility.HtmlDecode(reader.GetString(0)));
                                    }
                                    catch (Exception e)
                                    {
                                        Log.WriteLog($@"search internal error {e}", LogType.SearchService);
                                    }
                                }
                                searchResults.FilesFound = searchResults.Files.Count;
                            }
                            else
                            {
                                Log.WriteLog($@"no matches for {search}", LogType.SearchService);
                            }
                            searchResults.Success = true;
                            searchResults.StatusMessage = $@"no matches for '{search}'";
                            reader.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLog($@"search wrapper error {e}", LogType.SearchService);
                searchResults.Success = false;
                searchResults.StatusMessage = e.Message;
            }
            // Timing covers encoding, query and decoding; Milliseconds is a string such as
            // "12.5ms".
            TimeSpan searchDuration = DateTime.Now - searchStart;
            searchResults.Milliseconds = $@"{searchDuration.TotalMilliseconds}ms";
            if (searchResults.FilesFound > 0)
            {
                searchResults.StatusMessage = $@"Search complete";
                Log.WriteLog($@"search found {searchResults.Files.Count} results in {searchDuration.TotalMilliseconds}ms for search phrase '{search}'", LogType.SearchService);
            }
            // Every call is recorded as a statistic, including rejected short input and failed
            // queries, with the encoded phrase and the number of files returned.
            IDX.LogSearchStatistic(search, searchResults.Files.Count);
            return JsonConvert.SerializeObject(searchResults);
        }
        /// <summary>
        /// Starts one task that creates a single-instance pipe, waits for one client, answers one
        /// request and tears the pipe down; it clears InstanceIsRunning on every path so
        /// LoopClients can start the next listener. Errors creating or using the pipe, such as the
        /// name still being in use, are logged, and the next 100 ms tick retries.
        /// </summary>
        public void StartInstanceListener()
        {
            Task.Factory.StartNew(() =>
            {
                NamedPipeServerStream pipeServer = null;
                try
                {
                // Grants read/write on the pipe to the World SID so clients under other accounts
                // can connect on Windows.
                PipeSecurity pipeSecurity = new PipeSecurity();
                pipeSecurity.AddAccessRule(
                    new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
                // Mono on Unix has neither message mode nor pipe security; one line each way works in byte mode
                pipeServer = Environment.OSVersion.Platform == PlatformID.Unix
                    ? new NamedPipeServerStream(IDX.CrestadoroInstanceName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0)
                    : new NamedPipeServerStream(
                    IDX.CrestadoroInstanceName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Message,
                    PipeOptions.None, 0, 0, pipeSecurity
                    );
                // Blocks the task until a client connects; Stop has no effect on this wait.
                pipeServer.WaitForConnection();
                StreamReader sr = new StreamReader(pipeServer);
                StreamWriter sw = new StreamWriter(pipeServer);
                bool reading = true;
                string line = null;
                // The loop body always clears reading at its end, so each connection handles one
                // request line and gets one reply line.
                while (reading)
                {
                    // ReadLine returns null when the client closes without sending, which falls
                    // into the empty-line branch below.
                    line = sr.ReadLine();
                    string response = string.Empty;
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Arguments are cut out with a case-sensitive Replace of the upper-case
                        // command text, so clients send commands in upper case. Each command check
                        // below is an independent if, not an else-if chain.
                        if (line.ToUpper().StartsWith("SISKO-SEVEN-ONE-GREEN"))
                        {
                            // This reply stays for prefixed lines no branch below replaces, which
                            // includes the toggle, rebuild, custom-settings and extension commands
                            // even though they carry out their change.
                            response = JsonConvert.SerializeObject(new IDX.SearchResults()
                            {
                                Success = false,
                                StatusMessage = "please enter a valid string"
                            });
                            if (line.ToUpper().Trim() == "SISKO-SEVEN-ONE-GREEN")
                            {
                                response = JsonConvert.SerializeObject(new IDX.SearchResults()
                                {
                                    Success = true,
                                    StatusMessage = "This is a Crestadoro instance"
                                });
                            }
                            if (line.ToUpper().Trim() == "SISKO-SEVEN-ONE-GREEN-GET-INDEX-STATUS")
                            {
                                response = GetIndexingStatus();
                            }
                            if (line.ToUpper().Trim() == "SISKO-SEVEN-ONE-GREEN-GET-FOLDERS")
                            {
                                response = GetFolders();
                            }
                            // ADD-FOLDER, REMOVE-FOLDER and the stop-word commands reply with the
                            // full updated list as JSON rather than a status object.
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-ADD-FOLDER"))
                            {
                                response = AddFolder(line.Replace("SISKO-SEVEN-ONE-GREEN-ADD-FOLDER", string.Empty).Trim());
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-REMOVE-FOLDER"))
                            {
                                response = RemoveFolder(line.Replace("SISKO-SEVEN-ONE-GREEN-REMOVE-FOLDER", string.Empty).Trim());
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-SEARCH-ALL-OPTIONS"))
                            {
                                response = Search(line.Replace("SISKO-SEVEN-ONE-GREEN-SEARCH-ALL-OPTIONS", string.Empty).Trim(), false);
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-SEARCH-EXACT-MATCH"))
                            {
                                response = Search(line.Replace("SISKO-SEVEN-ONE-GREEN-SEARCH-EXACT-MATCH", string.Empty).Trim(), true);
                            }
                            if (line.ToUpper().Trim() == "SISKO-SEVEN-ONE-GREEN-GET-STOPWORDS")
                            {
                                response = GetStopWords();
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-ADD-STOPWORD"))
                            {
                                response = AddStopWord(line.Replace("SISKO-SEVEN-ONE-GREEN-ADD-STOPWORD", string.Empty).Trim());
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-REMOVE-STOPWORD"))
                            {
                                response = RemoveStopWord(line.Replace("SISKO-SEVEN-ONE-GREEN-REMOVE-STOPWORD", string.Empty).Trim());
                            }
                            // Flips the flag rather than setting it, so two identical requests
                            // restore the original state; the new value is saved through
                            // FlushGeneralSettings.
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-TOGGLE-INDEX-ALLOWED"))
                            {
                                IDX.generalSettings.IndexingAllowed = !IDX.generalSettings.IndexingAllowed;
                                IDX.FlushGeneralSettings(false);
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-REBUILD-INDEX"))
                            {
                                Log.WriteLog($@"Full Rebuild flagged", LogType.IndexingService);
                                // Only a flag is raised here; the rebuild is left to whatever
                                // reads IDX.QueueFullRebuild.
                                IDX.QueueFullRebuild = true;
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-UPDATE-MAX-THREADS"))
                            {
                                try
                                {
                                    // The JSON replaces the whole CustomSettings object, not just
                                    // the thread count, so fields missing from it take whatever a
                                    // new CustomSettings holds; invalid JSON is logged and the old
                                    // settings kept, and settings are flushed either way.
                                    IDX.CustomSettings newSettings = JsonConvert.DeserializeObject<IDX.CustomSettings>(line.Replace("SISKO-SEVEN-ONE-GREEN-UPDATE-MAX-THREADS", string.Empty).Trim());
                                    IDX.generalSettings.CustomSettings = newSettings;
                                    Log.WriteLog($@"custom settings updated", LogType.Master);
                                }
                                catch
                                {
                                    Log.WriteLog($@"error with custom settings update {line.Replace("SISKO-SEVEN-ONE-GREEN-UPDATE-MAX-THREADS", string.Empty).Trim()}", LogType.Master);
                                }
                                IDX.FlushGeneralSettings(false);
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-UPDATE-FILE-EXTENSIONS"))
                            {
                                string newExtensions = line.Replace("SISKO-SEVEN-ONE-GREEN-UPDATE-FILE-EXTENSIONS", string.Empty).Trim();
                                // Entries aren't trimmed, so ".txt, .md" stores " .md" with its
                                // space. The log line rebuilds the list with a comma after each
                                // item and Substring drops the last one: [".txt", ".md"] logs
                                // ".txt,.md".
                                IDX.generalSettings.AllowedExtensions = newExtensions.Split(new char[] { ',' });
                                IDX.FlushGeneralSettings(false);
                                string allowedExtensions = string.Empty;
                                foreach (string s in IDX.generalSettings.AllowedExtensions)
                                {
                                    allowedExtensions = $@"{allowedExtensions}{s},";
                                }
                                Log.WriteLog($@"allowed extensions is now {allowedExtensions.Substring(0, allowedExtensions.Length - 1)}", LogType.IndexingService);
                                IDX.ChangeInFileExtensionsDetected = true;
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-ADD-LICENSE"))
                            {
                                string newLicense = line.Replace("SISKO-SEVEN-ONE-GREEN-ADD-LICENSE", string.Empty).Trim();
                                // HasLicense is set before AllocateLicense runs, and the reply's
                                // Success reads it afterwards, so it shows the flag as
                                // AllocateLicense left it.
                                IDX.generalSettings.Ravioli.LicenseKey = newLicense;
                                IDX.generalSettings.Ravioli.HasLicense = true;
                                IDX.FlushGeneralSettings(false);
                                IDX.AllocateLicense();
                                response = JsonConvert.SerializeObject(new IDX.SearchResults()
                                {
                                    Success = IDX.generalSettings.Ravioli.HasLicense,
                                    StatusMessage = "Check success parameter"
                                });
                            }
                            if (line.ToUpper().Trim().StartsWith("SISKO-SEVEN-ONE-GREEN-GET-FILE"))
                            {
                                // Content is returned only for an existing file that
                                // IsInWatchedFolder accepts; anything else, including a directory
                                // path, answers "file not found".
                                string filePath = line.Replace("SISKO-SEVEN-ONE-GREEN-GET-FILE", string.Empty).Trim();
                                IDX.SearchResults getFileResponse = new IDX.SearchResults()
                                {
                                    Success = false,
                                    StatusMessage = ""
                                };
                                try
                                {
                                    if (File.Exists(filePath) == true && IsInWatchedFolder(filePath))
                                    {
                                        try
                                        {
                                            // The bytes are turned into text with Encoding.Default
                                            // and sent in StatusMessage; a read failure puts the
                                            // full exception text there and leaves Success false.
                                            byte[] file = null;
                                            // read with the rights of the client, not those of the service
                                            pipeServer.RunAsClient(() => file = File.ReadAllBytes(filePath));
                                            getFileResponse.StatusMessage = Encoding.Default.GetString(file);
                                            getFileResponse.Success = true;
                                        }
                                        catch (Exception e)
                                        {
                                            getFileResponse.StatusMessage = e.ToString();
                                        }
                                    }
                                    else
                                    {
                                        getFileResponse.StatusMessage = "file not found";
                                    }
                                }
                                catch (Exception e)
                                {
                                    getFileResponse.StatusMessage = e.Message;
                                    Log.WriteLog($@"get file error {e}", LogType.SearchService);
                                }
                                response = JsonConvert.SerializeObject(getFileResponse);
                            }
                        }
                        else
                        {
                            response = JsonConvert.SerializeObject(new IDX.SearchResults()
                            {
                                Success = false,
                                StatusMessage = "malformed request"
                            });
                        }
                        // A write failure, such as the client having gone, is only logged; the
                        // pipe is still torn down below.
                        try
                        {
                            sw.WriteLine(response);
                            sw.Flush();
                        }
                        catch (Exception e)
                        {
                            Log.WriteLog($@"catch at level 2 {e}", LogType.SearchService);
                        }
                    }
                    else
                    {
                        // An empty or missing request gets an empty reply line and ends the loop.
                        try
                        {
                            sw.WriteLine(response);
                            sw.Flush();
                        }
                        catch (Exception e)
                        {
                            Log.WriteLog($@"catch at level 1 {e}", LogType.SearchService);
                            // catch operation if we try to write on a disconnected server
                        }
                        reading = false;
                    }
                    reading = false;
                }
                // Disconnect, Close and Dispose each sit in their own try so a failure in one
                // still lets the next run.
                try
                {
                    pipeServer.Disconnect();
                }
                catch (Exception e)
                {
                    Log.WriteLog($@"server disconnect error {e}", LogType.SearchService);
                    // just in case it's already disconnected in some scenarios
                }
                try
                {
                    pipeServer.Close();
                }
                catch (Exception e)
                {
                    Log.WriteLog($@"server close error {e}", LogType.SearchService);
                }
                try
                {
                    pipeServer.Dispose();
                }
                catch (Exception e)
                {
                    Log.WriteLog($@"server dispose error {e}", LogType.SearchService);
                }
                }
                catch (Exception e)
                {
                    Log.WriteLog($@"listener error {e}", LogType.SearchService);
                    // pipeServer is still null if the failure came before construction, hence the
                    // null-conditional.
                    pipeServer?.Dispose();
                }
                // Cleared after success and failure alike, which lets LoopClients create a new
                // listener on its next tick.
                InstanceIsRunning = false;
                return;
            });
        }

        /// <summary>
        /// Polls every 100 ms: exits once Stop has been requested, and otherwise starts a listener
        /// whenever none is pending. Since a listener serves one request, clients are served one
        /// after another with a fresh pipe each time.
        /// </summary>
        public void LoopClients()
        {
            while (_isRunning)
            {
                // stop check
                if (stopRequested)
                {
                    _isRunning = false;
                    break;
                }
                if (!InstanceIsRunning)
                {
                    InstanceIsRunning = true;
                    StartInstanceListener();
                }

                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Appends the timestamped exception to the unhandled-error log; the ###date### placeholder
        /// in its path is filled with the current date in yyyy-MM-dd form, giving one file per day.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            File.AppendAllText(IDX.unhandlederrorlog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + e.ExceptionObject + Environment.NewLine);
        }
        /// <summary>
        /// Body of the thread from Start; an exception escaping LoopClients is logged and the
        /// thread ends after logging Stopped, without restarting.
        /// </summary>
        private void ServiceThread()
        {
            Log.WriteLog($@"Starting", LogType.SearchService);
            try
            {
                _isRunning = true;
                Log.WriteLog($@"Listening", LogType.SearchService);
                LoopClients();
            }
            catch (Exception e)
            {
                Log.WriteLog($@"{e}", LogType.SearchService);
            }
            Log.WriteLog($@"Stopped", LogType.SearchService);
            return;
        }
    }
}
