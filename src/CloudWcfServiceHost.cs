/*
 * Hosts a WCF service through a Service Bus relay endpoint, where the gateway supplies service
 * objects instead of WCF constructing them. Every constructor attaches a service behavior and a
 * contract behavior. Both send instance creation to GatewayServer.Instance.CreateServiceInstance
 * for the host's WcfServiceInstance. Initialize must run after construction and before the host is
 * opened. It builds a SOAP or REST relay binding, sets up credentials and authentication, and adds
 * the relay endpoint with its token, logging, metadata and discovery behaviors, then captures the
 * exported WSDL text in WsdlXml. Faults are logged, and Dispose closes the host.
 */
using MobiSolutions.Logging;
using Microsoft.ServiceBus;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using TELVANEX.Server.HelperClasses;
using System.ServiceModel.Channels;

namespace TELVANEX.Server
{
    /// <summary>
    /// Initialize and the instance providers read SecurityManager and WcfServiceInstance, so both
    /// must be set before the host opens.
    /// </summary>
    public class CloudWcfServiceHost : ServiceHost, IDisposable
    {

        /// <summary>
        /// Supplies the private and endpoint certificates; Initialize builds the relay endpoint
        /// only when PrivateCertificate is non-null.
        /// </summary>
        public SecurityManager SecurityManager { get; set; }
        /// <summary>
        /// Holds the hosted service's relay namespace and credentials, name, organization, REST
        /// flag and contract type name. Initialize writes PublicUrl back to it, and it is passed to
        /// the gateway each time a service object is created.
        /// </summary>
        public WcfServiceInstance WcfServiceInstance { get; set; }
        /// <summary>
        /// Holds the indented text of the first WSDL document exported for the relay endpoint. It
        /// stays null when Initialize skips the relay setup or the metadata exporter is not a
        /// WsdlExporter.
        /// </summary>
        public string WsdlXml { get; set; }

        /// <summary>
        /// ServiceHost builds Description and ImplementedContracts inside the base constructor, so
        /// both are ready when AddBehaviors runs here.
        /// </summary>
        public CloudWcfServiceHost(SecurityManager securityManager, WcfServiceInstance wcfServiceInstance, Type serviceType)
            : base(serviceType)
        {
            this.SecurityManager = securityManager;
            this.WcfServiceInstance = wcfServiceInstance;
            AddBehaviors(ImplementedContracts.Values, Description);
        }

        /// <summary>
        /// Even with a singleton, the instance provider added here still hands instance creation to
        /// the gateway instead of dispatching to this object.
        /// </summary>
        public CloudWcfServiceHost(SecurityManager securityManager, WcfServiceInstance wcfServiceInstance, object singletonInstance)
            : base(singletonInstance)
        {
            this.SecurityManager = securityManager;
            this.WcfServiceInstance = wcfServiceInstance;
            AddBehaviors(ImplementedContracts.Values, Description);
        }

        /// <summary>
        /// The relay endpoint that Initialize adds uses an absolute URI, so it does not depend on
        /// these base addresses.
        /// </summary>
        public CloudWcfServiceHost(SecurityManager securityManager, WcfServiceInstance wcfServiceInstance, Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, baseAddresses)
        {
            this.SecurityManager = securityManager;
            this.WcfServiceInstance = wcfServiceInstance;
            AddBehaviors(ImplementedContracts.Values, Description);
        }

        /// <summary>
        /// Adds the service behavior once, and the contract behavior once on each implemented
        /// contract, skipping any already present so repeated calls add no duplicates. Both set the
        /// dispatch runtime's InstanceProvider to a gateway-backed provider, so the result is the
        /// same whichever applies last.
        /// </summary>
        private void AddBehaviors(ICollection<ContractDescription> implementedContracts, ServiceDescription serviceDescription)
        {
            MobiAdminServiceBehavior mobiAdminServiceBehavior = serviceDescription.Behaviors.Find<MobiAdminServiceBehavior>();
            if (mobiAdminServiceBehavior == null)
            {
                serviceDescription.Behaviors.Add(new MobiAdminServiceBehavior(this));
            }
            foreach (ContractDescription contractDescription in implementedContracts)
            {
                MobiAdminServiceInstanceProvider instanceProvider = contractDescription.Behaviors.Find<MobiAdminServiceInstanceProvider>();
                if (instanceProvider == null)
                {
                    contractDescription.Behaviors.Add(new MobiAdminServiceInstanceProvider(this));
                }
            }
        }

        /// <summary>
        /// Configures the relay endpoint only when a private certificate and the relay namespace,
        /// issuer and key are all present. Otherwise nothing is added here except the Faulted
        /// handler. Call it before Open, because the description is turned into dispatchers when
        /// the host opens.
        /// </summary>
        public void Initialize(StringBuilder logStrBuilder = null)
        {
            if (SecurityManager.PrivateCertificate != null && !string.IsNullOrEmpty(WcfServiceInstance.ServicebusName) && 
                !string.IsNullOrEmpty(WcfServiceInstance.ServicebusIssuer) && !string.IsNullOrEmpty(WcfServiceInstance.ServicebusKey))
            {
                Binding binding = CreateSecureBinding();
                // Sets the XML namespace used for the binding in the exported metadata.
                binding.Namespace = "http://www.gateway.example/services/gateway";

                //Enable metadataexchange to publish wsdl to manage consumers
                ServiceMetadataBehavior serviceMetadataBehavior = Description.Behaviors.Find<ServiceMetadataBehavior>();
                if (serviceMetadataBehavior == null)
                {
                    serviceMetadataBehavior = new ServiceMetadataBehavior();
                    Description.Behaviors.Add(serviceMetadataBehavior);
                }

                //Enable to get the credentials he Service is requesting
                ServiceCredentials userNamePasswordServiceCredentials = Description.Behaviors.Find<ServiceCredentials>();
                if (userNamePasswordServiceCredentials == null)
                {
                    userNamePasswordServiceCredentials = new ServiceCredentials();
                    Description.Behaviors.Add(userNamePasswordServiceCredentials);
                }

                //Add Client Authentication Manager
                Authentication.ServiceAuthenticationManager = new CustomAuthenticationManager(WcfServiceInstance.Organization, 
                    WcfServiceInstance.IsSubOrganization ? GatewayServer.Instance.SecurityManager.MainOrganization : null);

                //Add certificates
                userNamePasswordServiceCredentials.ClientCertificate.Certificate = SecurityManager.PrivateCertificate;
                // Revocation checking is switched off for client certificates, so no revocation
                // list is consulted when they are validated.
                userNamePasswordServiceCredentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                userNamePasswordServiceCredentials.ServiceCertificate.Certificate = SecurityManager.EndPointCertificate;

                //Create shareServiceName
                string orgServiceNamePrefix = "";
                if (WcfServiceInstance.IsSubOrganization)
                {
                    // Nests sub-organization services under their lower-cased organization name,
                    // which keeps their relay paths apart from the main organization's.
                    orgServiceNamePrefix = WcfServiceInstance.Organization.Name.ToLower() + "/";
                }
                // Example: sub-organization "Sales", installation "Hq", a REST service "Orders"
                // gives "sales/gateway/Hq/Rest/Orders". A SOAP service of the main organization
                // gives "gateway/Hq/Orders".
                string shareServiceName = orgServiceNamePrefix + "gateway/" + GatewayServer.Instance.InstallationName + "/" + (WcfServiceInstance.IsRestService ? "Rest/" : "") + WcfServiceInstance.Name;

                // Joins the https scheme, the relay namespace name and the path above into the
                // public relay address.
                Uri serviceUri = ServiceBusEnvironment.CreateServiceUri("https", WcfServiceInstance.ServicebusName, shareServiceName);
                // The contract is named by string, so it must match a contract the service
                // implements; otherwise AddServiceEndpoint throws.
                ServiceEndpoint serviceEndpoint = AddServiceEndpoint(WcfServiceInstance.ServiceContractTypeName, binding, serviceUri);

                // The relay listener authenticates to Service Bus with a shared access signature
                // token built from the issuer name and key, which it needs to register the
                // endpoint.
                serviceEndpoint.Behaviors.Add(new TransportClientEndpointBehavior { TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(WcfServiceInstance.ServicebusIssuer, WcfServiceInstance.ServicebusKey) });

                // Stores the relay listen address on the service record.
                WcfServiceInstance.PublicUrl = serviceEndpoint.ListenUri;

                //Enable flat wsdl
                serviceEndpoint.Behaviors.Add(new FlatWsdl());


                //Add custom endpoint behavior (handles message logging)
                serviceEndpoint.Behaviors.Add(new WcfMessageEndpointBehavior());

                //Configure Rest service

                if (WcfServiceInstance.IsRestService)
                {
                    // REST endpoints need WebHttpBehavior to dispatch WebGet/WebInvoke operations
                    // by URI template; it is added only if absent.
                    WebHttpBehavior webHttpBehavior = serviceEndpoint.Behaviors.Find<WebHttpBehavior>();
                    if (webHttpBehavior == null)
                    {
                        webHttpBehavior = new WebHttpBehavior();
                        serviceEndpoint.Behaviors.Add(webHttpBehavior);
                    }
                }

                //Add enpoint behaviours to get wsdl
                

                if (serviceMetadataBehavior.MetadataExporter is WsdlExporter)
                {
                    // Exports only this endpoint and keeps the first generated WSDL document; the
                    // break ignores any further documents.
                    WsdlExporter wsdlExporter = (WsdlExporter)serviceMetadataBehavior.MetadataExporter;
                    wsdlExporter.ExportEndpoint(serviceEndpoint);
                    MetadataSet metaDataSet = wsdlExporter.GetGeneratedMetadata();
                    foreach (var item in wsdlExporter.GeneratedWsdlDocuments)
                    {
                        // Items in GeneratedWsdlDocuments are System.Web.Services
                        // ServiceDescription objects, which can write themselves as XML.
                        System.Web.Services.Description.ServiceDescription doc = (System.Web.Services.Description.ServiceDescription)item;

                        XmlWriterSettings settings = new XmlWriterSettings
                        {
                            Indent = true
                        };

                        // Flush pushes the buffered XML into the stream, and rewinding it lets the
                        // reader start at the first byte; without both, WsdlXml would come out
                        // empty or cut short.
                        MemoryStream ms = new MemoryStream();
                        using (XmlWriter writer = XmlWriter.Create(ms, settings))
                        {
                            doc.Write(writer);
                            writer.Flush();

                            ms.Position = 0;
                            this.WsdlXml = new StreamReader(ms).ReadToEnd();
                        }
                        break;
                    }
                }


                //Enable Discovery
                ServiceRegistrySettings serviceRegistrySettings = new ServiceRegistrySettings(DiscoveryType.Public)
                {
                    DisplayName = GatewayServer.Instance.InstallationName
                };
                // Lists the endpoint publicly in the relay namespace's service registry, under the
                // installation name as display name.
                serviceEndpoint.Behaviors.Add(serviceRegistrySettings);

                // For either relay binding from CreateSecureBinding this gives int.MaxValue.
                int maxReceiveSize = GetMaxReceivedMessageSize(binding);

                //Increase max received message size (For ObjectGraphs it works like "count"
                foreach (OperationDescription operationDescription in serviceEndpoint.Contract.Operations)
                {
                    // MaxItemsInObjectGraph counts objects, not bytes, so reusing the size value
                    // raises the object limit to the same number, int.MaxValue for the relay
                    // bindings.
                    operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = maxReceiveSize;
                }
            }


            // Attached whether or not the relay endpoint was configured.
            Faulted += MobiWcfServiceHost_Faulted;
        }

        /// <summary>
        /// Reads MaxReceivedMessageSize, a long, from the four known HTTP and relay binding types
        /// and narrows it to int. Convert.ToInt32 throws OverflowException for values above
        /// int.MaxValue. Any other binding gets the fixed fallback.
        /// </summary>
        private int GetMaxReceivedMessageSize(Binding wcfBinding)
        {
            if (wcfBinding is BasicHttpBinding)
            {
                return Convert.ToInt32(((BasicHttpBinding)wcfBinding).MaxReceivedMessageSize);
            }
            else
            if (wcfBinding is WebHttpBinding)
            {
                return Convert.ToInt32(((WebHttpBinding)wcfBinding).MaxReceivedMessageSize);
            }
            else
            if (wcfBinding is BasicHttpRelayBinding)
            {
                return Convert.ToInt32(((BasicHttpRelayBinding)wcfBinding).MaxReceivedMessageSize);
            }
            else
            if (wcfBinding is WebHttpRelayBinding)
            {
                return Convert.ToInt32(((WebHttpRelayBinding)wcfBinding).MaxReceivedMessageSize);
            }
            else //Tcp
            {
                return 65536;
            }
        }

        /// <summary>
        /// Returns a BasicHttpRelayBinding for SOAP services and a WebHttpRelayBinding for REST,
        /// both with transport (https) security. Both have 30-minute timeouts and every buffer,
        /// message and reader quota raised to int.MaxValue. With
        /// RelayClientAuthenticationType.None, callers need no Service Bus token to reach the
        /// relay, which leaves authentication to the service's own credentials and authentication
        /// manager.
        /// </summary>
        public Binding CreateSecureBinding()
        {
            Binding result;
            if (!WcfServiceInstance.IsRestService)
            {
                BasicHttpRelayBinding b = new BasicHttpRelayBinding(EndToEndBasicHttpSecurityMode.Transport, RelayClientAuthenticationType.None);
                b.ReceiveTimeout = TimeSpan.FromMinutes(30.0);
                b.SendTimeout = TimeSpan.FromMinutes(30.0);
                b.OpenTimeout = TimeSpan.FromMinutes(30.0);
                b.CloseTimeout = TimeSpan.FromMinutes(30.0);
                b.MaxBufferSize = int.MaxValue;
                b.MaxReceivedMessageSize = int.MaxValue;
                // A fresh quotas object replaces the defaults before each limit is raised.
                b.ReaderQuotas = new XmlDictionaryReaderQuotas();
                b.ReaderQuotas.MaxArrayLength = int.MaxValue;
                b.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                b.ReaderQuotas.MaxDepth = int.MaxValue;
                b.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                b.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                b.Security.Mode = EndToEndBasicHttpSecurityMode.Transport;
                result = b;
            }
            else
            {
                WebHttpRelayBinding b = new WebHttpRelayBinding(EndToEndWebHttpSecurityMode.Transport, RelayClientAuthenticationType.None);
                result = b;
                b.ReceiveTimeout = TimeSpan.FromMinutes(30.0);
                b.SendTimeout = TimeSpan.FromMinutes(30.0);
                b.OpenTimeout = TimeSpan.FromMinutes(30.0);
                b.CloseTimeout = TimeSpan.FromMinutes(30.0);


                b.MaxBufferSize = int.MaxValue;
                b.MaxBufferPoolSize = int.MaxValue;
                b.MaxReceivedMessageSize = int.MaxValue;
                b.ReaderQuotas = new XmlDictionaryReaderQuotas();
                b.ReaderQuotas.MaxArrayLength = int.MaxValue;
                b.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                b.ReaderQuotas.MaxDepth = int.MaxValue;
                b.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                b.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                // Buffered transfer reads each message fully into memory, bounded by
                // MaxBufferSize.
                b.TransferMode = TransferMode.Buffered;

                b.WriteEncoding = Encoding.UTF8;
            }
            return result;
        }

        /// <summary>
        /// Only logs the fault; the host is not reopened here. The null-conditional access keeps
        /// the log call from throwing when the service record or its organization is missing.
        /// </summary>
        private void MobiWcfServiceHost_Faulted(object sender, EventArgs e)
        {
            Logger.Error("Cloud Wcf ServiceHost faulted. Service: " + WcfServiceInstance?.Name + " (" + WcfServiceInstance?.Organization?.Name + ")");
        }
        

        /// <summary>
        /// Returns the base description unchanged. ServiceHost calls this during base construction,
        /// before SecurityManager and WcfServiceInstance are assigned, so code added here cannot
        /// use them.
        /// </summary>
        protected override ServiceDescription CreateDescription(out IDictionary<string, ContractDescription> implementedContracts)
        {
            ServiceDescription description = base.CreateDescription(out implementedContracts);

            return description;
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close runs only on the Dispose path. The finalizer passes false and does nothing,
        /// because other managed objects may already be finalized by then.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }

        ~CloudWcfServiceHost()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }
        
        #endregion

        /// <summary>
        /// Example: 4 gives 4 * 1024 * 1024 = 4194304. Inputs of 2048 or more overflow int.
        /// </summary>
        public static int MegabyteToBytes(int megabytes)
        {
            return megabytes * 1024 * 1024;
        }

        /// <summary>
        /// A contract behavior that installs itself as the dispatch runtime's instance provider, so
        /// WCF asks the gateway for service objects instead of calling a constructor.
        /// </summary>
        public class MobiAdminServiceInstanceProvider : IInstanceProvider, IContractBehavior
        {
            public CloudWcfServiceHost CloudWcfServiceHost { get; set; }

            public MobiAdminServiceInstanceProvider(CloudWcfServiceHost cloudWcfServiceHost)
            {
                CloudWcfServiceHost = cloudWcfServiceHost;
            }

            public object GetInstance(InstanceContext instanceContext, Message message)
            {
                return GetInstance(instanceContext);
            }

            public object GetInstance(InstanceContext instanceContext)
            {
                // Both overloads ignore the context and message, and ask the gateway for a new
                // object for the host's service record each time WCF needs one.
                return GatewayServer.Instance.CreateServiceInstance(CloudWcfServiceHost.WcfServiceInstance);
            }

            public void ReleaseInstance(InstanceContext instanceContext, object instance)
            {
                //We do not release the instance
            }

            public void AddBindingParameters(System.ServiceModel.Description.ContractDescription contractDescription, System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
            { }

            public void ApplyClientBehavior(System.ServiceModel.Description.ContractDescription contractDescription, System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime)
            { }

            public void ApplyDispatchBehavior(System.ServiceModel.Description.ContractDescription contractDescription, System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.DispatchRuntime dispatchRuntime)
            {
                // Runs while the host opens, once for each endpoint that uses the contract.
                dispatchRuntime.InstanceProvider = this;
            }

            public void Validate(System.ServiceModel.Description.ContractDescription contractDescription, System.ServiceModel.Description.ServiceEndpoint endpoint)
            { }
        }
        
        /// <summary>
        /// A service behavior that makes the same replacement across all dispatchers built when the
        /// host opens.
        /// </summary>
        public class MobiAdminServiceBehavior : IServiceBehavior
        {
            public CloudWcfServiceHost CloudWcfServiceHost { get; set; }

            public MobiAdminServiceBehavior(CloudWcfServiceHost cloudWcfServiceHost)
            {
                CloudWcfServiceHost = cloudWcfServiceHost;
            }
            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
            }

            public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
                //Replace the instance provider on all non-system endpoints
                if (serviceHostBase.ChannelDispatchers != null)
                {
                    foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers)
                    {
                        foreach (EndpointDispatcher ed in cd.Endpoints)
                        {
                            // System endpoints, such as metadata exchange, keep their own instance
                            // provider.
                            if (!ed.IsSystemEndpoint)
                            {
                                // Each endpoint gets its own provider object, all bound to the
                                // same host.
                                ed.DispatchRuntime.InstanceProvider = new MobiAdminServiceInstanceProvider(CloudWcfServiceHost);
                            }
                        }
                    }
                }
            }

            public void AddBindingParameters( ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters )
            {

            }
        }





    }
}
