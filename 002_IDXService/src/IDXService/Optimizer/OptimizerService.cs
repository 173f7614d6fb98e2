/*
 * Works through the index database one item per pass on a background thread. Document rows with
 * Optimized=0 and LastWriteChecksum > 0 come first and are re-indexed from disk; after them,
 * Element rows with Optimized=0 have their duplicates by ElementValue merged into one row. Every
 * read query goes either to SQL Server through IDX.InvokeCustomSqlDb or to SQLite through
 * IDX._indexConnection, chosen by IDX.serviceSettings.UseCustomSqlServer. Documents whose
 * IndexData result has IsLargeFile set are marked done here and handed to IDX.LargeDocuments for
 * LargeFileService. The IDX flags IndexingInProgress and OptimizerIsActive are set around each
 * unit of work, and this class starts no new unit while IndexingInProgress is true.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace IDXService.Optimizer
{
    internal class OptimizerService
    {
        /// <summary>
        /// Set by Stop; ServiceThread checks it between steps and inside its waits, except during
        /// the initial ReadyToOptimize wait.
        /// </summary>
        private bool stopRequested;

        public void Start()
        {
            // A background thread, so it does not keep the process alive; each Start call launches
            // another loop on the same instance.
            var thread = new Thread(ServiceThread) { IsBackground = true };
            thread.Start();
        }
        public void Stop()
        {
            // Returns without waiting; a document already in progress is finished before the loop
            // sees the flag.
            stopRequested = true;
        }

        /// <summary>
        /// Re-indexes one document. Optimized=1 is written at the end even when reading or indexing
        /// threw, so a failing document is not picked again on the next pass; not when indexing was
        /// switched off meanwhile, so that a skipped document is picked again.
        /// </summary>
        private void ProcessSingleDocument(int documentId, string filePath)
        {
            if (IDX.generalSettings.IndexingAllowed)
            {
                // While this is true, OptimizeFile, OptimizeElement and the ServiceThread loop
                // start no further unit; it is reset at the end of this method.
                IDX.IndexingInProgress = true;
                IDX.SecondaryIndexElementCount = 0;
                IDX.FlushGeneralSettings();

                try
                {
                    // IndexingAllowed is re-read at each stage, so switching it off in the middle
                    // of a pass skips the stages that remain.
                    if (IDX.generalSettings.IndexingAllowed)
                    {
                        // Cleared again after OrphanCheck, once the attempt has finished.
                        IDX.CurrentDocumentBeingIndexed = filePath;

                        if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog("Commencing pass on " + filePath, LogType.Optimizer); }

                        if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog("Commencing file analysis", LogType.Optimizer); }

                        // Same flattening as in LargeFileService: report.txt holding x, tab, y
                        // becomes report,x;y before indexing.
                        string fileType = Path.GetExtension(filePath).ToLower().Replace(".", string.Empty).Trim();
                        if (fileType.Length > 0)
                        {
                            var fileText = IDX.LoadFileContentsIntoString(filePath, fileType);
                            fileText = Path.GetFileNameWithoutExtension(filePath) + "," + fileText;
                            fileText = Regex.Replace(fileText, @"\t|\n|\r", ";");

                            if(IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog("FileText value is " + fileText, LogType.Optimizer); }

                            if (IDX.generalSettings.IndexingAllowed)
                            {
                                if (!string.IsNullOrEmpty(fileText))
                                {
                                    // The path is HTML-encoded again for storage;
                                    // ProcessTextFromSingleFile decodes it wherever it needs the
                                    // real file.
                                    ProcessTextFromSingleFile(fileText, WebUtility.HtmlEncode(filePath), documentId);
                                }
                                else
                                {
                                    Log.WriteLog("empty file detected " + filePath + ", skipping file", LogType.Optimizer);

                                    // Only LastWriteChecksum is refreshed from the write time,
                                    // with a negative result replaced by the current time's value;
                                    // rows are selected only while LastWriteChecksum > 0, so the
                                    // value written decides whether the row can return.
                                    long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(filePath));
                                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                                    if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }
                                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                                    IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                                }
                            }
                            else
                            {
                                // Indexing was switched off after the load: the file is not
                                // indexed and only LastWriteChecksum is refreshed, so the row can
                                // be picked again later while Optimized is still 0.
                                Log.WriteLog("indexing temporarily unavailable, aborting " + filePath + ", skipping file", LogType.Optimizer);

                                long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(filePath));
                                if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }

                                IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                            }
                        }
                        else
                        {
                            // No extension: nothing is read and only LastWriteChecksum is
                            // refreshed; the Optimized=1 write at the end still applies.
                            Log.WriteLog("no file extension detected for " + filePath + ", skipping file", LogType.Optimizer);

                            long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(filePath));
                            if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                            if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }
                            if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                            IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the full exception; control still reaches OrphanCheck, the flag resets
                    // and the Optimized=1 write below.
                    Log.WriteLog(string.Format("filetype processing error {0}", ex), LogType.Optimizer);
                }

                // Runs after every attempt, including ones that threw.
                IDX.OrphanCheck();

                if (IDX.CurrentDocumentBeingIndexed.Length > 0)
                {
                    IDX.CurrentDocumentBeingIndexed = string.Empty;
                }

                if (IDX.generalSettings.IndexingAllowed)
                {
                    IDX.FlushToDisk(string.Format("UPDATE Document SET Optimized=1 WHERE Id='{0}';", documentId), LogType.Optimizer);
                }
                IDX.IndexingInProgress = false;
            }
        }

        /// <summary>
        /// Indexes the flattened text and takes one of three paths: hand off as a large file, store
        /// the elements, or record that nothing was found. documentPath is HTML-encoded and is
        /// decoded wherever the file system or LargeDocuments needs the real path.
        /// </summary>
        private void ProcessTextFromSingleFile(string fileText, string documentPath, int documentId)
        {
            try
            {
                
                // The arguments differ from LargeFileService's call, and only this call's result
                // is checked for IsLargeFile.
                IDX.IndexingPackets indexingPackets = IDX.IndexData(fileText, 1000, true);
                // Large file: the row gets Optimized=1 and a fresh LastWriteChecksum at once, so
                // this loop does not select it again. The decoded path then goes onto
                // IDX.LargeDocuments, where LargeFileService's thread dequeues it and indexes it
                // with its own IndexData arguments.
                if (indexingPackets.IsLargeFile)
                {
                    long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(WebUtility.HtmlDecode(documentPath)));
                    if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }

                    IDX.FlushToDisk(string.Format("UPDATE Document SET Optimized=1,LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);

                    IDX.LargeDocuments.Enqueue(new IDX.Document
                    {
                        DocumentPath = WebUtility.HtmlDecode(documentPath),
                        Id = documentId
                    });
                }
                else if (indexingPackets.Elements.Count > 0)
                {
                    // Stores the elements for this document; the list is then emptied and its
                    // capacity set to 0 to drop the backing array.
                    IDX.CreateSqlObjectFromElementArray(indexingPackets.Elements, documentId, documentPath, true);

                    indexingPackets.Elements.Clear();
                    indexingPackets.Elements.Capacity = 0;
                }
                else
                {
                    // Neither large nor producing elements: only LastWriteChecksum is refreshed
                    // here, and Optimized=1 follows in ProcessSingleDocument.
                    long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(WebUtility.HtmlDecode(documentPath)));
                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.IndexingService); }

                    if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }
                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.IndexingService); }

                    IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                }
            }
            catch (Exception ex)
            {
                // Only the id is logged unless DebugMode is on; the exception is swallowed, so
                // ProcessSingleDocument continues as after success.
                Log.WriteLog(string.Format("optimise error {0}", documentId), LogType.Optimizer);
                if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(ex.ToString(), LogType.Optimizer); }
            }
        }

        /// <summary>
        /// Counts Element rows still at Optimized=0. It returns false when the count is 0, and also
        /// when the query, the row count or the conversion fails, so an error reads the same as no
        /// work left.
        /// </summary>
        public bool AreThereAnyElementsLeftToOptimize()
        {
            bool answer = false;
            string sqlStatement = "SELECT COUNT(*) FROM Element WHERE Optimized=0;";
            
            if (IDX.serviceSettings.UseCustomSqlServer == true)
            {
                using (SqlCommand tempSqlCommand = new SqlCommand(sqlStatement))
                {
                    var sqlAnswer = IDX.InvokeCustomSqlDb(tempSqlCommand);
                    // COUNT(*) yields a single row; any other row count leaves answer false.
                    if (sqlAnswer.Rows.Count == 1)
                    {
                        try
                        {
                            answer = Convert.ToInt32(sqlAnswer.Rows[0][0]) > 0;
                        }
                        catch
                        {
                            Log.WriteLog("AreThereAnyElementsLeftToOptimize()", LogType.Optimizer);
                        }
                    }
                }
            }
            else
            {
                try
                {
                    SQLiteCommand command = IDX._indexConnection.CreateCommand();
                    command.CommandText = sqlStatement;
                    // SQLite path: the single count row is read inside the loop, and a read error
                    // is logged with the method name only.
                    SQLiteDataReader reader = command.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                answer = reader.GetInt32(0) > 0;
                            }
                            catch
                            {
                                Log.WriteLog("AreThereAnyElementsLeftToOptimize()", LogType.Optimizer);
                            }
                        }
                    }
                    
                    // Closed explicitly on this path; an exception earlier in the block goes
                    // straight to the outer catch.
                    reader.Close();
                    command.Dispose();


                }
                catch (Exception ex)
                {
                    Log.WriteLog(ex.ToString(), LogType.Optimizer);
                }
            }

            return answer;
        }

        /// <summary>
        /// Same pattern as AreThereAnyElementsLeftToOptimize, but for Document rows. The
        /// LastWriteChecksum &gt; 0 condition matches the selection in OptimizeFile, so any row
        /// counted here is one OptimizeFile can fetch.
        /// </summary>
        public bool AreThereAnyFilesLeftToOptimize()
        {
            bool answer = false;
            string sqlStatement = "SELECT COUNT(*) FROM Document WHERE Optimized=0 AND LastWriteChecksum > 0;";

            if (IDX.serviceSettings.UseCustomSqlServer == true)
            {
                using (SqlCommand tempSqlCommand = new SqlCommand(sqlStatement))
                {
                    var sqlAnswer = IDX.InvokeCustomSqlDb(tempSqlCommand);
                    if (sqlAnswer.Rows.Count == 1)
                    {
                        try
                        {
                            answer = Convert.ToInt32(sqlAnswer.Rows[0][0]) > 0;
                        }
                        catch
                        {
                            Log.WriteLog("AreThereAnyFilesLeftToOptimize()", LogType.Optimizer);
                        }
                    }
                }
            }
            else
            {
                try
                {
                    SQLiteCommand command = IDX._indexConnection.CreateCommand();
                    command.CommandText = sqlStatement;
                    SQLiteDataReader reader = command.ExecuteReader();
                     if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            try
                            {
                                answer = reader.GetInt32(0) > 0;
                            }
                            catch
                            {
                                Log.WriteLog("AreThereAnyFilesLeftToOptimize()", LogType.Optimizer);
                            }
                        }
                    }
                    
                    reader.Close();
                    command.Dispose();
                }
                catch (Exception ex)
                {
                    Log.WriteLog(ex.ToString(), LogType.Optimizer);
                }
            }

            return answer;
        }

        /// <summary>
        /// Fetches one pending document and re-indexes it. Nothing happens when AllowedExtensions
        /// is empty or indexing is already in progress; otherwise IDX.LoadElements runs and
        /// OptimizerIsActive is reset even when no row was found.
        /// </summary>
        public void OptimizeFile()
        {
            if (IDX.generalSettings.AllowedExtensions.Length > 0)
            {
                if (IDX.IndexingInProgress == false)
                {
                    int documentId = 0;
                    string documentPath = string.Empty;
                    // The two backends differ only in row-limit syntax, TOP(1) versus LIMIT 1;
                    // there is no ORDER BY, so the database decides which pending row comes first.
                    string sqlStatement = IDX.serviceSettings.UseCustomSqlServer == true ? "SELECT TOP(1) Id,DocumentPath FROM Document WHERE Optimized=0 AND LastWriteChecksum > 0;" : "SELECT Id,DocumentPath FROM Document WHERE Optimized=0 AND LastWriteChecksum > 0 LIMIT 1;";

                    if (IDX.serviceSettings.UseCustomSqlServer == true)
                    {
                        using (SqlCommand tempSqlCommand = new SqlCommand(sqlStatement))
                        {
                            var sqlAnswer = IDX.InvokeCustomSqlDb(tempSqlCommand);
                            if (sqlAnswer.Rows.Count == 1)
                            {
                                try
                                {
                                    // A conversion failure is logged and leaves documentId at 0 or
                                    // documentPath empty, which skips processing below.
                                    documentId = Convert.ToInt32(sqlAnswer.Rows[0]["Id"]);
                                    documentPath = sqlAnswer.Rows[0]["DocumentPath"].ToString();
                                }
                                catch
                                {
                                    Log.WriteLog("Error during SQL Optimizer getNextRecord (FILE)", LogType.Optimizer);
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            SQLiteCommand command = IDX._indexConnection.CreateCommand();
                            command.CommandText = sqlStatement;
                            SQLiteDataReader reader = command.ExecuteReader();
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    try
                                    {
                                        // Id is read as a 32-bit integer and DocumentPath as text;
                                        // with LIMIT 1 the loop body runs at most once.
                                        documentId = reader.GetInt32(0);
                                        documentPath = reader.GetString(1);
                                    }
                                    catch
                                    {
                                        Log.WriteLog("Error during SQLite Optimizer getNextRecord (FILE)", LogType.Optimizer);
                                    }
                                }
                            }

                            
                            reader.Close();
                            command.Dispose();
                        }
                        catch(Exception ex)
                        {
                            Log.WriteLog(ex.ToString(), LogType.Optimizer);
                        }
                    }

                    // Both a positive id and a non-empty path are required; the stored path is
                    // HTML-encoded, so it is decoded before being used as a file path.
                    if (documentId > 0 && !string.IsNullOrEmpty(documentPath))
                    {
                        // Stays true through ProcessSingleDocument and IDX.LoadElements and is
                        // cleared after both.
                        IDX.OptimizerIsActive = true;

                        ProcessSingleDocument(documentId, WebUtility.HtmlDecode(documentPath));
                    }

                    IDX.LoadElements();
                    IDX.OptimizerIsActive = false;
                }
            }
        }

        /// <summary>
        /// Merges Element rows that share an ElementValue into a single survivor. It picks one row
        /// with Optimized=0, and an existing Optimized=1 row with the same value becomes the
        /// survivor if there is one; otherwise the picked row survives. Example: rows 5 and 9
        /// unoptimized and row 3 optimized, all apple, with 5 picked: occurrences of 5 and 9 move
        /// to 3, rows 5 and 9 are deleted, and row 3 is marked Optimized=1. Without row 3, row 5
        /// survives and only row 9 is removed.
        /// </summary>
        public void OptimizeElement()
        {
            if (IDX.IndexingInProgress == false)
            {
                string recId = string.Empty;
                string val = string.Empty;
                bool elementFound = false;

                // Picks one unoptimized element; recId keeps its id, which stays the survivor
                // unless an optimized row with the same value is found below.
                string sqlElementForReconciler = IDX.serviceSettings.UseCustomSqlServer == true ? "SELECT TOP(1) Id,ElementValue FROM Element WHERE Optimized=0;" : "SELECT Id,ElementValue FROM Element WHERE Optimized=0 LIMIT 1;";

                if (IDX.serviceSettings.UseCustomSqlServer == true)
                {
                    using (SqlCommand tempSqlCommand = new SqlCommand(sqlElementForReconciler))
                    {
                        var sqlAnswer = IDX.InvokeCustomSqlDb(tempSqlCommand);
                        if (sqlAnswer.Rows.Count == 1)
                        {
                            try
                            {
                                recId = sqlAnswer.Rows[0]["Id"].ToString();
                                val = sqlAnswer.Rows[0]["ElementValue"].ToString();
                                // elementFound is set only after both columns were read; a failure
                                // clears it, and then no merge is attempted.
                                elementFound = true;
                            }
                            catch
                            {
                                Log.WriteLog("Error during SQL Optimizer getNextRecord", LogType.Master);
                                elementFound = false;
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        SQLiteCommand command = IDX._indexConnection.CreateCommand();
                        command.CommandText = sqlElementForReconciler;
                        SQLiteDataReader reader = command.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                try
                                {
                                    recId = reader.GetString(0);
                                    val = reader.GetString(1);
                                    elementFound = true;
                                }
                                catch
                                {
                                    Log.WriteLog("Error during SQLite Optimizer getNextRecord", LogType.Master);
                                    elementFound = false;
                                }
                            }
                        }
                        
                        reader.Close();
                        command.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog(ex.ToString(), LogType.Optimizer);
                    }
                }

                if (elementFound == true)
                {
                    IDX.OptimizerIsActive = true;
                    // Single quotes are doubled so the value fits inside a SQL string literal,
                    // e.g. O'Brien becomes O''Brien; a null value becomes an empty string.
                    string escapedVal = (val ?? string.Empty).Replace("'", "''");
                    
                    // Looks for an already optimized row with the same value; if none is returned,
                    // recId keeps the picked row's id.
                    sqlElementForReconciler = IDX.serviceSettings.UseCustomSqlServer == true ? "SELECT TOP(1) Id FROM Element WHERE Optimized=1 AND ElementValue='" + escapedVal + "';" : "SELECT Id FROM Element WHERE Optimized=1 AND ElementValue='" + escapedVal + "' LIMIT 1;";

                    if (IDX.serviceSettings.UseCustomSqlServer == true)
                    {
                        using (SqlCommand tempSqlCommand = new SqlCommand(sqlElementForReconciler))
                        {
                            var sqlAnswer = IDX.InvokeCustomSqlDb(tempSqlCommand);
                            if (sqlAnswer.Rows.Count == 1)
                            {
                                try
                                {
                                    // Overwrites recId with the optimized row's id, making that
                                    // row the survivor.
                                    recId = sqlAnswer.Rows[0]["Id"].ToString();
                                }
                                catch
                                {
                                    Log.WriteLog("Error during SQL Optimizer checkForExistingOptimisedId", LogType.Master);
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            SQLiteCommand command = IDX._indexConnection.CreateCommand();
                            command.CommandText = sqlElementForReconciler;
                            SQLiteDataReader reader = command.ExecuteReader();
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    try
                                    {
                                        recId = reader.GetString(0);
                                    }
                                    catch
                                    {
                                        Log.WriteLog("Error during SQLite Optimizer checkForExistingOptimisedId", LogType.Master);
                                    }
                                }
                            }

                            
                            reader.Close();
                            command.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLog(ex.ToString(), LogType.Optimizer);
                        }
                    }
                    
                    // recId holds the picked row's id unless it was replaced above, so with no
                    // duplicates this batch only marks that row Optimized=1.
                    if (!string.IsNullOrEmpty(recId))
                    {
                        //query found, so reload all attached documents and all attached occurences with new recId
                        sqlElementForReconciler = "SELECT * FROM Occurence WHERE ElementId IN (SELECT Id FROM Element WHERE ElementValue='" + escapedVal + "' AND Id<>'" + recId + "');";
                        sqlElementForReconciler += "UPDATE Occurence SET ElementId='" + recId + "' WHERE ElementId IN (SELECT Id FROM Element WHERE ElementValue='" + escapedVal + "' AND Id<>'" + recId + "');";

                        sqlElementForReconciler += "DELETE FROM Element WHERE ElementValue='" + escapedVal + "' AND Id<>'" + recId + "';"; //delete dupes (not from file)
                        sqlElementForReconciler += "UPDATE Element SET Optimized=1 WHERE Id='" + recId + "';"; //reset optimized status since it's now be awash with occurences
                        // The statements go to IDX.FlushToDisk as one batch; occurrences are
                        // repointed before the DELETE, so none is left referring to a removed
                        // Element row.
                        IDX.FlushToDisk(sqlElementForReconciler, LogType.Optimizer);
                    }
                }

                // Runs whether or not a merge happened, and OptimizerIsActive is cleared
                // afterwards.
                IDX.LoadElements();
                IDX.OptimizerIsActive = false;
            }
        }

        /// <summary>
        /// Writes to the same dated file as the handler in LargeFileService.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            File.AppendAllText(IDX.unhandlederrorlog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + e.ExceptionObject + Environment.NewLine);
        }

        private void ServiceThread()
        {
            // Added on every thread start, alongside the handler LargeFileService adds.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            bool waiting = true;
            int secondsWaited = 0;

            Log.WriteLog("Starting", LogType.Optimizer);

            // Polls each second until IDX.ReadyToOptimize is set; stopRequested is not read during
            // this wait.
            while (IDX.ReadyToOptimize == false)
            {
                Thread.Sleep(1000);
                Log.WriteLog("Waiting for ready signal", LogType.Optimizer);
            }

            try
            {
                // Ends at once if IDX.StartupComplete is false when first reached.
                while (!stopRequested && IDX.StartupComplete)
                {
                    // Cleared at the start of every pass, whatever the previous pass left behind.
                    IDX.OptimizerIsActive = false;

                    if (IDX.generalSettings.CustomSettings.EnableThrottlingForSlowerSystems == true)
                    {
                        // With throttling on, waits for IDX.SqlElements to empty before starting
                        // more work; Stop breaks this wait.
                        while (IDX.SqlElements.Count > 0)
                        {
                            Thread.Sleep(1000);
                            if (stopRequested) { break; }
                        }
                    }

                    if (stopRequested) { break; }

                    // At most one unit per pass: a pending document wins over a pending element,
                    // so element merging starts only once no document is left.
                    if (IDX.generalSettings.IndexingAllowed && IDX.IndexingInProgress == false)
                    {
                        if (AreThereAnyFilesLeftToOptimize())
                        {
                            OptimizeFile();
                        }
                        else if (AreThereAnyElementsLeftToOptimize())
                        {
                            OptimizeElement();
                        }
                    }
                    else
                    {
                        // Indexing is off or busy, so the loop pauses one second before the next
                        // pass.
                        Thread.Sleep(1000);
                    }

                    if (stopRequested) { break; }

                    // The worker idles for about 61 seconds only when no work is left; otherwise
                    // it loops straight away, or a second later when indexing was switched off or
                    // busy. Stop ends the wait within one second.
                    if (IDX.IndexingInProgress == false && !AreThereAnyElementsLeftToOptimize() && !AreThereAnyFilesLeftToOptimize())
                    {
                        waiting = true;
                        secondsWaited = 0;
                        while (waiting)
                        {
                            Thread.Sleep(1000);
                            secondsWaited++;

                            if (stopRequested) { break; }

                            if (secondsWaited > 60)
                            {
                                secondsWaited = 0;
                                waiting = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the loop is logged and ends the thread for good.
                Log.WriteLog(ex.ToString(), LogType.Optimizer);
            }
        }
    }
}
