/*
 * Records errors and service events either as rows in a SQL error table or as lines appended to
 * dated log files. WriteLog picks the target file by log type and writes only when the custom SQL
 * server is off. WriteSQlLog builds a parameterised insert and hands it to IDX to run. WriteLog
 * swallows any failure that happens while writing a file.
 */
using System;
using System.IO;
using System.Data.SqlClient;

namespace IDXService
{
    class Log
    {
        /// <summary>
        /// Write Sql error log
        /// </summary>
        /// <param name="filePath">Filename</param>
        /// <param name="errorMessage">Error text</param>
        public static void WriteSQlLog(string filePath, string errorMessage)
        {
            // Lowercasing happens first, so both the stored name and path are lowercase; e.g.
            // "C:\Docs\Report.PDF" stores "report.pdf" and "c:\docs\report.pdf".
            filePath = filePath.ToLower();
            // Values are passed as parameters, so paths containing quotes need no escaping.
            SqlCommand cmd = new SqlCommand("INSERT INTO ErrorLog(DocumentName,FilePath,ErrorMessage) VALUES(@1,@2,@3)");
            cmd.Parameters.AddWithValue("@1", Path.GetFileName(filePath));
            cmd.Parameters.AddWithValue("@2", filePath);
            cmd.Parameters.AddWithValue("@3", errorMessage);
            IDX.InvokeCustomSqlDb(cmd, false);
        }

        /// <summary>
        /// write log
        /// </summary>
        /// <param name="logEntry">log text</param>
        /// <param name="logType">log type</param>
        public static void WriteLog(string logEntry, LogType logType)
        {
            // While the custom SQL server is on, nothing is written to the log files.
            if (!IDX.serviceSettings.UseCustomSqlServer)
            {
                try
                {
                    // Null or empty entries are dropped, and a log type with no matching case also
                    // writes nothing.
                    if (!string.IsNullOrEmpty(logEntry))
                    {
                        switch (logType)
                        {
                            case LogType.IndexingService:
                                // The ###date### token in the configured path becomes the current
                                // date in yyyy-MM-dd form, giving one file per day; each entry is
                                // prefixed with the local timestamp.
                                File.AppendAllText(IDX.indexingLog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + logEntry + Environment.NewLine);
                                break;

                            case LogType.SearchService:
                                File.AppendAllText(IDX.searchLog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + logEntry + Environment.NewLine);
                                break;

                            case LogType.Master:
                                File.AppendAllText(IDX.masterLog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + logEntry + Environment.NewLine);
                                break;

                            case LogType.Statistics:
                                // Statistics lines are written without the timestamp prefix.
                                File.AppendAllText(IDX.statisticsLog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), logEntry + Environment.NewLine);
                                break;

                            case LogType.SqlQueue:
                                File.AppendAllText(IDX.sqlLog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + logEntry + Environment.NewLine);
                                break;

                            case LogType.Optimizer:
                                File.AppendAllText(IDX.optimizerLog.Replace("###date###", DateTime.Now.ToString("yyyy-MM-dd")), DateTime.Now.ToString() + " - " + logEntry + Environment.NewLine);
                                break;
                        }
                    }
                }
                catch
                {

                }
            }
        }
    }
}
