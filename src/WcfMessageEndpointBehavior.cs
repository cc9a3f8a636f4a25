/*
 * An endpoint behavior for the service side only. When the host opens, it adds a new
 * WcfMessageInspector to the endpoint's dispatch runtime, so every request and reply on that
 * endpoint passes through it for raw-message logging.
 */
using MobiSolutions.Logging;
using Microsoft.ServiceBus;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace TELVANEX.Server
{
    public class WcfMessageEndpointBehavior : IEndpointBehavior
    {
        #region IEndpointBehavior Members

        public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Applying this behavior to a client endpoint throws, so add it to service endpoints only.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime)
        {
            throw new System.Exception("Behavior not supported on the client");
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher)
        {
            WcfMessageInspector inspactor = new WcfMessageInspector();
                //Add our inspector so we can inspect messages
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(inspactor);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
        #endregion
    }
}
