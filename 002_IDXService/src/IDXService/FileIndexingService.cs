/*
 * Keeps a Document table in step with watched folders and runs repeated analysis passes over
 * documents that are waiting to be indexed. Start launches a background thread that loads settings
 * and reference data, attaches a FileSystemWatcher to each folder in the Folder table, and then
 * loops once a second. Each loop can start ProcessIndexingQueue as a task, run a full rebuild,
 * scan new folders or reload folders, depending on flags held on IDX. The watcher handlers insert
 * new Document rows, reset changed ones to pending (LastWriteChecksum 0) and turn deleted ones
 * into orphans. A pass sets each document to -999999 while it works on it, then to a timestamp
 * when done or -1 on failure, and hands large files to IDX.LargeDocuments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Text.RegularExpressions;
using System.Net;
using System.Security;
using DocumentFormat.OpenXml.Packaging;
using System.Security.Cryptography;


namespace IDXService
{
    class FileIndexingService
    {
        /// <summary>
        /// Written by Stop and polled by ServiceThread between its steps; the loop exits at its
        /// next check, and an analysis task that is already running is not interrupted by it.
        /// </summary>
        private bool stopRequested = false;
        /// <summary>
        /// Replaced on every WatchFolder call; the instance created here has no path and never
        /// raises events, and the watchers that stay active are the ones added to
        /// IDX.watchedFolders.
        /// </summary>
        FileSystemWatcher watcher = new FileSystemWatcher();
        public void Start()
        {
            // A background thread does not keep the process alive once the service host ends.
            Thread thr = new Thread(ServiceThread)
            {
                IsBackground = true
            };
            thr.Start();           
        }
        /// <summary>
        /// Request the service to stop
        /// </summary>
        public void Stop()
        {
            // Only sets the flag and returns at once; it does not wait for the thread or turn off
            // the folder watchers.
            stopRequested = true;
        }
        /// <summary>
        /// Write errors raised by file systemwatchers
        /// </summary>     
        private static void OnError(object sender, ErrorEventArgs e) =>
       PrintException(e.GetException());
        /// <summary>
        /// Print exceptions
        /// </summary>
        private static void PrintException(Exception ex)
        {
            Log.WriteLog(String.Format("File system watcher error {0}", ex), LogType.IndexingService);
        }
        /// <summary>
        /// Queue of documents awaiting indexing
        /// </summary>
        
            public static Queue<DocumentObject> IndexQueue = new Queue<DocumentObject>();
        /// <summary>
        /// Pairs a Document row id with its HTML-decoded path, as held in IndexQueue during a pass.
        /// </summary>
        public class DocumentObject
        {
            public int Id { get; set; }
            public string DocumentPath { get; set; } = string.Empty;
        }
        
        /// <summary>
        /// Handle changed events raised by file system watchers.
        /// A changed document that is not already queued is reset
        /// so that it is analysed again
        /// </summary>
        private static void OnChanged(object sender, FileSystemEventArgs e)
        {
            // The watcher can report other change types through this handler, and only real
            // content changes should reset a document.
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }
            else
            {
                // Paths are stored HTML-encoded, so the lookup key must be encoded the same way;
                // for example a path containing "&" is stored with "&amp;".
                int documentId = GetIdOfDocument(WebUtility.HtmlEncode(e.FullPath));
                // GetIdOfDocument returns 0 when no row matches or the read fails.
                if (documentId == 0)
                {
                    Log.WriteLog("Change event raised for unknown file " + e.FullPath, LogType.IndexingService);                        
                }
                else
                {
                    try
                    {
                        // IndexQueue is also filled and drained by ProcessIndexingQueue on a task
                        // thread; the search and the update share this try, so an error in either
                        // is only logged and the reset is skipped.
                        DocumentObject doc = IndexQueue.Where(d => d.Id == documentId).FirstOrDefault();
                        // only reset documents that are not already in the index queue
                        if (doc == null)
                        {
                            // LastWriteChecksum 0 is the pending marker that the next pass selects
                            // on, and Optimized is cleared with it; a document already queued is
                            // left alone because the running pass will process it.
                            string sql = String.Format("UPDATE Document SET LastWriteChecksum=0,Optimized=0 WHERE Id={0};", documentId);
                            IDX.FlushToDisk(sql, LogType.IndexingService, DatabaseType.Index);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog(String.Format("Error resetting changed file {0} - {1}", e.FullPath, ex), LogType.IndexingService);
                    }


                }
            }
        }
        /// <summary>
        /// Handles creation events raised by file system watchers
        /// </summary>
        private static void OnCreated(object sender, FileSystemEventArgs e)
        {
            // LoadFolder's rules for one file, but not its size rule: a new file is often still empty here
            string document = e.FullPath;
            // A file qualifies when it ends with an allowed extension (the name is lower-cased
            // before the match), its path has no "\recycle bin\" segment, its name does not start
            // with "~", and the unlicensed file limit has not been reached.
            if (IDX.generalSettings.AllowedExtensions.Any(document.ToLower().EndsWith) && document.ToLower().IndexOf("\\recycle bin\\") == -1 && !Path.GetFileName(document).StartsWith("~") && IDX.BasicEditionMaxFilesBreached == false)
            {
                // MainDocumentCount is both the running count and the Id of the new row, so it is
                // raised before the insert; for example at 57 the new file gets Id 58.
                IDX.MainDocumentCount++;
                // Without a licence the flag is set once the count passes 99; the file that
                // crossed it is still inserted, and the check above refuses every later file, so
                // the 100th file is the last one added.
                if (!IDX.generalSettings.Ravioli.HasLicense && IDX.MainDocumentCount > 99)
                {
                    IDX.BasicEditionMaxFilesBreached = true;
                    Log.WriteLog("FI Breach Set", LogType.Master);
                }
                // The new row is inserted with LastWriteChecksum 0, so the next pass picks it up
                // as pending.
                IDX.FlushToDisk("INSERT INTO Document(Id, DocumentPath, LastWriteChecksum, DocumentName) VALUES(@1, @2, 0, @3);", LogType.IndexingService, DatabaseType.Index, IDX.MainDocumentCount, WebUtility.HtmlEncode(document), WebUtility.HtmlEncode(Path.GetFileName(document)));
            }
        }
        /// <summary>
        /// Handle delete events raised by file system watchers
        /// </summary>
        private static void OnDeleted(object sender, FileSystemEventArgs e)
        {
            // Uses the same HTML-encoded path lookup as OnChanged.
            int documentId = GetIdOfDocument(WebUtility.HtmlEncode(e.FullPath));
            if (documentId == 0)
            {
                Log.WriteLog("Delete event raised for unknown file " + e.FullPath, LogType.IndexingService);
                return;
            }
            else
            {
                // The row is kept but emptied: its Occurence rows are removed and it is renamed
                // ORPHANEDFILE with checksum -1 and Optimized 1, so it is never selected as
                // pending again and its Id stays in use.
                IDX.FlushToDisk(String.Format("DELETE FROM Occurence WHERE DocumentId={0};UPDATE Document SET DocumentPath='ORPHANEDFILE',DocumentName='ORPHANEDFILE',LastWriteChecksum=-1,Optimized=1 WHERE Id={1};", documentId, documentId), LogType.IndexingService, DatabaseType.Index);
            }

        }
        /// <summary>
        /// Look up the id of a document by its path, zero when it is unknown
        /// </summary>
        private static int GetIdOfDocument(string documentPath)
        {
            // Stays 0 when no row is found or reading the Id throws, which callers take as an
            // unknown file.
            int documentId = 0;
            // SQL Server goes through IDX.InvokeCustomSqlDb and a DataTable; otherwise the shared
            // SQLite index connection is read directly.
            if (IDX.serviceSettings.UseCustomSqlServer)
            {
                using (SqlCommand cmd = new SqlCommand("SELECT Id FROM Document WHERE DocumentPath=@DocumentPath"))
                {
                    cmd.Parameters.AddWithValue("@DocumentPath", documentPath);
                    DataTable dt = IDX.InvokeCustomSqlDb(cmd, false);
                    if (dt.Rows.Count > 0)
                    {
                        try
                        {
                            // Only the first returned row is used in this branch.
                            documentId = Convert.ToInt32(dt.Rows[0][0]);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog("Error getting document Id - " + documentPath, LogType.IndexingService);
                            if (IDX.generalSettings.CustomSettings.DebugMode)
                            {
                                Log.WriteLog(ex.ToString(), LogType.IndexingService);
                            }
                        }
                    }
                }
            }
            else
            {
                SQLiteCommand cmd = IDX._indexConnection.CreateCommand();
                cmd.CommandText = "SELECT Id FROM Document WHERE DocumentPath=@DocumentPath";
                cmd.Parameters.AddWithValue("@DocumentPath", documentPath);
                SQLiteDataReader rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    // When several rows share the path, this loop keeps the Id of the last row
                    // read.
                    while (rdr.Read())
                    {
                        try
                        {
                            documentId = rdr.GetInt32(0);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog("Error getting document Id", LogType.IndexingService);
                            if (IDX.generalSettings.CustomSettings.DebugMode)
                            {
                                Log.WriteLog(ex.ToString(), LogType.IndexingService);
                            }
                        }
                    }
                }
                rdr.Close();
                cmd.Dispose();
            }
            return documentId;
        }
        /// <summary>
        /// Parse the text contents of each file and archive the productive elements. 
        /// If the searchable output exceeds the configured limit for file 
        /// analysis, divert for later processing. Throws finished objects 
        /// into the public queue for a separate service to handle inserting 
        /// analysis results into the database
        /// </summary>
        private void ProcessText(string fileText, string documentPath, int documentId)
        {
            // IndexData is limited to FirstPassMaxWordsToIndex words; its elements go to
            // CreateSqlObjectFromElementArray with a final argument that is true only when that
            // limit was not reached, and when no elements come back the document is marked done
            // with its timestamp instead.
            try
            {
                var indexingPackets = IDX.IndexData(fileText, IDX.generalSettings.CustomSettings.FirstPassMaxWordsToIndex, false);
                if (indexingPackets.Elements.Count > 0)
                {
                    if (indexingPackets.WordCountReached)
                    {
                        IDX.CreateSqlObjectFromElementArray(indexingPackets.Elements, documentId, documentPath, false);
                    }
                    else
                    {
                        IDX.CreateSqlObjectFromElementArray(indexingPackets.Elements, documentId, documentPath, true);
                    }
                    // Clearing and then setting Capacity to 0 drops the list's backing array, so a
                    // large element list is not kept in memory after the hand-off.
                    indexingPackets.Elements.Clear();
                    indexingPackets.Elements.Capacity = 0;
                }
                else
                {
                    // The checksum is the file's last write time as seconds since the epoch.
                    long timeStampChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(documentPath));
                    if (IDX.generalSettings.CustomSettings.DebugMode)
                    {
                        Log.WriteLog(String.Format("lastwritechecksum is {0}", timeStampChecksum), LogType.IndexingService);
                    }
                    // Negative values are the markers this class uses (-1 failed, -999999 in
                    // progress), so a negative timestamp is replaced by the value for the current
                    // time.
                    if (timeStampChecksum < 0)
                    {
                        timeStampChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now);
                    }
                    if (IDX.generalSettings.CustomSettings.DebugMode)
                    {
                        Log.WriteLog(String.Format("lastwritechecksum is {0}", timeStampChecksum), LogType.IndexingService);
                    }
                    IDX.FlushToDisk(String.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", timeStampChecksum, documentId), LogType.IndexingService, DatabaseType.Index);
                }
            }
            catch (Exception ex)
            {
                if (IDX.generalSettings.CustomSettings.DebugMode)
                {
                    Log.WriteLog(String.Format("ProcessText failure {0} - {1}", documentId, ex), LogType.IndexingService);
                }
                // Rethrowing sends the failure to the per-document catch in ProcessIndexingQueue,
                // which marks the document -1.
                throw;
            }
        }
        /// <summary>
        /// This method is the entry point for file analysis
        /// called every 1s, locks the indexer to prevent 
        /// overlapping tasks, and resets the lock at the end
        /// of the thread
        /// </summary>
        private void ProcessIndexingQueue()
        {
            // Without allowed extensions or with indexing disabled the pass does nothing and
            // leaves IndexingInProgress unchanged.
            if (IDX.generalSettings.AllowedExtensions.Length != 0 && IDX.generalSettings.IndexingAllowed == true)
            {
                // ServiceThread only starts a new pass while this flag is false, and the finally
                // below clears it, so passes do not overlap.
                IDX.IndexingInProgress = true;
                try
                {
                // The queue is rebuilt from the database on every pass, so the pending rows are
                // the single source of work.
                IndexQueue.Clear();
                // load the documents awaiting analysis
                if (IDX.serviceSettings.UseCustomSqlServer)
                {
                    // Pending rows are those with LastWriteChecksum 0; their paths are decoded
                    // back from the stored HTML encoding.
                    using (SqlCommand cmd = new SqlCommand("SELECT * FROM Document WHERE LastWriteChecksum=0"))
                    {
                        DataTable dt = IDX.InvokeCustomSqlDb(cmd, false);
                        try
                        {
                            // Here one bad row ends the whole load, because the try is outside the
                            // loop; the SQLite branch catches each row on its own.
                            foreach (DataRow row in dt.Rows)
                            {
                                IndexQueue.Enqueue(new DocumentObject { Id = Convert.ToInt32(row["Id"]), DocumentPath = WebUtility.HtmlDecode(row["DocumentPath"].ToString()) });
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog("Error during LoadDocuments", LogType.Master);
                            if (IDX.generalSettings.CustomSettings.DebugMode)
                            {
                                Log.WriteLog(ex.ToString(), LogType.Master);
                            }
                        }
                    }
                }
                else
                {
                    SQLiteCommand cmd = IDX._indexConnection.CreateCommand();
                    cmd.CommandText = "SELECT * FROM Document WHERE LastWriteChecksum=0;";
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        while (rdr.Read())
                        {
                            try
                            {
                                // Columns are read by position, so this assumes Id is the first
                                // column of Document and DocumentPath the second; rows with Id 0
                                // or less are skipped.
                                int id = rdr.GetInt32(0);
                                string path = rdr.GetString(1);
                                if (id > 0)
                                {
                                    IndexQueue.Enqueue(new DocumentObject { Id = id, DocumentPath = WebUtility.HtmlDecode(path) });
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLog("Error during LoadDocuments", LogType.Master);
                                if (IDX.generalSettings.CustomSettings.DebugMode)
                                {
                                    Log.WriteLog(ex.ToString(), LogType.Master);
                                }
                            }
                        }
                    }
                    rdr.Close();
                    cmd.Dispose();
                }
                if (IndexQueue.Count > 0)
                {
                    IDX.PrimaryIndexElementCount = 0;
                    IDX.FlushGeneralSettings(false);
                    Log.WriteLog(String.Format("{0} documents in indexing queue", IndexQueue.Count), LogType.IndexingService);
                    try
                    {
                        // IndexingAllowed is checked before each document, so a rebuild, which
                        // sets it false, ends the pass between documents.
                        while (IndexQueue.Count > 0 && IDX.generalSettings.IndexingAllowed)
                        {
                            // Clears sentences left behind by a document whose processing threw
                            // before they were drained below.
                            IDX.WordDocSentences.Clear();
                            // clear the sentences queue to prevent memory overflows/crashes from insane word documents
                            if (IDX.generalSettings.CustomSettings.EnableThrottlingForSlowerSystems)
                            {
                                // With throttling on, the next document waits, polling once a
                                // second with no time limit, until IDX.SqlElements has been
                                // emptied elsewhere.
                                while (IDX.SqlElements.Count > 0)
                                {
                                    Thread.Sleep(1000);
                                }
                            }
                            // Checked again because the throttling wait may have lasted long
                            // enough for indexing to be switched off.
                            if (IDX.generalSettings.IndexingAllowed)
                            {
                            DocumentObject doc = IndexQueue.Dequeue();
                            if (doc != null)
                            {
                                try
                                {
                                    // -999999 takes the row out of the pending set before work
                                    // starts, so a later pass does not reload it; if the process
                                    // ends before the final update, the row stays at -999999.
                                    string sql = String.Format("UPDATE Document SET LastWriteChecksum=-999999 WHERE Id={0};", doc.Id);
                                    IDX.FlushToDisk(sql, LogType.IndexingService, DatabaseType.Index);
                                    FileInfo f = new FileInfo(doc.DocumentPath);
                                    // FileInfo.Length throws FileNotFoundException for a missing
                                    // file, and the catch below then marks the document -1.
                                    long size = f.Length;
                                    // The size limit is MinSizeForLargeFilesInMB times
                                    // IDX.OneMBInBytes; for a setting of 50, any file longer than
                                    // 50 × OneMBInBytes bytes goes to the large file queue.
                                    if (size > (IDX.generalSettings.CustomSettings.MinSizeForLargeFilesInMB * IDX.OneMBInBytes))
                                    {
                                        // special handling for super large files
                                        // take their LastWriteChecksum values from the last write timestamp
                                        // never ever set them to zero unless there is no timestamp
                                        long timeStampChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(doc.DocumentPath));
                                        if (timeStampChecksum < 0)
                                        {
                                            timeStampChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now);
                                        }
                                        // The row is given its timestamp and Optimized 1 here,
                                        // before the large file work is done, so this pass and
                                        // later ones do not select it again.
                                        sql = String.Format("UPDATE Document SET Optimized=1,LastWriteChecksum={0} WHERE Id={1};", timeStampChecksum, doc.Id);
                                        IDX.FlushToDisk(sql, LogType.IndexingService, DatabaseType.Index);
                                        IDX.LargeDocuments.Enqueue(new IDX.Document { DocumentPath = WebUtility.HtmlDecode(doc.DocumentPath), Id = doc.Id });
                                        // Skips the normal text analysis; this document is handled
                                        // from IDX.LargeDocuments.
                                        continue;
                                    }
                                    else
                                    {
                                        // Cleared again when the pass finishes.
                                        IDX.CurrentDocumentBeingIndexed = doc.DocumentPath;
                                        string documentPath = doc.DocumentPath;
                                        int documentId = doc.Id;
                                        if (IDX.generalSettings.CustomSettings.DebugMode)
                                        {
                                            Log.WriteLog("Commencing pass on " + documentPath, LogType.IndexingService);
                                        }
                                        if (IDX.generalSettings.CustomSettings.DebugMode)
                                        {
                                            Log.WriteLog("Commencing file analysis", LogType.IndexingService);
                                        }
                                        // The extension is lower-cased and stripped of its dot,
                                        // for example ".DOCX" becomes "docx"; a file with no
                                        // extension gives an empty string and goes to the skip
                                        // branch.
                                        string extension = Path.GetExtension(documentPath).ToLower().Replace(".", String.Empty).Trim();
                                        if (extension.Length > 0)
                                        {
                                            string fileText = IDX.LoadFileContentsIntoString(documentPath, extension);

                                            // The file name is always put in front so that its
                                            // words are indexed too; "Budget.xlsx" containing "Q1
                                            // totals" gives "Budget,Q1 totals", and after this
                                            // each tab, CR and LF becomes ";", so "a\r\nb" becomes
                                            // "a;;b".
                                            if (String.IsNullOrEmpty(fileText))
                                            {
                                                fileText = Path.GetFileNameWithoutExtension(documentPath) ?? "";
                                            }
                                            else
                                            {
                                                fileText = String.Concat(Path.GetFileNameWithoutExtension(documentPath), ",", fileText);
                                            }
                                            // replace tabs and line breaks
                                            fileText = Regex.Replace(fileText, @"\t|\n|\r", ";");

                                            if (IDX.generalSettings.CustomSettings.DebugMode)
                                            {
                                                Log.WriteLog("FileText value is " + fileText, LogType.IndexingService);
                                            }
                                            // Checked again because loading the file may have
                                            // taken long enough for indexing to be switched off.
                                            if (IDX.generalSettings.IndexingAllowed)
                                            {
                                                // Since the file name is prepended, the text is only
                                                // empty when both the name and the content are, for
                                                // example an empty file named ".log".
                                                if (!String.IsNullOrEmpty(fileText))
                                                {
                                                    // The path is passed encoded to match the stored
                                                    // form; after the main text, each sentence in
                                                    // IDX.WordDocSentences is analysed as its own
                                                    // ProcessText call under the same document id.
                                                    ProcessText(fileText, WebUtility.HtmlEncode(documentPath), documentId);
                                                    while(IDX.WordDocSentences.Count > 0)
                                                    {
                                                        string sentence = IDX.WordDocSentences.Dequeue();
                                                        ProcessText(sentence, WebUtility.HtmlEncode(documentPath), documentId);
                                                    }
                                                }
                                                else
                                                {
                                                    // An empty document is still marked done with its
                                                    // timestamp, so it is not selected again until a
                                                    // change event resets it.
                                                    Log.WriteLog("empty file detected " + documentPath + ", skipping file", LogType.IndexingService);
                                                    long timeStampChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(documentPath));
                                                    if (IDX.generalSettings.CustomSettings.DebugMode)
                                                    {
                                                        Log.WriteLog(String.Format("lastwritechecksum is {0}", timeStampChecksum), LogType.IndexingService);
                                                    }
                                                    if (timeStampChecksum < 0)
                                                    {
                                                        timeStampChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now);
                                                    }
                                                    if (IDX.generalSettings.CustomSettings.DebugMode)
                                                    {
                                                        Log.WriteLog(String.Format("lastwritechecksum is {0}", timeStampChecksum), LogType.IndexingService);
                                                    }
                                                    IDX.FlushToDisk(String.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", timeStampChecksum, documentId), LogType.IndexingService, DatabaseType.Index);
                                                }
                                            }
                                            else
                                            {
                                                // The document is marked done rather than left
                                                // pending, so it is not picked up again until a
                                                // change event or a rebuild resets it.
                                                Log.WriteLog("indexing temporarily unavailable, aborting " + documentPath + ", skipping file", LogType.IndexingService);
                                                // set it to the file's last write time
                                                long timeStampChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(documentPath));
                                                if (timeStampChecksum < 0)
                                                {
                                                    timeStampChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now);
                                                }
                                                IDX.FlushToDisk(String.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", timeStampChecksum, documentId), LogType.IndexingService, DatabaseType.Index);
                                            }

                                        }
                                        else
                                        {
                                            // Same handling as an empty file: marked done with its
                                            // timestamp so that it drops out of the pending set.
                                            Log.WriteLog("no file extension detected for " + documentPath + ", skipping file", LogType.IndexingService);
                                            // set it to the file's last write time
                                            long timeStampChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(documentPath));
                                            if (IDX.generalSettings.CustomSettings.DebugMode)
                                            {
                                                Log.WriteLog(String.Format("lastwritechecksum is {0}", timeStampChecksum), LogType.IndexingService);
                                            }
                                            if (timeStampChecksum < 0)
                                            {
                                                timeStampChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now);
                                            }
                                            if (IDX.generalSettings.CustomSettings.DebugMode)
                                            {
                                                Log.WriteLog(String.Format("lastwritechecksum is {0}", timeStampChecksum), LogType.IndexingService);
                                            }
                                            IDX.FlushToDisk(String.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", timeStampChecksum, documentId), LogType.IndexingService, DatabaseType.Index);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The failure goes to the SQL log or the file log depending on
                                    // which database is in use.
                                    if (IDX.serviceSettings.UseCustomSqlServer)
                                    {
                                        Log.WriteSQlLog(doc.DocumentPath, ex.ToString());
                                    }
                                    else
                                    {
                                        Log.WriteLog(String.Format("{0} - {1}", doc.DocumentPath, ex), LogType.IndexingService);
                                    }
                                    // set to minus 1 so it can be flushed out in an orphan check if the user so requires
                                    IDX.FlushToDisk(String.Format("UPDATE Document SET Optimized=1,LastWriteChecksum=-1 WHERE Id={0};", doc.Id), LogType.IndexingService, DatabaseType.Index);
                                }
                            }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches errors outside the per-document handler, such as those from the
                        // throttling wait, which end the rest of the pass.
                        Log.WriteLog(String.Format("Filetype extrapolation error {0}", ex), LogType.Statistics);
                    }
                    // perform orphaned values validation check
                    IDX.OrphanCheck();
                    Log.WriteLog("Completed analysis pass", LogType.IndexingService);
                    // Emptied after the pass so that OnChanged does not find stale entries and
                    // skip resetting a document that has changed since.
                    IndexQueue.Clear();
                    if (IDX.CurrentDocumentBeingIndexed.Length > 0)
                    {
                        IDX.CurrentDocumentBeingIndexed = String.Empty;
                    }
                    Log.WriteLog("All indexing tasks complete", LogType.IndexingService);
                }
                IndexQueue.Clear();
                }
                finally
                {
                    // Runs even if loading the queue throws; otherwise the flag would stay set and
                    // ServiceThread would never start another pass.
                    IDX.IndexingInProgress = false;
                }
            }
        }
        
        /// <summary>
        /// Traverse each nominated directory and queue each contained 
        /// file for processing
        /// Parses the nested directories and flushes the file paths
        /// to the sqlite database for indexing
        /// </summary>
        public static void LoadFolder(string path, bool IsNew = false)
        {
            // With no allowed extensions nothing is scanned.
            if (IDX.generalSettings.AllowedExtensions.Length != 0)
            {
                // Only new folders are scanned; existing folders keep their rows and are just
                // watched.
                if (IsNew)
                {
                int documentsInBatch = 0;
                string sql = "INSERT INTO Document(Id, DocumentPath, LastWriteChecksum, DocumentName) VALUES";
                string internalSql = string.Empty;
                // Searches recursively; Directory.GetFiles throws when any subfolder cannot be
                // read, and WatchFolder's catch then leaves the whole folder unwatched.
                List<string> documents = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).Where(file => IDX.generalSettings.AllowedExtensions.Any(file.ToLower().EndsWith)).ToList();
                
                foreach (string document in documents)
                {
                    // Same rules as OnCreated, plus files of length 0 are left out here.
                    if (document.ToLower().IndexOf("\\recycle bin\\") == -1 && !Path.GetFileName(document).StartsWith("~") && new FileInfo(document).Length > 0 && IDX.BasicEditionMaxFilesBreached == false)
                    {
                        IDX.MainDocumentCount++;
                        if (!IDX.generalSettings.Ravioli.HasLicense && IDX.MainDocumentCount > 99)
                        {
                            IDX.BasicEditionMaxFilesBreached = true;
                            Log.WriteLog("FI Breach Set", LogType.Master);
                        }
                            documentsInBatch++;
                            // Each file adds one value tuple ending in a comma, with the Id taken
                            // from MainDocumentCount and the path and name HTML-encoded.
                            sql += String.Format("({0}, '{1}', 0, '{2}'),", IDX.MainDocumentCount, WebUtility.HtmlEncode(document), WebUtility.HtmlEncode(Path.GetFileName(document)));
                            // A statement is closed after 991 rows: its trailing comma becomes ";"
                            // and a new INSERT is started; for 2000 files this gives statements of
                            // 991, 991 and 18 rows, all sent together in one FlushToDisk.
                            if (documentsInBatch > 990)
                            {
                                // batch queries when the insert amount exceeds the breakpoint
                                sql = sql.Substring(0, sql.Length - 1) + ";";
                                internalSql += sql;
                                sql = "INSERT INTO Document(Id, DocumentPath, LastWriteChecksum, DocumentName) VALUES";
                                documentsInBatch = 0;
                            }
                    }
                }             
                // Closes the last partial batch; when it is empty the bare INSERT prefix is not
                // added.
                if (documentsInBatch > 0)
                {
                    sql = sql.Substring(0, sql.Length - 1) + ";";
                    internalSql += sql;
                }
                // Nothing is written when no file qualified.
                if (internalSql.Length > 0)
                {
                    IDX.FlushToDisk(internalSql, LogType.IndexingService, DatabaseType.Index);
                }
                }
            }
        }
       
        
        /// <summary>
        /// Add a folder to the watched list and trawl it for files
        /// </summary>
        /// <param name="folderPath">the folder to be traversed</param>
        /// <param name="IsNew">New folders should force a full trawl</param>
        private void WatchFolder(string folderPath, bool IsNew = false)
        {
            try
            {
                // A missing folder is skipped without a log entry and without a watcher.
                if (!Directory.Exists(folderPath))
                {
                    return;

                }
                // The folder is scanned first and watched afterwards, so the watcher handlers do
                // not run on files while the scan is inserting them.
                LoadFolder(folderPath, IsNew);
                // Each folder gets its own watcher, which is kept in IDX.watchedFolders so that a
                // rebuild can dispose it.
                watcher = new FileSystemWatcher(folderPath);
                watcher.Changed += new FileSystemEventHandler(OnChanged);
                watcher.Created += new FileSystemEventHandler(OnCreated);
                watcher.Deleted += new FileSystemEventHandler(OnDeleted);
                watcher.Error += new ErrorEventHandler(OnError);
                watcher.IncludeSubdirectories = true;
                // Events are enabled only after all handlers are attached.
                watcher.EnableRaisingEvents = true;
                IDX.watchedFolders.Add(watcher);
                Log.WriteLog(string.Format("Watching {0}", folderPath), LogType.IndexingService);
            }
            catch (Exception ex)
            {
                // Any failure during the scan or the watcher setup lands here, and the folder is
                // not watched.
                Log.WriteLog("Failed to access folders from database", LogType.IndexingService);
                if (IDX.generalSettings.CustomSettings.DebugMode)
                {
                    Log.WriteLog(ex.ToString(), LogType.IndexingService);
                }
            }
        }
        /// <summary>
        /// Load the folders from the database and watch each of them
        /// </summary>
        private void LoadFolders(bool IsNew = false)
        {
            // IsNew chooses between folders flagged as new and those already known; deleted
            // folders are excluded in both cases.
            if (IDX.serviceSettings.UseCustomSqlServer)
            {
                using (SqlCommand cmd = new SqlCommand(IsNew ? "SELECT * FROM Folder WHERE IsNew=1 AND IsDeleted=0" : "SELECT * FROM Folder WHERE IsNew=0 AND IsDeleted=0"))
                {
                    DataTable dt = IDX.InvokeCustomSqlDb(cmd, false);
                    try
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            string folderPath = row["FolderPath"].ToString();
                            WatchFolder(folderPath, IsNew);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog("Error during LoadFolders", LogType.Master);
                        if (IDX.generalSettings.CustomSettings.DebugMode)
                        {
                            Log.WriteLog(ex.ToString(), LogType.Master);
                        }
                    }
                }
            }
            else
            {
                SQLiteCommand cmd = IDX._folderConnection.CreateCommand();
                cmd.CommandText = "SELECT * FROM Folder WHERE IsNew=0 AND IsDeleted=0";
                if (IsNew)
                {
                    cmd.CommandText = "SELECT * FROM Folder WHERE IsNew=1 AND IsDeleted=0";
                }
                SQLiteDataReader rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // The folder path is read from the second column of the Folder row.
                        string folderPath = rdr.GetString(1);
                        WatchFolder(folderPath, IsNew);
                    }
                }
                rdr.Close();
                cmd.Dispose();
            }
            if (IsNew)
            {
                // Clearing the flag after the scan means these folders are only watched, not
                // rescanned, on later loads.
                IDX.FlushToDisk("UPDATE Folder SET IsNew=0 WHERE IsNew=1;", LogType.IndexingService, DatabaseType.Folder);
            }

        }
        /// <summary>
        /// Appends each unhandled exception to a log file whose name has "###date###" replaced by
        /// the current date in yyyy-MM-dd form.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            File.AppendAllText(IDX.unhandlederrorlog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + e.ExceptionObject + Environment.NewLine);
        }
        /// <summary>
        /// Service thread processing
        /// </summary>
        private void ServiceThread()
        {
            // The handler is added to the whole AppDomain, so it covers exceptions from every
            // thread, not only this one.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;            
            Log.WriteLog("Startup", LogType.IndexingService);
            // load settings
            IDX.LoadGeneralSettings();
            try
            {
                // initialise timer for the Ravioli exception check
                IDX.RavioliTimer.Enabled = false;
                // The timer fires every 60000 ms, one minute; it is disabled while the handler and
                // interval are set.
                IDX.RavioliTimer.Elapsed += IDX.OnTimedEvent;
                IDX.RavioliTimer.Interval = 60000;
                IDX.RavioliTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                Log.WriteLog(ex.ToString(), LogType.IndexingService);
            }
            // licence check
            IDX.DoLicenseCheck();

            if (IDX.generalSettings.CustomSettings.DebugMode)
            {
                IDX.EngageDebugMode();
            }
            
            // load important constant objects
            IDX.LoadStopWords(false);
            // Reference data is loaded before the folders are watched, and LoadFolders(false) only
            // attaches watchers to known folders without rescanning them.
            IDX.LoadElements();
            IDX.LoadDocuments();
            LoadFolders(false);
            IDX.CurrentDocumentBeingIndexed = String.Empty;
            Log.WriteLog(String.Format("First pass maxwords: {0}", IDX.generalSettings.CustomSettings.FirstPassMaxWordsToIndex), LogType.IndexingService);
            IDX.ReadyToOptimize = true;
            // main thread loop
            while (!stopRequested)
            {
                if (stopRequested)
                {
                    break;
                }
                // The task is not awaited; the next pass starts only after the current one clears
                // IndexingInProgress in its finally block.
                if (IDX.generalSettings.IndexingAllowed && !IDX.IndexingInProgress)
                {
                    Task.Factory.StartNew(() => ProcessIndexingQueue());
                    if (stopRequested)
                    {
                        break;
                    }
                }
                // check on each pass if a full rebuild has been requested
                if (IDX.QueueFullRebuild)
                {
                        // The rebuild switches indexing off, empties the in-memory queues,
                        // disposes the watchers, clears Document, Element and Occurence in that
                        // order, waiting each second until each count is 0, then reloads and
                        // rescans every folder; QueueFullRebuild is cleared only at the end, so a
                        // failure is retried on the next loop.
                        try
                        {
                            IDX.generalSettings.IndexingAllowed = false;
                            IDX.FlushGeneralSettings(false);
                            // A pass that is still running sees IndexingAllowed false and stops
                            // between documents.
                            IDX.IndexingInProgress = false;
                            IndexQueue.Clear();
                            IDX.SqlElements.Clear();
                            IDX.LargeDocuments.Clear();
                            // Disposing the watchers first stops file events from writing rows
                            // while the tables are being cleared.
                            IDX.watchedFolders.ForEach(folderWatcher => folderWatcher.Dispose());
                            IDX.watchedFolders.Clear();
                            IDX.FlushToDisk(IDX.serviceSettings.UseCustomSqlServer ? "TRUNCATE TABLE Document;" : "DELETE FROM Document;", LogType.IndexingService, DatabaseType.Index);
                            while (IDX.GetCurrentDocumentCount() > 0)
                            {
                                Log.WriteLog("waiting for document table truncation to complete", LogType.IndexingService);
                                Thread.Sleep(1000);
                            }
                            IDX.FlushToDisk(IDX.serviceSettings.UseCustomSqlServer ? "TRUNCATE TABLE Element;" : "DELETE FROM Element;", LogType.IndexingService, DatabaseType.Index);
                            while (IDX.GetCurrentElementCount() > 0)
                            {
                                Log.WriteLog("waiting for element table truncation to complete", LogType.IndexingService);
                                Thread.Sleep(1000);
                            }
                            IDX.FlushToDisk(IDX.serviceSettings.UseCustomSqlServer ? "TRUNCATE TABLE Occurence;" : "DELETE FROM Occurence;", LogType.IndexingService, DatabaseType.Index);
                            while (IDX.GetCurrentOccurenceCount() > 0)
                            {
                                Log.WriteLog("waiting for occurence table truncation to complete", LogType.IndexingService);
                                Thread.Sleep(1000);
                            }

                            // Flagging every folder as new makes LoadFolders(true) below rescan
                            // them all and insert their files again.
                            IDX.FlushToDisk("UPDATE Folder SET IsNew=1;", LogType.IndexingService, DatabaseType.Folder);
                            Thread.Sleep(1000);
                            IDX.LoadElements();
                            IDX.LoadDocuments();
                            LoadFolders(true);
                            IDX.generalSettings.IndexingAllowed = true;
                            IDX.FlushGeneralSettings(false);
                            IDX.QueueFullRebuild = false;
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog(String.Format("rebuild failure - {0}", ex), LogType.IndexingService);
                        }
                }
                // Sets the one-second period of the main loop.
                Thread.Sleep(1000);
                if (stopRequested)
                {
                    break;
                }
                if (IDX.HasNewFolders)
                {                           
                    // New folders are scanned and watched before the flag is cleared.
                    LoadFolders(true);
                    IDX.HasNewFolders = false;
                }
                if (stopRequested)
                {
                    break;
                }
                if (IDX.ChangeInFileExtensionsDetected)
                {
                    // reload all the folders
                    IDX.ChangeInFileExtensionsDetected = false;
                    // The flag is cleared before the reload, so a change flagged during the reload
                    // starts another reload on the next loop.
                    IDX.ReloadFoldersAfterExtensionChange();
                }
                if (stopRequested)
                {
                    break;
                }
            }
            Log.WriteLog("Shutdown", LogType.IndexingService);
        }
    }
}
