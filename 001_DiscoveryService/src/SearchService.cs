/*
 * Runs a background polling loop that keeps one named-pipe listener alive and answers a discovery
 * request with the local Windows services whose names start with the TORVADEX_ prefix. Start
 * launches ServiceThread, which sets _isRunning and enters LoopClients. Every 100 ms, LoopClients
 * starts a listener task whenever InstanceIsRunning is false. Each listener serves one connection
 * and one line, closes the pipe, then clears InstanceIsRunning so the next pass opens a new one.
 * Stop only sets a flag that the loop polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DiscoveryService
{
    class SearchService
    {
        /// <summary>
        /// Set by Stop and read only by LoopClients, so shutdown takes effect on the loop's next
        /// pass, within about 100 ms.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// Set to true by LoopClients before it starts a listener, and cleared by that listener's
        /// task at its end. This keeps at most one listener in flight from this loop.
        /// </summary>
        private bool InstanceIsRunning = false;
        private bool _isRunning = false;

        public void Start()
        {
            var thread = new Thread(new ThreadStart(ServiceThread));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            this.stopRequested = true;
        }

        public void StartInstanceListener()
        {
            Task.Factory.StartNew(() =>
            {
                PipeSecurity ps = new PipeSecurity();
                // Grants read and write to the World SID. It is applied only in the Windows branch
                // below.
                ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // Only one server instance is allowed, so clients are served one at a time. Buffer
                // sizes of 0 use the system defaults.
                // Mono on Unix has neither message mode nor pipe security; one line each way works in byte mode
                var pipeserver = Environment.OSVersion.Platform == PlatformID.Unix
                    ? new NamedPipeServerStream("TorvadexDiscovery", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0)
                    : new NamedPipeServerStream("TorvadexDiscovery", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.None, 0, 0, ps);
                pipeserver.WaitForConnection();

                StreamReader sr = new StreamReader(pipeserver);
                StreamWriter sw = new StreamWriter(pipeserver);

                var loop = true;
                string line = null;

                while (loop)
                {
                    // ReadLine returns null when the client closes without sending anything, which
                    // takes the same branch as an empty line.
                    line = sr.ReadLine();

                    var msg = string.Empty;

                    if (!string.IsNullOrEmpty(line))
                    {
                        // Upper-casing and trimming make the match ignore case and surrounding
                        // whitespace.
                        if (line.ToUpper().Trim() == "SISKO-SEVEN-ONE-GREEN-REQUEST-DISCOVERY")
                        {
                            List<string> list = new List<string>();
                            var machineName = Environment.MachineName;

                            // The prefix test upper-cases the name first, so the match ignores
                            // case.
                            var torvadexServices = ServiceController.GetServices().Where(s => s.ServiceName.ToUpper().StartsWith("TORVADEX_")).ToList();

                            foreach (var service in torvadexServices)
                            {
                                // Names are upper-cased before the prefix is removed, so a service
                                // "Torvadex_Main" on machine "PC1" becomes "PC1\MAIN". Replace
                                // removes every occurrence of the prefix, not only the leading
                                // one.
                                list.Add(machineName + "\\" + service.ServiceName.ToUpper().Replace("TORVADEX_", string.Empty));
                            }

                            // With no matching services, this serializes to "[]". Any other
                            // request text leaves msg empty, so a blank line is sent back.
                            msg = JsonConvert.SerializeObject(list);
                        }

                        try
                        {
                            // Write errors are swallowed, for example when the client has already
                            // disconnected.
                            sw.WriteLine(msg);
                            sw.Flush();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            sw.WriteLine(msg);
                            sw.Flush();
                        }
                        catch (Exception)
                        {
                        }
                        loop = false;
                    }

                    // This runs unconditionally, so each connection handles exactly one line
                    // before the pipe is torn down.
                    loop = false;
                }
                try
                {
                    pipeserver.Disconnect();
                }
                catch
                {
                }
                try
                {
                    pipeserver.Close();
                }
                catch
                {
                }
                try
                {
                    pipeserver.Dispose();
                }
                catch
                {
                }

                // Clearing the flag lets LoopClients start a fresh listener on its next pass.
                this.InstanceIsRunning = false;
            });
        }

        public void LoopClients()
        {
            // Loop until worker thread activated to stop.
            while (this._isRunning)
            {
                if (this.stopRequested)
                {
                    this._isRunning = false;
                    break;
                }
                if (!this.InstanceIsRunning)
                {
                    this.InstanceIsRunning = true;
                    this.StartInstanceListener();
                }

                // The sleep sets how often stopRequested and InstanceIsRunning are checked.
                Thread.Sleep(100);
            }
        }

        // This method is called by the thread.
        private void ServiceThread()
        {
            try
            {

                // This must be set before LoopClients runs, because its while condition would
                // otherwise be false and it would return at once.
                this._isRunning = true;
                this.LoopClients();

            }
            catch (Exception)
            {

            }
        }
    }
}
