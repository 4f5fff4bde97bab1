/*
 * Describes one named action with command text, type, two flags and a name-to-value argument map
 * that the constructor creates empty, so entries can be added at once.
 */
using System.Collections.Generic;


namespace Common.Modals
{
    public class ActionClaim
    {
        public string ActionName { get; set; }
        public bool IsAppendArgValue { get; set; }
        public Dictionary<string, string> Arguments { get; set; }
        public string Command { get; set; }
        public string Type { get; set; }
        public bool IsOpenCommand { get; set; }
        public ActionClaim()
        {
            Arguments = new Dictionary<string, string>();
        }
    }
}
