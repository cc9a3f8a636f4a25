/*
 * Declares the WCF contract for a JSON-over-HTTP file endpoint. It has a GET ping, a POST that
 * accepts a FileResponse, and two POST lookups that return one or many FileResponse objects with
 * optional content.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace TELVANEX.Server.Services
{ 
    #region Service Contracts
    [ServiceContract(Namespace = "http://www.gateway-vendor.example/services/gateway")]
    public interface IFileService
    {
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ServicePingResult Ping();
        
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void SendFile(FileResponse fileResponse);

        /// <summary>
        /// Wrapped body style is needed because this operation reads two parameters from the JSON
        /// body, and Bare allows only one.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        FileResponse GetFile(FileRequest fileRequest, bool includeContent);

        /// <summary>
        /// Wrapped as well, because three parameters come from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<FileResponse> GetFiles(string path, string searchPattern, bool includeContent);
    }
    #endregion
}
