/*
 * Loads the organization and endpoint certificates, picks the identity, API and hub addresses, and
 * uses the organization certificate to get a bearer token from the identity server. With that
 * token it fetches the main organization, its sub-organizations and their service bus and storage
 * details, then points the logger at that organization and, if a trace table is configured, at
 * Azure table storage. Initialize must run first: GetSecurityToken needs PrivateCertificate and
 * IdentityServerUrl, and the service bus properties stay null until the organization lookup
 * succeeds. PublishEvent and CreateDataServiceClient both build their clients from MobiApiUrl and
 * a token taken from the shared, lock-guarded cache.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using MobiManagement.DataModel;
using MobiSolutions.Cloud.Api.MobiManagement;
using MobiSolutions.Cloud.Api.Repository;
using MobiSolutions.Core;
using MobiSolutions.Logging;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Logger = MobiSolutions.Logging.Logger;

namespace TELVANEX.Server
{
	/// <summary>
	/// Holds the process-wide credentials and backend addresses; other code reaches it through
	/// GatewayServer.Instance.SecurityManager.
	/// </summary>
	public class SecurityManager
    {
        /// <summary>
        /// Lock object that serializes token checks and refreshes, so concurrent callers near
        /// expiry trigger one identity request rather than several.
        /// </summary>
        private object syncSecurityTokenObject = new object();

        public SecurityManager()
        {
        }

        public X509Certificate2 PrivateCertificate { get; set; }
        public X509Certificate2 EndPointCertificate { get; set; }
        public string IdentityServerUrl { get; set; }
        public string MobiApiUrl { get; set; }
        public string MobiSignalRUrl { get; set; }
        /// <summary>
        /// Null until the lookup in Initialize returns at least one organization; the first one
        /// returned is taken as the main one.
        /// </summary>
        public OrganizationInfo MainOrganization { get; private set; }
        public ApplicationDefinition ApplicationDefinition { get; private set; } 

        public string ServicebusName 
        {
            get
            {
                // Returns null, not an exception, when Initialize has not run or the organization
                // or its service bus was not found.
                return MainOrganization?.Servicebus?.Name;
            }
        }

        public string ServicebusIssuer 
        {
            get
            {
                return MainOrganization?.Servicebus?.Issuer;
            }
        }

        public string ServicebusKey 
        {
            get
            {
                return MainOrganization?.Servicebus?.Key;
            }
        }


        /// <summary>
        /// Throws SecurityException if the organization certificate is missing or expired, or if
        /// the endpoint certificate is missing. Failures after the token is obtained are logged and
        /// do not propagate.
        /// </summary>
        public void Initialize()
        {
            // Get organization certificate
            if (!string.IsNullOrEmpty(GatewayServer.Instance.OrganizationName))
            {
                // The validated lookup runs first. If it returns nothing or an expired
                // certificate, an unvalidated lookup replaces it, and the expiry check below still
                // applies to whatever that returns.
                PrivateCertificate = CertificateUtility.GetOrganizationCertificate(GatewayServer.Instance.OrganizationName, validate:true);
                // A certificate whose NotAfter is exactly now counts as expired, both here and in
                // the check further down.
                if (PrivateCertificate == null || PrivateCertificate.NotAfter <= DateTime.Now)
                {
                    PrivateCertificate = CertificateUtility.GetOrganizationCertificate(GatewayServer.Instance.OrganizationName, validate: false);
                }
            }

            // Get Endpoint certificate
            EndPointCertificate = CertificateUtility.GetEndPointCertificate();

            if (PrivateCertificate == null)
            {
                throw new System.Security.SecurityException("Organization Certificate (Private .pfx) is null, Organisation: " + GatewayServer.Instance.OrganizationName);
            }

            if (PrivateCertificate.NotAfter <= DateTime.Now)
            {
                throw new System.Security.SecurityException("Organization Certificate (Private .pfx) is expired. Expired: " + PrivateCertificate.GetExpirationDateString() + ",  Organisation: " + GatewayServer.Instance.OrganizationName);
            }

            if (EndPointCertificate == null)
            {
                throw new System.Security.SecurityException("EndPoint Certificate is null, Organisation: " + GatewayServer.Instance.OrganizationName);
            }

            // Get My Organization Id from private Organization Certificate
            GatewayServer.Instance.OrganizationId = CertificateUtility.GetOrganizationId(PrivateCertificate);

            // These defaults are replaced by the environment branch below, which sets all three
            // addresses again.
            this.IdentityServerUrl = "https://identity.vendor.example/";
            this.MobiApiUrl = "https://api.vendor.example/api/";
            this.MobiSignalRUrl = @"https://api.vendor.example/managementhub";


            if (GatewayServer.Instance.ENVIRONMENT == "TEST" || GatewayServer.Instance.ENVIRONMENT == "DEV")
            {
                this.IdentityServerUrl = "https://identity-test.vendor.example/";
                MobiApiUrl = "https://api-test.vendor.example/api/";
                MobiSignalRUrl = @"https://api-test.vendor.example/managementhub";
            }
            else
            {
                IdentityServerUrl = "https://identity.vendor.example/";
                MobiApiUrl = "https://api.vendor.example/api/";
                MobiSignalRUrl = @"https://api.vendor.example/managementhub";
            }
            // Startup parameters override only the identity and API addresses; the hub address
            // always comes from the environment branch.
            IdentityServerUrl = GatewayServer.Instance.ServerStartupParameter?.IdentityServerUrl ?? IdentityServerUrl;
            MobiApiUrl = GatewayServer.Instance.ServerStartupParameter?.MobiApiUrl ?? MobiApiUrl;

            StringBuilder sb = new StringBuilder();
            sb.Append("IdentityServerUrl: ");
            sb.AppendLine(IdentityServerUrl);

            sb.Append("MobiApiUrl: ");
            sb.AppendLine(MobiApiUrl);

            sb.Append("MobiSignalRUrl: ");
            sb.AppendLine(MobiSignalRUrl);

            Logger.Info("OnPremise Gateway Server urls:\r\n" + sb.ToString());

            // The token is read once, so every call in the async block below uses this one value
            // even if the block runs long.
            string accessToken = GetSecurityToken();
            var restClient = new HttpRestClient(MobiApiUrl, new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Authorization_Bearer", accessToken)
            });

            Sync.Run(async () =>
            {
                Logger.Trace("Looking up Main organization");
                // Main organization
                try
                {
                    var odataResult = await restClient.GetAsync<ODataResult<OrganizationInfo>>("mobimanagement/OrganizationInfo?$expand=StorageAccount,Servicebus,SubOrganizations($expand=StorageAccount,Servicebus)");

                    // MainOrganization is assigned before the service bus check. If that check
                    // throws, the catch only logs, MainOrganization stays set, and the logger
                    // setup below still runs.
                    this.MainOrganization = odataResult?.Value?.FirstOrDefault();
                    if (this.MainOrganization == null)
                    {
                        throw new System.ApplicationException("Organization was not found. Server returned null");
                    }

                    if (string.IsNullOrEmpty(this.MainOrganization.Servicebus?.Name) ||
                        string.IsNullOrEmpty(this.MainOrganization.Servicebus?.Key))
                    {
                        throw new System.ApplicationException("Servicebus does not exist for organization.");
                    }

                    // Write debug log
                    StringBuilder organizationLog = new StringBuilder("Main organization: " + MainOrganization.Name +
                        ", Servicebus: " + (!string.IsNullOrEmpty(this.MainOrganization.Servicebus?.Name) ? this.MainOrganization.Servicebus?.Name : "EMPTY") +
                        ", Storage account: " + (!string.IsNullOrEmpty(this.MainOrganization.StorageAccount?.Name) ? this.MainOrganization.StorageAccount?.Name : "EMPTY"));

                    // The flag only looks at sub-organizations. Once one of them lacks a service
                    // bus name or storage account name, the flag stays false. For example,
                    // sub-organizations A (both present) and B (no storage account) give false,
                    // and the summary is logged as a warning.
                    bool allInformationFound = true;
                    if (this.MainOrganization.SubOrganizations?.Count > 0)
                    {
                        organizationLog.AppendLine("");
                        organizationLog.AppendLine("---------------");

                        foreach (var subOrganization in this.MainOrganization.SubOrganizations)
                        {
                            organizationLog.AppendLine("Sub organization: " + subOrganization.Name +
                                ", Servicebus: " + (!string.IsNullOrEmpty(subOrganization.Servicebus?.Name) ? subOrganization.Servicebus?.Name : "EMPTY") +
                                ", Storage account: " + (!string.IsNullOrEmpty(subOrganization.StorageAccount?.Name) ? subOrganization.StorageAccount?.Name : "EMPTY"));

                            if (allInformationFound)
                            {
                                // The main organization's storage account is not part of this
                                // check, so a main organization with no storage account still logs
                                // at trace level.
                                if (string.IsNullOrEmpty(subOrganization.Servicebus?.Name) || string.IsNullOrEmpty(subOrganization.StorageAccount?.Name))
                                    allInformationFound = false;
                            }
                        }
                    }
                    if (allInformationFound)
                        Logger.Trace(organizationLog.ToString());
                    else
                        Logger.Warn(organizationLog.ToString());
                }
                catch (Exception ex)
                {
                    // Any failure in the lookup is only logged, so Initialize returns normally
                    // with MainOrganization possibly null.
                    Logger.Error(ex.Message, ex);
                }

                // The logger hooks and the application definition lookup are skipped when no
                // organization was found.
                if (this.MainOrganization != null)
                {
                    // Setup NLog parameters based on the default organization
                    Logger.Func_Certificate = (logEvent) =>
                    {
                        return CertificateUtility.CN(this.PrivateCertificate);
                    };

                    Logger.Func_OrganizationId = (logEvent) =>
                    {
                        return this.MainOrganization.OrganizationId.ToString();
                    };

                    Logger.Func_OrganizationName = (logEvent) =>
                    {
                        return this.MainOrganization.Name;
                    };

                    try
                    {
                        // Looking up application definition in backend based on Application name
                        Logger.Trace("Looking up application definition for Application: Mobi OnPremise Gateway Server, Environment: " + GatewayServer.Instance.ServerStartupParameter?.Environment);
                        // The POST sends a name and environment and gets back a definition
                        // expanded with its trace log table and storage account, which drive the
                        // Azure logging setup below.
                        this.ApplicationDefinition = await restClient.PostAsync<ApplicationDefinition, ApplicationDefinition>("repository/ApplicationDefinition/CreateIfNotExists/?$expand=TraceLogTable($expand=StorageAccount)", new ApplicationDefinition()
                        {
                            Name = "Mobi OnPremise Gateway Server",
                            Environment = GatewayServer.Instance.ServerStartupParameter?.Environment
                        });

                        // Update Log with table setup if available
                        if (this.ApplicationDefinition == null)
                        {
                            Logger.Trace("Could find/create application definition to enable Azure logging for Application: Mobi OnPremise Gateway Server, Environment: " + GatewayServer.Instance.ServerStartupParameter?.Environment);
                        }
                        else
                        {
                            // Azure logging is switched on only when the table name, storage
                            // account name and key are all non-empty. Otherwise a trace line
                            // records whichever values were present.
                            if (!string.IsNullOrEmpty(this.ApplicationDefinition?.TraceLogTable?.Name) &&
                                !string.IsNullOrEmpty(this.ApplicationDefinition?.TraceLogTable?.StorageAccount?.Name) &&
                                !string.IsNullOrEmpty(this.ApplicationDefinition?.TraceLogTable?.StorageAccount.Key))
                            {
                                // Sends every level from Trace through Fatal to the named Azure
                                // table target.
                                MobiSolutions.Logging.Logger.ChangeAzureTableStorageTarget("azure-tracelog",
                                    LogLevel.Trace,
                                    LogLevel.Fatal,
                                    this.ApplicationDefinition.TraceLogTable.Name,
                                    this.ApplicationDefinition.TraceLogTable.StorageAccount.Name,
                                    this.ApplicationDefinition.TraceLogTable.StorageAccount.Key);

                                Logger.Trace("Azure logging enabled. StorageAccount:" + this.ApplicationDefinition.TraceLogTable.StorageAccount.Name
                                    + ", Table: " + this.ApplicationDefinition.TraceLogTable.Name);
                            }
                            else
                            {
                                Logger.Trace("Could not enable Azure logging. StorageAccount:" + this.ApplicationDefinition.TraceLogTable?.StorageAccount?.Name
                               + ", Table: " + this.ApplicationDefinition.TraceLogTable?.Name);
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        Logger.Error("Could not enable Azure Log: " + ex1.Message, ex1);
                    }
                }
            });
        }
        /// <summary>
        /// Cached bearer token. It is only replaced inside GetSecurityToken while the lock is held.
        /// </summary>
        public string SecurityToken { get; private set; }
        /// <summary>
        /// Returns the cached token, fetching a new one when none is cached or it expires within 20
        /// minutes. Throws ApplicationException if the identity server gives no access token.
        /// </summary>
        public string GetSecurityToken()
        {
            lock (syncSecurityTokenObject)
            {
                bool refresh = false;
                if (!string.IsNullOrEmpty(SecurityToken))
                {
                    // Read the access token expiration
                    var tokenHandler = new JsonWebTokenHandler();
                    // Only the expiry is read here; the token's signature is not validated. If
                    // ReadToken returns null, refresh stays false and the cached token is returned
                    // unchanged.
                    SecurityToken securityToken = tokenHandler.ReadToken(SecurityToken);

                    // Make a 20 minute buffer on expiration
                    if (securityToken != null && securityToken.ValidTo < DateTime.UtcNow.AddMinutes(20))
                    {
                        refresh = true;
                    }
                }
                else
                {
                    refresh = true;
                }

                if (refresh)
                {
                    // The identity address is read through the GatewayServer singleton rather than
                    // this instance.
                    var tokenClient = new MobiSolutions.Core.TokenClient(GatewayServer.Instance.SecurityManager.IdentityServerUrl, null, null);
                    TokenResponse tokenRespons = null;
                    // The certificate, the client type "certificate", the application name and the
                    // machine name are sent to request the token. The null check below reads
                    // tokenRespons after Sync.Run returns.
                    MobiSolutions.Core.Sync.Run(async () =>
                    {
                        // Get new token
                        tokenRespons = await tokenClient.GetTokenAsync(this.PrivateCertificate, null, null, "certificate", "certificate", "Mobi OnPremise Gateway Server", Environment.MachineName);
                    });

                    // A missing access_token throws, and the previously cached token is left in
                    // place.
                    if (tokenRespons?.access_token == null)
                        throw new ApplicationException("Unable to receive token from identity server: " + GatewayServer.Instance.SecurityManager.IdentityServerUrl);

                    // Set new token
                    this.SecurityToken = tokenRespons.access_token;
                }

                return this.SecurityToken;
            }
        }

        /// <summary>
        /// Never throws from a backend failure: token or POST errors are logged as a warning
        /// together with the serialized payload.
        /// </summary>
        public async Task PublishEvent(string eventName, object data)
        {
            // The payload is serialized to JSON for this log entry and again in the warning below.
            Logger.Info("PublishEvent called. eventName: " + eventName, null, null, null, null, null, null, new StringBuilder(JsonConvert.SerializeObject(data)));
            try
            {
                var accessToken = GetSecurityToken();
                var restClient = new HttpRestClient(MobiApiUrl, new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("Authorization_Bearer", accessToken)
                });

                // The event name and installation name go into the query string as they are, with
                // no encoding applied here.
                await restClient.PostAsync<object, object>($"ApplicationDetails/PublishEvent?eventName={eventName}&key={GatewayServer.Instance.InstallationName}", data);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not publish event, eventName: "+ eventName, ex, null, null, null, null, null, new StringBuilder(JsonConvert.SerializeObject(data)));
            }
        }

        /// <summary>
        /// A client of the management API's data service, carrying the current token.
        /// </summary>
        public MobiManagementDataModel CreateDataServiceClient()
        {
            // The relative path "mobimanagement/" is resolved against MobiApiUrl with standard Uri
            // rules. A base ending in "/api/" gives "/api/mobimanagement/". A base ending in
            // "/api" with no trailing slash drops the last segment and gives "/mobimanagement/".
            return new MobiManagementDataModel(new Uri(new Uri(MobiApiUrl), "mobimanagement/"), GetSecurityToken());
        }

        /// <summary>
        /// Stored here for other code to use; nothing in this class creates or opens it.
        /// </summary>
        public HubConnection SignalRHubConnection { get; set; }
    }
}
