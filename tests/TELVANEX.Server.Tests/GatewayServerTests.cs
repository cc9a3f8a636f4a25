using Azure.Data.Tables;
using System;
using System.Linq;
using Xunit;

namespace TELVANEX.Server.Tests
{
    public class GatewayServerTests
    {
        private const string ACCOUNT_KEY = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        private static TableClient Table(string name) =>
            new TableServiceClient(new Uri(string.Format(ManagementStandIn.TABLE_STORAGE_URL, "devstoreaccount1")), new TableSharedKeyCredential("devstoreaccount1", ACCOUNT_KEY)).GetTableClient(name);

        [Fact]
        public void StartAndStop_RegisterAndRemoveTheGateway_AndLogToTheTraceTable()
        {
            // A unique installation name gives a row key that no other run shares.
            var installation = "Test" + Guid.NewGuid().ToString("N");
            using (var management = new ManagementStandIn())
            using (var gateway = new TestGateway(p => { management.Configure(p); p.InstallationName = installation; }))
            {
                gateway.Server.Start();

                // A host per service per organization is attempted; a failure is logged and the others go on.
                Assert.Equal(15, gateway.Server.ServiceInstances.Count);
                // The outcome lines, success or failure, add up to the same count as the
                // instances.
                Assert.Equal(15, gateway.Log.Logs.Count(l => l.StartsWith("Error|Service could not be started") || l.StartsWith("Info|Service started")));

                // The registration row uses the organization id as partition key, and the id, two
                // underscores and the installation name as row key.
                var rowKey = ManagementStandIn.ORGANIZATION_ID + "__" + installation;
                var row = Table(GatewayStorageManager.TABLE_NAME).GetEntity<GatewayInfoEntity>(ManagementStandIn.ORGANIZATION_ID, rowKey).Value;
                Assert.Equal(installation, row.InstallationName);
                Assert.Equal(Environment.MachineName, row.MachineName);
                Assert.Equal(Guid.Parse(ManagementStandIn.ORGANIZATION_ID), row.OrganizationId);
                Assert.EndsWith("/sample-relay/gateway/" + installation + "/", row.PublicUrl);
                Assert.NotNull(row.InitialActivityTime);

                // Trace entries may be held in a buffer, so the logger is flushed before the table
                // is queried.
                MobiSolutions.Logging.Logger.Flush();
                Assert.NotEmpty(Table("GatewayTraceLog").Query<TableEntity>(e => e.GetString("Message") == "OnPremise Gateway Server started").ToList());

                gateway.Server.Stop(new ServerStopParameter());
                Assert.Empty(Table(GatewayStorageManager.TABLE_NAME).Query<GatewayInfoEntity>(e => e.RowKey == rowKey).ToList());
            }
        }

        [Fact]
        public void DisposingAHost_ClosesIt()
        {
            using (var gateway = new TestGateway())
            {
                var host = gateway.CreateHost(typeof(Services.FileService), typeof(Services.IFileService));
                // Leaving the using block disposes the host, after which its state must be Closed.
                using (host) { }
                Assert.Equal(System.ServiceModel.CommunicationState.Closed, host.State);
            }
        }
    }
}
