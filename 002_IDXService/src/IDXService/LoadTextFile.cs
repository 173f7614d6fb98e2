/*
 * Reads a whole file as text, returning an empty string on any read error after logging it.
 */
using System;
using System.IO;

namespace IDXService
{
    public class LoadTextFile
    {
        public static string Load(string documentPath)
        {
            string text;
            try
            {
                text = File.ReadAllText(documentPath);
            }
            catch (Exception ex)
            {
                text = string.Empty;
                Log.WriteLog("Error reading file " + documentPath, LogType.IndexingService);
                if (IDX.generalSettings.CustomSettings.DebugMode)
                {
                    Log.WriteLog(string.Format("Error {0}", ex), LogType.IndexingService);
                }

                // Log.WriteLog writes nothing when the custom SQL server is in use, so in that
                // mode this SQL row is the only error record.
                if (IDX.serviceSettings.UseCustomSqlServer)
                {
                    Log.WriteSQlLog(documentPath, ex.Message);
                }
            }
            return text;
        }
    }
}
