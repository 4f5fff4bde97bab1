using Microsoft.IdentityModel.Tokens;

namespace Common.Security.Authentication.Token
{
    /// <summary>
    /// Audience, issuer and signing key of the custom tokens, shared by the token issuers and the
    /// CustomAuthenticationScheme that checks them.
    /// </summary>
    public class TokenAuthOptions
    {
        public string Audience { get; set; }
        public string Issuer { get; set; }
        public SigningCredentials SigningCredentials { get; set; }
    }
}
