/*
 * Declares the WCF contract for the JSON-over-HTTP printing endpoint, which PrintService
 * implements: a GET ping, a GET printer listing, and a POST that submits one print request.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace TELVANEX.Server.Services
{
    #region Service Contracts
    [ServiceContract(Namespace = "http://www.gateway-vendor.example/services/gateway")]
    public interface IPrintService
    {
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ServicePingResult Ping();

        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        PrinterInfoResult GetPrinters();

        /// <summary>
        /// Bare style means the JSON body is the PrintRequest itself, not an object with a property
        /// named after the parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void PrintDocument(PrintRequest printRequest);
    }
    #endregion

  
}
