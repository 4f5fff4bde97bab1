/*
 * Stores user records (id, tenant, role, permissions) in one database table and treats the whole
 * table as a list. Each public method loads every row through GetUserList, finds a user with
 * case-insensitive comparison, changes the list, then saves it through UpdateUserList, which
 * empties the table and reinserts every user. Lookups differ: CreateUser and GetUser match on
 * tenant plus id, GetUserPermissions matches UserId alone, and the rest match Id alone. Nothing is
 * cached between calls, so each call reads the table afresh.
 */
using Common.Modals;
using Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public static class UserManagement
    {
        /// <summary>
        /// Both Id and UserId are set to userId. A duplicate is rejected only when the same userId
        /// already exists under the same tenant, so one userId can be registered once per tenant.
        /// </summary>
        public static void CreateUser(string name, string userId, string TenantId, string userRole, List<Permission> UserPermissions)
        {
            List<User> users = GetUserList();
            var existingUser = users.FirstOrDefault(item => item.TenantId.EqualsIgnoreCase(TenantId) && item.UserId.EqualsIgnoreCase(userId));
            if (existingUser != null)
            {
                throw new Exception("User already registered");
            }
            var user = new User
            {
                Id = userId,
                Name = name,
                TenantId = TenantId,
                UserId = userId,
                UserPermissions = UserPermissions,
                UserRole = userRole
            };
            users.Add(user);
            UpdateUserList(users);
        }

        /// <summary>
        /// Matches on UserId across all tenants, so when a userId exists in several tenants the
        /// first stored row's permissions are returned.
        /// </summary>
        public static List<Permission> GetUserPermissions(string userId)
        {
            var userslist = GetUserList();

            var user = userslist.FirstOrDefault(item => item.UserId.EqualsIgnoreCase(userId));

            if (user == null)
            {
                throw new Exception("You don't have privilege to access the portal. Please contact your administrator");
            }

            return user.UserPermissions;
        }
        public static void DeleteUser(string id)
        {
            var users = GetUserList();
            var user = users.FirstOrDefault(item => item.Id.EqualsIgnoreCase(id));
            if (user == null)
            {
                throw new Exception($"User with id '{id}' not found");
            }
            users.Remove(user);
            UpdateUserList(users);
        }

        public static List<User> GetAllUsers()
        {
            return GetUserList();
        }

        /// <summary>
        /// Only permissions, role, tenant and name are copied from the given user. Id and UserId of
        /// the stored record stay as they were.
        /// </summary>
        public static void UpdateUser(string id, User user)
        {
            var users = GetUserList();
            var existingUser = users.FirstOrDefault(item => item.Id.EqualsIgnoreCase(id));
            if (existingUser == null)
            {
                throw new Exception($"User with name '{user.Name}' not found");
            }
            existingUser.UserPermissions = user.UserPermissions;
            existingUser.UserRole = user.UserRole;
            existingUser.TenantId = user.TenantId;
            existingUser.Name = user.Name;
            UpdateUserList(users);
        }

        public static void UpdatePermission(string id, List<Permission> UserPermissions)
        {
            var users = GetUserList();
            var existingUser = users.FirstOrDefault(item => item.Id.EqualsIgnoreCase(id));
            if (existingUser == null)
            {
                throw new Exception($"User with id '{id}' not found");
            }
            existingUser.UserPermissions = UserPermissions;

            UpdateUserList(users);
        }

        /// <summary>
        /// Unlike the other lookups, a miss here throws UnauthorizedAccessException, so callers can
        /// treat an unknown tenant and id pair as an access failure.
        /// </summary>
        public static User GetUser(string tenantId, string id)
        {
            var users = GetUserList();
            var user = users.FirstOrDefault(item => item.Id.EqualsIgnoreCase(id) && item.TenantId.EqualsIgnoreCase(tenantId));
            if (user == null)
            {
                throw new UnauthorizedAccessException($"User with id '{id}' not found");
            }
            return user;
        }

        public static void UpdateRole(string id, string userRole)
        {
            var users = GetUserList();
            var user = users.FirstOrDefault(item => item.Id.EqualsIgnoreCase(id));
            if (user == null)
            {
                throw new Exception($"User with id '{id}' not found");
            }
            user.UserRole = userRole;
            UpdateUserList(users);
        }

        /// <summary>
        /// Returns true once at least one user row exists.
        /// </summary>
        public static bool IsAuthorizationAdded()
        {
            return GetUserList().Count > 0;
        }

        /// <summary>
        /// A null result from the database becomes an empty list, so callers can use Add, Remove
        /// and Count without null checks.
        /// </summary>
        private static List<User> GetUserList()
        {
            var users = GetUserListFromDb();
            if (users == null)
            {
                users = new List<User>();
            }
            return users;
        }

        private static void UpdateUserList(List<User> users)
        {
            UpdateUserListIntoDb(users);
        }

        private static List<User> GetUserListFromDb()
        {
            return DBManagerV2.GetAllDataFromUserTableDB(DBManagerV2._SqlSettings.UserTableName);
        }

        /// <summary>
        /// Replaces the whole table. All rows are deleted first, then each user is inserted using
        /// every public property found by reflection. An empty list leaves the table empty.
        /// </summary>
        private static void UpdateUserListIntoDb(List<User> users)
        {
            string tableName = DBManagerV2._SqlSettings.UserTableName;
            DBManagerV2.RunQuery("DELETE FROM [" + tableName + "]");
            foreach (var user in users)
            {
                DBManagerV2.AddDataInTable(tableName, user.GetType().GetProperties(), user);
            }
        }
    }
}
