// Stand-in for the maker's core library (not served by any registry): a JSON client of a REST API.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace MobiSolutions.Core
{
    public class HttpRestClient
    {
        private readonly HttpClient httpClient;

        /// <summary>
        /// "Authorization_Bearer" is sent as a bearer token with every request.
        /// </summary>
        public HttpRestClient(string baseAddress, List<KeyValuePair<string, string>> headers)
        {
            httpClient = new HttpClient { BaseAddress = new Uri(baseAddress) };
            foreach (var header in headers)
            {
                if (header.Key == "Authorization_Bearer")
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", header.Value);
            }
        }

        public async Task<T> GetAsync<T>(string requestUri)
        {
            return await SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, requestUri));
        }

        public async Task<TResponse> PostAsync<TRequest, TResponse>(string requestUri, TRequest body)
        {
            return await SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = JsonContent(body) });
        }

        public async Task<TResponse> PutAsync<TRequest, TResponse>(string requestUri, TRequest body)
        {
            return await SendAsync<TResponse>(new HttpRequestMessage(HttpMethod.Put, requestUri) { Content = JsonContent(body) });
        }

        private static StringContent JsonContent(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        private async Task<T> SendAsync<T>(HttpRequestMessage request)
        {
            using (var response = await httpClient.SendAsync(request))
            {
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{request.Method} {request.RequestUri} failed: {(int)response.StatusCode} {response.ReasonPhrase} {text}");
                return string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
            }
        }
    }
}
