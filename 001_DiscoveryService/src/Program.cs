using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace DiscoveryService
{
    /// <summary>
    /// Entry point for launching the discovery service.
    /// </summary>
    static class Program
    {
        private static void Main()
        {
            // Set the current directory to the executing assembly's directory.
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Start the service normally.
            ServiceBase.Run(new ServiceBase[] { new MasterService() });
        }
    }
}
