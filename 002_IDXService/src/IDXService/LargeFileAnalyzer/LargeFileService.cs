/*
 * Drains the shared IDX.LargeDocuments queue on a background thread, re-indexing one document per
 * pass for documents that OptimizerService has flagged as large and handed over. Start launches
 * ServiceThread. ServiceThread waits for IDX.ReadyToOptimize, then loops while IDX.StartupComplete
 * holds and Stop has not been requested, pausing while IDX.SqlElements is non-empty when
 * throttling is on. Each dequeued document goes through ProcessSingleDocument, which reads and
 * flattens the file text and hands it to ProcessTextFromSingleFile to be stored through
 * IDX.CreateSqlObjectFromElementArray. Documents that yield nothing only get their
 * LastWriteChecksum refreshed, and the row is then marked Optimized=1 whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace IDXService.LargeFileAnalyzer
{
    internal class LargeFileService
    {
        /// <summary>
        /// Holds only the document of the current ProcessSingleDocument call. Each call clears it,
        /// adds that one entry, and clears it again at the end with Capacity set to 0 to drop the
        /// backing array.
        /// </summary>
        private List<SingleDocumentObject> SingleIndexQueue = new List<SingleDocumentObject>();
        /// <summary>
        /// Set by Stop from the caller's thread and read by ServiceThread between steps, so a
        /// document already being processed is finished before the thread leaves.
        /// </summary>
        private bool stopRequested;

        public void Start()
        {
            // IsBackground lets the process exit without this thread finishing; every call of
            // Start launches another loop on the same instance.
            var thread = new Thread(ServiceThread) { IsBackground = true };
            thread.Start();
        }
        public void Stop()
        {
            // Only raises the flag and returns at once without waiting; while idling, the thread
            // notices it within about a second.
            stopRequested = true;
        }


        /// <summary>
        /// Handles one document already dequeued from IDX.LargeDocuments; if indexing is off on
        /// entry nothing at all is written, not even Optimized=1, and the document is not retried
        /// from here.
        /// </summary>
        private void ProcessSingleDocument(int singleDocumentId, string singleDocumentPath) // id,path from subqueue
        {
            if (IDX.generalSettings.IndexingAllowed)
            {
                SingleIndexQueue.Clear();
                // The path is HTML-decoded because it is used for file access below; it is
                // re-encoded only where it is passed on to be stored.
                SingleIndexQueue.Add(new SingleDocumentObject
                {
                    Id = singleDocumentId,
                    DocumentPath = WebUtility.HtmlDecode(singleDocumentPath)
                }
                );

                if(SingleIndexQueue.Count > 0)
                {
                    try
                    {
                        // Iterates a ToList copy so the Remove at the end of each pass does not
                        // alter the list being enumerated.
                        foreach (SingleDocumentObject singleDocument in SingleIndexQueue.ToList())
                        {
                            if (IDX.generalSettings.IndexingAllowed)
                            {

                                string filePath = singleDocument.DocumentPath;
                                int documentId = singleDocument.Id;

                                if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog("Commencing pass on " + filePath, LogType.Optimizer); }

                                if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog("Commencing file analysis", LogType.Optimizer); }

                                // Extension without its dot, lower-cased: C:\Data\Big.CSV gives
                                // csv; a path with no extension gives an empty string and goes to
                                // the skip branch below.
                                string fileType = Path.GetExtension(filePath).ToLower().Replace(".", string.Empty).Trim();
                                if (fileType.Length > 0)
                                {
                                    var fileText = IDX.LoadFileContentsIntoString(filePath, fileType);
                                    // The file name without extension is prepended, then every
                                    // tab, CR and LF becomes a semicolon: Big.CSV containing a,
                                    // tab, b, CR, LF, c becomes Big,a;b;;c.
                                    fileText = Path.GetFileNameWithoutExtension(filePath) + "," + fileText;
                                    fileText = Regex.Replace(fileText, @"\t|\n|\r", ";");

                                if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog("FileText value is " + fileText, LogType.Optimizer); }

                                    // The setting is read again after the file load, which can be
                                    // long; if indexing is now off, only LastWriteChecksum is
                                    // refreshed.
                                    if (IDX.generalSettings.IndexingAllowed)
                                    {
                                        if (!string.IsNullOrEmpty(fileText))
                                        {
                                            ProcessTextFromSingleFile(fileText, WebUtility.HtmlEncode(filePath), documentId);
                                        }
                                        else
                                        {
                                            Log.WriteLog("empty file detected " + filePath + ", skipping file", LogType.Optimizer);

                                            // Stores the file's write time as seconds since the
                                            // epoch, and a negative result is replaced by the
                                            // value for the current time. OptimizerService selects
                                            // documents only when LastWriteChecksum > 0, so this
                                            // value decides whether the row can be picked again.
                                            long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(filePath));
                                            if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                                            if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }
                                            if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                                            IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                                        }
                                    }
                                    else
                                    {
                                        Log.WriteLog("indexing temporarily unavailable, aborting " + filePath + ", skipping file", LogType.Optimizer);

                                        long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(filePath));
                                        if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }

                                        IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                                    }
                                }
                                else
                                {
                                    Log.WriteLog("no file extension detected for " + filePath + ", skipping file", LogType.Optimizer);

                                    long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(filePath));
                                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                                    if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }
                                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.Optimizer); }

                                    IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                                }

                                // Reached only when the branch above did not throw; on an
                                // exception the list is still cleared at the end of the method.
                                SingleIndexQueue.Remove(singleDocument);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from reading or indexing is logged with its full text, and
                        // the method still goes on to OrphanCheck and the Optimized=1 update.
                        Log.WriteLog(string.Format("filetype processing error {0}", ex), LogType.Optimizer);
                    }

                    IDX.OrphanCheck();
                }

                // Written after success, failure or skip alike, so once the outer IndexingAllowed
                // check has passed the document is marked done in every case.
                IDX.FlushToDisk(string.Format("UPDATE Document SET Optimized=1 WHERE Id='{0}';", singleDocumentId), LogType.Optimizer);
                SingleIndexQueue.Clear();
                SingleIndexQueue.Capacity = 0;
            }
        }

        /// <summary>
        /// Indexes the flattened text and stores the resulting elements against documentId;
        /// documentPath arrives HTML-encoded and is decoded only for file-system access. Unlike the
        /// OptimizerService call, this IndexData result is never checked for IsLargeFile.
        /// </summary>
        private void ProcessTextFromSingleFile(string fileText, string documentPath, int documentId)
        {
            try
            {

                IDX.IndexingPackets indexingPackets = IDX.IndexData(fileText, 1000000000, false);
                if (indexingPackets.Elements.Count > 0)
                {
                    IDX.CreateSqlObjectFromElementArray(indexingPackets.Elements, documentId, documentPath, true);

                    // Clear plus Capacity = 0 drops the element list's backing array once the
                    // elements have been handed on.
                    indexingPackets.Elements.Clear();
                    indexingPackets.Elements.Capacity = 0;
                }
                else
                {
                    // No elements were produced, so only LastWriteChecksum is refreshed and no
                    // element data is written for this document.
                    long lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(File.GetLastWriteTime(WebUtility.HtmlDecode(documentPath)));
                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.IndexingService); }

                    if (lastWriteChecksum < 0) { lastWriteChecksum = IDX.CalculateSecondsSinceEpoch(DateTime.Now); }
                    if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(string.Format("lastwritechecksum is {0}", lastWriteChecksum), LogType.IndexingService); }

                    IDX.FlushToDisk(string.Format("UPDATE Document SET LastWriteChecksum={0} WHERE Id={1};", lastWriteChecksum, documentId), LogType.IndexingService);
                }
            }
            catch (Exception ex)
            {
                // Logs only the id in normal mode, adding the exception text only in DebugMode;
                // the exception is not passed on, so the caller carries on as after success.
                Log.WriteLog(string.Format("large file error {0}", documentId), LogType.Optimizer);
                if (IDX.generalSettings.CustomSettings.DebugMode == true) { Log.WriteLog(ex.ToString(), LogType.Optimizer); }
            }
        }

        /// <summary>
        /// Appends one line per unhandled exception to IDX.unhandlederrorlog, with ###date###
        /// replaced by the current date in yyyy-MM-dd form, which gives one file per day.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            File.AppendAllText(IDX.unhandlederrorlog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + e.ExceptionObject + Environment.NewLine);
        }

        private void ServiceThread()
        {
            // Subscribes on every thread start; OptimizerService subscribes its own handler too,
            // so with both running an unhandled exception is written once by each.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            bool waiting = true;
            int secondsWaited = 0;

            Log.WriteLog("Starting", LogType.Optimizer);

            // Polls once a second, logging each time, until IDX.ReadyToOptimize is set;
            // stopRequested is not read during this wait.
            while (IDX.ReadyToOptimize == false)
            {
                Thread.Sleep(1000);
                Log.WriteLog("Waiting for ready signal", LogType.Optimizer);
            }

            try
            {
                // If IDX.StartupComplete is false when this is first reached, the thread ends
                // without doing any work.
                while (!stopRequested && IDX.StartupComplete)
                {
                    if (IDX.generalSettings.CustomSettings.EnableThrottlingForSlowerSystems == true)
                    {
                        // With throttling on, waits in 1-second steps until IDX.SqlElements is
                        // empty; stopRequested is not checked inside this wait.
                        while (IDX.SqlElements.Count > 0)
                        {
                            Thread.Sleep(1000);
                        }
                    }

                    if (IDX.generalSettings.IndexingAllowed)
                    {
                        if (IDX.LargeDocuments.Count > 0)
                        {
                            // Takes one document per pass; an entry with a non-positive id, an
                            // empty path or a file that no longer exists is dropped without any
                            // database update.
                            IDX.Document largeDocument = IDX.LargeDocuments.Dequeue();
                            if (largeDocument != null && largeDocument.Id > 0 && !string.IsNullOrEmpty(largeDocument.DocumentPath) && File.Exists(largeDocument.DocumentPath))
                            {
                                ProcessSingleDocument(largeDocument.Id, largeDocument.DocumentPath);
                            }
                        }
                        else
                        {
                            // Queue empty: sleeps in 1-second steps until secondsWaited exceeds
                            // 60, i.e. 61 seconds, leaving early on Stop.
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

                    if (stopRequested) { break; }

                    // A 1-second pause follows every pass, including right after a processed
                    // document.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the loop is logged and ends the thread; nothing here
                // restarts it.
                Log.WriteLog(ex.ToString(), LogType.Optimizer);
            }
        }

        /// <summary>
        /// Id and path pair held in SingleIndexQueue; DocumentPath defaults to an empty string
        /// rather than null.
        /// </summary>
        private class SingleDocumentObject
        {
            public int Id { get; set; }
            public string DocumentPath { get; set; } = string.Empty;
        }
    }
}
