using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using Common.utils;
using Common.Utils;
using Newtonsoft.Json;
using static Common.Modals.PowerBiSyncModel;

namespace CommonExample
{
    /// <summary>
    /// A few calls of the Common library that the program does not make: the automate tables and accounts
    /// in SQLite, the roles of the claims file, a mail through the SES stand-in's outbox and a
    /// Win32 error text.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            string work = Directory.CreateTempSubdirectory("common").FullName;
            string resources = Path.Combine(AppContext.BaseDirectory, "Resources");
            var automate = new JalviMexAutomateDBSettings { ScheduleInfoTableName = "ScheduleInfos", HistoryTableName = "Histories", VelsatoAccountTableName = "VelsatoAccounts", OneDriveAccountTableName = "OneDriveAccounts", PowerBiAccountTableName = "PowerBiAccounts", PlannerAccountTableName = "PlannerAccounts" };
            var settings = new CommonDBSettings { DatabaseName = "Common.sqlite", UserTableName = "Users", ScheduleTableName = "Schedules", DBPath = Path.Combine(work, "Common.sqlite") };
            DBManagerV2.init(settings, new NodeConfig { ConfigFilePath = Path.Combine(resources, "ColumnConfig.json") }, automate);
            DBManagerV2.CreateDatabaseAndTable(settings.DBPath, automate.PlannerAccountTableName);
            var token = new DeviceCodeResTokenWrapper { userId = "u1", upn = "ann@example.test" };
            DBManagerV2.AddDataInTable(automate.PlannerAccountTableName, typeof(AccountWrapper).GetProperties(), new AccountWrapper { userId = "u1", value = JsonConvert.SerializeObject(token) });
            Console.WriteLine("Planner accounts: " + JsonConvert.SerializeObject(DBManagerV2.GetAccounts(automate.PlannerAccountTableName)));

            RoleManager.claimFilePath = Path.Combine(resources, "AdAuditAppClaims.json");
            Console.WriteLine("Roles: " + string.Join(", ", RoleManager.GetRoleInfos().Select(role => role.RoleName + " (" + string.Join(" ", role.Actions.Select(action => action.ActionName)) + ")")));

            Environment.SetEnvironmentVariable("SES_OUTBOX_DIR", Path.Combine(work, "outbox"));
            bool sent = await MailService.SendMail("noreply@example.test", "ann@example.test", "Hello", "<p>Hi Ann</p>", null, "access-key", "secret-key", true);
            Console.WriteLine("Mail sent: " + sent + ", outbox: " + string.Join(", ", Directory.GetFiles(Path.Combine(work, "outbox"))));

            Console.WriteLine("Win32 error 5: " + StringResolver.GetErrorMessageFromWin32ErrorCode(5));
            Console.WriteLine("Work folder: " + work);
        }
    }
}
