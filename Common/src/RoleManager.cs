/*
 * Reads role and action definitions from a JSON claim file at claimFilePath and parses the file
 * again on every call. The file holds an "ActionClaims" array of ActionClaim and a "Roles" object
 * that maps each role name to a comma-separated list of action names, where "*" marks full access.
 * GetRoleInfos joins the two sections by looking up each listed action.
 */
using Common.Modals;
using Common.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common
{
    public static class RoleManager
    {
        /// <summary>
        /// This must be set before any call. Path.GetFullPath resolves a relative path against the
        /// current directory.
        /// </summary>
        public static string claimFilePath;

        public static ActionClaim GetActionClaim(string action)
        {
            // Matching ignores case, and an unknown action throws, so callers never receive null.
            var actionClaim = GetStoredActions().FirstOrDefault(item => item.ActionName.Equals(action, StringComparison.OrdinalIgnoreCase));
            if (actionClaim == null)
                throw new InvalidOperationException("Action is invalid");

            return actionClaim;
        }

        public static List<ActionClaim> GetStoredActions()
        {
            dynamic filedata = GetFileDataAsDynamic();
            return filedata.ActionClaims.ToObject<List<ActionClaim>>();
        }

        public static List<string> GetActionsForRole(string roleName)
        {
            dynamic filedata = GetFileDataAsDynamic();
            // An unknown role throws KeyNotFoundException. The split does not trim, so "read,
            // write" yields "read" and " write".
            var roles = ((Dictionary<string, string>)filedata.Roles.ToObject<Dictionary<string, string>>())[roleName];
            return roles.Split(',').ToList();
        }

        static object GetFileDataAsDynamic()
        {

            var json = File.ReadAllText(Path.GetFullPath(claimFilePath));
            // An empty file throws here, and a missing file throws from File.ReadAllText.
            if (string.IsNullOrEmpty(json))
                throw new InvalidOperationException("Claim file not configured");

            return JObject.Parse(json);
        }

        public static List<string> GetFullAccessRole()
        {
            dynamic filedata = GetFileDataAsDynamic();
            // Only roles whose value is exactly "*" count, so "*,read" is not full access. It
            // throws when IsCountNotZero reports no such role.
            var roles = ((Dictionary<string, string>)filedata.Roles.ToObject<Dictionary<string, string>>()).ToList().Where(x => x.Value == "*").Select(x => x.Key).ToList();
            if (!roles.IsCountNotZero())
                throw new InvalidOperationException("Full access role does not defined in Config file");
            return roles;
        }

        public static List<RoleInfo> GetRoleInfos()
        {
            var info = new List<RoleInfo>();

            dynamic filedata = GetFileDataAsDynamic();
            var roles = (Dictionary<string, string>)filedata.Roles.ToObject<Dictionary<string, string>>();
            foreach (var role in roles)
            {
                var roleInfo = new RoleInfo()
                {
                    RoleName = role.Key
                };

                // An empty entry, such as from a trailing comma, and "*" are kept as actions with
                // no Args. Every other name is looked up, which throws for an action missing from
                // ActionClaims, and each lookup rereads the file.
                var list = role.Value.Split(',').ToList();
                foreach (var item in list)
                {
                    var actionInfo = new ActionInfo() { ActionName = item };
                    if (!string.IsNullOrEmpty(item) && "*" != item)
                    {
                        var actionClaim = GetActionClaim(item);
                        if (actionClaim != null)
                        {
                            if (actionClaim.Arguments != null)
                                actionInfo.Args = GetActionClaim(item).Arguments.Keys.ToList();
                        }
                    }
                    roleInfo.Actions.Add(actionInfo);
                }

                info.Add(roleInfo);
            }

            return info;
        }


    }
}
