/*
 * Hosts a Windows service named DiscoveryService that creates and starts a SearchService when the
 * service starts, and stops that SearchService when the service stops.
 */
using System.ComponentModel;
using System.ServiceProcess;
namespace DiscoveryService
{
    public class MasterService : ServiceBase
    {
        SearchService searchService;
        private IContainer components;
        public MasterService()
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            // A new SearchService is created on every start, so a restart never reuses a stopped
            // one.
            searchService = new SearchService();
            searchService.Start();
        }
        protected override void OnStop()
        {
            searchService.Stop();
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
            this.ServiceName = "DiscoveryService";
        }
    }
}
