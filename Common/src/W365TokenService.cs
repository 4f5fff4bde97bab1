/*
 * Exchanges tokens with a remote service in two steps. GetW365Access sends an id token as a bearer
 * token to api/Authentication/request and returns the JSON body read as a string. That string can
 * be passed as w365Access to GetAppTokens, which calls api/Account/getAppToken and reads the body
 * into a TokenInfo. Both methods build a new HttpClient per call. Both log the body at Fatal level
 * on a non-success status and throw an exception that carries the body.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Common.Modals;

namespace Common
{
    public class W365TokenService
    {

        public async Task<string> GetW365Access(string idToken, ILog log, string W365Host)
        {
            string responseString = null;

            using (HttpClient httpClient = new HttpClient())
            {

                // W365Host is joined directly to the path, so it needs a trailing slash. A host
                // ending in "/" gives host/api/Authentication/request, but without the slash the
                // path is glued onto the host's last segment.
                var emailuri = string.Format($"{W365Host}api/Authentication/request");

                var request = new HttpRequestMessage(HttpMethod.Get, emailuri);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue("JalviMex", "v1"));
                var response = await httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {

                    responseString = await response.Content.ReadAsStringAsync();

                }
                else
                {
                    log.Fatal(await response.Content.ReadAsStringAsync());
                    throw new Exception(await response.Content.ReadAsStringAsync());
                }

            }
            // The body must be a JSON string literal, in quotes. A bare token or an object would
            // fail to deserialize.
            return await Task.Run(() => JsonConvert.DeserializeObject<string>(responseString));
        }

        public async Task<TokenInfo> GetAppTokens(string w365Access, ILog log, string W365Host)
        {
            string responseString = null;

            using (HttpClient httpClient = new HttpClient())
            {

                string w365apiUrl = string.Format($"{W365Host}api/Account/getAppToken");

                var request = new HttpRequestMessage(HttpMethod.Get, w365apiUrl);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", w365Access);
                var response = await httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {

                    responseString = await response.Content.ReadAsStringAsync();

                }
                else
                {
                    log.Fatal(await response.Content.ReadAsStringAsync());
                    throw new Exception(await response.Content.ReadAsStringAsync());
                }

            }
            // The JSON body is mapped onto TokenInfo's properties by Newtonsoft's default name
            // matching.
            return await Task.Run(() => JsonConvert.DeserializeObject<TokenInfo>(responseString));
        }
    }
}
