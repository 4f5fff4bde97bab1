using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class TokenTests
    {
        [Fact]
        public async Task AnonymousTokenIsGivenOnlyWhenAllowedAndOpensGlobalAdminEndpoints()
        {
            // With default settings, anonymous tokens are off and the endpoint answers with a
            // message instead of a token.
            using (var closed = new ProgramHost())
            {
                var refused = JObject.Parse(await (await closed.CreateClient().GetAsync("/AzureAuth/GetCustomToken")).Content.ReadAsStringAsync());
                Assert.Equal("unauthorized", (string)refused["message"]);
            }

            // AllowAnonymous makes the endpoint hand out a GlobalAdmin token.
            using var host = new ProgramHost(new Dictionary<string, string> { { "CommonProps:AllowAnonymous", "true" } });
            var answer = JObject.Parse(await host.CreateClient().GetStringAsync("/AzureAuth/GetCustomToken"));
            Assert.True((bool)answer["success"]);
            Assert.Equal("GlobalAdmin", (string)answer["rolename"]);
            // The scheduler accepts the anonymous token and lists no schedules.
            Assert.Equal("[]", await host.CreateClient((string)answer["access_token"]).GetStringAsync("/Scheduler/GetAllScheduels"));
        }

        [Fact]
        public async Task AzureAdTokenIsExchangedForStoredUsersOnly()
        {
            // A key of the test's own stands in for Azure AD's published signing keys.
            var azureKey = new RsaSecurityKey(RSA.Create(2048));
            // The {0} in the Authority is filled with the tenant id, giving the issuer the token
            // below must carry.
            using var host = new ProgramHost(new Dictionary<string, string>
            {
                { "AzureAd:ClientId", "test-client" },
                { "AzureAd:TenantId", "test-tenant" },
                { "AzureAd:Authority", "https://login.microsoftonline.com/{0}/v2.0" }
            }, testServices: services => services.Configure<JwtBearerOptions>("AzureAuthenticationScheme", options =>
                options.Configuration = new OpenIdConnectConfiguration { SigningKeys = { azureKey } }));
            var settings = host.Server.Services.GetRequiredService<CommonDBSettings>();
            // The user must be stored before the request; its role is what the exchanged token
            // carries.
            DBManagerV2.AddDataInTable(settings.UserTableName, typeof(User).GetProperties(), new User { Id = "u1", UserId = "u1", TenantId = "test-tenant", Name = "Ann", UserRole = "Auditor" });

            // The oid claim picks the stored user, and tid must match its TenantId.
            string AzureToken(string objectId) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Audience = "test-client",
                Issuer = "https://login.microsoftonline.com/test-tenant/v2.0",
                Subject = new ClaimsIdentity(new[] { new Claim("tid", "test-tenant"), new Claim("oid", objectId), new Claim("name", "Ann") }),
                Expires = DateTime.UtcNow.AddMinutes(5),
                SigningCredentials = new SigningCredentials(azureKey, SecurityAlgorithms.RsaSha256)
            }));

            var answer = JObject.Parse(await host.CreateClient(AzureToken("u1")).GetStringAsync("/AzureAuth/GetToken"));
            Assert.Equal("u1", (string)answer["uid"]);
            Assert.Equal("Auditor", (string)answer["rolename"]);
            var claims = new JwtSecurityTokenHandler().ReadJwtToken((string)answer["access_token"]).Claims;
            Assert.Contains(claims, claim => claim.Type == "role" && claim.Value == "Auditor");

            // An unknown object id is refused with a message rather than a token.
            var unknown = await host.CreateClient(AzureToken("nobody")).GetAsync("/AzureAuth/GetToken");
            Assert.Equal("You are not having privilage to login this portal. Please contact administrator", (string)JObject.Parse(await unknown.Content.ReadAsStringAsync())["message"]);
            // A malformed bearer token fails authentication with 401 before reaching the endpoint.
            Assert.Equal(401, (int)(await host.CreateClient("not-a-token").GetAsync("/AzureAuth/GetToken")).StatusCode);
        }
    }
}
