using System;
using System.Linq;
using System.Security;
using Xunit;

namespace TELVANEX.Server.Tests
{
    public class SecurityManagerTests : IDisposable
    {
        private readonly ManagementStandIn management = new ManagementStandIn();

        public void Dispose() => management.Dispose();

        /// <summary>
        /// The organization name is set before Configure, which keeps a non-null name and turns
        /// null into SampleOrganization.
        /// </summary>
        private TestGateway Gateway(string organizationName = null) =>
            new TestGateway(p => { p.CertificateOrganisationName = organizationName; management.Configure(p); });

        [Fact]
        public void Initialize_SignsInWithTheCertificate_AndReadsOrganizationAndApplicationDefinition()
        {
            using (var gateway = Gateway())
            {
                var securityManager = gateway.Server.SecurityManager;
                securityManager.Initialize();

                // Initialize also fills the server's OrganizationId.
                Assert.Equal(Guid.Parse(ManagementStandIn.ORGANIZATION_ID), gateway.Server.OrganizationId);
                Assert.Equal("SampleOrganization", securityManager.MainOrganization.Name);
                Assert.Equal(new[] { "BranchNorth", "BranchSouth" }, securityManager.MainOrganization.SubOrganizations.Select(o => o.Name));
                Assert.Equal("sample-relay", securityManager.ServicebusName);
                Assert.Equal("GatewayTraceLog", securityManager.ApplicationDefinition.TraceLogTable.Name);
                // The sub-organization without relay or storage is reported, and the start goes on.
                Assert.Contains(gateway.Log.Logs, l => l.StartsWith("Warn|Main organization: SampleOrganization") && l.Contains("BranchSouth, Servicebus: EMPTY"));
            }
        }

        [Fact]
        public void Initialize_RefusesAnExpiredOrganizationCertificate()
        {
            using (var gateway = Gateway("ExpiredOrganization"))
            {
                // The expired certificate carries the same organization id, so only its expiry
                // makes the sign-in fail.
                var ex = Assert.Throws<SecurityException>(() => gateway.Server.SecurityManager.Initialize());
                Assert.Contains("expired", ex.Message);
            }
        }

        [Fact]
        public void GetSecurityToken_ReusesATokenValidForMoreThan20Minutes_AndRenewsOneThatIsNot()
        {
            using (var gateway = Gateway())
            {
                gateway.Server.SecurityManager.Initialize();
                var token = gateway.Server.SecurityManager.SecurityToken;
                // With the sample data's token lifetime, the token counts as valid for over 20
                // minutes and is returned unchanged.
                Assert.Equal(token, gateway.Server.SecurityManager.GetSecurityToken());
            }
            using (var shortLived = new ManagementStandIn(data => data["TokenLifetimeMinutes"] = 10))
            using (var gateway = new TestGateway(shortLived.Configure))
            {
                gateway.Server.SecurityManager.Initialize();
                var token = gateway.Server.SecurityManager.SecurityToken;
                Assert.NotEqual(token, gateway.Server.SecurityManager.GetSecurityToken());
            }
        }

        [Fact]
        public void PublishEvent_PostsTheEvent_AndAFailureIsLoggedAndSwallowed()
        {
            using (var gateway = Gateway())
            {
                gateway.Server.SecurityManager.Initialize();
                gateway.Server.SecurityManager.PublishEvent("TEST_EVENT", new { Value = 42 }).Wait();
                var recorded = Assert.Single(management.Server.Events);
                Assert.Equal("TEST_EVENT", (string)recorded["EventName"]);
                Assert.Equal("Test", (string)recorded["Key"]);
                Assert.Equal(42, (int)recorded["Data"]["Value"]);

                management.Dispose();
                gateway.Server.SecurityManager.PublishEvent("LOST_EVENT", new { Value = 1 }).Wait();
                Assert.Contains(gateway.Log.Logs, l => l.StartsWith("Warn|Could not publish event, eventName: LOST_EVENT"));
            }
        }
    }
}
