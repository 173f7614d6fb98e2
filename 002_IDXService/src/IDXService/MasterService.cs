/*
 * Hosts the program as a Windows service. OnStart checks for expiry first; if expired it only logs
 * a message, otherwise it prepares settings and database connections and then starts five workers
 * in order: file indexing, SQL queue, optimizer, large file analyser and search listener. OnStop
 * asks each worker to stop.
 */
using System.ComponentModel;
using System.ServiceProcess;
namespace IDXService
{
    public class MasterService : ServiceBase
    {
        FileIndexingService fileIndexingService;
        SearchService searchService;
        SqlQueue.SqlQueueService sqlQueueService;
        Optimizer.OptimizerService optimizationService;
        LargeFileAnalyzer.LargeFileService largeFileService;
        private IContainer components;
        public MasterService()
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            // Sets the instance name before any settings are read.
            IDX.SetInstanceName();
            // need to check settings here before formal startup
            // so that enabling sql doesn't require a service restart
            if (IDX.HasPrototypeExpired())
            {
                // When expired, no worker is started and OnStart returns normally, so the service
                // stays running without doing any work.
                if (IDX.serviceSettings.UseCustomSqlServer)
                {
                    Log.WriteSQlLog("EXPIRED", "This version of IDX has expired, please contact Contoso Labs for assistance");
                }
                else
                {
                    Log.WriteLog("This version of IDX has expired, please contact Contoso Labs for assistance", LogType.Master);
                }                
            }
            else
            {
                // FirstRun and LoadSettings come before the connection step, which depends on
                // UseCustomSqlServer.
                IDX.FirstRun();
                IDX.LoadSettings();
                // connect to databases if local, wait if custom server
                if (!IDX.serviceSettings.UseCustomSqlServer)
                {
                    // Local SQLite connections are opened up front, while a custom SQL Server is
                    // waited for until it is available.
                    IDX.OpenAllWriteConnections();
                    IDX.OpenAllReadConnections();
                }
                else
                {
                    IDX.WaitForSqlServer();
                }
                // Set before any worker starts.
                IDX.StartupComplete = true;
                Log.WriteLog("Starting indexer", LogType.Master);
                fileIndexingService = new FileIndexingService();
                // Returns at once because the indexer runs on its own background thread.
                fileIndexingService.Start();
                Log.WriteLog("Starting Sql queue manager", LogType.Master);
                sqlQueueService = new SqlQueue.SqlQueueService();
                sqlQueueService.Start();
                Log.WriteLog("Starting optimizer", LogType.Master);
                optimizationService = new Optimizer.OptimizerService();
                optimizationService.Start();
                Log.WriteLog("Starting large file analyser", LogType.Master);
                largeFileService = new LargeFileAnalyzer.LargeFileService();
                largeFileService.Start();
                Log.WriteLog("Starting search listener", LogType.Master);
                searchService = new SearchService();
                searchService.Start();                   
                Log.WriteLog("Startup sequence completed", LogType.Master);
            }          
        }
        protected override void OnStop()
        {
            Log.WriteLog("Received STOP request, stand by...", LogType.Master);    
            // Each Stop call is made in turn; the indexer's Stop only sets a flag and does not
            // wait for it to finish.
            fileIndexingService.Stop();
            searchService.Stop();
            sqlQueueService.Stop();
            optimizationService.Stop();
            largeFileService.Stop();
            Log.WriteLog("All processes stopped, service terminated", LogType.Master);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "IDXService";
        }
    }
}
