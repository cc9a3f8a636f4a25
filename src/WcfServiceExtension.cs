/*
 * Extension methods that pull request metadata out of WCF contexts: organization, partner, trace,
 * application and device headers, the authenticated CustomPrincipal's fields, the action path and
 * HTTP method, and the client IP address. OperationContext calls read message headers through
 * extensions on the incoming headers. WebOperationContext calls read raw HTTP header strings by
 * name. CreateMobiLogEventInfo and the GetUserContextInfo overloads combine these readers into one
 * log event or user context record. GetCurrentOrganizationId relies on the selected_organization
 * claim that AddSelectedOrganizationId writes onto the same principal.
 */
using MobiSolutions.Logging;
using NLog;
using System;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;

namespace TELVANEX.Server
{
    public static class WcfServiceExtension
    {
        #region Common
        public static string GetAuthorization(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.GetAuthorization();
        }

        public static CustomPrincipal GetPrincipal(this OperationContext operationContext)
        {
            // The principal is stored under the "Principal" key of the authorization context's
            // properties. The as cast gives null when that object is not a CustomPrincipal.
            return operationContext?.ServiceSecurityContext?.AuthorizationContext?.Properties["Principal"] as CustomPrincipal;
        }

        /// <summary>
        /// Resolves the organization a call acts for. An organization party uses its own partyid
        /// claim. Any other party type, including a missing partytype claim, uses
        /// selected_organization. With throwError true, a malformed id throws the format error, and
        /// a missing principal, missing claim or Guid.Empty throws the generic error. With
        /// throwError false, each of these cases returns Guid.Empty.
        /// </summary>
        public static Guid GetCurrentOrganizationId(this OperationContext operationContext, bool throwError = true)
        {
            Guid organizationId = Guid.Empty;

            CustomPrincipal principal = operationContext != null ? operationContext.GetPrincipal() : null;
            if (principal?.ClaimsIdentity != null)
            {
                var partyType = principal.ClaimsIdentity.Claims.Where(c => c.Type == "partytype")?.FirstOrDefault()?.Value;
                string id;

                if (partyType == "organization")
                {
                    id = principal.ClaimsIdentity.Claims.Where(c => c.Type == "partyid")?.FirstOrDefault()?.Value;
                }
                else
                {
                    id = principal.ClaimsIdentity.Claims.Where(c => c.Type == "selected_organization")?.FirstOrDefault()?.Value;
                }

                if (!string.IsNullOrEmpty(id))
                {
                    // A failed TryParse also sets organizationId to Guid.Empty, so with throwError
                    // false the caller gets Guid.Empty.
                    if (!Guid.TryParse(id, out organizationId))
                    {
                        if (throwError)
                            throw new InvalidCredentialException("Invalid organization id format");
                    }
                }
            }

            if (organizationId == Guid.Empty && throwError)
            {
                throw new InvalidCredentialException("Invalid organization id");
            }
            return organizationId;
        }

        /// <summary>
        /// Appends a selected_organization claim so GetCurrentOrganizationId can find it for
        /// non-organization parties. Without a principal nothing is added, and the id is returned
        /// either way. Claims are appended and the lookup takes the first match, so after a second
        /// call with another id the first id is still read back.
        /// </summary>
        public static Guid AddSelectedOrganizationId(this OperationContext operationContext, Guid organizationId)
        {
            CustomPrincipal principal = operationContext != null ? operationContext.GetPrincipal() : null;
            if (principal?.ClaimsIdentity != null)
            {
                principal.ClaimsIdentity.AddClaim(new System.Security.Claims.Claim("selected_organization", organizationId.ToString()));
            }
            return organizationId;
        }

        /// <summary>
        /// The Guid comes from an extension on the incoming message headers.
        /// GetOrganizationId_HeaderValue formats it back to text, so the result is the Guid's
        /// standard form rather than the header's original spelling.
        /// </summary>
        public static Guid? GetOrganizationId(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.GetOrganizationId();
        }

        public static string GetOrganizationId_HeaderValue(this OperationContext operationContext)
        {
            return operationContext?.GetOrganizationId()?.ToString();
        }

        public static Guid? GetPartnerId(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.GetPartnerId();
        }

        public static string GetPartnerId_HeaderValue(this OperationContext operationContext)
        {
            return operationContext?.GetPartnerId()?.ToString();
        }

        public static string GetTraceCorrelationId(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.GetTraceCorrelationId();
        }

        public static string GetTraceSourceApplication(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.GetTraceSourceApplication();
        }

        public static string GetApplication(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.GetApplication();
        }

        public static string GetDeviceId(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.GetDeviceId();
        }
        #endregion

        #region WebOperationContext

        /// <summary>
        /// The raw header string is returned without parsing. Unlike the OperationContext version,
        /// a differently formatted or invalid OrganizationId comes back exactly as sent, and a
        /// missing header gives null.
        /// </summary>
        public static string GetOrganizationId_HeaderValue(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.Headers?.Get("OrganizationId");
        }
        public static string GetTraceCorrelationId(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.Headers?.Get("TraceCorrelationId");
        }

        public static string GetTraceSourceApplication(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.Headers?.Get("TraceSourceApplication");
        }

        public static string GetApplication(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.Headers?.Get("Application");
        }

        public static string GetDeviceId(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.Headers?.Get("DeviceId");
        }
        #endregion

        #region Action
        /// <summary>
        /// Uses the path of the message's To address: with path /svc/items and query ?id=5 this
        /// gives /svc/items. When the message has no To address, it falls back to the current
        /// operation context.
        /// </summary>
        public static string GetActionPath(this Message message)
        {
            return message.Headers?.To?.AbsolutePath ?? OperationContext.Current?.GetActionPath();
        }

        /// <summary>
        /// Prefers a non-empty Action header. Otherwise it uses the To address's path and query
        /// (/svc/items?id=5 in the example above), and last the current operation context.
        /// </summary>
        public static string GetAction(this Message message)
        {
            return (!string.IsNullOrEmpty(message.Headers?.Action))
                ? message.Headers.Action
                : (message.Headers?.To?.PathAndQuery ?? OperationContext.Current?.GetAction());
        }

        public static string GetActionPath(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.To?.AbsolutePath;
        }

        public static string GetAction(this OperationContext operationContext)
        {
            return operationContext?.IncomingMessageHeaders?.To?.PathAndQuery;
        }

        public static string GetActionPath(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.UriTemplateMatch?.RequestUri?.AbsolutePath;
        }

        public static string GetAction(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.UriTemplateMatch?.RequestUri?.PathAndQuery;
        }

        public static string GetHttpMethod(this WebOperationContext operationContext)
        {
            return operationContext?.IncomingRequest?.Method;
        }
        #endregion

        #region Principal
        /// <summary>
        /// Guid.Empty becomes an empty string. A missing context or principal gives null, because
        /// null compared with Guid.Empty is false and the second branch then yields null. The
        /// principal is looked up twice.
        /// </summary>
        public static string GetOrganizationId_Principal(this OperationContext operationContext)
        {
            return (operationContext?.GetPrincipal()?.OrganizationId == Guid.Empty) ? "" : operationContext?.GetPrincipal()?.OrganizationId?.ToString();
        }

        public static string GetOrganizationName_Principal(this OperationContext operationContext)
        {
            return operationContext?.GetPrincipal()?.OrganizationName;
        }

        public static string GetUserType_Principal(this OperationContext operationContext)
        {
            return operationContext?.GetPrincipal()?.UserType;
        }
        /// <summary>
        /// UserId, and PartnerId below, follow the same rule: Guid.Empty maps to an empty string
        /// and a missing principal maps to null.
        /// </summary>
        public static string GetUserId_Principal(this OperationContext operationContext)
        {
            return (operationContext?.GetPrincipal()?.UserId == Guid.Empty) ? "" : operationContext?.GetPrincipal()?.UserId.ToString();
        }

        public static string GetUserName_Principal(this OperationContext operationContext)
        {
            return operationContext?.GetPrincipal()?.UserName;
        }

        public static string GetUserUserName_Principal(this OperationContext operationContext)
        {
            return operationContext?.GetPrincipal()?.UserUserName;
        }

        public static string GetPartyType_Principal(this OperationContext operationContext)
        {
            return operationContext?.GetPrincipal()?.PartyType;
        }

        public static string GetPartnerName_Principal(this OperationContext operationContext)
        {
            return operationContext?.GetPrincipal()?.PartnerName;
        }
        public static string GetPartnerId_Principal(this OperationContext operationContext)
        {
            return (operationContext?.GetPrincipal()?.PartnerId == Guid.Empty) ? "" : operationContext?.GetPrincipal()?.PartnerId.ToString();
        }

        public static string GetCertificateName_Principal(this OperationContext operationContext)
        {
            return operationContext?.GetPrincipal()?.CertificateName;
        }
        #endregion

        #region IPAddress
        /// <summary>
        /// Needs a remote endpoint property on the incoming message; without it null is returned
        /// even if a forwarding header exists. For HTTP requests an X-Forwarded-For header takes
        /// precedence over the socket address. Its value is returned whole, so behind several
        /// proxies it can hold a comma-separated list.
        /// </summary>
        public static string GetClientIPAddress(this OperationContext operationContext)
        {
            string clientAddress = null;
            MessageProperties properties = operationContext?.IncomingMessageProperties;
            if (properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                RemoteEndpointMessageProperty endpointProperty = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                if (properties?.ContainsKey(HttpRequestMessageProperty.Name) ?? false)
                {
                    // this is a web hosted request.
                    HttpRequestMessageProperty httpProperties = properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;

                    if (httpProperties != null && httpProperties.Headers["X-Forwarded-For"] != null)
                        clientAddress = httpProperties.Headers["X-Forwarded-For"];
                }

                // Covers non-HTTP requests and HTTP requests without the forwarding header by
                // using the remote endpoint's address.
                if (string.IsNullOrEmpty(clientAddress))
                {
                    clientAddress = endpointProperty?.Address;
                }
            }
            return clientAddress;
        }
        #endregion

        #region LogEventInfo
        /// <summary>
        /// Trace ids, application, device id and HTTP method come from webOperationContext first
        /// and OperationContext second, so a caller passing both gets the web header values.
        /// Principal, certificate and IP fields come only from OperationContext. A given
        /// actionMethod overrides the HTTP method.
        /// </summary>
        public static MobiLogEventInfo CreateMobiLogEventInfo(this OperationContext operationContext, LogLevel level, string message, string activityId, string action, string actionType, string actionPath, string actionMethod = null, string statusCode = null, string entityKey = null, string logicKey = null, Exception ex = null, StringBuilder content = null, string contentType = null, string contentName = null, WebOperationContext webOperationContext = null)
        {
            string traceCorrelationId = webOperationContext?.GetTraceCorrelationId() ?? operationContext?.GetTraceCorrelationId();
            string traceSourceApplication = webOperationContext?.GetTraceSourceApplication() ?? operationContext?.GetTraceSourceApplication();
            // The base event is built by the GatewayServer instance, which also supplies
            // MachineName. The assignments that follow add the caller-context fields to it.
            MobiLogEventInfo result = GatewayServer.Instance.CreateMobiLogEventInfo(level, message, "", activityId, traceCorrelationId,
                                                traceSourceApplication, action, actionType,
                                                actionMethod ?? webOperationContext?.GetHttpMethod(), actionPath, statusCode, entityKey, logicKey, ex,
                                                content, contentType, contentName, null, null);
            result.Environtment = "";
            result.MachineName = GatewayServer.Instance.MachineName;
            // Falls back from the web header to the message header, then to the trace source
            // application resolved above.
            result.ApplicationName = webOperationContext?.GetApplication() ?? operationContext?.GetApplication() ?? traceSourceApplication;
            result.Certificate = operationContext?.GetCertificateName_Principal();
            result.OrganizationId = operationContext?.GetOrganizationId_Principal();
            result.OrganizationName = operationContext?.GetOrganizationName_Principal();
            result.PartnerId = operationContext?.GetPartnerId_Principal();
            result.PartnerName = operationContext?.GetPartnerName_Principal();
            result.PartyType = operationContext?.GetPartyType_Principal();
            result.UserId = operationContext?.GetUserId_Principal();
            // UserUserName is preferred and UserName is used only when it is null; an empty
            // UserUserName is kept.
            result.UserName = operationContext?.GetUserUserName_Principal() ?? operationContext?.GetUserName_Principal();
            result.UserType = operationContext?.GetUserType_Principal();
            result.IPAddress = operationContext?.GetClientIPAddress();
            result.DeviceId = webOperationContext?.GetDeviceId() ?? operationContext?.GetDeviceId();

            return result;
        }
        #endregion

        #region UserContextInfo
        /// <summary>
        /// Fills every field except UserType from this context's headers, principal and client
        /// address. None of these overloads sets UserType, so it stays null.
        /// </summary>
        public static UserContextInfo GetUserContextInfo(this OperationContext operationContext)
        {
            var result = new UserContextInfo
            {
                Application = operationContext?.GetApplication(),
                CorrelationApp = operationContext?.GetTraceSourceApplication(),
                CorrelationId = operationContext?.GetTraceCorrelationId(),
                UserId = operationContext?.GetUserId_Principal(),
                Username = operationContext?.GetUserUserName_Principal() ?? operationContext?.GetUserName_Principal(),
                PartyType = operationContext?.GetPartyType_Principal(),
                IPAddress = operationContext?.GetClientIPAddress()?.ToString(),
                OrganizationId = operationContext?.GetOrganizationId_Principal(),
                OrganizationName = operationContext?.GetOrganizationName_Principal(),
                DeviceId = operationContext?.GetDeviceId()
            };
            return result;
        }

        /// <summary>
        /// Header-only variant. User, organization, party and IP fields stay null because no
        /// principal is given.
        /// </summary>
        public static UserContextInfo GetUserContextInfo(this WebOperationContext operationContext)
        {
            var result = new UserContextInfo
            {
                Application = operationContext?.GetApplication(),
                CorrelationApp = operationContext?.GetTraceSourceApplication(),
                CorrelationId = operationContext?.GetTraceCorrelationId(),
                DeviceId = operationContext?.GetDeviceId()
            };
            return result;
        }

        /// <summary>
        /// Unlike GetUserId_Principal, a Guid.Empty UserId is written as its text form rather than
        /// an empty string. Username uses UserName only, and IPAddress is not filled.
        /// </summary>
        public static UserContextInfo GetUserContextInfo(this WebOperationContext operationContext, CustomPrincipal principal)
        {
            var result = new UserContextInfo
            {
                Application = operationContext?.GetApplication(),
                CorrelationApp = operationContext?.GetTraceSourceApplication(),
                CorrelationId = operationContext?.GetTraceCorrelationId(),
                UserId = principal?.UserId.ToString(),
                Username = principal?.UserName,
                PartyType = principal?.PartyType,
                OrganizationId = principal?.OrganizationId?.ToString(),
                OrganizationName = principal?.OrganizationName,
                DeviceId = operationContext?.GetDeviceId()
            };
            return result;
        }

        /// <summary>
        /// Variant with no header or IP fields; a null principal yields a record whose fields are
        /// all null.
        /// </summary>
        public static UserContextInfo GetUserContextInfo(this CustomPrincipal principal)
        {
            var result = new UserContextInfo
            {
                UserId = principal?.UserId.ToString(),
                Username = principal?.UserName,
                PartyType = principal?.PartyType,
                OrganizationId = principal?.OrganizationId?.ToString(),
                OrganizationName = principal?.OrganizationName
            };
            return result;
        }
        #endregion
    }

    /// <summary>
    /// Flat record of the caller's identity and trace context. Any field an overload has no source
    /// for stays null.
    /// </summary>
    public class UserContextInfo
    {
        public string UserId { get; set; }
        public string Username { get; set; }
        public int? UserType { get; set; }
        public string Application { get; set; }
        public string CorrelationId { get; set; }
        public string CorrelationApp { get; set; }
        public string PartyType { get; set; }
        public string IPAddress { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string DeviceId { get; set; }
    }

}
