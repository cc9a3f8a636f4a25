using NLog;
using NLog.Targets;
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELVANEX.Server.Tests
{
    /// <summary>
    /// A GatewayServer that is not started, with its file root in a fresh folder, and the log
    /// events kept in memory.
    /// </summary>
    public class TestGateway : IDisposable
    {
        public string RootPath { get; } = Path.Combine(Path.GetTempPath(), "gw_test_" + Guid.NewGuid().ToString("N"));
        public MemoryTarget Log { get; } = new MemoryTarget("memory") { Layout = "${level}|${message}|${event-properties:Content}|${event-properties:ContentType}" };
        public GatewayServer Server { get; }

        public TestGateway(Action<ServerStartParameter> configure = null)
        {
            var parameters = new ServerStartParameter { InstallationName = "Test", FileService_RootPath = RootPath, ShouldLogRawMessages = true };
            configure?.Invoke(parameters);
            Server = new GatewayServer(parameters);
            var configuration = new NLog.Config.LoggingConfiguration();
            configuration.AddRuleForAllLevels(Log);
            LogManager.Configuration = configuration;
        }

        /// <summary>
        /// The service object as the host gets it: through the instance provider of a
        /// CloudWcfServiceHost for the instance.
        /// </summary>
        public T CreateService<T>(Type contractType)
        {
            return (T)new CloudWcfServiceHost.MobiAdminServiceInstanceProvider(CreateHost(typeof(T), contractType)).GetInstance(null);
        }

        public CloudWcfServiceHost CreateHost(Type serviceType, Type contractType)
        {
            var instance = new WcfServiceInstance(new MobiSolutions.Cloud.Api.MobiManagement.OrganizationInfo { OrganizationId = Guid.NewGuid(), Name = "Org" }, serviceType.Name, serviceType, contractType, null, null, null, false, false);
            return new CloudWcfServiceHost(Server.SecurityManager, instance, serviceType);
        }

        public void Dispose()
        {
            LogManager.Configuration = null;
            if (Directory.Exists(RootPath)) Directory.Delete(RootPath, true);
        }
    }
}
