/*
 * Names the HTTP headers that carry tenant, tracing, application and device identity, plus a WCF
 * service namespace.
 */
using System.Web;

namespace TELVANEX.Server
{
    public static class StandardHeaderNames
    {
        public const string OrganizationId = "OrganizationId";
        public const string PartnerId = "PartnerId";
        public const string TraceCorrelationId = "TraceCorrelationId";
        public const string TraceSourceApplication = "TraceSourceApplication";
        public const string Application = "Application";
        public const string DeviceId = "DeviceId";
        /// <summary>
        /// Unlike the rest, this holds a namespace URI rather than a header name.
        /// </summary>
        public const string WCFSERVICE_NAMESPACE = "http://cloud.gateway-vendor.example/mobimanagement";
        public const string Authorization = nameof(Authorization);
    }


}
