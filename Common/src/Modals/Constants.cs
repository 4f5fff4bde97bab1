/*
 * Defines the data shapes for Azure AD sign-in and the Graph and token calls: option classes with
 * client ids and scopes, claim type strings, an OAuth token response, a per-user token bundle,
 * license records and a Graph organization response. Newtonsoft binds JSON to these classes by
 * matching the property names. The only logic is in VerifiedDomain, which derives SharePoint site
 * URLs from a domain name each time one is read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Common.Modals
{
    public class AzureAdOptions
    {
        public string ClientId { get; set; }
        public string Authority { get; set; }
        public string TenantId { get; set; }
        public string MetadataAddress { get; set; }
    }

    /// <summary>
    /// Client ids, resources and scopes for the cloud APIs the automation services call.
    /// </summary>
    public class AdalConfig
    {
        public string clientId { get; set; }
        public string officeAppclientId { get; set; }
        public string resource { get; set; }
        public string outlookResource { get; set; }
        public string yammerResource { get; set; }
        public string authority { get; set; }
        public string scopeForOneDrive { get; set; }
        public string scopeForToDoAdmin { get; set; }
        public string scopeForTodoUser { get; set; }
        public string scopeForPlanner { get; set; }
        public string scopeForPowerBi { get; set; }
        public string scopeForYammer { get; set; }
    }

    /// <summary>
    /// Holds one client id, resource, authority and scope, unlike AdalConfig, which keeps a
    /// separate scope per service.
    /// </summary>
    public class AdalConfigForVelsato
    {
        public string clientId { get; set; }
        public string resource { get; set; }
        public string authority { get; set; }
        public string scope { get; set; }
    }

    /// <summary>
    /// Claim type URIs found in Azure AD tokens. A claim's Type is compared against these strings.
    /// </summary>
    public static class AzureConstants
    {
        public const string TenantId = @"http://schemas.microsoft.com/identity/claims/tenantid";
        public const string ObjectId = @"http://schemas.microsoft.com/identity/claims/objectidentifier";
        public const string UserPrincipalName = @"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn";
        public const string Name = "name";
        public const string Role = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";

        /// <summary>
        /// The {0} slot takes one formatted argument, and the trailing slash is part of the
        /// pattern, so each formatted issuer ends in '/'.
        /// </summary>
        public static readonly string IssuerFormat = "https://sts.windows.net/{0}/";
        /// <summary>
        /// Ends in '/', so a tenant or path segment can be appended directly without adding a
        /// separator.
        /// </summary>
        public static readonly string AuthEndpointPrefix = "https://login.microsoftonline.com/";
    }

    /// <summary>
    /// The property names follow the OAuth token response fields, so Newtonsoft binds them without
    /// attributes. expires_in is the token lifetime in seconds.
    /// </summary>
    public class AuthResult
    {
        public string access_token { get; set; }
        /// <summary>
        /// These numeric fields are int, so each JSON value must be a whole number in Int32 range
        /// or deserialization fails; a missing field stays 0.
        /// </summary>
        public int expires_in { get; set; }
        public int expires_on { get; set; }
        public int ext_expires_in { get; set; }
        public string id_token { get; set; }
        public int not_before { get; set; }
        public string refresh_token { get; set; }
        public string resource { get; set; }
        public string scope { get; set; }
        public string token_type { get; set; }
    }
    /// <summary>
    /// Tokens and site names gathered for one signed-in user, together with whether the license
    /// check passed.
    /// </summary>
    public class TokenInfo
    {
        public string IdToken { get; set; }
        public string DeskAppToken { get; set; }
        public string RootSiteName { get; set; }
        public string SpRestToken { get; set; }
        public string MySpRestToken { get; set; }
        public string PlannerToken { get; set; }
        public string OutlookToken { get; set; }
        public string OutlookGraphToken { get; set; }
        public string OneDriveUrl { get; set; }
        public string PersonalRootSiteName { get; set; }
        /// <summary>
        /// Defaults to false, so a TokenInfo whose check never ran reads as unlicensed.
        /// </summary>
        public bool IsLicenseValid { get; set; }
    }
    public class W365AccessTokenInfo
    {
        /// <summary>
        /// Kept as raw text and not parsed here, so any date comparison must parse it first.
        /// </summary>
        public string expireDate { get; set; }
        public string licenseInfo { get; set; }
    }
    public class W365LicenseInfo
    {
        public string id { get; set; }
        /// <summary>
        /// A string rather than a bool, so callers compare it as text, and "true" and "True" are
        /// different values.
        /// </summary>
        public string isValid { get; set; }
    }
    /// <summary>
    /// Mirrors a Graph organization response, which returns its records under a value array.
    /// </summary>
    public class OrganizationResult
    {
        public Organization[] value { get; set; }
    }
    public class Organization
    {
        public string id { get; set; }
        /// <summary>
        /// Nullable, so a JSON null or a missing field gives null rather than a default date.
        /// </summary>
        public DateTime? deletedDateTime { get; set; }
        public string[] businessPhones { get; set; }
        public string city { get; set; }
        public string country { get; set; }
        public string countryLetterCode { get; set; }
        /// <summary>
        /// Not nullable, so a missing field leaves DateTime.MinValue instead of null.
        /// </summary>
        public DateTime createdDateTime { get; set; }
        public string displayName { get; set; }
        public string[] marketingNotificationEmails { get; set; }
        public DateTime? onPremisesLastSyncDateTime { get; set; }
        public string onPremisesSyncEnabled { get; set; }
        public string postalCode { get; set; }
        public string preferredLanguage { get; set; }
        public string privacyProfile { get; set; }
        public string[] securityComplianceNotificationMails { get; set; }
        public string[] securityComplianceNotificationPhones { get; set; }
        public string state { get; set; }
        public string street { get; set; }
        public string[] technicalNotificationMails { get; set; }
        /// <summary>
        /// These arrays stay null when the response omits them, so check them before iterating.
        /// </summary>
        public AssignedPlans[] assignedPlans { get; set; }
        public ProvisionedPlans[] provisionedPlans { get; set; }
        public VerifiedDomain[] verifiedDomains { get; set; }

    }

    public class VerifiedDomain
    {
        public string capabilities { get; set; }
        public bool isDefault { get; set; }
        public bool isInitial { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string rootSite { get { return "https://" + name.ToLower().Split('.')[0] + ".sharepoint.com"; } }
        public string myPersonalSite { get { return "https://" + name.ToLower().Split('.')[0] + "-my.sharepoint.com"; } }

    }

    public class ProvisionedPlans
    {
        public string capabilityStatus { get; set; }
        public string provisioningStatus { get; set; }
        public string service { get; set; }
    }

    public class AssignedPlans
    {
        public DateTime assignedDateTime { get; set; }
        public string capabilityStatus { get; set; }
        public string service { get; set; }
        public string servicePlanId { get; set; }
    }
}
