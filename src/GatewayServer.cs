/*
 * Runs the gateway for one process: the constructor stores the start parameters, creates a
 * SecurityManager, points the Logger type at the table storage URL and sets the static Instance.
 * Start must follow. It initializes the SecurityManager and builds one WcfServiceInstance per
 * SERVICES entry for the main organization and, where allowed, for each sub-organization. It then
 * opens a CloudWcfServiceHost for each instance and publishes the collected Service Bus URLs
 * through a GatewayStorageManager. Stop closes or aborts each host, empties ServiceInstances and
 * removes the published gateway info, and it copes with a Start that threw part way.
 * CreateMobiLogEventInfo stamps log events with this server's environment and machine name.
 */
using Microsoft.ServiceBus;
using MobiSolutions.Cloud.Api.MobiManagement;
using MobiSolutions.Logging;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using TELVANEX.Server.Services;
using Logger = MobiSolutions.Logging.Logger;

namespace TELVANEX.Server
{
    /// <summary>
    /// The program's core: holds the start parameters, signs in through the SecurityManager and
    /// hosts the services of the main organization and of each allowed sub-organization.
    /// </summary>
    public class GatewayServer
    {
        public const string APPLICATION_VERSION = "1.0.0";

        /// <summary>
        /// Overwritten by every constructor call, so if more than one GatewayServer is built it
        /// refers to the last one, whether or not it was started.
        /// </summary>
        public static GatewayServer Instance { get; private set; }

        /// <summary>
        /// The services each organization gets: SOAP, and REST where the contract's WebInvoke
        /// attributes offer it.
        /// </summary>
        private static readonly (Type ServiceType, Type ContractType, bool IsRestService)[] SERVICES =
        {
            (typeof(FileService), typeof(IFileService), false),
            (typeof(FileService), typeof(IFileService), true),
            (typeof(PrintService), typeof(IPrintService), false),
            (typeof(PrintService), typeof(IPrintService), true),
            (typeof(SqlService), typeof(ISqlService), false)
        };

        public GatewayServer(ServerStartParameter serverStartParameter)
        {
            ServerStartupParameter = serverStartParameter ?? throw new ArgumentNullException(nameof(serverStartParameter));
            SecurityManager = new SecurityManager();
            // Assigned on the Logger type rather than on this object, so it takes effect
            // process-wide as soon as a server is constructed, before Start logs anything.
            Logger.TableStorageUrl = serverStartParameter.TableStorageUrl;
            Instance = this;
        }

        public ServerStartParameter ServerStartupParameter { get; private set; }
        public SecurityManager SecurityManager { get; private set; }
        /// <summary>
        /// Null until Start gets past opening the hosts; Stop calls it with ?. because Start may
        /// have thrown before that point.
        /// </summary>
        public GatewayStorageManager GatewayStorageManager { get; private set; }
        /// <summary>
        /// Filled only by Start and emptied by Stop. It gets one entry per organization per
        /// SERVICES entry: a main organization with two sub-organizations gives 3 × 5 = 15.
        /// </summary>
        public List<WcfServiceInstance> ServiceInstances { get; } = new List<WcfServiceInstance>();

        public Guid OrganizationId { get; set; }
        public string OrganizationName => ServerStartupParameter.CertificateOrganisationName;
        public string InstallationName => ServerStartupParameter.InstallationName;
        public string ENVIRONMENT => ServerStartupParameter.Environment;
        public bool ShouldLogRawMessages => ServerStartupParameter.ShouldLogRawMessages;
        public string MachineName => Environment.MachineName;
        public string ServerBaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public void Start()
        {
            Logger.Info("Starting OnPremise Gateway Server " + APPLICATION_VERSION + ", Installation: " + InstallationName + ", Environment: " + ENVIRONMENT);
            // Initialize has to run before MainOrganization is read; if MainOrganization is still
            // null afterwards, Start throws ApplicationException before any instance or host
            // exists.
            SecurityManager.Initialize();

            var mainOrganization = SecurityManager.MainOrganization ?? throw new ApplicationException("Main organization is not available");
            var organizations = new List<OrganizationInfo> { mainOrganization };
            // Sub-organizations are served only if the main organization allows them and supplies
            // a non-null list; otherwise the list holds just the main organization.
            if (mainOrganization.AllowSubOrganizations && mainOrganization.SubOrganizations != null)
            {
                organizations.AddRange(mainOrganization.SubOrganizations);
            }

            var publicUrls = new Dictionary<Guid, string>();
            foreach (var organization in organizations)
            {
                // Decided by reference against the main organization object, not by
                // OrganizationId.
                bool isSubOrganization = organization != mainOrganization;
                foreach (var (serviceType, contractType, isRestService) in SERVICES)
                {
                    // Servicebus may be null; then its name, issuer and key reach
                    // WcfServiceInstance as null, and no public URL is recorded below.
                    ServiceInstances.Add(new WcfServiceInstance(organization, serviceType.Name, serviceType, contractType, organization.Servicebus?.Name, organization.Servicebus?.Issuer, organization.Servicebus?.Key, isSubOrganization, isRestService));
                }

                if (!string.IsNullOrEmpty(organization.Servicebus?.Name))
                {
                    // A sub-organization gets its lowercased name as an extra path segment. With
                    // namespace ns and installation inst, the main organization maps to
                    // gateway/inst/ and a sub-organization named Branch maps to
                    // branch/gateway/inst/, both as https URIs in namespace ns. A repeated
                    // OrganizationId overwrites the earlier URL.
                    string orgServiceNamePrefix = isSubOrganization ? organization.Name.ToLower() + "/" : "";
                    publicUrls[organization.OrganizationId] = ServiceBusEnvironment.CreateServiceUri("https", organization.Servicebus.Name, orgServiceNamePrefix + "gateway/" + InstallationName + "/").ToString();
                }
            }

            // Hosts are opened only after every instance exists. Each one has its own try, so a
            // service that fails to start is logged and skipped, the others still start, and Start
            // carries on to publish the gateway info.
            foreach (var wcfServiceInstance in ServiceInstances)
            {
                string serviceName = wcfServiceInstance.Name + (wcfServiceInstance.IsRestService ? " (Rest)" : "") + " of " + wcfServiceInstance.Organization.Name;
                try
                {
                    // Service types that WcfHelper reports as singleton-limited are hosted as one
                    // object built by CreateServiceInstance, which can hand it the
                    // WcfServiceInstance; the rest are hosted by type.
                    wcfServiceInstance.CloudWcfServiceHost = WcfHelper.IsServiceTypeSingletonLimited(wcfServiceInstance.ServiceType)
                        ? new CloudWcfServiceHost(SecurityManager, wcfServiceInstance, CreateServiceInstance(wcfServiceInstance))
                        : new CloudWcfServiceHost(SecurityManager, wcfServiceInstance, wcfServiceInstance.ServiceType);
                    // If Initialize or Open throws, the host stays assigned in a non-opened state,
                    // and Stop then aborts it instead of closing it.
                    wcfServiceInstance.CloudWcfServiceHost.Initialize();
                    wcfServiceInstance.CloudWcfServiceHost.Open();
                    Logger.Info("Service started: " + serviceName + ", Url: " + wcfServiceInstance.PublicUrl);
                }
                catch (Exception ex)
                {
                    Logger.Error("Service could not be started: " + serviceName + ": " + ex.Message, ex);
                }
            }

            // Built only after all hosts were tried, from the main organization, the installation
            // name and the URLs collected above; if Start throws earlier, this stays null.
            GatewayStorageManager = new GatewayStorageManager(mainOrganization, InstallationName, publicUrls) { TableStorageUrl = ServerStartupParameter.TableStorageUrl };
            GatewayStorageManager.UpdateGatewayInfo();
            Logger.Info("OnPremise Gateway Server started");
        }

        public void Stop(ServerStopParameter serverStopParameter)
        {
            Logger.Info("Stopping OnPremise Gateway Server");
            foreach (var wcfServiceInstance in ServiceInstances)
            {
                var host = wcfServiceInstance.CloudWcfServiceHost;
                try
                {
                    // Only an opened host is closed; a host in any other state is aborted. A null
                    // host, whose construction threw, is skipped. Failures are logged per host, so
                    // the remaining hosts still get closed.
                    if (host?.State == System.ServiceModel.CommunicationState.Opened) host.Close();
                    else host?.Abort();
                }
                catch (Exception ex)
                {
                    Logger.Error("Service could not be closed: " + wcfServiceInstance.Name + ": " + ex.Message, ex);
                }
            }
            // Start appends to this list, so without clearing it, a later Start on the same server
            // would reopen the old instances alongside the new ones.
            ServiceInstances.Clear();
            GatewayStorageManager?.RemoveGatewayInfo();
            Logger.Info("OnPremise Gateway Server stopped");
            // Flushed last, so the messages written by Stop itself go out too.
            Logger.Flush();
        }

        /// <summary>
        /// Creates the service object of an instance, handing it the instance where it has a
        /// WcfServiceInstance property.
        /// </summary>
        public object CreateServiceInstance(WcfServiceInstance wcfServiceInstance)
        {
            // The service type needs a public parameterless constructor; Activator.CreateInstance
            // throws otherwise.
            var service = Activator.CreateInstance(wcfServiceInstance.ServiceType);
            // Looks for a property named WcfServiceInstance whose type is WcfServiceInstance. If
            // there is none, or it has no setter, the object is returned without it.
            var property = wcfServiceInstance.ServiceType.GetProperty(nameof(WcfServiceInstance), typeof(WcfServiceInstance));
            if (property != null && property.CanWrite)
            {
                property.SetValue(service, wcfServiceInstance);
            }
            return service;
        }

        public MobiLogEventInfo CreateMobiLogEventInfo(LogLevel level, string message, string loggerName, string activityId, string traceCorrelationId, string traceSourceApplication, string action, string actionType, string actionMethod, string actionPath, string statusCode, string entityKey, string logicKey, Exception exception, StringBuilder content, string contentType, string contentName, string userName, string ipAddress)
        {
            // A null or empty loggerName falls back to "MobiSolutions"; environment and machine
            // name are taken from this server, not from the arguments.
            return new MobiLogEventInfo(level, string.IsNullOrEmpty(loggerName) ? "MobiSolutions" : loggerName, message)
            {
                Exception = exception,
                ActivityId = activityId,
                TraceCorrelationId = traceCorrelationId,
                TraceSourceApplication = traceSourceApplication,
                Action = action,
                ActionType = actionType,
                ActionMethod = actionMethod,
                ActionPath = actionPath,
                StatusCode = statusCode,
                EntityKey = entityKey,
                LogicKey = logicKey,
                Content = content,
                ContentType = contentType,
                ContentName = contentName,
                UserName = userName,
                IPAddress = ipAddress,
                Environtment = ENVIRONMENT,
                MachineName = MachineName
            };
        }
    }
}
