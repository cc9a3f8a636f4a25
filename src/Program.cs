using Mono.Unix;
using Mono.Unix.Native;
using System;
using System.IO;
using System.Threading;
using Logger = MobiSolutions.Logging.Logger;

namespace TELVANEX.Server
{
    public static class Program
    {
        /// <summary>
        /// Starts the gateway with the start parameters of the JSON file named by the first argument
        /// (ServerStartParameter.json beside the program by default) and runs it until Enter,
        /// Ctrl+C or SIGTERM.
        /// </summary>
        public static int Main(string[] args)
        {
            var parameterFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStartParameter.json");
            var gatewayServer = new GatewayServer(File.ReadAllText(parameterFile).DeserializeObject_Json<ServerStartParameter>());
            try
            {
                gatewayServer.Start();
            }
            catch (Exception ex)
            {
                Logger.Error("OnPremise Gateway Server could not start: " + ex.Message, ex);
                gatewayServer.Stop(new ServerStopParameter());
                return 1;
            }

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM) }); stop.Set(); }) { IsBackground = true }.Start();
            Console.WriteLine("OnPremise Gateway Server is running. Press Enter to stop.");
            stop.Wait();

            gatewayServer.Stop(new ServerStopParameter());
            return 0;
        }
    }
}
