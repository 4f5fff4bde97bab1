/*
 * Gets access tokens for a signed-in user and issues the app's own signed JWTs. Microsoft tokens
 * come from the Microsoft identity token endpoint, either by on-behalf-of exchange or by
 * refresh-token grants for Graph, the SharePoint root site and Outlook. GetResourceToken signs a
 * JWT, uses it as a bearer to get a W365 access token from the configured host, and checks license
 * claims in that token. After a valid license it stores the W365 token and gathers app and Outlook
 * tokens. The injected settings objects are set once in the constructor, and each HTTP call builds
 * its own HttpClient. Most public methods catch failures and return null rather than throw.
 */
using static Common.Models.TableStorage;
using Common.Modals;
using Common.Security.Authentication.Token;
using Common.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Common
{
    public class TokenManager
    {
        /// <summary>
        /// One static logger shared by every instance; only some catch blocks write to it, others
        /// drop the exception silently.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TokenManager));
        private ConfigPath _configPath;
        /// <summary>
        /// Supplies the client id, client secret and the resource URLs (Graph, Outlook) used by
        /// every refresh-token exchange in this class.
        /// </summary>
        private SharepointSyncInfo _sharepointSyncInfo;
        /// <summary>
        /// Audience, issuer and signing credentials that GetResourceToken passes to GenerateToken.
        /// </summary>
        private TokenAuthOptions _tokenOptions;
        /// <summary>
        /// Holds the W365 host base URL plus the app id and secret sent when requesting a W365
        /// access token.
        /// </summary>
        private W365AccessTokenSetting _w365AccessTokenSetting;
        /// <summary>
        /// Read for the four license ids under the LicenseDetails section that GetResourceToken
        /// accepts.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used only to upsert the user entity after its W365 access token is replaced.
        /// </summary>
        private readonly TableStorageService _tableStorageService;
        public TokenManager(
            ConfigPath configPath,
            SharepointSyncInfo sharepointSyncInfo,
            TokenAuthOptions tokenOptions,
            W365AccessTokenSetting w365AccessTokenSetting,
            IConfiguration configuration,
            TableStorageService tableStorageService)
        {
            _configPath = configPath;
            _sharepointSyncInfo = sharepointSyncInfo;
            _tokenOptions = tokenOptions;
            _w365AccessTokenSetting = w365AccessTokenSetting;
            _configuration = configuration;
            _tableStorageService = tableStorageService;
        }


        /// <summary>
        /// Performs an on-behalf-of exchange: the incoming token goes as the jwt-bearer assertion
        /// to the v2 token endpoint with a fixed Graph scope. A 2xx body is deserialized into
        /// AuthResult; any other status gives null, while network errors are not caught and reach
        /// the caller.
        /// </summary>
        public async Task<AuthResult> GetRefreshToken(
            string token,
            string resource,
            string clientId,
            string clientSecret
         )
        {
            using var httpClient = new HttpClient();
            // Only the secret and the assertion are escaped; the client id is inserted as it
            // stands, so it must already be form-safe.
            var content = new StringContent(
            "grant_type=urn:ietf:params:oauth:grant-type:jwt-bearer" +
            "&" + "client_id=" + clientId +
            "&" + "client_secret=" + Uri.EscapeDataString(clientSecret) +
            "&" + "assertion=" + Uri.EscapeDataString(token) +
            "&" + "requested_token_use=" + "on_behalf_of" +
            "&" + "scope=" + "https%3A%2F%2Fgraph.microsoft.com%2F.default%20offline_access%20openid"
              , Encoding.UTF8, "application/x-www-form-urlencoded");
            var tokenUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
            using (var resp = await httpClient.PostAsync(tokenUrl, content))
            {

                if (resp.IsSuccessStatusCode)
                {
                    var responseContent = await resp.Content.ReadAsStringAsync();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<AuthResult>(responseContent);
                }

            }
            return null;
        }

        /// <summary>
        /// Returns a Graph access token. When the helper returns null, reading access_token throws,
        /// the catch turns that into null, and the caller sees no difference between a failed grant
        /// and a thrown error.
        /// </summary>
        public async Task<string> GetDeskAppToken(string upn, string refreshtoken)
        {
            try
            {
                var authResult = await this.GetAccessTokenFromRefreshToken(
                    TokenType.Desk,
                    _sharepointSyncInfo.GraphResource,
                    _sharepointSyncInfo.ClientId,
                    upn,
                   refreshtoken);
                return authResult.access_token;
            }
            catch (Exception ex)
            {
                return null;
            }

        }

        /// <summary>
        /// The resource here is the root site URL, which GetAppToken finds from Graph before
        /// calling this.
        /// </summary>
        public async Task<string> GetSharePointRootSiteToken(string rootSite, string upn, string refreshToken)
        {
            try
            {
                var authResult = await this.GetAccessTokenFromRefreshToken(
                    TokenType.Planner,
                    rootSite,
                    _sharepointSyncInfo.ClientId,
                    upn,
                    refreshToken);
                return authResult.access_token;
            }
            catch (Exception ex)
            {
                return null;
            }

        }

        /// <summary>
        /// Same refresh-token grant as the other token getters, but scoped to the configured
        /// Outlook URL.
        /// </summary>
        public async Task<string> GetOutlookToken(string upn, string refreshToken)
        {
            try
            {
                var authResult = await this.GetAccessTokenFromRefreshToken(
                    TokenType.Desk,
                    _sharepointSyncInfo.OutlookUrl,
                    _sharepointSyncInfo.ClientId,
                    upn,
                    refreshToken);
                return authResult.access_token;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Always goes through the v2 grant with the configured client secret. Exceptions are
        /// logged and become null, so callers must handle a null AuthResult.
        /// </summary>
        private async Task<AuthResult> GetAccessTokenFromRefreshToken(
            TokenType type,
            string resource,
            string appId,
            string upn,
            string refreshToken
            )
        {
            try
            {

                return await this.AcquireTokenWithRefreshTokenV2Async(
                    refreshToken,
                    resource,
                    appId,
                    _sharepointSyncInfo.ClientSecret);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return null;
            }

        }

        /// <summary>
        /// Uses the v1 endpoint, which takes a resource parameter and no client secret. None of the
        /// values are escaped, so they must already be form-safe.
        /// </summary>
        public async Task<AuthResult> AcquireTokenWithRefreshTokenAsync(string refresh_token, string resource, string clientId)
        {
            using HttpClient client = new HttpClient();
            var content = new StringContent(
            "resource=" + resource +
            "&" + "client_id=" + clientId +
            "&" + "grant_type=refresh_token" +
            "&" + "refresh_token=" + refresh_token +
            "&" + "scope=" + "openid"
              , Encoding.UTF8, "application/x-www-form-urlencoded");
            var tokenUrl = "https://login.microsoftonline.com/common/oauth2/token";
            using (var resp = await client.PostAsync(tokenUrl, content))
            {
                if (resp.IsSuccessStatusCode)
                {
                    var responseContent = await resp.Content.ReadAsStringAsync();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<AuthResult>(responseContent);
                }
            }
            return null;
        }

        public async Task<AuthResult> AcquireTokenWithRefreshTokenV2Async(string refresh_token, string resource, string clientId, string clientSecret)
        {
            using HttpClient client = new HttpClient();
            // The resource is concatenated without escaping, while the secret and the refresh
            // token are escaped.
            var content = new StringContent(
            "grant_type=refresh_token" +
            "&" + "response_type=" + "id_token" +
            "&" + "client_id=" + clientId +
            "&" + "client_secret=" + Uri.EscapeDataString(clientSecret) +
            "&" + "scope=" + resource + "%2Fuser.read" +
            "&" + "refresh_token=" + Uri.EscapeDataString(refresh_token)
            , Encoding.UTF8, "application/x-www-form-urlencoded");
            var tokenUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
            using (var resp = await client.PostAsync(tokenUrl, content))
            {
                if (resp.IsSuccessStatusCode)
                {
                    var responseContent = await resp.Content.ReadAsStringAsync();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<AuthResult>(responseContent);
                }
            }
            return null;
        }

        /// <summary>
        /// Order matters here: the Planner token is needed for the Graph sites/root call, whose
        /// webUrl becomes the resource for the SharePoint token. Any exception along the way is
        /// logged and the whole result becomes null.
        /// </summary>
        public async Task<object> GetAppToken(UserTokenEntity userInfo)
        {
            try
            {
                var upn = userInfo.UserName.ToLower();
                var info = new TokenInfo();
                info.DeskAppToken = await this.GetDeskAppToken(upn,userInfo.RefreshToken);
                info.PlannerToken = await this.GetPlannerAppToken(upn, userInfo.RefreshToken);
                // ApiClient.Get runs synchronously here, and the dynamic webUrl is read without a
                // null check, so a missing field throws into the catch.
                info.RootSiteName = ApiClient.Get<dynamic>(info.PlannerToken, "https://graph.microsoft.com/v1.0/sites/root").webUrl.ToString();
                info.SpRestToken = await this.GetSharePointRootSiteToken(info.RootSiteName, upn, userInfo.RefreshToken);
                info.OutlookToken = await this.GetOutlookToken(upn, userInfo.RefreshToken);
                return info;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return null;
            }
        }

        public async Task<object> GetResourceToken(UserTokenEntity userInfo,bool skipLicenseCheck = false)
        {
            try
            {
                // The app's own JWT is valid for ten days from now (UTC).
                DateTime expires = DateTime.UtcNow.AddDays(10);
                var upn = userInfo.UPN.ToLower().ToString();
               
                // GenerateToken returns null on failure; reading .token on it then throws and ends
                // in the outer catch with null.
                string token = (await this.GenerateToken(
                        userInfo,
                        expires,
                        _tokenOptions
                    )).token.ToString();
                if (userInfo != null)
                {
                    string w365Access = string.Empty;
                    var info = new TokenInfo();
                    // A stored W365 token is reused only while its exp claim is still in the
                    // future; an expired or missing one is fetched again.
                    if (!string.IsNullOrEmpty(userInfo.W365AccessToken))
                    {
                        W365AccessTokenInfo token1 = this.TokenParser(userInfo.W365AccessToken);
                        // exp is Unix seconds, so expiry = epoch + exp seconds; exp 3600 means one
                        // hour after the epoch. Both sides of the comparison are UTC.
                        var expiryDate = long.Parse(token1.expireDate);
                        var expiryDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(expiryDate);
                        DateTime systemTime = Convert.ToDateTime(DateTime.UtcNow);
                        if (expiryDateTime > systemTime)
                        {
                            w365Access = userInfo.W365AccessToken;
                        }
                        else
                        {
                            // The freshly signed app JWT is the bearer that authorizes the W365
                            // token request.
                            w365Access = await this.GetW365Access(token);
                        }
                    }
                    else
                    {
                        w365Access = await this.GetW365Access(token);
                    }
                    
                    // The licenses claim holds a JSON array, deserialized into W365LicenseInfo
                    // entries.
                    W365AccessTokenInfo jsobj = TokenParser(w365Access);
                    var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<W365LicenseInfo>>(jsobj.licenseInfo);
                    // With the check skipped, the token is not saved, the Outlook tokens are not
                    // added and IsLicenseValid keeps its default.
                    if (skipLicenseCheck)
                    {
                        info = await this.GetAppTokens(w365Access);
                    }
                    else
                    {
                        // Accepted when any entry's id equals one of the four configured license
                        // ids and isValid is exactly the string "true". Both comparisons are
                        // ordinal and case-sensitive.
                        if(list.Find(x => (x.id == _configuration["LicenseDetails:W365MyTasks"]
                        || x.id == _configuration["LicenseDetails:VelsatoBoardsManager"]
                            || x.id == _configuration["LicenseDetails:VelsatoBoardsPro"]
                            || x.id == _configuration["LicenseDetails:VelsatoBoardsUser"])
                            && x.isValid == "true") != null)
                        {
                            // The W365 token is persisted before the app tokens are requested, so
                            // the stored value is already updated even if a later call fails.
                            await this.SaveW365AccessTokeninUserTable(w365Access, userInfo);
                            info = await this.GetAppTokens(w365Access);
                            // These Outlook tokens come from the Microsoft refresh token and
                            // overwrite whatever GetAppTokens set in those fields.
                            info.OutlookToken = await this.GetOutlookToken(upn, userInfo.RefreshToken);
                            info.OutlookGraphToken = await this.GetOutlookGraphToken(upn, userInfo.RefreshToken);
                            info.IsLicenseValid = true;
                        }
                        else
                        {
                            // No app tokens are requested; the caller gets a TokenInfo carrying
                            // only the false flag.
                            info.IsLicenseValid = false;
                        }
                    }
                    
                    return info;
                }
                return null;
            }
            catch (Exception ex)
            {
                // Every failure, including a bad license payload or a failed HTTP call, returns
                // null without logging.
                return null;
            }
        }

        /// <summary>
        /// Mutates the caller's entity in place before upserting it, so the caller's object also
        /// carries the new token.
        /// </summary>
        public async Task<UserTokenEntity> SaveW365AccessTokeninUserTable(string accessToken, UserTokenEntity userInfo)
        {
            userInfo.W365AccessToken = accessToken;
            return await this._tableStorageService.CreateOrUpdateUserInfoInTableStorage(userInfo);
        }

        /// <summary>
        /// POSTs the app id and secret as JSON with the given token as bearer. A successful body is
        /// a JSON string literal, which is deserialized to the raw token string.
        /// </summary>
        public async Task<string> GetW365Access(string idToken)
        {
            string responseString = null;
            using (var httpClient = new HttpClient())
            {
                var baseURL = string.Format(this._w365AccessTokenSetting.W365Host + "/api/Authentication/requestTokenFromExternalApp");
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseURL);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);
                request.Content = new StringContent(JsonConvert.SerializeObject(new W365AccessAuthModel
                {
                    appId = this._w365AccessTokenSetting.appId,
                    appSecret = this._w365AccessTokenSetting.appSecret
                }), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = await httpClient.SendAsync(request);
                if (httpResponse.IsSuccessStatusCode)
                {
                    var responseContent = await httpResponse.Content.ReadAsStringAsync();
                    responseString = responseContent;
                }
            }
            // On a non-success status responseString stays null, and that null is what gets
            // deserialized.
            return await Task.Run(() =>
            {
                return JsonConvert.DeserializeObject<string>(responseString);
            });
        }

        /// <summary>
        /// Decodes the JWT without any signature or lifetime check; callers do their own expiry
        /// test. A missing exp or licenses claim makes FirstOrDefault return null and .Value
        /// throws.
        /// </summary>
        public dynamic TokenParser(string token)
        {
            var handler = new JwtSecurityToken(token);
            return new W365AccessTokenInfo
            {
                expireDate = handler.Claims.FirstOrDefault(m => m.Type == "exp").Value,
                licenseInfo = handler.Claims.FirstOrDefault(m => m.Type == "licenses").Value
            };
        }


        /// <summary>
        /// GETs the app token bundle from the W365 host, with the W365 access token as bearer, and
        /// maps the JSON body onto TokenInfo.
        /// </summary>
        public async Task<TokenInfo> GetAppTokens(string w365Access)
        {
            string responseString = null;
            using (var httpClient = new HttpClient())
            {
                var baseURL = string.Format(this._w365AccessTokenSetting.W365Host + "/api/Account/getAppToken");
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, baseURL);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", w365Access);
                HttpResponseMessage httpResponse = await httpClient.SendAsync(request);
                if (httpResponse.IsSuccessStatusCode)
                {
                    var responseContent = await httpResponse.Content.ReadAsStringAsync();
                    responseString = responseContent;
                }
            }
            return await Task.Run(() =>
            {
                return JsonConvert.DeserializeObject<TokenInfo>(responseString);
            });
        }

        /// <summary>
        /// Signs a JWT carrying upn, name, tid and oid from the user entity. The expiry comes from
        /// the caller; any failure is logged and returns null.
        /// </summary>
        public async Task<CustomToken> GenerateToken(UserTokenEntity userInfo, DateTime? expires , TokenAuthOptions tokenOptions)
        {
            try
            {
                var claims = new List<System.Security.Claims.Claim>();
                claims.Add(new System.Security.Claims.Claim("upn", userInfo.UPN));
                claims.Add(new System.Security.Claims.Claim("name", userInfo.UserName));
                claims.Add(new System.Security.Claims.Claim("tid", userInfo.TenantId));
                claims.Add(new System.Security.Claims.Claim("oid", userInfo.ObjectId)); 

                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                var identity = new System.Security.Claims.ClaimsIdentity(claims);
                var securityTokenDescriptor = new SecurityTokenDescriptor()
                {
                    Audience = tokenOptions.Audience,
                    Issuer = tokenOptions.Issuer,
                    SigningCredentials = tokenOptions.SigningCredentials,
                    Subject = identity,
                    Expires = expires
                };
                var jsToken = handler.CreateToken(securityTokenDescriptor);
                var response = new CustomToken
                {
                    token = handler.WriteToken(jsToken),
                };

                return response;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Runs the same token sequence as GetAppToken for a UserCollection, but exceptions are not
        /// logged.
        /// </summary>
        public async Task<object> GetAppTokenTest(UserCollection userInfo)
        {
            try
            {
                var upn = userInfo.UserName.ToLower();
                var info = new TokenInfo();
                info.DeskAppToken = await this.GetDeskAppToken(upn, userInfo.RefreshToken);
                info.PlannerToken = await this.GetPlannerAppToken(upn, userInfo.RefreshToken);
                info.RootSiteName = ApiClient.Get<dynamic>(info.PlannerToken, "https://graph.microsoft.com/v1.0/sites/root").webUrl.ToString();
                info.SpRestToken = await this.GetSharePointRootSiteToken(info.RootSiteName, upn, userInfo.RefreshToken);
                info.OutlookToken = await this.GetOutlookToken(upn, userInfo.RefreshToken);
                return info;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Passes the same Graph resource as GetDeskAppToken and GetOutlookGraphToken; because the
        /// helper forwards neither type nor upn, all three send the same token request.
        /// </summary>
        public async Task<string> GetPlannerAppToken(string upn, string token)
        {
            try
            {
                var authResult = await this.GetAccessTokenFromRefreshToken(
                    TokenType.Planner,
                    _sharepointSyncInfo.GraphResource,
                    _sharepointSyncInfo.ClientId,
                    upn,
                   token);
                return authResult.access_token;
            }
            catch (Exception ex)
            {
                return null;
            }

        }

        /// <summary>
        /// Returns a Graph token for Outlook use, which GetResourceToken stores next to the
        /// Outlook-resource token.
        /// </summary>
        public async Task<string> GetOutlookGraphToken(string upn, string refreshToken)
        {
            try
            {
                var authResult = await this.GetAccessTokenFromRefreshToken(
                    TokenType.Desk,
                    _sharepointSyncInfo.GraphResource,
                    _sharepointSyncInfo.ClientId,
                    upn,
                    refreshToken);
                return authResult.access_token;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    
        /// <summary>
        /// Gives a custom token for a user stored in the user table, with the user's role. A user
        /// that is not stored gets UnauthorizedAccessException. isAddScope changes nothing here.
        /// </summary>
        public static CustomToken GetToken(string tenantId, string userId, DateTime expiryDate, TokenAuthOptions tokenOptions, string userTableName, string userName, NodeConfig nodeConfig, CommonDBSettings sqlSettings, bool isAddScope = false)
        {
            var users = new System.Data.DataTable();
            // The table name is bracketed into the SQL text, while the user id goes in as a bound
            // parameter; a null id is sent as an empty string.
            using (var connection = DBManagerV2.GetDBConnection(sqlSettings.DBPath))
            using (var adapter = new System.Data.SQLite.SQLiteDataAdapter("SELECT UserRole FROM [" + userTableName + "] WHERE UserId = @userId", connection))
            {
                adapter.SelectCommand.Parameters.AddWithValue("@userId", userId ?? string.Empty);
                adapter.Fill(users);
            }
            // An unknown user stops token issue here, before any token is signed.
            if (users.Rows.Count == 0)
                throw new UnauthorizedAccessException("User " + userId + " is not stored");
            // When several rows match, the first row's role is used.
            return CreateCustomToken(tenantId, userId, userName, users.Rows[0]["UserRole"].ToString(), expiryDate, tokenOptions);
        }

        /// <summary>
        /// Gives the anonymous identity a custom token with the global admin role.
        /// </summary>
        public static CustomToken GetCustomToken(string tenantId, string userId, DateTime expiryDate, TokenAuthOptions tokenOptions, string userTableName, string userName, NodeConfig nodeConfig, CommonDBSettings sqlSettings)
        {
            // No table lookup happens; the role always comes from nodeConfig.GlobalAdminRole.
            return CreateCustomToken(tenantId, userId, userName, nodeConfig.GlobalAdminRole, expiryDate, tokenOptions);
        }

        /// <summary>
        /// Builds oid, tid, name and a standard role claim, with nulls turned into empty strings,
        /// then signs the token with the given options. Unlike GenerateToken, it adds no upn claim,
        /// and it returns the role name beside the token.
        /// </summary>
        private static CustomToken CreateCustomToken(string tenantId, string userId, string userName, string roleName, DateTime expiryDate, TokenAuthOptions tokenOptions)
        {
            var claims = new List<System.Security.Claims.Claim>
            {
                new System.Security.Claims.Claim("oid", userId ?? string.Empty),
                new System.Security.Claims.Claim("tid", tenantId ?? string.Empty),
                new System.Security.Claims.Claim("name", userName ?? string.Empty),
                new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Role, roleName ?? string.Empty)
            };
            JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
            var jsToken = handler.CreateToken(new SecurityTokenDescriptor()
            {
                Audience = tokenOptions.Audience,
                Issuer = tokenOptions.Issuer,
                SigningCredentials = tokenOptions.SigningCredentials,
                Subject = new System.Security.Claims.ClaimsIdentity(claims),
                Expires = expiryDate
            });
            return new CustomToken { token = handler.WriteToken(jsToken), roleName = roleName };
        }
    }
}
