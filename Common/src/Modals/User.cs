/*
 * Holds one user's ids, tenant, name and role together with a list of Permission entries.
 */
using System.Collections.Generic;

namespace Common.Modals
{
    public class User
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string TenantId { get; set; }
        public string Name { get; set; }
        public string UserRole { get; set; }
        public List<Permission> UserPermissions { get; set; }
    }
}
