using ManagementApi;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace TELVANEX.Server.Tests
{
    /// <summary>
    /// The identity server and management API stand-in on a free port of this machine, with the
    /// certificates of scripts/certificates.sh (a valid "SampleOrganization" and an expired
    /// "ExpiredOrganization" of the same id) in CERTIFICATE_DIRECTORY.
    /// </summary>
    public class ManagementStandIn : IDisposable
    {
        public const string ORGANIZATION_ID = "6f1c2a8e-3b4d-4e5f-9a01-2b3c4d5e6f70";
        public const string TABLE_STORAGE_URL = "http://127.0.0.1:10002/{0}";
        public static readonly string CertificateDirectory = CreateCertificates();

        public ManagementServer Server { get; }
        public string Prefix { get; }

        public ManagementStandIn(Action<JObject> changeData = null)
        {
            // changeData edits the sample data before it is saved to a temp file, for example to
            // set a shorter TokenLifetimeMinutes.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(RepositoryRoot(), "stubs", "ManagementApi", "data.json")));
            changeData?.Invoke(data);
            var dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data.ToString());
            Prefix = "http://127.0.0.1:" + FreePort() + "/";
            Server = new ManagementServer(Prefix, dataFile, new X509Certificate2(Path.Combine(CertificateDirectory, "endpoint.pfx"), "", X509KeyStorageFlags.Exportable));
            Server.Start();
        }

        public void Configure(ServerStartParameter parameters)
        {
            // A name set before Configure is kept, so a caller chooses ExpiredOrganization by
            // setting it first; null falls back to the valid organization.
            parameters.CertificateOrganisationName = parameters.CertificateOrganisationName ?? "SampleOrganization";
            parameters.IdentityServerUrl = Prefix;
            parameters.MobiApiUrl = Prefix + "api/";
            // The {0} in this URL takes the storage account name.
            parameters.TableStorageUrl = TABLE_STORAGE_URL;
        }

        public void Dispose() => Server.Dispose();

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port, which is read and then
            // released again for the server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string RepositoryRoot()
        {
            // Walks up from the test binaries until a folder holds scripts/certificates.sh; if
            // none does, Parent becomes null at the file system root and the loop throws.
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "scripts", "certificates.sh"))) directory = directory.Parent;
            return directory.FullName;
        }

        private static string CreateCertificates()
        {
            var directory = Path.Combine(Path.GetTempPath(), "gw_certificates_" + Guid.NewGuid().ToString("N"));
            var script = Path.Combine(RepositoryRoot(), "scripts", "certificates.sh");
            // Both certificates carry the same organization id; only the name and the validity
            // argument differ.
            foreach (var arguments in new[] { $"SampleOrganization {ORGANIZATION_ID} valid", $"ExpiredOrganization {ORGANIZATION_ID} expired" })
            {
                using (var process = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" \"{directory}\" {arguments}") { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("certificates.sh failed");
                }
            }
            Environment.SetEnvironmentVariable("CERTIFICATE_DIRECTORY", directory);
            return directory;
        }
    }
}
