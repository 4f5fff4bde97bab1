// Stand-in for the Azure AD sign-in service (login.microsoftonline.com) at an authority whose
// address the caller is given: the device-code endpoint (v2.0), and the token endpoints (v1 and
// v2.0) for the device-code and refresh_token grants (v1: grant_type device_code with code; v2.0:
// grant_type urn:ietf:params:oauth:grant-type:device_code with device_code). It runs in-process on 127.0.0.1 with a free
// port. A device code stays pending (authorization_pending) until SignIn marks its user code as
// signed in by a user, as entering the code at the verification page does; then it is redeemed
// once for an access, refresh and id token. Refresh tokens give new access tokens to the client
// they were issued to. Tokens are unsigned JWTs naming the user, tenant, client and audience.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.AzureAdSignIn
{
    public sealed class SignInServer : LoopbackServer
    {
        private const int CodeLifetimeSeconds = 900;
        private const int TokenLifetimeSeconds = 3600;

        private sealed class DeviceGrant
        {
            public string DeviceCode, UserCode, ClientId, Scope, Upn;
            public DateTime ExpiresAt;
        }

        private sealed class RefreshGrant
        {
            public string Upn, ClientId, Tenant;
        }

        private readonly ConcurrentDictionary<string, DeviceGrant> _deviceGrants = new ConcurrentDictionary<string, DeviceGrant>();
        private readonly ConcurrentDictionary<string, RefreshGrant> _refreshGrants = new ConcurrentDictionary<string, RefreshGrant>();

        /// <summary>The authority of the "common" tenant, with the trailing slash the callers join paths onto.</summary>
        public string Authority => Address + "/common/";

        protected override void MapRoutes(WebApplication app)
        {
            app.MapPost("/{tenant}/oauth2/v2.0/devicecode", DeviceCode);
            app.MapPost("/{tenant}/oauth2/token", Token);
            app.MapPost("/{tenant}/oauth2/v2.0/token", Token);
        }

        /// <summary>
        /// Marks the device code with this user code as signed in by upn. False when no pending,
        /// unexpired code has this user code.
        /// </summary>
        public bool SignIn(string userCode, string upn)
        {
            var grant = _deviceGrants.Values.FirstOrDefault(g => g.UserCode == userCode && g.Upn == null && g.ExpiresAt > DateTime.UtcNow);
            if (grant == null)
                return false;
            grant.Upn = upn;
            return true;
        }

        private async Task DeviceCode(HttpContext ctx)
        {
            var form = await ctx.Request.ReadFormAsync();
            string clientId = form["client_id"], scope = form["scope"];
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(scope))
            {
                await Error(ctx, "invalid_request", "client_id and scope are required");
                return;
            }
            var grant = new DeviceGrant
            {
                DeviceCode = RandomText(32),
                UserCode = new string(RandomNumberGenerator.GetItems<char>("BCDFGHJKLMNPQRSTVWXZ", 9)),
                ClientId = clientId,
                Scope = scope,
                ExpiresAt = DateTime.UtcNow.AddSeconds(CodeLifetimeSeconds)
            };
            _deviceGrants[grant.DeviceCode] = grant;
            string verificationUri = Address + "/devicelogin";
            await Answer(ctx, 200, new Dictionary<string, object>
            {
                ["user_code"] = grant.UserCode,
                ["device_code"] = grant.DeviceCode,
                ["verification_uri"] = verificationUri,
                ["expires_in"] = CodeLifetimeSeconds,
                ["interval"] = 5,
                ["message"] = $"To sign in, open the page {verificationUri} and enter the code {grant.UserCode} to authenticate."
            });
        }

        private async Task Token(HttpContext ctx)
        {
            var form = await ctx.Request.ReadFormAsync();
            string tenant = (string)ctx.GetRouteValue("tenant");
            bool v2 = ctx.Request.Path.Value.Contains("/v2.0/");
            string clientId = form["client_id"], resource = form["resource"], scope = form["scope"];
            string upn;
            string grantType = form["grant_type"];
            if (grantType == (v2 ? "urn:ietf:params:oauth:grant-type:device_code" : "device_code"))
                grantType = "device_code";
            else if (grantType == "device_code" || grantType == "urn:ietf:params:oauth:grant-type:device_code")
                grantType = null;
            switch (grantType)
            {
                case "device_code":
                    if (!_deviceGrants.TryGetValue((string)form[v2 ? "device_code" : "code"] ?? string.Empty, out var grant) || grant.ClientId != clientId)
                    {
                        await Error(ctx, "bad_verification_code", "The device code is not known for this client");
                        return;
                    }
                    if (grant.ExpiresAt <= DateTime.UtcNow)
                    {
                        _deviceGrants.TryRemove(grant.DeviceCode, out _);
                        await Error(ctx, "expired_token", "The device code has expired");
                        return;
                    }
                    if (grant.Upn == null)
                    {
                        await Error(ctx, "authorization_pending", "The user has not yet signed in with the user code");
                        return;
                    }
                    _deviceGrants.TryRemove(grant.DeviceCode, out _);
                    upn = grant.Upn;
                    scope = string.IsNullOrEmpty(scope) ? grant.Scope : scope;
                    break;
                case "refresh_token":
                    if (!_refreshGrants.TryGetValue((string)form["refresh_token"] ?? string.Empty, out var refresh) || refresh.ClientId != clientId || refresh.Tenant != tenant)
                    {
                        await Error(ctx, "invalid_grant", "The refresh token is not valid for this client");
                        return;
                    }
                    upn = refresh.Upn;
                    break;
                default:
                    await Error(ctx, "unsupported_grant_type", "Only device_code and refresh_token grants are served");
                    return;
            }
            await Answer(ctx, 200, IssueTokens(tenant, clientId, upn, v2 ? null : resource, scope));
        }

        private Dictionary<string, object> IssueTokens(string tenant, string clientId, string upn, string resource, string scope)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), expires = now + TokenLifetimeSeconds;
            string refreshToken = RandomText(48);
            _refreshGrants[refreshToken] = new RefreshGrant { Upn = upn, ClientId = clientId, Tenant = tenant };
            var answer = new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["scope"] = scope ?? string.Empty,
                ["expires_in"] = TokenLifetimeSeconds,
                ["ext_expires_in"] = TokenLifetimeSeconds,
                ["expires_on"] = expires,
                ["not_before"] = now,
                ["access_token"] = UnsignedJwt.Write(new Dictionary<string, object>
                {
                    ["aud"] = resource ?? scope ?? string.Empty, ["iss"] = Address + "/" + tenant + "/", ["tid"] = tenant,
                    ["upn"] = upn, ["appid"] = clientId, ["scp"] = scope ?? string.Empty,
                    ["iat"] = now, ["nbf"] = now, ["exp"] = expires, ["uti"] = RandomText(16)
                }),
                ["refresh_token"] = refreshToken,
                ["id_token"] = UnsignedJwt.Write(new Dictionary<string, object>
                {
                    ["aud"] = clientId, ["iss"] = Address + "/" + tenant + "/", ["tid"] = tenant,
                    ["upn"] = upn, ["iat"] = now, ["exp"] = expires
                })
            };
            if (resource != null)
                answer["resource"] = resource;
            return answer;
        }

        private static string RandomText(int bytes)
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static Task Error(HttpContext ctx, string error, string description)
        {
            return Answer(ctx, 400, new Dictionary<string, object> { ["error"] = error, ["error_description"] = description });
        }
    }
}
