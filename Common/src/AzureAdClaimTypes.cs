/*
 * Holds the claim type names used to read tenant id, object id, preferred user name and UPN from
 * Azure AD tokens.
 */
namespace Common
{
    public class AzureAdClaimTypes
    {
        public const string TenantId = "http://schemas.microsoft.com/identity/claims/tenantid";
        public const string ObjectId = "http://schemas.microsoft.com/identity/claims/objectidentifier";
        public const string UserName = "preferred_username";
        public const string UPN = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn";
    }
}
