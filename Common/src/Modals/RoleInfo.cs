/*
 * Maps a role name to the actions it may run, each with argument strings; both constructors start
 * their lists empty so items can be added at once.
 */
using System.Collections.Generic;

namespace Common.Modals
{
    public class RoleInfo
    {
        public string RoleName { get; set; }
        public List<ActionInfo> Actions { get; set; }
        public RoleInfo()
        {
            Actions = new List<ActionInfo>();
        }
    }
    public class ActionInfo
    {
        public string ActionName { get; set; }
        public List<string> Args { get; set; }
        public ActionInfo()
        {
            Args = new List<string>();
        }
    }
}
