/*
 * Runs the OAuth device code sign-in against the Microsoft identity endpoints and later renews
 * tokens from a refresh token. A device code comes from ADAL (v1, fixed authority) or from a raw
 * POST (v2). The caller shows the user code and then redeems the returned DeviceCodeInfo with the
 * matching token method; the v1 token call takes its resource from that info. Each request is a
 * form-encoded POST on a new HttpClient, and the JSON reply is deserialized into AuthResult or
 * HttpDeviceCodeResult. Failures are handled in two ways: the device code token calls throw with
 * the response body, while the refresh and v2 device code calls log it and return null.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Common.Modals;
using static Common.Modals.PowerBiSyncModel;
using Common.Utils;
using log4net;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;

namespace Common
{
    public class DeviceCodeTokenManager
    {
        private readonly ILog _log;

        public DeviceCodeTokenManager(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Only the static ADAL device code request reads this authority; every other method takes
        /// its authority as an argument.
        /// </summary>
        public static string AUTHORITY = "https://login.microsoftonline.com/common";

        /// <summary>
        /// Exchanges a device code on the v1 endpoint, sending the resource stored in the
        /// DeviceCodeInfo. Under the device flow, a sign-in the user has not finished also gets a
        /// non-success reply, so a caller polling at the code's Interval gets an exception until
        /// sign-in completes.
        /// </summary>
        public async Task<AuthResult> AcquireTokenByDeviceCodeAsync(DeviceCodeInfo device_code, string clientId, string authority)
        {
            AuthResult result = null;
            using (var client = new HttpClient())
            {
                // Parameters are placed into the form body as given, with no encoding.
                var content = new StringContent($"resource={device_code.Resource}&client_id={ clientId }&grant_type=device_code&code={ device_code.DeviceCode}", Encoding.UTF8, "application/x-www-form-urlencoded");
                using (var resp = await client.PostAsync($"{ authority }oauth2/token", content))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        result = JsonConvert.DeserializeObject<AuthResult>(responseStr);
                    }
                    else
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        // The exception message is the raw response body, which holds the
                        // endpoint's error details.
                        throw new Exception(responseStr);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the v2 endpoint, which takes a scope instead of a resource and the device code
        /// under the standard grant type. Like the v1 call, it throws on any non-success reply.
        /// </summary>
        public async Task<AuthResult> AcquireTokenByDeviceCodeAsyncV2(DeviceCodeInfo device_code, string clientId, string scope, string authority)
        {
            AuthResult result = null;
            using (var client = new HttpClient())
            {
                var content = new StringContent($"client_id={clientId}&grant_type=urn:ietf:params:oauth:grant-type:device_code&device_code={device_code.DeviceCode}&scope={scope}", Encoding.UTF8, "application/x-www-form-urlencoded");
                // The same trailing-slash rule applies here: the authority is joined directly to
                // "oauth2/v2.0/token".
                using (var resp = await client.PostAsync($"{authority}oauth2/v2.0/token", content))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        result = JsonConvert.DeserializeObject<AuthResult>(responseStr);
                    }
                    else
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        throw new Exception(responseStr);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Redeems a refresh token and returns only the access_token string. It returns null both
        /// when the refresh call returns null and when anything throws; in the second case the
        /// exception is logged at Fatal after an Info line.
        /// </summary>
        public async Task<string> GetAccessTokenFromDeviceCode(string refresh_token, string resource, string clientId, string scope, string authority)
        {
            try
            {
                var result = await AcquireTokenWithRefreshTokenAsync(refresh_token, resource, clientId, scope, authority);

                if (result != null)
                    return result.access_token;
                else
                    return null;

            }
            catch (Exception ex)
            {
                _log.Info("Token not found");
                _log.Fatal(ex);
                return null;
            }
        }

        /// <summary>
        /// Sends both resource and scope to the v1 token path. Unlike the device code exchange, a
        /// non-success reply is logged as an error and yields null rather than an exception.
        /// </summary>
        public async Task<AuthResult> AcquireTokenWithRefreshTokenAsync(string refresh_token, string resource, string clientId, string scope, string authority)
        {
            using (var client = new HttpClient())
            {
                var content = new StringContent($"resource={resource}&client_id={ clientId }&grant_type=refresh_token&refresh_token={ refresh_token }&scope={ scope }", Encoding.UTF8, "application/x-www-form-urlencoded");
                using (var resp = await client.PostAsync($"{ authority }oauth2/token", content))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        return JsonConvert.DeserializeObject<AuthResult>(responseStr);
                    }
                    else
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        _log.Error(new Exception(responseStr));
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// This is an instance wrapper over the static ADAL request, so it always uses the fixed
        /// AUTHORITY.
        /// </summary>
        public async Task<DeviceCodeInfo> AcquireDeviceCode(string resource, string clientId)
        {
            return await AcquireDeviceCodeAsync(resource, clientId);
        }

        public async Task<DeviceCodeInfo> AcquireDeviceCodeV2(string resource, string clientId, string scope, string authority)
        {
            return await AcquireDeviceCodeAsyncV2(resource, clientId, scope, authority);
        }

        public static async Task<DeviceCodeInfo> AcquireDeviceCodeAsync(string resource, string clientId)
        {
            // Each call builds a new AuthenticationContext with authority validation off and an
            // empty TokenCache. It always adds the scope "user.read Files.ReadWrite.All", whatever
            // resource is passed. The ADAL result is wrapped in a DeviceCodeInfo.
            return new DeviceCodeInfo(await new AuthenticationContext(AUTHORITY, false, new TokenCache()).AcquireDeviceCodeAsync(resource: resource, clientId: clientId, extraQueryParameters: "scope=user.read%20Files.ReadWrite.All"));
        }

        public async Task<DeviceCodeInfo> AcquireDeviceCodeAsyncV2(string resource, string clientId, string scope, string authority)
        {
            using (var client = new HttpClient())
            {
                // The v2 request sends only client id and scope. The resource is not sent, but it
                // is copied into the result so later calls can read it.
                var content = new StringContent($"client_id={clientId}&scope={scope}", Encoding.UTF8, "application/x-www-form-urlencoded");
                using (var resp = await client.PostAsync($"{authority}oauth2/v2.0/devicecode", content))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        HttpDeviceCodeResult deviceCodeResult = JsonConvert.DeserializeObject<HttpDeviceCodeResult>(responseStr);
                        // Maps the endpoint's snake_case fields onto DeviceCodeInfo;
                        // verification_uri becomes VerificationUrl.
                        return new DeviceCodeInfo()
                        {
                            UserCode = deviceCodeResult.user_code,
                            DeviceCode = deviceCodeResult.device_code,
                            Interval = deviceCodeResult.interval,
                            Message = deviceCodeResult.message,
                            VerificationUrl = deviceCodeResult.verification_uri,
                            Resource = resource,
                            ClientId = clientId
                        };
                    }
                    else
                    {
                        string responseStr = await resp.Content.ReadAsStringAsync();
                        _log.Error(new Exception(responseStr));
                        // Returns null on failure, and the token methods read
                        // device_code.DeviceCode directly, so callers must check for null before
                        // redeeming.
                        return null;
                    }
                }
            }
        }
    }
}
