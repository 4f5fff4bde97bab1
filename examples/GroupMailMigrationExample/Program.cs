using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Modals;
using GroupMailMigration;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GroupMailMigrationExample
{
    /// <summary>
    /// Migrates the Inbox of one stand-in group mailbox to another (stubs/Ews, kept in a temporary
    /// folder) and prints the migration status and the target Inbox.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            string work = Directory.CreateTempSubdirectory("groupmail").FullName;
            ExchangeService.MailboxRoot = Path.Combine(work, "Mailboxes");
            string sourceInbox = Directory.CreateDirectory(Path.Combine(ExchangeService.MailboxRoot, "sales@contoso.example", "Inbox")).FullName;
            string targetInbox = Directory.CreateDirectory(Path.Combine(ExchangeService.MailboxRoot, "sales@fabrikam.example", "Inbox")).FullName;
            for (int i = 1; i <= 2; i++)
            {
                File.WriteAllText(Path.Combine(sourceInbox, i + ".eml"), "From: anna@contoso.example\r\nTo: sales@contoso.example\r\nSubject: Offer " + i
                    + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\nSee https://contoso.sharepoint.com/sites/sales/Offer" + i + ".docx\r\n");
            }

            var settings = new MailBoxMigrationSettings { GroupMailMigrationDBPath = work, GroupMailMigrationDBName = "GroupMail.sqlite", GroupMailMigrationTableName = "GroupMailMigration" };
            DBManagerV2.init(new CommonDBSettings { UserTableName = "Users", ScheduleTableName = "Schedules" },
                new NodeConfig { ConfigFilePath = Path.Combine(AppContext.BaseDirectory, "ColumnConfig.json") }, null, settings);
            JObject input = JObject.FromObject(new
            {
                sourceUserToken = "source-token",
                targetUserToken = "target-token",
                sourceGroupAddress = "sales@contoso.example",
                targetGroupAddress = "sales@fabrikam.example",
                sourceSiteUrl = "https://contoso.sharepoint.com/sites/sales",
                targetSiteUrl = "https://fabrikam.sharepoint.com/sites/sales",
                action = "Migrate",
                MailBoxMigrationSettings = settings
            });

            var runSpace = new PSRunSpace();
            Console.WriteLine(JsonConvert.SerializeObject(await runSpace.GroupMailMigration(input)));
            while (runSpace.GetStatus().Status != "Completed")
            {
                Thread.Sleep(100);
            }
            Console.WriteLine(JsonConvert.SerializeObject(runSpace.GetStatus(), Formatting.Indented));
            Console.WriteLine("Mailboxes and progress database in " + work);
            foreach (string file in Directory.GetFiles(targetInbox, "*.eml"))
            {
                Console.WriteLine(Path.GetFileName(file) + ": " + File.ReadAllText(file).Trim().Split('\n')[^1]);
            }
        }
    }
}
