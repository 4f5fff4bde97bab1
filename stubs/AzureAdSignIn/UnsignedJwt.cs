// Part of the Azure AD sign-in stand-in (and used by the W365 licence stand-in): writes and reads
// the payload of unsigned JWTs ("alg": "none"). The stand-ins hold no signing keys; callers here
// only read the claims of the tokens they are given.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Stubs.AzureAdSignIn
{
    public static class UnsignedJwt
    {
        public static string Write(IDictionary<string, object> claims)
        {
            return Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Encode(JsonSerializer.Serialize(claims)) + ".";
        }

        /// <summary>
        /// Gives the payload of a JWT (signed or not) without checking it, or null when the text
        /// is not a JWT.
        /// </summary>
        public static JsonElement? ReadPayload(string token)
        {
            var parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3)
                return null;
            try
            {
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                return JsonDocument.Parse(Convert.FromBase64String(payload)).RootElement;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
