/*
 * Holds the process-wide state of one indexing instance in static fields: folder and log paths,
 * settings from App.config and a JSON file, flags and counters, and the queues and SQLite
 * connections that the services share. SetInstanceName must run first, because every database and
 * settings path is built on instancePath. FirstRun then creates the four databases and the default
 * settings, and the Load methods fill the element dictionary, the document count and the stop
 * words. Writes go through FlushToDisk, either to a locked per-database write connection or to a
 * custom SQL Server when one is configured, while reads use ReadRows over the public read
 * connections. IndexData turns text into word counts, and CreateSqlObjectFromElementArray assigns
 * element ids and queues the document's occurrence SQL on SqlElements.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;

namespace IDXService
{
    /// <summary>
    /// The state, settings, storage and indexing rules that the services of one instance share.
    /// Everything of the instance lives in the folder named after it, beside the executable.
    /// </summary>
    static class IDX
    {
        /// <summary>
        /// SetInstanceName replaces this value, and IDX is also its fallback when no instance name
        /// is configured.
        /// </summary>
        public static string CrestadoroInstanceName = "IDX";
        public static string instancePath = string.Empty;
        public static string tempPath = string.Empty;
        public static string indexingLog = string.Empty;
        public static string searchLog = string.Empty;
        public static string masterLog = string.Empty;
        public static string statisticsLog = string.Empty;
        public static string sqlLog = string.Empty;
        public static string optimizerLog = string.Empty;
        public static string unhandlederrorlog = string.Empty;

        /// <summary>
        /// These extensions carry no dot and are compared exactly, case included, with the
        /// extension that LoadFileContentsIntoString receives, so txt matches and TXT does not.
        /// </summary>
        private static readonly string[] TextExtensions = { "txt", "csv", "log", "xml", "htm", "html", "json" };
        private static readonly string[] ImageExtensions = { "jpg", "jpeg", "png", "gif", "bmp" };
        // the extensions that LoadFileContentsIntoString reads, as settings name them
        private static readonly string[] ReadableExtensions = TextExtensions.Concat(new[] { "pdf", "docx" }).Concat(ImageExtensions).Select(extension => "." + extension).ToArray();

        /// <summary>
        /// LoadSettings and LoadGeneralSettings replace these objects whole; until then they hold
        /// the class defaults.
        /// </summary>
        public static ServiceSettings serviceSettings = new ServiceSettings();
        public static GeneralSettings generalSettings = new GeneralSettings();

        public static bool StartupComplete = false;
        public static bool ReadyToOptimize = false;
        public static bool IndexingInProgress = false;
        public static bool OptimizerIsActive = false;
        public static bool SqlQueueProcessingInProgress = false;
        public static bool QueueFullRebuild = false;
        public static bool HasNewFolders = false;
        public static bool ChangeInFileExtensionsDetected = false;
        public static bool BasicEditionMaxFilesBreached = false;
        public static string CurrentDocumentBeingIndexed = string.Empty;
        public static string EngineVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public const long OneMBInBytes = 1048576;

        /// <summary>
        /// MainElementCount follows the size of the element dictionary, while the primary and
        /// secondary counters grow by occurrence rows in CreateSqlObjectFromElementArray.
        /// </summary>
        public static int MainDocumentCount = 0;
        public static int MainElementCount = 0;
        public static int PrimaryIndexElementCount = 0;
        public static int SecondaryIndexElementCount = 0;

        /// <summary>
        /// Holds the SQL batches queued by CreateSqlObjectFromElementArray; every access must lock
        /// the queue object itself, as the producer does.
        /// </summary>
        public static Queue<SqlElement> SqlElements = new Queue<SqlElement>();
        public static Queue<Document> LargeDocuments = new Queue<Document>();
        public static Queue<string> WordDocSentences = new Queue<string>();
        public static List<FileSystemWatcher> watchedFolders = new List<FileSystemWatcher>();
        /// <summary>
        /// Words are compared without case, so a stop word stored as The also removes the;
        /// LoadStopWords only ever adds to this set.
        /// </summary>
        public static HashSet<string> stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static System.Timers.Timer RavioliTimer = new System.Timers.Timer();

        public static SQLiteConnection _folderConnection;
        public static SQLiteConnection _indexConnection;
        public static SQLiteConnection _statisticsConnection;
        public static SQLiteConnection _stopWordConnection;
        /// <summary>
        /// Holds one long-lived connection per database, used only for writes. FlushToDisk locks
        /// it, so writes to one database run one at a time without holding up the other databases
        /// or the read connections.
        /// </summary>
        private static readonly Dictionary<DatabaseType, SQLiteConnection> writeConnections = new Dictionary<DatabaseType, SQLiteConnection>();

        // element value -> element id; ids only ever grow, so a reload never hands out an id twice
        private static Dictionary<string, int> elements = new Dictionary<string, int>();
        /// <summary>
        /// Holds the highest id seen, whether read by LoadElements or handed out by GetElementId;
        /// the next new element gets this value plus one.
        /// </summary>
        private static int lastElementId = 0;
        /// <summary>
        /// Guards elements and lastElementId together, so two threads never give one word two ids
        /// or give one id to two words.
        /// </summary>
        private static readonly object elementLock = new object();
        /// <summary>
        /// Serializes reads and writes of GeneralSettings.json within this process, so a load never
        /// sees a half-written file from a concurrent flush.
        /// </summary>
        private static readonly object settingsLock = new object();

        /// <summary>
        /// HasPrototypeExpired compares today's date against this fixed cutoff.
        /// </summary>
        private static readonly DateTime ExpiryDate = new DateTime(2027, 12, 31);
        /// <summary>
        /// Matches runs of letters and digits only, so punctuation, spaces and underscores split
        /// words: don't-stop_now yields don, t, stop and now.
        /// </summary>
        private static readonly Regex WordPattern = new Regex(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

        /// <summary>
        /// Maps each database to its table-creation SQL; the keys also decide which databases
        /// FirstRun creates and OpenAllWriteConnections opens. Every statement uses IF NOT EXISTS,
        /// so running the script against an existing database leaves it unchanged.
        /// </summary>
        private static readonly Dictionary<DatabaseType, string> Schema = new Dictionary<DatabaseType, string>
        {
            { DatabaseType.Folder, "CREATE TABLE IF NOT EXISTS Folder(Id INTEGER PRIMARY KEY AUTOINCREMENT, FolderPath TEXT, IsNew INTEGER, IsDeleted INTEGER);" },
            { DatabaseType.Index, "CREATE TABLE IF NOT EXISTS Document(Id INTEGER PRIMARY KEY, DocumentPath TEXT, LastWriteChecksum INTEGER, DocumentName TEXT, Optimized INTEGER DEFAULT 0);" +
                "CREATE TABLE IF NOT EXISTS Element(Id TEXT, ElementValue TEXT, Optimized INTEGER DEFAULT 0);" +
                "CREATE TABLE IF NOT EXISTS Occurence(DocumentId INTEGER, ElementId INTEGER, OccurenceCount INTEGER);" +
                "CREATE INDEX IF NOT EXISTS IX_Occurence_DocumentId ON Occurence(DocumentId);" +
                "CREATE INDEX IF NOT EXISTS IX_Occurence_ElementId ON Occurence(ElementId);" },
            { DatabaseType.Statistics, "CREATE TABLE IF NOT EXISTS [Statistics](SearchPhrase TEXT, ResultCount INTEGER, SearchDate TEXT);" },
            { DatabaseType.StopWord, "CREATE TABLE IF NOT EXISTS StopWords(StopWord TEXT, IsNew INTEGER);" }
        };

        public class ServiceSettings
        {
            /// <summary>
            /// These values are read from App.config only; FlushGeneralSettings serializes
            /// generalSettings alone and never writes them back.
            /// </summary>
            public bool UseCustomSqlServer { get; set; } = false;
            public string SqlConnectionString { get; set; } = string.Empty;
        }

        public class GeneralSettings
        {
            public bool IndexingAllowed { get; set; } = true;
            /// <summary>
            /// Each default takes its own copy of ReadableExtensions, so changing one list at run
            /// time leaves the other list and the source array intact.
            /// </summary>
            public string[] AllowedExtensions { get; set; } = ReadableExtensions.ToArray();
            public string[] KnownExtensions { get; set; } = ReadableExtensions.ToArray();
            public int MaxThreads { get; set; } = 1;
            public CustomSettings CustomSettings { get; set; } = new CustomSettings();
            public RavioliSettings Ravioli { get; set; } = new RavioliSettings();
        }

        public class CustomSettings
        {
            /// <summary>
            /// IndexData applies these as inclusive length bounds after lowering the word; with 3
            /// and 50, cat is kept and it is dropped.
            /// </summary>
            public int MinLength { get; set; } = 3;
            public int MaxLength { get; set; } = 50;
            public int FirstPassMaxWordsToIndex { get; set; } = 100;
            public int MinSizeForLargeFilesInMB { get; set; } = 10;
            public bool EnableExtensionAnalyzer { get; set; } = true;
            public bool EnableThrottlingForSlowerSystems { get; set; } = false;
            public bool DebugMode { get; set; } = false;
            public string LicenseKey { get; set; } = string.Empty;
            public bool IsActivated { get; set; } = false;
        }

        /// <summary>
        /// AllocateLicense sets HasLicense and DoLicenseCheck can clear it; LoadDocuments uses it
        /// to decide whether the document limit applies.
        /// </summary>
        public class RavioliSettings
        {
            public string LicenseKey { get; set; } = string.Empty;
            public bool HasLicense { get; set; } = false;
        }

        public class IndexStatus
        {
            public int DocumentsIndexed { get; set; }
            public int DocumentsInQueue { get; set; }
            public int ElementsInDictionary { get; set; }
            public bool IsIndexingAllowed { get; set; }
            public bool IsActive { get; set; }
            public string CurrentDocument { get; set; }
            public int CurrentDocumentWordCount { get; set; }
            public int CurrentDocumentUniqueWordCount { get; set; }
            public bool RebuildQueued { get; set; }
            public string[] AllowedExtensions { get; set; }
            public string[] KnownExtensions { get; set; }
            public int MaxThreads { get; set; }
            public int CurrentSqlQueue { get; set; }
            public int CurrentThreads { get; set; }
            public bool OptimizerIsActive { get; set; }
            public CustomSettings CustomSettings { get; set; }
            public int LargeDocumentQueueCount { get; set; }
            public string EngineVersion { get; set; }
        }

        public class SearchResults
        {
            public bool Success { get; set; }
            public string StatusMessage { get; set; }
            public List<string> Files { get; set; } = new List<string>();
            public int FilesFound { get; set; }
            public string Milliseconds { get; set; }
        }

        public class Folder
        {
            public int FolderId { get; set; }
            public string FolderPath { get; set; }
        }

        public class Document
        {
            public int Id { get; set; }
            public string DocumentPath { get; set; }
        }

        public class SqlElement
        {
            public string Sql { get; set; }
        }

        /// <summary>
        /// Returned by IndexData: the distinct words with their counts, plus whether the word cap
        /// cut the text short.
        /// </summary>
        public class IndexingPackets
        {
            public List<KeyValuePair<string, int>> Elements { get; set; } = new List<KeyValuePair<string, int>>();
            public bool WordCountReached { get; set; }
            public bool IsLargeFile { get; set; }
        }

        /// <summary>
        /// Takes the instance name from App.config (IDX without one), sets the paths of the
        /// instance and creates its folders.
        /// </summary>
        public static void SetInstanceName()
        {
            // A missing or empty InstanceName falls back to IDX, so the instance folder becomes
            // IDX beside the executable.
            CrestadoroInstanceName = ConfigurationManager.AppSettings["InstanceName"];
            if (string.IsNullOrEmpty(CrestadoroInstanceName))
            {
                CrestadoroInstanceName = "IDX";
            }
            // The path is built from the assembly location rather than the current directory, so
            // it does not depend on where the process was started.
            instancePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), CrestadoroInstanceName);
            string logPath = Path.Combine(instancePath, "Logs");
            tempPath = Path.Combine(instancePath, "Temp");
            // CreateDirectory also creates the missing instance folder, and it does nothing when a
            // folder already exists.
            Directory.CreateDirectory(logPath);
            Directory.CreateDirectory(tempPath);
            // At this point each log path still holds the ###date### marker, so it is not yet a
            // finished file name.
            indexingLog = Path.Combine(logPath, "Indexing-###date###.log");
            searchLog = Path.Combine(logPath, "Search-###date###.log");
            masterLog = Path.Combine(logPath, "Master-###date###.log");
            statisticsLog = Path.Combine(logPath, "Statistics-###date###.log");
            sqlLog = Path.Combine(logPath, "SqlQueue-###date###.log");
            optimizerLog = Path.Combine(logPath, "Optimizer-###date###.log");
            unhandlederrorlog = Path.Combine(logPath, "UnhandledError-###date###.log");
        }

        /// <summary>
        /// Only the date part of today is compared, so the prototype counts as expired from the day
        /// after ExpiryDate.
        /// </summary>
        public static bool HasPrototypeExpired()
        {
            return DateTime.Today > ExpiryDate;
        }

        /// <summary>
        /// Creates the databases and their tables, and the general settings with their defaults,
        /// where they do not exist yet.
        /// </summary>
        public static void FirstRun()
        {
            try
            {
                // Each database gets a short-lived connection. Opening it creates the .db file if
                // the file is missing, and the schema script then adds any missing tables and
                // indexes.
                foreach (DatabaseType databaseType in Schema.Keys)
                {
                    using (SQLiteConnection connection = OpenConnection(databaseType))
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = Schema[databaseType];
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure at one database skips the databases after it but does not skip the
                // settings step below.
                Log.WriteLog(string.Format("Error creating databases {0}", ex), LogType.Master);
            }
            // This call runs even after a database error; with isFirstRun set, it writes defaults
            // only when no settings file exists yet.
            FlushGeneralSettings(true);
        }

        public static void LoadSettings()
        {
            bool useCustomSqlServer;
            // TryParse leaves false when the key is missing or is not a boolean, so the local
            // SQLite databases are the default.
            bool.TryParse(ConfigurationManager.AppSettings["UseCustomSqlServer"], out useCustomSqlServer);
            serviceSettings = new ServiceSettings
            {
                UseCustomSqlServer = useCustomSqlServer,
                SqlConnectionString = ConfigurationManager.AppSettings["SqlConnectionString"] ?? string.Empty
            };
            // The general settings come from the JSON file, and the current object is kept when
            // the file is absent.
            LoadGeneralSettings();
        }

        public static void LoadGeneralSettings()
        {
            try
            {
                lock (settingsLock)
                {
                    if (File.Exists(GeneralSettingsPath()))
                    {
                        // Properties missing from the JSON keep their constructor defaults, and a
                        // file holding only null keeps the previous settings through the ??
                        // fallback. A read or parse error is logged and leaves the settings as
                        // they were.
                        generalSettings = JsonConvert.DeserializeObject<GeneralSettings>(File.ReadAllText(GeneralSettingsPath())) ?? generalSettings;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog(string.Format("Error loading general settings {0}", ex.Message), LogType.Master);
            }
        }

        /// <summary>
        /// Writes the general settings; on the first run only when there are none yet.
        /// </summary>
        public static void FlushGeneralSettings(bool isFirstRun = false)
        {
            try
            {
                lock (settingsLock)
                {
                    // On the first run an existing file wins, so its values are never replaced by
                    // defaults; later calls always overwrite the file with the in-memory settings.
                    if (isFirstRun && File.Exists(GeneralSettingsPath()))
                    {
                        return;
                    }
                    File.WriteAllText(GeneralSettingsPath(), JsonConvert.SerializeObject(generalSettings, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog(string.Format("Error writing general settings {0}", ex.Message), LogType.Master);
            }
        }

        public static void EngageDebugMode()
        {
            // Only the listed values are logged; the licence keys and the SQL connection string
            // are not part of this object.
            Log.WriteLog("Debug mode engaged, settings in force: " + JsonConvert.SerializeObject(new
            {
                CrestadoroInstanceName,
                serviceSettings.UseCustomSqlServer,
                generalSettings.IndexingAllowed,
                generalSettings.AllowedExtensions,
                generalSettings.MaxThreads,
                generalSettings.CustomSettings.MinLength,
                generalSettings.CustomSettings.MaxLength,
                generalSettings.CustomSettings.FirstPassMaxWordsToIndex,
                generalSettings.CustomSettings.MinSizeForLargeFilesInMB,
                generalSettings.CustomSettings.EnableExtensionAnalyzer,
                generalSettings.CustomSettings.EnableThrottlingForSlowerSystems,
                generalSettings.Ravioli.HasLicense
            }), LogType.Master);
        }

        /// <summary>
        /// This must run after SetInstanceName and before any local FlushToDisk, which looks the
        /// connection up by database type and throws KeyNotFoundException when no entry exists.
        /// </summary>
        public static void OpenAllWriteConnections()
        {
            foreach (DatabaseType databaseType in Schema.Keys)
            {
                writeConnections[databaseType] = OpenConnection(databaseType);
            }
        }

        public static void OpenAllReadConnections()
        {
            // These read connections are separate from the write connections; ReadRows uses them
            // for the Load and count methods.
            _folderConnection = OpenConnection(DatabaseType.Folder);
            _indexConnection = OpenConnection(DatabaseType.Index);
            _statisticsConnection = OpenConnection(DatabaseType.Statistics);
            _stopWordConnection = OpenConnection(DatabaseType.StopWord);
        }

        private static SQLiteConnection OpenConnection(DatabaseType databaseType)
        {
            // The file name is the enum name, so DatabaseType.Index maps to Index.db in the
            // instance folder.
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + DatabasePath(databaseType));
            connection.Open();
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // WAL lets the read connections query while a write connection writes, and
                // busy_timeout makes a locked database wait up to 30 seconds before a command
                // fails.
                command.CommandText = "PRAGMA journal_mode=WAL;PRAGMA synchronous=NORMAL;PRAGMA busy_timeout=30000;";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        private static string DatabasePath(DatabaseType databaseType)
        {
            return Path.Combine(instancePath, databaseType + ".db");
        }

        private static string GeneralSettingsPath()
        {
            return Path.Combine(instancePath, "GeneralSettings.json");
        }

        /// <summary>
        /// Runs the SQL now, on the database's write connection or on the custom SQL server.
        /// </summary>
        public static void FlushToDisk(string sql, LogType logType, DatabaseType databaseType = DatabaseType.Index)
        {
            // This overload is the parameterized one with no values, so its SQL must contain no @n
            // placeholders.
            FlushToDisk(sql, logType, databaseType, new object[0]);
        }

        /// <summary>
        /// Runs the SQL now with the values as the parameters @1, @2, ...
        /// </summary>
        public static void FlushToDisk(string sql, LogType logType, DatabaseType databaseType, params object[] values)
        {
            // With the custom server, the SQL text goes to SQL Server unchanged and must be valid
            // there too. Errors are logged by InvokeCustomSqlDb and are not thrown.
            if (serviceSettings.UseCustomSqlServer)
            {
                SqlCommand command = new SqlCommand(sql);
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind by position: values[0] becomes @1 and values[1] becomes @2, so
                    // the three values from LogSearchStatistic fill @1 to @3.
                    command.Parameters.AddWithValue("@" + (i + 1), values[i]);
                }
                InvokeCustomSqlDb(command);
                return;
            }
            SQLiteConnection connection = writeConnections[databaseType];
            // Locking the connection object serializes every writer of this database, so one
            // SQLiteConnection never runs commands from two threads at once.
            lock (connection)
            {
                try
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        for (int i = 0; i < values.Length; i++)
                        {
                            command.Parameters.AddWithValue("@" + (i + 1), values[i]);
                        }
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, and the full exception with its SQL is
                    // logged only in debug mode.
                    Log.WriteLog(string.Format("Error writing to the {0} database: {1}", databaseType, ex.Message), logType);
                    if (generalSettings.CustomSettings.DebugMode)
                    {
                        Log.WriteLog(string.Format("{0} - {1}", ex, sql), logType);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the command on the custom SQL server and returns what it read (an empty table for
        /// other statements).
        /// </summary>
        public static DataTable InvokeCustomSqlDb(SqlCommand command, bool logErrors = true)
        {
            // The table comes back empty both when the command fails and when it reads nothing, so
            // callers get no rows in either case.
            DataTable table = new DataTable();
            try
            {
                // Each call opens and closes its own connection from the configured connection
                // string.
                using (SqlConnection connection = new SqlConnection(serviceSettings.SqlConnectionString))
                {
                    command.Connection = connection;
                    // A statement may run for up to 600 seconds before the command times out.
                    command.CommandTimeout = 600;
                    connection.Open();
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        // Fill runs any statement; an insert, update or delete reads no rows, so
                        // the table stays empty.
                        adapter.Fill(table);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logErrors)
                {
                    Log.WriteSQlLog("InvokeCustomSqlDb", string.Format("{0} - {1}", ex.Message, command.CommandText));
                }
            }
            return table;
        }

        public static void WaitForSqlServer()
        {
            // Retries every 5 seconds with no limit, so the caller blocks until SQL Server accepts
            // a connection, and connection errors are never reported.
            while (true)
            {
                try
                {
                    using (SqlConnection connection = new SqlConnection(serviceSettings.SqlConnectionString))
                    {
                        connection.Open();
                        return;
                    }
                }
                catch
                {
                    Thread.Sleep(5000);
                }
            }
        }

        /// <summary>
        /// Reads the rows of a query from the custom SQL server or from the local connection.
        /// </summary>
        private static List<object[]> ReadRows(string sql, SQLiteConnection connection)
        {
            List<object[]> rows = new List<object[]>();
            // With the custom server, the connection argument is ignored and the same SQL goes to
            // SQL Server.
            if (serviceSettings.UseCustomSqlServer)
            {
                using (SqlCommand command = new SqlCommand(sql))
                {
                    foreach (DataRow row in InvokeCustomSqlDb(command).Rows)
                    {
                        rows.Add(row.ItemArray);
                    }
                }
            }
            else
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Each row is copied into its own array so it outlives the reader, which is
                    // closed before the method returns.
                    SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    reader.Close();
                }
            }
            return rows;
        }

        public static string LoadFileContentsIntoString(string documentPath, string extension)
        {
            // The extension arrives without a dot and is matched exactly. pdf and docx are checked
            // before the image and text lists, and anything unlisted, PDF in capitals included,
            // goes to LoadUnknownFile.
            if (extension == "pdf")
            {
                return LoadPdfFile.Load(documentPath);
            }
            if (extension == "docx")
            {
                return LoadDocxFile.Load(documentPath);
            }
            if (ImageExtensions.Contains(extension))
            {
                return LoadImageFile.Load(documentPath);
            }
            if (TextExtensions.Contains(extension))
            {
                return LoadTextFile.Load(documentPath);
            }
            return LoadUnknownFile.Load(documentPath);
        }

        /// <summary>
        /// Splits the text into lower-case words of letters and digits, skipping those outside the
        /// length bounds and stop words, and counts each word. Past maxWords words it stops.
        /// </summary>
        public static IndexingPackets IndexData(string text, int maxWords, bool checkForLargeFile)
        {
            IndexingPackets indexingPackets = new IndexingPackets();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            int wordsTaken = 0;
            // A null text yields no matches, so the result has no elements.
            foreach (Match match in WordPattern.Matches(text ?? string.Empty))
            {
                string word = match.Value.ToLower();
                // Skipped words do not count toward maxWords.
                if (word.Length < generalSettings.CustomSettings.MinLength || word.Length > generalSettings.CustomSettings.MaxLength || stopWords.Contains(word))
                {
                    continue;
                }
                // The cap is tested only when one more qualifying word arrives, so a text with
                // exactly maxWords qualifying words does not set WordCountReached. Example with
                // maxWords 3 and no stop words: The cat, the CAT sat takes the, cat and the, then
                // the second cat hits the cap, giving the=2, cat=1 and WordCountReached true.
                if (wordsTaken >= maxWords)
                {
                    indexingPackets.WordCountReached = true;
                    // IsLargeFile is set only when the cap is hit and the caller asked for the
                    // check.
                    indexingPackets.IsLargeFile = checkForLargeFile;
                    break;
                }
                wordsTaken++;
                // Encoding comes after the length and stop-word checks, so length is measured on
                // the raw word while the counted key is the encoded form.
                word = WebUtility.HtmlEncode(word);
                int count;
                counts.TryGetValue(word, out count);
                counts[word] = count + 1;
            }
            // Dictionary enumeration order is not guaranteed, so Elements need not follow first
            // occurrence in the text.
            indexingPackets.Elements = counts.ToList();
            return indexingPackets;
        }

        /// <summary>
        /// Gives each new word an Element row at once, then queues the document's occurrences and
        /// its new checksum for the SQL queue.
        /// </summary>
        public static void CreateSqlObjectFromElementArray(List<KeyValuePair<string, int>> elementArray, int documentId, string documentPath, bool optimized)
        {
            // ToList runs GetElementId for every word now, so new Element rows are written
            // immediately, before the queued occurrence SQL ever runs.
            List<string> occurences = elementArray.Select(element => string.Format("({0},{1},{2})", documentId, GetElementId(element.Key), element.Value)).ToList();
            // OptimizerIsActive at call time picks the counter, and each counter grows by
            // occurrence rows, not by documents.
            if (OptimizerIsActive)
            {
                SecondaryIndexElementCount += occurences.Count;
            }
            else
            {
                PrimaryIndexElementCount += occurences.Count;
            }
            StringBuilder sql = new StringBuilder();
            // Deleting first makes re-indexing a document replace its earlier occurrences rather
            // than add to them.
            sql.AppendFormat("DELETE FROM Occurence WHERE DocumentId={0};", documentId);
            // Rows are grouped 990 per INSERT, so 2000 occurrences give inserts of 990, 990 and 20
            // rows. An empty list gives only the DELETE and the UPDATE.
            for (int i = 0; i < occurences.Count; i += 990)
            {
                sql.AppendFormat("INSERT INTO Occurence(DocumentId,ElementId,OccurenceCount) VALUES{0};", string.Join(",", occurences.GetRange(i, Math.Min(990, occurences.Count - i))));
            }
            // The path is HTML-decoded before the file system is asked. A missing file makes
            // GetLastWriteTime return a time before 1970, which gives a negative value, so the
            // current time is used instead.
            long lastWriteChecksum = CalculateSecondsSinceEpoch(File.GetLastWriteTime(WebUtility.HtmlDecode(documentPath)));
            if (lastWriteChecksum < 0)
            {
                lastWriteChecksum = CalculateSecondsSinceEpoch(DateTime.Now);
            }
            // Optimized=1 is added only when the caller passes optimized.
            sql.AppendFormat("UPDATE Document SET LastWriteChecksum={0}{1} WHERE Id={2};", lastWriteChecksum, optimized ? ",Optimized=1" : string.Empty, documentId);
            // The document's whole batch is enqueued as one SqlElement, under the lock that every
            // user of the queue must take.
            lock (SqlElements)
            {
                SqlElements.Enqueue(new SqlElement { Sql = sql.ToString() });
            }
        }

        /// <summary>
        /// A known word returns its id without touching the database. A new word gets lastElementId
        /// plus one, its Element row is written at once, and only then is it added to the
        /// dictionary, all under elementLock.
        /// </summary>
        private static int GetElementId(string elementValue)
        {
            lock (elementLock)
            {
                int elementId;
                if (!elements.TryGetValue(elementValue, out elementId))
                {
                    elementId = ++lastElementId;
                    FlushToDisk("INSERT INTO Element(Id, ElementValue, Optimized) VALUES(@1, @2, 0);", LogType.IndexingService, DatabaseType.Index, elementId, elementValue);
                    elements[elementValue] = elementId;
                    MainElementCount = elements.Count;
                }
                return elementId;
            }
        }

        /// <summary>
        /// Loads the dictionary of elements; an optimized row wins over its duplicates.
        /// </summary>
        public static void LoadElements()
        {
            try
            {
                lock (elementLock)
                {
                    Dictionary<string, int> loaded = new Dictionary<string, int>();
                    // Optimized rows sort first, so the first row seen for a value wins: with cat
                    // stored as id 5 unoptimized and as id 9 optimized, cat maps to 9.
                    foreach (object[] row in ReadRows("SELECT Id, ElementValue FROM Element ORDER BY Optimized DESC;", _indexConnection))
                    {
                        int elementId = Convert.ToInt32(row[0]);
                        string elementValue = Convert.ToString(row[1]);
                        if (!loaded.ContainsKey(elementValue))
                        {
                            loaded[elementValue] = elementId;
                        }
                        // lastElementId takes the maximum over every row, duplicates included, and
                        // never goes down, so in the example new ids start at 10 or higher.
                        lastElementId = Math.Max(lastElementId, elementId);
                    }
                    // The dictionary is swapped in whole, so on an error the previous dictionary
                    // stays in place.
                    elements = loaded;
                    MainElementCount = elements.Count;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("Error during LoadElements", LogType.Master);
                if (generalSettings.CustomSettings.DebugMode)
                {
                    Log.WriteLog(ex.ToString(), LogType.Master);
                }
            }
        }

        public static void LoadDocuments()
        {
            try
            {
                List<object[]> rows = ReadRows("SELECT MAX(Id) FROM Document;", _indexConnection);
                // The highest document id is used as the count, so ids freed by deletions still
                // count. An empty table yields NULL and a count of 0.
                MainDocumentCount = rows.Count > 0 && rows[0][0] != DBNull.Value ? Convert.ToInt32(rows[0][0]) : 0;
                // Without a licence the limit trips at 100: a highest id of 99 passes, and 100
                // sets BasicEditionMaxFilesBreached.
                BasicEditionMaxFilesBreached = !generalSettings.Ravioli.HasLicense && MainDocumentCount > 99;
            }
            catch (Exception ex)
            {
                Log.WriteLog("Error during LoadDocuments", LogType.Master);
                if (generalSettings.CustomSettings.DebugMode)
                {
                    Log.WriteLog(ex.ToString(), LogType.Master);
                }
            }
        }

        public static void LoadStopWords(bool IsNew)
        {
            try
            {
                // IsNew picks one of the two groups of stored stop words. Rows are added to the
                // existing set, which is never cleared here, and duplicates collapse.
                foreach (object[] row in ReadRows(string.Format("SELECT StopWord FROM StopWords WHERE IsNew={0};", IsNew ? 1 : 0), _stopWordConnection))
                {
                    // Stored stop words are HTML-decoded so they compare with the raw lowered
                    // words that IndexData checks.
                    stopWords.Add(WebUtility.HtmlDecode(Convert.ToString(row[0])));
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("Error during LoadStopWords", LogType.Master);
                if (generalSettings.CustomSettings.DebugMode)
                {
                    Log.WriteLog(ex.ToString(), LogType.Master);
                }
            }
        }

        public static long CalculateSecondsSinceEpoch(DateTime dateTime)
        {
            // The time is converted to UTC first, so one instant gives the same value in any time
            // zone. A time 100 seconds after the epoch gives 100, and earlier times give negative
            // values.
            return (long)(dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// The orphan check: documents whose files were deleted go, with their occurrences.
        /// </summary>
        public static void OrphanCheck()
        {
            // Both statements run in one call. Occurrences go first, because they are found
            // through the Document rows that the second statement removes.
            FlushToDisk("DELETE FROM Occurence WHERE DocumentId IN (SELECT Id FROM Document WHERE DocumentPath='ORPHANEDFILE');DELETE FROM Document WHERE DocumentPath='ORPHANEDFILE';", LogType.IndexingService, DatabaseType.Index);
        }

        public static int GetCurrentDocumentCount()
        {
            return GetCurrentCount(TableType.Document);
        }

        public static int GetCurrentElementCount()
        {
            return GetCurrentCount(TableType.Element);
        }

        public static int GetCurrentOccurenceCount()
        {
            return GetCurrentCount(TableType.Occurence);
        }

        private static int GetCurrentCount(TableType tableType)
        {
            try
            {
                // The table name comes from the enum name, so TableType.Occurence reads the
                // Occurence table. Any error is logged and counted as 0, and an empty result also
                // gives 0.
                List<object[]> rows = ReadRows(string.Format("SELECT COUNT(*) FROM {0};", tableType), _indexConnection);
                return rows.Count > 0 ? Convert.ToInt32(rows[0][0]) : 0;
            }
            catch (Exception ex)
            {
                Log.WriteLog(string.Format("Error counting {0} rows {1}", tableType, ex.Message), LogType.IndexingService);
                return 0;
            }
        }

        /// <summary>
        /// Other extensions change what every folder holds, so the index is rebuilt from all folders.
        /// </summary>
        public static void ReloadFoldersAfterExtensionChange()
        {
            Log.WriteLog("File extensions changed, full rebuild queued", LogType.IndexingService);
            // This only sets the flag; the rebuild happens wherever QueueFullRebuild is read.
            QueueFullRebuild = true;
        }

        public static void LogSearchStatistic(string searchPhrase, int resultCount)
        {
            // The date is stored as sortable text in local time.
            FlushToDisk("INSERT INTO [Statistics](SearchPhrase, ResultCount, SearchDate) VALUES(@1, @2, @3);", LogType.Statistics, DatabaseType.Statistics, searchPhrase, resultCount, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Asks the licence server to allocate the stored key to this instance.
        /// </summary>
        public static void AllocateLicense()
        {
            // The server's answer replaces HasLicense either way, so a refusal also clears an
            // earlier licence, and the result is persisted to the settings file.
            generalSettings.Ravioli.HasLicense = Licensing.LicenseServer.Allocate(generalSettings.Ravioli.LicenseKey, CrestadoroInstanceName);
            Log.WriteLog(generalSettings.Ravioli.HasLicense ? "License allocated" : "License refused by the license server", LogType.Master);
            FlushGeneralSettings();
        }

        /// <summary>
        /// With a stored licence, asks the licence server again; a refusal ends the licence.
        /// </summary>
        public static void DoLicenseCheck()
        {
            // Without a stored licence nothing is asked, and an accepted check changes and writes
            // nothing.
            if (generalSettings.Ravioli.HasLicense && !Licensing.LicenseServer.Check(generalSettings.Ravioli.LicenseKey, CrestadoroInstanceName))
            {
                generalSettings.Ravioli.HasLicense = false;
                Log.WriteLog("License check refused by the license server", LogType.Master);
                FlushGeneralSettings();
            }
        }

        /// <summary>
        /// The signature fits the Elapsed event of System.Timers.Timer, and each call runs one
        /// licence check.
        /// </summary>
        public static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            DoLicenseCheck();
        }
    }
}
