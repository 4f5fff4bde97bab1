using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using Common.Security.Authentication.Token;
using Common.Service;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Stubs.AzureAdSignIn;
using Stubs.W365Licence;
using Xunit;
using static Common.Models.TableStorage;

namespace Tests
{
    public class TokenServiceTests
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TokenServiceTests));
        /// <summary>
        /// One 2048-bit RSA key per run, shared by every test, so any token made here validates
        /// against Options.
        /// </summary>
        private static readonly TokenAuthOptions Options = new TokenAuthOptions
        {
            Audience = "aud-test",
            Issuer = "iss-test",
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)), SecurityAlgorithms.RsaSha256)
        };

        /// <summary>
        /// The UPN is in mixed case; the claims below keep it exactly as given.
        /// </summary>
        private static UserTokenEntity User() => new UserTokenEntity { UPN = "Ada@Contoso.test", UserName = "Ada", TenantId = "tenant-1", ObjectId = "oid-1" };

        /// <summary>
        /// Only the W365 settings, the licence key name and the table name matter here. A null host
        /// is for tests that never reach the licence server.
        /// </summary>
        private static TokenManager Manager(string w365Host) => new TokenManager(new ConfigPath(), new SharepointSyncInfo(), Options,
            new W365AccessTokenSetting { appId = "app-1", appSecret = "secret-1", W365Host = w365Host },
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["LicenseDetails:W365MyTasks"] = "w365-mytasks" }).Build(),
            new TableStorageService("usertokens"));

        private static string Claim(string token, string type) => new JwtSecurityToken(token).Claims.First(c => c.Type == type).Value;

        [Fact]
        public async Task GenerateTokenSignsTheUserClaimsWithTheGivenExpiry()
        {
            // The far-future expiry passes the lifetime check. UTC kind is needed because ValidTo
            // is compared in UTC.
            var expires = new DateTime(2100, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var token = await Manager(null).GenerateToken(User(), expires, Options);
            new JwtSecurityTokenHandler().ValidateToken(token.token, new TokenValidationParameters
            {
                ValidAudience = "aud-test",
                ValidIssuer = "iss-test",
                IssuerSigningKey = Options.SigningCredentials.Key
            }, out var validated);
            Assert.Equal(expires, validated.ValidTo);
            // Only these four claims are checked, and in this order.
            Assert.Equal(new[] { "upn=Ada@Contoso.test", "name=Ada", "tid=tenant-1", "oid=oid-1" },
                ((JwtSecurityToken)validated).Claims.Where(c => c.Type is "upn" or "name" or "tid" or "oid").Select(c => c.Type + "=" + c.Value));

            // A user without a tenant gets no token.
            var user = User();
            user.TenantId = null;
            Assert.Null(await Manager(null).GenerateToken(user, expires, Options));
        }

        [Fact]
        public async Task DeviceCodeIsPendingUntilSignedInThenGivesTokensThatRefresh()
        {
            using var signIn = new SignInServer();
            var manager = new DeviceCodeTokenManager(Log);
            // The scope is already URL-encoded, with %20 between its parts.
            const string resource = "https://graph.microsoft.com", scope = "user.read%20offline_access";
            var code = await manager.AcquireDeviceCodeV2(resource, "client-1", scope, signIn.Authority);
            Assert.Equal(resource, code.Resource);
            Assert.Equal("client-1", code.ClientId);
            Assert.Contains(code.UserCode, code.Message);

            // Before sign-in, both polling methods throw an exception with authorization_pending
            // in its message.
            var pending = await Assert.ThrowsAsync<Exception>(() => manager.AcquireTokenByDeviceCodeAsyncV2(code, "client-1", scope, signIn.Authority));
            Assert.Contains("authorization_pending", pending.Message);
            pending = await Assert.ThrowsAsync<Exception>(() => manager.AcquireTokenByDeviceCodeAsync(code, "client-1", signIn.Authority));
            Assert.Contains("authorization_pending", pending.Message);

            Assert.True(signIn.SignIn(code.UserCode, "ada@contoso.test"));
            var tokens = await manager.AcquireTokenByDeviceCodeAsync(code, "client-1", signIn.Authority);
            Assert.Equal(resource, Claim(tokens.access_token, "aud"));
            Assert.Equal("ada@contoso.test", Claim(tokens.access_token, "upn"));

            // A refresh token can be exchanged for another resource; the audience follows the
            // resource asked for.
            string refreshed = await manager.GetAccessTokenFromDeviceCode(tokens.refresh_token, "https://outlook.office.com", "client-1", scope, signIn.Authority);
            Assert.Equal("https://outlook.office.com", Claim(refreshed, "aud"));
            Assert.Equal("ada@contoso.test", Claim(refreshed, "upn"));

            // Refused calls give null, not an exception: another client's refresh, a device code without a client.
            Assert.Null(await manager.GetAccessTokenFromDeviceCode(tokens.refresh_token, resource, "client-2", scope, signIn.Authority));
            Assert.Null(await manager.AcquireDeviceCodeV2(resource, "", scope, signIn.Authority));
        }

        [Fact]
        public async Task GetResourceTokenIsRefusedByTheLicenceServer()
        {
            using var licence = new LicenceServer();
            var manager = Manager(licence.Address);
            // A refused licence still gives a TokenInfo, marked invalid and with no desk app
            // token.
            var info = Assert.IsType<TokenInfo>(await manager.GetResourceToken(User()));
            Assert.False(info.IsLicenseValid);
            Assert.Null(info.DeskAppToken);

            // Skipping the check still needs the host's app tokens, which it refuses.
            Assert.Null(await manager.GetResourceToken(User(), skipLicenseCheck: true));

            // An unexpired stored W365 token is checked without asking the host (here unreachable).
            var user = User();
            // GenerateToken with a null expiry still gives a token that the licence server
            // exchanges for a W365 token.
            user.W365AccessToken = await manager.GetW365Access((await manager.GenerateToken(user, null, Options)).token);
            // Port 1 has no listener, so any call to the host would fail.
            Assert.False(Assert.IsType<TokenInfo>(await Manager("http://127.0.0.1:1").GetResourceToken(user)).IsLicenseValid);
        }

        [Fact]
        public async Task W365TokenServiceGetsNoLicenceAndNoAppTokens()
        {
            using var licence = new LicenceServer();
            var service = new W365TokenService();
            string idToken = (await Manager(null).GenerateToken(User(), null, Options)).token;
            // The service expects the host address with a trailing slash.
            string access = await service.GetW365Access(idToken, Log, licence.Address + "/");
            // The licences claim is an empty JSON array.
            Assert.Equal("[]", Claim(access, "licenses"));
            var refused = await Assert.ThrowsAsync<Exception>(() => service.GetAppTokens(access, Log, licence.Address + "/"));
            Assert.Contains("no_licence", refused.Message);
        }

        [Fact]
        public async Task ApiClientGetSendsTheBearerTokenAndGivesTheJsonAnswer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 binds a free port. app.Urls is read after StartAsync to get the actual
            // address.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            await using var app = builder.Build();
            app.MapGet("/v1.0/sites/root", (HttpContext ctx) => ctx.Request.Headers.Authorization == "Bearer planner-token"
                ? Results.Json(new { webUrl = "https://contoso.sharepoint.test" }) : Results.StatusCode(401));
            await app.StartAsync();
            string url = app.Urls.First() + "/v1.0/sites/root";
            Assert.Equal("https://contoso.sharepoint.test", ApiClient.Get<dynamic>("planner-token", url).webUrl.ToString());
            // The wrong token gets a 401, which ApiClient.Get turns into an HttpRequestException.
            Assert.Throws<HttpRequestException>(() => ApiClient.Get<dynamic>("other-token", url));
        }
    }
}
