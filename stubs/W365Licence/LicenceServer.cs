// Stand-in for the W365 host, the licence server that grants the W365 licences and app tokens.
// It runs in-process on 127.0.0.1 with a free port and ALWAYS REFUSES: it never grants a licence.
// requestTokenFromExternalApp (POST, with the app's appId/appSecret) and request (GET) answer a
// caller that shows a readable identity token with a W365 access token for that user whose
// "licenses" claim lists no licence; getAppToken refuses every caller (403), as no user holds a
// licence. It holds no signing key: its tokens are unsigned.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Stubs.AzureAdSignIn;

namespace Stubs.W365Licence
{
    public sealed class LicenceServer : LoopbackServer
    {
        private const int TokenLifetimeSeconds = 3600;

        protected override void MapRoutes(WebApplication app)
        {
            app.MapPost("/api/Authentication/requestTokenFromExternalApp", RequestTokenFromExternalApp);
            app.MapGet("/api/Authentication/request", ctx => AccessToken(ctx, BearerPayload(ctx)));
            app.MapGet("/api/Account/getAppToken", ctx => Answer(ctx, 403, new { error = "no_licence", error_description = "The user holds no valid licence, so no app token is issued" }));
        }

        private async Task RequestTokenFromExternalApp(HttpContext ctx)
        {
            JsonElement? app = null;
            try
            {
                app = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement;
            }
            catch (JsonException)
            {
            }
            if (app?.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(Text(app.Value, "appId")) || string.IsNullOrEmpty(Text(app.Value, "appSecret")))
            {
                await Answer(ctx, 401, new { error = "invalid_client", error_description = "appId and appSecret are required" });
                return;
            }
            await AccessToken(ctx, BearerPayload(ctx));
        }

        private static Task AccessToken(HttpContext ctx, JsonElement? identity)
        {
            string upn = identity.HasValue ? Text(identity.Value, "upn") : null;
            if (string.IsNullOrEmpty(upn))
                return Answer(ctx, 401, new { error = "invalid_token", error_description = "A bearer identity token naming the user (upn) is required" });
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The licence list is JSON text in one claim; it is always empty: no licence is granted.
            return Answer(ctx, 200, UnsignedJwt.Write(new Dictionary<string, object>
            {
                ["upn"] = upn, ["tid"] = Text(identity.Value, "tid") ?? string.Empty,
                ["licenses"] = "[]", ["iat"] = now, ["exp"] = now + TokenLifetimeSeconds
            }));
        }

        private static JsonElement? BearerPayload(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? UnsignedJwt.ReadPayload(header.Substring(7).Trim()) : null;
        }

        private static string Text(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}
