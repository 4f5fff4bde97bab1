using Common.Modals;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Runs an auditor action named "App_Action" (for example "AdAudit_GetUserGuid"): its claim
    /// comes from ./Resources/{App}AppClaims.json, and "[~EXECUTINGDIR]/engine.dll" in the claim's
    /// command becomes the configured path of the app's engine.
    /// </summary>
    public static class ActionExecutor
    {
        public static string AdAuditDllPath { get; set; }
        public static string FsAuditDllPath { get; set; }
        public static string LogonAuditDllPath { get; set; }
        public static string MailMigrationDllPath { get; set; }
        public static string SpMigrationDllPath { get; set; }

        public static Task<object> ExecuteCommand(string actionName, string input)
        {
            string[] appAndAction = actionName.Split("_");
            RoleManager.claimFilePath = "./Resources/" + appAndAction[0] + "AppClaims.json";
            ActionClaim actionClaim = RoleManager.GetActionClaim(appAndAction[1]);
            string enginePath = appAndAction[0] switch
            {
                "FsAudit" => FsAuditDllPath,
                "LogonAudit" => LogonAuditDllPath,
                "MailMigration" => MailMigrationDllPath,
                "SpMigration" => SpMigrationDllPath,
                _ => AdAuditDllPath
            };
            string command = Regex.Replace(actionClaim.Command, @"\[~EXECUTINGDIR\]/[\w.]+\.dll", enginePath ?? string.Empty);
            return Task.Run<object>(() => new GingerExAuditEngine.PowerShellExecutor(command, input, string.Empty).DoExecute());
        }
    }
}
