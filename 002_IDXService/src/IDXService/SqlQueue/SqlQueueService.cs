/*
 * Drains the shared IDX.SqlElements queue on a background thread, checking about once a second
 * while indexing is allowed. Each statement is run on SQL Server through one connection per batch
 * when UseCustomSqlServer is set, and otherwise handed to IDX.FlushToDisk for the index database.
 * IDX.SqlQueueProcessingInProgress is true while a batch runs, and Stop ends the loop through a
 * flag checked between passes.
 */
using System;
using System.IO;
using System.Threading;

namespace IDXService.SqlQueue
{
    class SqlQueueService
    {
        /// <summary>
        /// Read only between batches, so a batch in progress runs until the queue empties, indexing
        /// is disallowed or a write fails before Stop takes effect.
        /// </summary>
        bool stopRequested = false;

        public void Start()
        {
            var thread = new Thread(ServiceThread) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopRequested = true;
            return;
        }
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            File.AppendAllText(IDX.unhandlederrorlog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + e.ExceptionObject + Environment.NewLine);
        }

        private void ServiceThread()
        {
            // Each ServiceThread run adds the handler again, one per started thread.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Log.WriteLog("Starting", LogType.SqlQueue);
            try
            {
                while (!stopRequested)
                {
                    if (IDX.generalSettings.IndexingAllowed == true)
                    {
                        try
                        {
                            if (IDX.SqlElements.Count > 0)
                            {
                                IDX.SqlQueueProcessingInProgress = true;

                                // A connection object is made for every batch but opened only on
                                // first use in the SQL Server branch; CommandTimeout 600 gives
                                // each statement up to ten minutes.
                                var command = new System.Data.SqlClient.SqlCommand()
                                {
                                    Connection = new System.Data.SqlClient.SqlConnection(IDX.serviceSettings.SqlConnectionString),
                                    CommandTimeout = 600
                                };

                                // Re-checking IndexingAllowed lets the pipe's toggle command pause
                                // draining mid-batch, leaving the rest queued.
                                while (IDX.SqlElements.Count > 0 && IDX.generalSettings.IndexingAllowed == true)
                                {
                                    try
                                    {
                                        // an item leaves the queue once it is written; a failed write to the SQL server is tried again on the next pass
                                        IDX.SqlElement element = IDX.SqlElements.Peek();
                                        // A null entry is dequeued without running anything.
                                        if (element != null)
                                        {
                                            if (IDX.serviceSettings.UseCustomSqlServer == true)
                                            {
                                                try
                                                {
                                                    command.CommandText = element.Sql;
                                                    if (command.Connection.State != System.Data.ConnectionState.Open)
                                                    {
                                                        command.Connection.Open();
                                                    }
                                                    command.ExecuteNonQuery();
                                                }
                                                catch (Exception e)
                                                {
                                                    Log.WriteLog($@"error writing to SQL SERVER - {e} - {element.Sql}", LogType.SqlQueue);
                                                    // Leaving the loop before Dequeue keeps this
                                                    // statement first in the queue; this batch's
                                                    // connection is closed below and a new one is made
                                                    // for the retry.
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                IDX.FlushToDisk(element.Sql, LogType.SqlQueue, DatabaseType.Index);
                                            }
                                        }
                                        IDX.SqlElements.Dequeue();
                                    }
                                    catch (Exception e)
                                    {
                                        // An exception here, such as Peek on a queue emptied
                                        // elsewhere, skips Dequeue and the loop condition is
                                        // checked again.
                                        Log.WriteLog($@"error retrieving item from SqlElements - {e}", LogType.SqlQueue);
                                    }
                                }
                                // The connection and command are closed and disposed after every
                                // batch, even when nothing was opened.
                                try
                                {
                                    if (command.Connection.State == System.Data.ConnectionState.Open)
                                    {
                                        command.Connection.Close();
                                    }
                                    command.Connection.Dispose();
                                    command.Dispose();
                                }
                                catch (Exception e)
                                {
                                    Log.WriteLog($@"SQLQueue command disposal failure - {e}", LogType.SqlQueue);
                                }
                                IDX.SqlQueueProcessingInProgress = false;
                            }
                            Thread.Sleep(1000);
                            if (stopRequested)
                            {
                                break;
                            }
                        }
                        catch
                        {
                            Log.WriteLog($@"error in if (IDX.SqlElements.Count > 0)", LogType.SqlQueue);
                        }
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                    // Reset after every pass so the flag can't stay true if a batch left through
                    // the catch above.
                    IDX.SqlQueueProcessingInProgress = false;
                }
            }
            catch (Exception e)
            {
                Log.WriteLog($@"{e}", LogType.SqlQueue);
            }
        }
    }
}
