/*
 * Carries one permission check: the API action it guards plus a claim name and value, all three
 * passed to its only constructor.
 */
using Microsoft.AspNetCore.Authorization;

namespace Common.Modals
{
    public class Permission
    {
        public string ActionName { get; set; }
        /// <summary>
        /// A field, not a property, preset to Permission on every instance.
        /// </summary>
        public string ClaimType = "Permission";
        public string ClaimName { get; set; }
        public string ClaimValue { get; set; }
        /// <param name="actionName"> api action name is passed here to validate</param>
        public Permission(string actionName, string claimName, string claimValue)
        {
            ActionName = actionName;
            ClaimName = claimName;
            ClaimValue = claimValue;
        }
    }
}
