/*
 * Authenticates each incoming service message by pulling a bearer JWT from the message or HTTP
 * headers, validating it, and copying its claims onto a CustomPrincipal stored under the
 * "Principal" key of the authorization context properties. Authenticate drives the flow: it calls
 * AuthorizeFromJwtToken, which calls ValidateToken, which plugs CustomLifetimeValidator into the
 * validation parameters. Organization-party tokens pass only when their party id matches this
 * manager's organization or its parent, while master-party tokens pass with no organization check.
 * Any failure or mismatch is logged with the token length only and ends in a 403 fault.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IdentityModel.Policy;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using MobiSolutions.Logging;
using NLog;
using System.Security.Principal;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json.Linq;
using MobiSolutions.Cloud.Api.MobiManagement;
using System.Security.Claims;
using Logger = MobiSolutions.Logging.Logger;
using LogLevel = NLog.LogLevel;

namespace TELVANEX.Server
{
    /// <summary>
    /// Each instance is bound to the organization and optional parent given at construction, and
    /// organization tokens are compared against those two ids.
    /// </summary>
    public class CustomAuthenticationManager : ServiceAuthenticationManager
    {
        /// <summary>
        /// Every accepted token must carry this issuer. The field is public, static and writable,
        /// so a change affects validation in all instances.
        /// </summary>
        public static string TokenIssuer = "brirerio";
        /// <summary>
        /// Passed as ValidAudiences, so a token passes the audience check when its audience matches
        /// any entry here.
        /// </summary>
        public static List<string> Valid_TokenAudiences = new List<string>() { "valnelio", "EVTETRO WEB", "EVTETRO WEB TEST", "EVTETRO WEB BBDEV", "VALNELIO WEB", "VALNELIO WEB TEST", "VALNELIO WEB BBDEV", "VALNELIO CLOUD WEB", "VALNELIO CLOUD WEB TEST", "VALNELIO CLOUD WEB BBDEV", "VALNELIO CLOUD ANGULAR", "VALNELIO CLOUD ANGULAR TEST", "VALNELIO CLOUD ANGULAR BBDEV", "EVTETRO DEVICES", "brirerio", "brirerio/resources" };

        public OrganizationInfo ParentOrganization { get; private set; }
        public OrganizationInfo Organization { get; private set; }
        
        public CustomAuthenticationManager(OrganizationInfo organization, OrganizationInfo parentOrganization)
        {
            Organization = organization;
            ParentOrganization = parentOrganization;
        }

        public static readonly string[] OrganizationRoles = new string[] { "ORGUSER", "ORGADMIN" };
        public static readonly string[] MasterValidRoles = new string[] { "MASTER", "MASTERADMIN" };
        /// <summary>
        /// Returns the base result only when allowOperation ends true. A missing token, an invalid
        /// token, a wrong organization and an unknown party type all end in the same Forbidden
        /// fault.
        /// </summary>
        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
        {
            bool allowOperation = false;
            // The empty principal is published before any token is read, and the same object is
            // filled in place by AuthorizeFromJwtToken.
            var principalIdentity = new ClaimsIdentity();
            var principal = new CustomPrincipal(principalIdentity);

            // When the properties dictionary is absent, the principal is not published there at
            // all.
            if (OperationContext.Current.ServiceSecurityContext?.AuthorizationContext?.Properties != null)
            {
                if (OperationContext.Current.ServiceSecurityContext.AuthorizationContext.Properties.ContainsKey("Principal"))
                {
                    OperationContext.Current.ServiceSecurityContext.AuthorizationContext.Properties["Principal"] = principal;
                }
                else OperationContext.Current.ServiceSecurityContext.AuthorizationContext.Properties.Add("Principal", principal);
            }

            // Authorization from token
            string bearerToken = null;

            // Lookup order is the "Token" message header, then the "Authorization" message header
            // in the same namespace, then the HTTP Authorization header, then the HTTP Token
            // header. A later source is only tried while the value is still null or empty.
            var i = message.Headers.FindHeader("Token", "http://cloud.example/management");
            if (i >= 0)
            {
                bearerToken = message.Headers.GetHeader<string>(i);
            }
            else
            {
                i = message.Headers.FindHeader("Authorization", "http://cloud.example/management");
                if (i >= 0)
                {
                    bearerToken = message.Headers.GetHeader<string>(i);
                }
            }

            if (string.IsNullOrEmpty(bearerToken))
            {
                // WebOperationContext.Current is null outside HTTP hosting, and the
                // null-conditional chain then yields null instead of throwing.
                bearerToken = WebOperationContext.Current?.IncomingRequest?.Headers["Authorization"];
                if (string.IsNullOrEmpty(bearerToken))
                {
                    bearerToken = WebOperationContext.Current?.IncomingRequest?.Headers["Token"];
                }
            }

            if (!string.IsNullOrEmpty(bearerToken))
            {
                // The prefix match is exact and case-sensitive: "Bearer abc" becomes "abc", but
                // "bearer abc" is passed on unchanged and fails validation.
                if (bearerToken.StartsWith("Bearer "))
                {
                    bearerToken = bearerToken.Substring("Bearer ".Length);
                }
                try
                {
                    // Throws on any invalid token. The catch below swallows it, leaving
                    // allowOperation false so the denial branch runs.
                    AuthorizeFromJwtToken(bearerToken, principal);

                    if (principal.PartyType == "organization")
                    {
                        // OrganizationId is only set when partytype is "organization" and partyid
                        // parses as a Guid. Example: a partyid equal to
                        // Organization.OrganizationId or to the parent's id is allowed, while
                        // Guid.Empty or a missing partyid is denied.
                        if (principal.OrganizationId != null &&
                            (principal.OrganizationId != Guid.Empty) &&                    
                            (principal.OrganizationId == Organization.OrganizationId ||
                            (ParentOrganization?.OrganizationId != null && principal.OrganizationId == ParentOrganization.OrganizationId)))
                            
                        {
                            allowOperation = true;
                        }
                    }
                    else if (principal.PartyType == "master")
                    {
                        // Master-party tokens are allowed for any organization. The organization
                        // they act on comes from the request headers read in
                        // AuthorizeFromJwtToken.
                        allowOperation = true;
                    }

                    if (OperationContext.Current.ServiceSecurityContext?.AuthorizationContext?.Properties != null)
                    {
                        // Indexer assignment adds the entry if it is missing and replaces it
                        // otherwise.
                        OperationContext.Current.ServiceSecurityContext.AuthorizationContext.Properties["Principal"] = principal;
                    }
                }
                catch (Exception exception)
                {
                    // The exception is logged, not rethrown, so the caller sees the generic 403
                    // below rather than the validation error.
                    Logger.Log(GatewayServer.Instance.CreateMobiLogEventInfo(LogLevel.Error, exception.Message, null, null, null, null, "Authenticate", "Authenticate", "Authenticate", "Authenticate", null, null, null, exception, TokenForLog(bearerToken), null, null, null, null));
                    Logger.Flush();
                }
            }

            // Also reached when no token was found, or when the party type is neither
            // "organization" nor "master", for example "partner".
            if (!allowOperation)
            {
                Logger.Log(GatewayServer.Instance.CreateMobiLogEventInfo(LogLevel.Error, "Access denied", null, null, null, null, "Authenticate", "Authenticate", "Authenticate", "Authenticate", null, null, null, null, TokenForLog(bearerToken), null, null, null, null));
                throw new WebFaultException(HttpStatusCode.Forbidden);
            }

            return base.Authenticate(authPolicy, listenUri, ref message);
        }

        /// <summary>
        /// Only the length is ever logged, never the contents. A 300-character token gives "[token
        /// redacted, length 300]", and null or empty gives an empty builder.
        /// </summary>
        private static StringBuilder TokenForLog(string token)
        {
            return new StringBuilder(string.IsNullOrEmpty(token) ? "" : "[token redacted, length " + token.Length + "]");
        }

        /// <summary>
        /// Each recognised payload key is added both as a Claim on ClaimsIdentity and to a typed
        /// principal property. Any exception inside, including ValidateToken's
        /// InvalidCredentialException, is logged and rethrown as a
        /// SecurityTokenValidationException.
        /// </summary>
        private void AuthorizeFromJwtToken(string bearerToken, CustomPrincipal principal)
        {
            try
            {
                var token = ValidateToken(bearerToken);

                // A validated token that is not a JwtSecurityToken gives null here. The principal
                // then stays empty and Authenticate denies it, because PartyType stays null.
                if (token?.Payload != null)
                {
                    var sub = token.Payload.ContainsKey("sub") ? token.Payload["sub"] as string : null;
                    Guid uid;
                    // A missing sub reaches TryParse as null and fails, so every accepted token
                    // must have a Guid subject.
                    if (!Guid.TryParse(sub, out uid)) { throw new SecurityTokenValidationException("Not authorized. Invalid user token (userid)"); }
                    principal.ClaimsIdentity.AddClaim(new Claim("sub", sub));
                    principal.UserId = uid;

                    // partytype must be read before partyid and partyname, since both of those
                    // branch on PartyType.
                    if (token.Payload.ContainsKey("partytype"))
                    {
                        // A non-string value makes this cast throw, and the catch below turns that
                        // into an invalid-token error. The same holds for the other string casts.
                        var value = (string)token.Payload["partytype"];
                        principal.ClaimsIdentity.AddClaim(new Claim("partytype", value));
                        principal.PartyType = value;
                    }
                    if (token.Payload.ContainsKey("partyid"))
                    {
                        var value = (string)token.Payload["partyid"];
                        principal.ClaimsIdentity.AddClaim(new Claim("partyid", value));
                        Guid pid;
                        // A partyid that is not a Guid is still recorded as a claim but sets no
                        // id. Party types other than organization and partner also set no id.
                        if (Guid.TryParse(value, out pid))
                        {
                            if (principal.PartyType == "organization") principal.OrganizationId = pid;
                            else if (principal.PartyType == "partner") principal.PartnerId = pid;
                        }
                    }
                    if (token.Payload.ContainsKey("email"))
                    {
                        var value = (string)token.Payload["email"];
                        principal.ClaimsIdentity.AddClaim(new Claim("email", value));
                        principal.Email = value;
                    }
                    if (token.Payload.ContainsKey("partyname"))
                    {
                        var value = (string)token.Payload["partyname"];
                        principal.ClaimsIdentity.AddClaim(new Claim("partyname", value));
                        if (principal.PartyType == "organization") principal.OrganizationName = value;
                        else if (principal.PartyType == "partner") principal.PartnerName = value;
                    }

                    // Identifica quien es el usuario en determinados casos, por ejemplo cuando el usuario es de tipo maestro
                    if (token.Payload.ContainsKey("name"))
                    {
                        var value = (string)token.Payload["name"];
                        principal.ClaimsIdentity.AddClaim(new Claim("name", value));
                        principal.UserName = value;
                    }
                    if (token.Payload.ContainsKey("username"))
                    {
                        var value = (string)token.Payload["username"];
                        principal.ClaimsIdentity.AddClaim(new Claim("username", value));
                        principal.UserUserName = value;
                    }

                    if (token.Payload.ContainsKey("role"))
                    {
                        // The role value may be a JSON array or a single string. Each role becomes
                        // both a Roles entry and a "role" claim, and any other shape adds no
                        // roles.
                        if (token.Payload["role"] is IEnumerable<JToken>)
                        {
                            foreach (var role in (IEnumerable<JToken>)token.Payload["role"])
                            {
                                principal.Roles.Add(role.Value<string>());
                                principal.ClaimsIdentity.AddClaim(new Claim("role", role.Value<string>()));
                            }
                        }
                        else if (token.Payload["role"] is string)
                        {
                            principal.Roles.Add((string)token.Payload["role"]);
                            principal.ClaimsIdentity.AddClaim(new Claim("role", (string)token.Payload["role"]));
                        }
                    }

                    // Si el usuario es de tipo Master, y se le indica el OrganizationId por la operacion REST, la propiedad del cliente, como el token del usuario maestro no identifica organizacion
                    // porque no es de organizacion, en el caso en que se ejecute una funcion, que por la JWT, tenga que usar el organizationId, como el token es de usuario
                    // es maestro, y no tiene organizationId, la unica forma de saber sobre que organizacion trabaja, es por esa cabecera.
                    if (principal.IsInRole("MASTER") || principal.IsInRole("MASTERADMIN"))
                    {
                        // The HTTP header is tried first, then the operation context. Guid.Empty
                        // is treated the same as absent, so only a real id becomes the selected
                        // organization.
                        var organizationIdFromRequest = WebOperationContext.Current?.IncomingRequest?.Headers?.GetOrganizationId();
                        if (organizationIdFromRequest==null || organizationIdFromRequest == Guid.Empty)
                        {
                            organizationIdFromRequest = OperationContext.Current.GetOrganizationId();

                        }
                        if (organizationIdFromRequest != null && organizationIdFromRequest != Guid.Empty)
                        {
                            principal.SelectedOrganizationId = organizationIdFromRequest;
                            principal.ClaimsIdentity.AddClaim(new Claim("selected_organization", organizationIdFromRequest.ToString()));
                        }

                        var partnerIdFromRequest = WebOperationContext.Current?.IncomingRequest?.Headers?.GetPartnerId();
                        if (partnerIdFromRequest == null || partnerIdFromRequest == Guid.Empty)
                        {
                            // Unlike the organization lookup, the fallback here reads the incoming
                            // message headers directly.
                            partnerIdFromRequest = OperationContext.Current.IncomingMessageHeaders.GetPartnerId();

                        }
                        if (partnerIdFromRequest != null && partnerIdFromRequest != Guid.Empty)
                        {
                            principal.SelectedPartnerId = partnerIdFromRequest;
                            principal.ClaimsIdentity.AddClaim(new Claim("selected_partner", partnerIdFromRequest.ToString()));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // When the HTTP context gives no client IP, the action name for the log is taken
                // from the request message instead of the fixed "Authenticate".
                var userContext = WebOperationContext.Current.GetUserContextInfo(principal);
                string actionName = "Authenticate";
                if (userContext?.IPAddress == null)
                {
                    userContext = new UserContextInfo { Application = OperationContext.Current?.GetApplication(), DeviceId = OperationContext.Current?.GetDeviceId(), CorrelationId = OperationContext.Current?.GetTraceCorrelationId(), CorrelationApp = OperationContext.Current?.GetTraceSourceApplication(), IPAddress = OperationContext.Current?.GetClientIPAddress() };
                    actionName = OperationContext.Current.RequestContext.RequestMessage.GetAction();
                }

                Logger.Log(GatewayServer.Instance.CreateMobiLogEventInfo(LogLevel.Error, exception.Message, null, null, null, null, actionName, actionName, actionName, actionName, null, null, null, exception, TokenForLog(bearerToken), null, null, null, null));

                // The original exception is replaced by a generic message, so its details survive
                // only in the log.
                throw new SecurityTokenValidationException("Not authorized. Invalid token");
            }
        }

        /// <summary>
        /// Checks the signature against the endpoint certificate's key, the issuer, the audience
        /// and the lifetime. Any failure is logged, traced and rethrown as an
        /// InvalidCredentialException that wraps the original exception.
        /// </summary>
        public static JwtSecurityToken ValidateToken(string tokenString)
        {
            JwtSecurityToken token = null;
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var validationParameters = new TokenValidationParameters
                {
                    ValidateLifetime = true,
                    ValidateAudience = true,
                    ValidAudiences = Valid_TokenAudiences,
                    ValidateIssuer = true,
                    ValidIssuer = TokenIssuer,
                    ClockSkew = TimeSpan.Zero,
                    LifetimeValidator = CustomLifetimeValidator,
                };
                // The key is read from the server's endpoint certificate on every call, so a
                // certificate change applies to the next validation.
                validationParameters.IssuerSigningKey = new X509SecurityKey(GatewayServer.Instance.SecurityManager.EndPointCertificate);

                SecurityToken validatedToken;
                tokenHandler.ValidateToken(tokenString, validationParameters, out validatedToken);
                token = validatedToken as JwtSecurityToken;
            }
            catch (Exception ex)
            {
                Logger.Log(GatewayServer.Instance.CreateMobiLogEventInfo(LogLevel.Error, "Error validating token: " + ex.Message, null, null, null, null, "ValidateToken", "Authenticate", "Authenticate", "Authenticate", null, null, null, ex, TokenForLog(tokenString), null, null, null, null));
                Trace.TraceError(ex.ToString());
                throw new InvalidCredentialException(ex.Message, ex);
            }
            return token;
        }

        /// <summary>
        /// Returns true or throws, and never returns false. It checks that notBefore is not after
        /// expires and that expires has not passed. notBefore is not compared with the current
        /// time.
        /// </summary>
        public static bool CustomLifetimeValidator(
            DateTime? notBefore,
            DateTime? expires,
            SecurityToken securityToken,
            TokenValidationParameters validationParameters)
        {
            if (validationParameters.ValidateLifetime)
            {
                // A token with no expiry is rejected only when RequireExpirationTime is set, and
                // is otherwise accepted.
                if (expires == null)
                {
                    if (validationParameters.RequireExpirationTime)
                    {
                        string typeName = (securityToken == null) ? "null" : securityToken.GetType().ToString();
                        throw new InvalidCredentialException(string.Format("IDX10225: Lifetime validation failed. The token is missing an Expiration Time. Tokentype: '{0}'.", typeName));
                    }
                }
                else
                {
                    if (notBefore != null)
                    {
                        if (notBefore.Value > expires.Value)
                        {
                            throw new InvalidCredentialException(string.Format("IDX10224: Lifetime validation failed. The NotBefore: '{0}' is after Expires: '{1}'.", notBefore.Value, expires.Value));
                        }
                    }

                    var utcNow = DateTime.UtcNow;
                    // The skew is subtracted from now before comparing. With the zero skew set in
                    // ValidateToken, a token expiring at 10:00:00 UTC is rejected from any instant
                    // after 10:00:00.
                    if (expires.Value < DateTimeUtil.Add(utcNow, validationParameters.ClockSkew.Negate()))
                    {
                        throw new InvalidCredentialException(string.Format("IDX10223: Lifetime validation failed. The token is expired. ValidTo: '{0}', Current time: '{1}'.", expires.Value, utcNow));
                    }

                }
            }

            return true;
        }

        
    }


}
