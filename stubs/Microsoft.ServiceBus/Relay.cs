// Stand-in for the relay client library (not served by any registry). Plain: the relay bindings are
// WCF's own HTTP bindings, and a relay address is an address on this machine
// (RELAY_BASE_ADDRESS, by default http://localhost:9351/), with the namespace as its first segment.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Microsoft.ServiceBus
{
    public enum EndToEndBasicHttpSecurityMode { None, Transport, Message, TransportWithMessageCredential }
    public enum EndToEndWebHttpSecurityMode { None, Transport }
    public enum RelayClientAuthenticationType { RelayAccessToken, None }
    public enum DiscoveryType { Public, Private }

    public static class ServiceBusEnvironment
    {
        public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath)
        {
            var baseAddress = Environment.GetEnvironmentVariable("RELAY_BASE_ADDRESS") ?? "http://localhost:9351/";
            return new Uri(new Uri(baseAddress), serviceNamespace + "/" + servicePath);
        }
    }

    /// <summary>
    /// The relay ends the secure transport; the address on this machine is plain HTTP.
    /// </summary>
    public class BasicHttpRelayBinding : BasicHttpBinding
    {
        public BasicHttpRelayBinding(EndToEndBasicHttpSecurityMode securityMode, RelayClientAuthenticationType relayClientAuthenticationType)
            : base(BasicHttpSecurityMode.None)
        {
            Security = new BasicHttpRelaySecurity { Mode = securityMode };
            RelayClientAuthenticationType = relayClientAuthenticationType;
        }

        public new BasicHttpRelaySecurity Security { get; }
        public RelayClientAuthenticationType RelayClientAuthenticationType { get; }
    }

    public class BasicHttpRelaySecurity
    {
        public EndToEndBasicHttpSecurityMode Mode { get; set; }
    }

    public class WebHttpRelayBinding : WebHttpBinding
    {
        public WebHttpRelayBinding(EndToEndWebHttpSecurityMode securityMode, RelayClientAuthenticationType relayClientAuthenticationType)
            : base(WebHttpSecurityMode.None)
        {
            RelayClientAuthenticationType = relayClientAuthenticationType;
        }

        public RelayClientAuthenticationType RelayClientAuthenticationType { get; }
    }

    public class TokenProvider
    {
        public string KeyName { get; private set; }
        public string SharedAccessKey { get; private set; }

        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string keyName, string sharedAccessKey)
        {
            return new TokenProvider { KeyName = keyName, SharedAccessKey = sharedAccessKey };
        }
    }

    /// <summary>
    /// Carries the listener's relay credentials; with no relay in between there is nothing to present them to.
    /// </summary>
    public class TransportClientEndpointBehavior : IEndpointBehavior
    {
        public TokenProvider TokenProvider { get; set; }
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }

    /// <summary>
    /// Carries how the endpoint is listed in the relay namespace's feed; with no relay there is no feed.
    /// </summary>
    public class ServiceRegistrySettings : IEndpointBehavior
    {
        public ServiceRegistrySettings(DiscoveryType discoveryType) { DiscoveryMode = discoveryType; }
        public DiscoveryType DiscoveryMode { get; set; }
        public string DisplayName { get; set; }
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }
}
