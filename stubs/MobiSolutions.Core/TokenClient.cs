// Stand-in for the maker's core library (not served by any registry): the client of the identity
// server's token endpoint. The organization certificate proves itself by signing a client assertion.
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace MobiSolutions.Core
{
    public class TokenResponse
    {
        public string access_token { get; set; }
    }

    public class TokenClient
    {
        public string Address { get; }

        public TokenClient(string address, string clientId, string clientSecret)
        {
            Address = address;
        }

        public async Task<TokenResponse> GetTokenAsync(X509Certificate2 certificate, string userName, string password, string grantType, string scope, string application, string device)
        {
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = grantType,
                ["scope"] = scope,
                ["application"] = application,
                ["device"] = device
            };
            if (certificate != null) form["client_assertion"] = CreateClientAssertion(certificate);

            using (var httpClient = new HttpClient())
            using (var response = await httpClient.PostAsync(new Uri(new Uri(Address), "connect/token"), new FormUrlEncodedContent(form)))
            {
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Token request failed: {(int)response.StatusCode} {text}");
                return JsonConvert.DeserializeObject<TokenResponse>(text);
            }
        }

        /// <summary>
        /// A short-lived JWT signed with the certificate's private key, the certificate itself in its
        /// x5c header.
        /// </summary>
        private string CreateClientAssertion(X509Certificate2 certificate)
        {
            var credentials = new X509SigningCredentials(certificate);
            var header = new JwtHeader(credentials);
            header["x5c"] = new[] { Convert.ToBase64String(certificate.RawData) };
            var now = DateTime.UtcNow;
            var payload = new JwtPayload(CertificateUtility.CN(certificate), Address, null, now, now.AddMinutes(5));
            payload["jti"] = Guid.NewGuid().ToString();
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload));
        }
    }
}
