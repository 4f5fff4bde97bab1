using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Common
{
    /// <summary>
    /// Plain synchronous REST calls with a bearer token.
    /// </summary>
    public static class ApiClient
    {
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// GETs the url with the bearer token and gives the JSON answer as T. A failing status
        /// throws HttpRequestException.
        /// </summary>
        public static T Get<T>(string token, string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using (var response = httpClient.Send(request))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
