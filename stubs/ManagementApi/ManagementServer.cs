// Stand-in for the vendor's identity server and management API (hosts this machine lacks): plain HTTP
// on this machine, data from a JSON file, state kept while it runs. It serves what the gateway calls:
// the token endpoint (a client assertion signed with the organization certificate in, a JWT signed
// with the endpoint certificate's key out), the organization, the application definition, events and
// dashboards. Every API call needs a bearer token from its own token endpoint.
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace ManagementApi
{
    public class ManagementServer : IDisposable
    {
        public const string TOKEN_ISSUER = "brirerio";

        private readonly HttpListener listener = new HttpListener();
        private readonly X509Certificate2 endpointCertificate;
        private readonly JObject data;
        private readonly object sync = new object();

        public List<JObject> Events { get; } = new List<JObject>();

        public ManagementServer(string prefix, string dataFile, X509Certificate2 endpointCertificate)
        {
            this.endpointCertificate = endpointCertificate;
            data = JObject.Parse(File.ReadAllText(dataFile));
            if (data["ApplicationDefinitions"] == null) data["ApplicationDefinitions"] = new JArray();
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            object result;
            try
            {
                var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var path = request.Url.AbsolutePath.TrimEnd('/');
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery}");
                if (request.HttpMethod == "POST" && path.EndsWith("/connect/token"))
                {
                    result = IssueToken(HttpUtility.ParseQueryString(body));
                }
                else
                {
                    var organizationId = Authorize(request.Headers["Authorization"]);
                    lock (sync) result = Api(request.HttpMethod, path, request.QueryString, body, organizationId);
                }
            }
            catch (UnauthorizedAccessException ex) { status = 401; result = new { error = ex.Message }; }
            catch (KeyNotFoundException ex) { status = 404; result = new { error = ex.Message }; }
            catch (Exception ex) { status = 400; result = new { error = ex.Message }; }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private IEnumerable<JObject> AllOrganizations()
        {
            foreach (JObject organization in data["Organizations"])
            {
                yield return organization;
                foreach (JObject sub in organization["SubOrganizations"] ?? new JArray()) yield return sub;
            }
        }

        /// <summary>
        /// The client assertion must be signed by the certificate in its x5c header, a certificate
        /// whose CN and OU are an organization's name and id.
        /// </summary>
        private object IssueToken(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["grant_type"] != "certificate") throw new UnauthorizedAccessException("unsupported grant_type");
            var handler = new JwtSecurityTokenHandler();
            var assertion = handler.ReadJwtToken(form["client_assertion"] ?? throw new UnauthorizedAccessException("client_assertion missing"));
            var x5c = (assertion.Header["x5c"] as IEnumerable<object>)?.FirstOrDefault()?.ToString();
            var certificate = new X509Certificate2(Convert.FromBase64String(x5c ?? throw new UnauthorizedAccessException("x5c missing")));
            try
            {
                handler.ValidateToken(form["client_assertion"], new TokenValidationParameters
                {
                    ValidateAudience = false,
                    ValidateIssuer = false,
                    IssuerSigningKey = new X509SecurityKey(certificate)
                }, out _);
            }
            catch (Exception ex) { throw new UnauthorizedAccessException("invalid client assertion: " + ex.Message); }

            var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
            var organizationUnit = Regex.Match(certificate.Subject, @"OU=([0-9a-fA-F-]{36})").Groups[1].Value;
            var organization = AllOrganizations().FirstOrDefault(o => (string)o["Name"] == name && string.Equals((string)o["OrganizationId"], organizationUnit, StringComparison.OrdinalIgnoreCase))
                ?? throw new UnauthorizedAccessException("unknown organization certificate: " + certificate.Subject);

            int lifetimeMinutes = (int?)data["TokenLifetimeMinutes"] ?? 60;
            var now = DateTime.UtcNow;
            var token = new JwtSecurityToken(TOKEN_ISSUER, "brirerio/resources", new[]
            {
                new Claim("jti", Guid.NewGuid().ToString()),
                new Claim("sub", (string)organization["OrganizationId"]),
                new Claim("partytype", "organization"),
                new Claim("partyid", (string)organization["OrganizationId"]),
                new Claim("partyname", name),
                new Claim("name", form["application"] ?? ""),
                new Claim("role", "ORGADMIN")
            }, now, now.AddMinutes(lifetimeMinutes), new X509SigningCredentials(endpointCertificate));
            return new { access_token = handler.WriteToken(token), expires_in = lifetimeMinutes * 60, token_type = "Bearer" };
        }

        private Guid Authorize(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ")) throw new UnauthorizedAccessException("bearer token missing");
            try
            {
                new JwtSecurityTokenHandler().ValidateToken(authorization.Substring(7), new TokenValidationParameters
                {
                    ValidateAudience = false,
                    ValidIssuer = TOKEN_ISSUER,
                    IssuerSigningKey = new X509SecurityKey(endpointCertificate),
                    ClockSkew = TimeSpan.Zero
                }, out var validated);
                return Guid.Parse(((JwtSecurityToken)validated).Claims.First(c => c.Type == "partyid").Value);
            }
            catch (Exception ex) { throw new UnauthorizedAccessException("invalid token: " + ex.Message); }
        }

        private object Api(string method, string path, System.Collections.Specialized.NameValueCollection query, string body, Guid organizationId)
        {
            if (method == "GET" && path.EndsWith("/mobimanagement/OrganizationInfo"))
            {
                var organization = AllOrganizations().First(o => Guid.Parse((string)o["OrganizationId"]) == organizationId);
                return new { value = new[] { organization } };
            }
            if (method == "POST" && path.EndsWith("/repository/ApplicationDefinition/CreateIfNotExists"))
            {
                var requested = JObject.Parse(body);
                var definitions = (JArray)data["ApplicationDefinitions"];
                var definition = definitions.OfType<JObject>().FirstOrDefault(d => (string)d["Name"] == (string)requested["Name"] && (string)d["Environment"] == (string)requested["Environment"]);
                if (definition == null)
                {
                    definition = new JObject { ["Name"] = requested["Name"], ["Environment"] = requested["Environment"], ["TraceLogTable"] = data["TraceLogTable"]?.DeepClone() };
                    definitions.Add(definition);
                }
                return definition;
            }
            if (method == "POST" && path.EndsWith("/ApplicationDetails/PublishEvent"))
            {
                var recorded = new JObject { ["EventName"] = query["eventName"], ["Key"] = query["key"], ["OrganizationId"] = organizationId.ToString(), ["Time"] = DateTime.UtcNow, ["Data"] = string.IsNullOrEmpty(body) ? null : JToken.Parse(body) };
                Events.Add(recorded);
                Console.WriteLine("Event recorded: " + recorded.ToString(Formatting.None));
                return null;
            }
            if (method == "GET" && path.EndsWith("/mobimanagement/Dashboards"))
            {
                return new { value = data["Dashboards"] ?? new JArray() };
            }
            var dashboardMatch = Regex.Match(path, @"/mobimanagement/Dashboards\(([0-9a-fA-F-]{36})\)$");
            if (method == "PUT" && dashboardMatch.Success)
            {
                var dashboard = ((JArray)data["Dashboards"]).OfType<JObject>().FirstOrDefault(d => string.Equals((string)d["Id"], dashboardMatch.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    ?? throw new KeyNotFoundException("dashboard not found");
                dashboard.Merge(JObject.Parse(body), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
                Console.WriteLine("Dashboard saved: " + dashboard.ToString(Formatting.None));
                return null;
            }
            throw new KeyNotFoundException("no such resource: " + method + " " + path);
        }
    }
}
