// Stand-in for the vendor's identity server and management API: see ManagementServer.cs.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ManagementApi
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the address to listen on (http://127.0.0.1:5080/ by default), the data file
        /// (data.json beside the program) and the endpoint certificate with its key
        /// (CERTIFICATE_DIRECTORY/endpoint.pfx). Runs until SIGTERM or Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            var certificateFile = args.Length > 2 ? args[2] : Path.Combine(Environment.GetEnvironmentVariable("CERTIFICATE_DIRECTORY") ?? "certificates", "endpoint.pfx");
            using (var server = new ManagementServer(prefix, dataFile, new X509Certificate2(certificateFile, "", X509KeyStorageFlags.Exportable)))
            {
                server.Start();
                Console.WriteLine("Management API stand-in listening on " + prefix);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.Wait();
            }
        }
    }
}
