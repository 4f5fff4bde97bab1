/*
 * Copies mail from one Microsoft 365 group mailbox's Inbox to another group's Inbox over Exchange
 * Web Services, and records each message's outcome in a database table. GroupMailMigration reads
 * the request, sets the database path, binds the source and target folders, then starts Migrate or
 * ReMigrate on a new thread and returns at once. Migrate pages through the source Inbox and passes
 * each item to migrateMail, while ReMigrate replays a supplied result list through RemigrateMail.
 * Both copy the message's MIME content through mailtargetMigration. Progress lives in the static
 * statusMessage, which GetStatus reads, and the static StopMigration flag, set by stopMigration,
 * ends the item loops.
 */
using Common;
using GroupMailMigration.Common;
using log4net;
using log4net.Config;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Threading;

namespace GroupMailMigration
{
    /// <summary>
    /// Holds one instance field, sqlDbPath, that ties a run to its database, while the progress
    /// record and the stop flag are static and so are shared by every instance and thread.
    /// </summary>
    public class PSRunSpace
    {
        /// <summary>
        /// One logger for the type; its output settings come from the configuration that the
        /// constructor loads.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PSRunSpace));
        public Dictionary<string, string> Status = new Dictionary<string, string>();
        /// <summary>
        /// Read before every item in Migrate and ReMigrate. Because it is static, a stopMigration
        /// call on any instance stops a run that another instance started.
        /// </summary>
        public static bool StopMigration = false;
        /// <summary>
        /// Full path to the database file, set by GroupMailMigration. migrateMail and RemigrateMail
        /// read it, so they depend on that call having run first on the same instance.
        /// </summary>
        public string sqlDbPath = string.Empty;
        /// <summary>
        /// The single progress record for the process. The background loops write Status, Message
        /// and Results into it, and GetStatus hands it out.
        /// </summary>
        public static MigrationView statusMessage = new MigrationView();
        public PSRunSpace()
        {
            // log4net is configured under the entry assembly's repository, but MailLog.config is
            // read from the folder of the executing assembly. Each new instance runs this
            // configuration again.
            var logRepository = LogManager.GetRepository(Assembly.GetEntryAssembly());
            XmlConfigurator.Configure(logRepository, new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MailLog.config")));
            log.Info("Mail migration started");
        }
        /// <summary>
        /// Sets the PowerShell Execution Policy for the current shell.
        /// </summary>
        public string SetExecutionPolicy()
        {
            // Setup the runspace for this shell.
            using var rs = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace();
            // The runspace is opened here and closed when the method returns.
            rs.Open();

            // Construct a PowerShell command and run it in the session...
            var cmd = "Set-ExecutionPolicy RemoteSigned";
            // Invoke blocks until the script ends, and its output is ignored. An error that Invoke
            // throws propagates; otherwise the fixed string below is returned.
            var pipeline = rs.CreatePipeline();
            pipeline.Commands.AddScript(cmd);
            pipeline.Invoke();
            pipeline.Dispose();
            return "Policy updated";
        }

        /// <summary>
        /// Migrate group mail
        /// </summary>
        /// <param name="obj">JObject include group source and target info</param>
        /// <returns>Export message</returns>
        public async Task<MigrationView> GroupMailMigration(JObject obj)
        {
            MigrationView response = new MigrationView();
            // Clears any stop requested earlier, so a stopMigration call made between runs does
            // not cancel the new one.
            StopMigration = false;
            try
            {
                log.Info("Group mail migration called");
                // Round-trips the JObject through its JSON text to fill ExportImportInfo; fields
                // missing from the JSON stay at their defaults.
                ExportImportInfo mailInfo = JsonConvert.DeserializeObject<ExportImportInfo>(obj.ToString());
                // Example: GroupMailMigrationDBPath "data" and DB name "groups.db" give "<current
                // directory>\data\groups.db", because GetFullPath resolves a relative path against
                // the process's current directory.
                sqlDbPath = Path.Combine(Path.GetFullPath(mailInfo.MailBoxMigrationSettings.GroupMailMigrationDBPath), mailInfo.MailBoxMigrationSettings.GroupMailMigrationDBName);
                DBManagerV2.CreateDatabaseAndTable(sqlDbPath, mailInfo.MailBoxMigrationSettings.GroupMailMigrationTableName, mailInfo.MailBoxMigrationSettings.GroupMailMigrationDBName);
                // Both services and folders are resolved here on the caller's thread. A bad token
                // or a missing folder therefore lands in the catch below and returns "Failed-..."
                // instead of starting a thread.
                ExchangeServiceResponse sourceResponse = GetSourceService(mailInfo);
                ExchangeService SourceService = sourceResponse.ExchangeService;
                Folder SourceInbox = sourceResponse.Inbox;
                ExchangeServiceResponse targetResponse = GetTargetService(mailInfo);
                ExchangeService TargetService = targetResponse.ExchangeService;
                Folder TargetInbox = targetResponse.Inbox;
                // Any other action, including a missing one, goes to ReMigrate, which works from
                // info.results rather than from the source Inbox.
                if (mailInfo.action == "Migrate" || mailInfo.action == "Rerun")
                {
                    // The migration runs on its own thread and this call returns "InProgress" at
                    // once. Progress is read afterwards through GetStatus, which shows a failed run
                    // as "Failed".
                    Thread oThread = new Thread(delegate () {
                        RunInBackground(Migrate(mailInfo, SourceService, SourceInbox, TargetService, TargetInbox));
                    });
                    oThread.Start();
                }
                else
                {
                    Thread oThread = new Thread(delegate () {
                        RunInBackground(ReMigrate(mailInfo, SourceService, SourceInbox, TargetService, TargetInbox));
                    });
                    oThread.Start();
                }
                // This response reports only that the thread started; the run's own outcome is
                // written to the static statusMessage.
                response.Status = "Migration progressing";
                response.Message = "InProgress";
            }
            catch (Exception ex)
            {
                log.Error(ex);
                response.Status = "Failed";
                response.Message = "Failed-" + ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Blocks the worker thread until the migration task ends. GetAwaiter().GetResult()
        /// rethrows the task's own exception rather than an AggregateException, so ex.Message below
        /// is the underlying error text.
        /// </summary>
        private static void RunInBackground(Task migration)
        {
            try
            {
                migration.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Overwrites the shared record, so GetStatus reports the failure in place of the
                // last progress message.
                statusMessage.Status = "Failed";
                statusMessage.Message = "Failed-" + ex.Message;
            }
        }

        /// <summary>
        /// Reads the source Inbox in pages of up to 1000 items by advancing the view offset, copies
        /// each item through migrateMail, and stores the gathered results in statusMessage at the
        /// end. A failure on one item is logged and the loop goes on.
        /// </summary>
        public async Task Migrate(ExportImportInfo info, ExchangeService SourceService, Folder SourceInbox,
            ExchangeService TargetService, Folder TargetInbox)
        {
            statusMessage.Status = "InProgress";
            log.Info($"Mail migration called for {info.sourceGroupAddress}");
            List<MigrationStatus> mailResult = new List<MigrationStatus>();

            // Example: 2500 matching items give offsets 0, 1000 and 2000, which return 1000, 1000
            // and 500 items. MoreAvailable is false on the third page, and that ends the loop.
            int pageSize = 1000;
            ItemView view = new ItemView(pageSize);
            bool moreItems = true;
            int exportedItemCount = 0;
            while (moreItems)
            {
                FindItemsResults<Item> fiItems;
                if (info.action == "Rerun")
                {
                    // Rerun picks up only mail received from the last run time, truncated to whole
                    // seconds in UTC, up to now. An unparsable ActionLastRunTime throws here and
                    // the run is marked Failed.
                    DateTime lastrun = DateTime.Parse(info.migrationResult.ActionLastRunTime).ToUniversalTime();
                    // Example: a last run at 10:15:30.750 becomes 10:15:30, so an item received at
                    // 10:15:30.200 is found again. migrateMail then skips it if its stored status
                    // is success.
                    DateTime date = new DateTime(lastrun.Year, lastrun.Month, lastrun.Day, lastrun.Hour, lastrun.Minute, lastrun.Second, DateTimeKind.Utc);
                    SearchFilter searchStart = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, date);
                    SearchFilter searchToday = new SearchFilter.IsLessThan(ItemSchema.DateTimeReceived, DateTime.Now);
                    SearchFilter sfCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And, searchStart, searchToday);
                    fiItems = SourceService.FindItems(SourceInbox.Id, sfCollection, view);
                }
                else
                {
                    fiItems = SourceService.FindItems(SourceInbox.Id, view);
                }

                

                moreItems = fiItems.MoreAvailable;
                if (fiItems != null)
                {
                    for (int i = 0; i < fiItems.Items.Count; i++)
                    {
                        if (!StopMigration)
                        {
                            try
                            {
                                // The count runs across pages, while TotalCount is the total that
                                // matches the search. In the example above, the first item of the
                                // second page shows as "1001 of 2500".
                                exportedItemCount++;
                                log.Info(statusMessage);
                                statusMessage.Message = string.Format("Migrating mails - Processing mail {0} of {1} ", exportedItemCount, fiItems.TotalCount);
                                log.Info(statusMessage.Message);
                                // A null result means either that the item was already recorded as
                                // migrated or that the copy failed; only the success string
                                // updates the message below.
                                string returnResult = await migrateMail(mailResult, info, SourceService, TargetService, TargetInbox, fiItems.Items[i]);
                                if (returnResult == Constant.Successmessage)
                                {
                                    statusMessage.Message = string.Format("Successfully migrated mail {0} of {1} ", exportedItemCount, fiItems.TotalCount);
                                    log.Info(statusMessage.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error(ex);
                            }
                        }
                        else
                        {
                            log.Info($"Migration stopped for {info.sourceGroupAddress} at count {exportedItemCount}");
                            // break leaves only the current page. The while loop still fetches the
                            // later pages, each of which breaks at its first item, and the run
                            // ends marked Completed with the results gathered so far.
                            break;
                        }
                    }
                }
                if (moreItems)
                {
                    view.Offset += pageSize;
                }
            }
            log.Info($"Migration completed for {info.sourceGroupAddress}");
            // Reached after the last page even when stopped; per-item failures show up in Results,
            // not in Status.
            statusMessage.Status = "Completed";
            statusMessage.Message = "Migration Completed";
            statusMessage.Results = mailResult;
        }

        /// <summary>
        /// Binds the source group's Inbox with the caller's OAuth token against the Exchange Online
        /// EWS endpoint. Any error is logged as fatal and rethrown to GroupMailMigration.
        /// </summary>
        public ExchangeServiceResponse GetSourceService(ExportImportInfo exportInfo)
        {
            string sourceUserToken = exportInfo.sourceUserToken;

            ExchangeService service = new ExchangeService();
            Folder Inbox;
            try
            {
                log.Info($"Getting Source service for {exportInfo.sourceGroupAddress}");
                service.Credentials = new OAuthCredentials(sourceUserToken);

                Uri uri = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
                service.Url = uri;

                string subFolders = @"\Inbox";


                // The bound folder is discarded; this call only throws early if the token or the
                // endpoint cannot reach the token user's own mailbox.
                Folder.Bind(service, WellKnownFolderName.MsgFolderRoot);
                // The same well-known folder, but addressed in the group's mailbox through its
                // SMTP address.
                var findFldID = new FolderId(WellKnownFolderName.MsgFolderRoot, exportInfo.sourceGroupAddress);

                Folder root = Folder.Bind(service, findFldID);


                // Splitting @"\Inbox" yields an empty name, then "Inbox". Each step searches the
                // current folder's direct children for that display name and, on a match, descends
                // into it. When nothing matches, root stays where it was, so a missing Inbox
                // leaves the group's message root as the source.
                foreach (string name in subFolders.Split('\\'))
                {
                    // At most one folder comes back, so the inner foreach sets root at most once
                    // per name.
                    FolderView folderView = new FolderView(1);
                    SearchFilter searchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, name);
                    FindFoldersResults findFolderResults = service.FindFolders(root.Id, searchFilter, folderView);

                    if (findFolderResults.TotalCount > 0)
                    {
                        foreach (Folder folder in findFolderResults.Folders)
                        {
                            root = folder;
                        }
                    }
                }

                FolderId sourceInboxID = root.Id;
                Inbox = Folder.Bind(service, sourceInboxID);
                return new ExchangeServiceResponse() { ExchangeService = service, Inbox = Inbox };
            }
            catch (Exception ex)
            {
                log.Fatal(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the source, the target Inbox is bound directly as the well-known Inbox of the
        /// target group address, with the service fixed to the Exchange 2013 SP1 schema. Failures
        /// are logged and rethrown the same way.
        /// </summary>
        public ExchangeServiceResponse GetTargetService(ExportImportInfo importInfo)
        {
            string targetUserToken = importInfo.targetUserToken;
            ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
            Folder Inbox;
            try
            {
                log.Info($"Getting Target service for {importInfo.targetGroupAddress}");
                service.Credentials = new OAuthCredentials(targetUserToken);

                Uri uri = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
                service.Url = uri;


                FolderView folderView = new FolderView(100);
                // Specify the properties to return with the results.
                folderView.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties);
                folderView.PropertySet.Add(FolderSchema.DisplayName);
                // Indicate a deep traversal.
                folderView.Traversal = FolderTraversal.Deep;

                FolderId targetInboxID = new FolderId(WellKnownFolderName.Inbox, importInfo.targetGroupAddress);
                Inbox = Folder.Bind(service, targetInboxID);
                return new ExchangeServiceResponse() { ExchangeService = service, Inbox = Inbox };
            }
            catch (Exception ex)
            {
                log.Fatal(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Copies one source item unless the database already records it as migrated, then saves
        /// its status row and adds it to the run's result list. Returns Constant.Successmessage
        /// after a copy, or null when the item was skipped or failed, so callers cannot tell those
        /// two cases apart.
        /// </summary>
        public async Task<dynamic> migrateMail(List<MigrationStatus> mailResult, ExportImportInfo importInfo,
            ExchangeService SourceService, ExchangeService TargetService, Folder Inbox, Item item
           )
        {
            string status=null;
            MigrationStatus mailmigrationStatus = new MigrationStatus()
            {
                SourceGroupMail = importInfo.sourceGroupAddress,
                TargetGroupMail = importInfo.targetGroupAddress,
                SourceGroupSiteUrl = importInfo.sourceSiteUrl,
                TargetGroupSiteUrl = importInfo.targetSiteUrl,
                SourceMailId  = item.Id.UniqueId,
                SourceMailKey = item.Id.UniqueId + "_" + importInfo.targetGroupAddress,
                SourceItemId = JsonConvert.SerializeObject(item.Id),
                SourceItemClass = item.ItemClass,
                Status = Constant.InProgressmessage,
                StatusCode = Constant.InProgressCode,
                Message = item.Subject,
                LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow)
            };
            // The stored row is round-tripped through JSON to turn whatever GetMailMigrationStatus
            // returns into a MigrationStatus. When a row exists, it replaces the default record
            // and keeps its earlier status and code.
            MigrationStatus migrationInfo = JsonConvert.DeserializeObject<MigrationStatus>(JsonConvert.SerializeObject(DBManagerV2.GetMailMigrationStatus(item.Id.UniqueId + "_" + importInfo.targetGroupAddress, sqlDbPath)));
            if (migrationInfo != null)
            {
                mailmigrationStatus = migrationInfo;
            }
            // A row whose StatusCode is already SuccessCode is not copied again. status stays
            // null, and the row is written back as it was read.
            if (mailmigrationStatus != null && mailmigrationStatus.StatusCode != Constant.SuccessCode)
            {
                try
                {
                    await mailtargetMigration(importInfo, SourceService, TargetService, Inbox, item.Id);
                    status = Constant.Successmessage;
                }
                catch (Exception ex)
                {
                    // Exchange's type-mismatch error for a meeting request is counted as success
                    // rather than failure. The check compares the exact English message text.
                    if (item.ItemClass == "IPM.Schedule.Meeting.Request" && ex.Message.Contains("The type of the object in the store (MeetingRequest) does not match that of the local object (Message)"))
                    {
                        status = Constant.Successmessage;
                    }
                    else
                    {
                        status = null;
                        mailmigrationStatus.Status = Constant.Failedmessage + ex.Message;
                        mailmigrationStatus.StatusCode = Constant.ErrorCode;
                        mailmigrationStatus.LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                    }
                    // Logged as fatal in both branches, including the accepted meeting-request
                    // case.
                    log.Fatal(ex);
                }

            }
            if (status == Constant.Successmessage)
            {
                mailmigrationStatus.Status = status;
                mailmigrationStatus.StatusCode = Constant.SuccessCode;
                mailmigrationStatus.LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
            }

            // A row that existed is updated by SourceMailKey; a new record is inserted from its
            // public properties.
            if (migrationInfo != null)
            {
                await DBManagerV2.UpdateDataInTable("SourceMailKey", mailmigrationStatus.SourceMailKey, mailmigrationStatus, importInfo.MailBoxMigrationSettings.GroupMailMigrationTableName, sqlDbPath);
            }
            else
            {
                PropertyInfo[] propInfoList = mailmigrationStatus.GetType().GetProperties();
                DBManagerV2.AddDataInTable(importInfo.MailBoxMigrationSettings.GroupMailMigrationTableName, propInfoList, mailmigrationStatus, sqlDbPath);
            }

            // A source ID already listed for this target is not added again, so the first record
            // for it stays in the results.
            if (mailResult.Find(i => i.SourceMailId == mailmigrationStatus.SourceMailId && i.TargetGroupMail == mailmigrationStatus.TargetGroupMail) == null)
            {
                mailResult.Add(mailmigrationStatus);
            }
            return status;
        }

        /// <summary>
        /// Fetches the source item's MIME content, rewrites the site URLs, and saves the result as
        /// a new message in the target Inbox. Errors are rethrown to the caller, which records
        /// them.
        /// </summary>
        public async Task<dynamic> mailtargetMigration(ExportImportInfo importInfo, ExchangeService SourceService, ExchangeService TargetService, Folder Inbox, ItemId itemId)
        {
            try
            {
                PropertySet MailBag = new PropertySet(ItemSchema.MimeContent);
                EmailMessage email = EmailMessage.Bind(SourceService, itemId, MailBag);

                // The MIME body is decoded and re-encoded as Latin-1, which maps every byte to one
                // character and back, so 8-bit content is copied unchanged.
                string MailMimeMsg = Encoding.Latin1.GetString(email.MimeContent.Content);
                MailMimeMsg = MailMimeMsg.Replace(importInfo.sourceSiteUrl, importInfo.targetSiteUrl);
                string sourceSiteUrl = WebUtility.UrlEncode(importInfo.sourceSiteUrl).ToLower();
                string targetSiteUrl = WebUtility.UrlEncode(importInfo.targetSiteUrl).ToLower();
                MailMimeMsg = MailMimeMsg.Replace(sourceSiteUrl, targetSiteUrl);

                byte[] MailContent = Encoding.Latin1.GetBytes(MailMimeMsg);

                EmailMessage eItem = new EmailMessage(TargetService);
                eItem.MimeContent = new MimeContent("us-ascii", MailContent);

                // Set before Save, so the value is part of the item when it is created in the
                // target folder.
                ExtendedPropertyDefinition PR_MESSAGE_FLAGS = new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer);
                eItem.SetExtendedProperty(PR_MESSAGE_FLAGS, "1");
                eItem.Save(Inbox.Id);
                return eItem;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        #region re-migration

        /// <summary>
        /// Retries the entries passed in info.results instead of querying the source folder. If
        /// results is missing, the JSON round trip gives null and failedResults.Count throws, which
        /// RunInBackground reports as Failed.
        /// </summary>
        public async Task ReMigrate(ExportImportInfo info, ExchangeService SourceService, Folder SourceInbox,
            ExchangeService TargetService, Folder TargetInbox)
        {
            statusMessage.Status = "InProgress";
            log.Info($"Mail migration called for {info.sourceGroupAddress}");
            List<MigrationStatus> mailResult = new List<MigrationStatus>();
            // The JSON round trip converts whatever info.results holds into a list of
            // MigrationStatus.
            List<MigrationStatus> failedResults = JsonConvert.DeserializeObject<List<MigrationStatus>>(JsonConvert.SerializeObject(info.results));
            
            int exportedItemCount = 0;
            // Progress is counted against the list length. There is no paging, and a stop breaks
            // the only loop, after which the run is still marked Completed.
            for (int i = 0; i < failedResults.Count; i++)
            {
                if (!StopMigration)
                {
                    try
                    {
                        exportedItemCount++;
                        log.Info(statusMessage);
                        statusMessage.Message = string.Format("Migrating mails - Processing mail {0} of {1} ", exportedItemCount, failedResults.Count);
                        log.Info(statusMessage.Message);
                        String returnResult = await RemigrateMail(mailResult, info, SourceService, TargetService, TargetInbox, failedResults[i]);
                        if (returnResult == Constant.Successmessage)
                        {
                            statusMessage.Message = string.Format("Successfully migrated mail {0} of {1} ", exportedItemCount, failedResults.Count);
                            log.Info(statusMessage.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }
                else
                {
                    log.Info($"Migration stopped for {info.sourceGroupAddress} at count {exportedItemCount}");
                    break;
                }
            }
            log.Info($"Migration completed for {info.sourceGroupAddress}");
            statusMessage.Status = "Completed";
            statusMessage.Message = "Migration Completed";
            statusMessage.Results = mailResult;
        }

        /// <summary>
        /// Rebuilds the ItemId from the SourceItemId JSON that migrateMail stored and retries the
        /// copy, keeping the entry's own status and code. Unlike migrateMail it reads no database
        /// row, so an entry passed with SuccessCode is skipped and returns null.
        /// </summary>
        public async Task<dynamic> RemigrateMail(List<MigrationStatus> mailResult, ExportImportInfo importInfo,
         ExchangeService SourceService, ExchangeService TargetService, Folder Inbox, MigrationStatus item)
        {
            // SourceItemId must hold the JSON of an ItemId, as migrateMail writes it.
            ItemId itemId = JsonConvert.DeserializeObject<ItemId>(item.SourceItemId.ToString());
            string status = null;
            MigrationStatus mailmigrationStatus = new MigrationStatus()
            {
                SourceGroupMail = importInfo.sourceGroupAddress,
                TargetGroupMail = importInfo.targetGroupAddress,
                SourceGroupSiteUrl = importInfo.sourceSiteUrl,
                TargetGroupSiteUrl = importInfo.targetSiteUrl,
                SourceMailId = itemId.UniqueId,
                SourceMailKey = itemId.UniqueId + "_" + importInfo.targetGroupAddress,
                SourceItemId = item.SourceItemId,
                SourceItemClass = item.SourceItemClass,
                Status = item.Status,
                StatusCode = item.StatusCode,
                Message = item.Message,
                LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow)
            };
            if (mailmigrationStatus != null && mailmigrationStatus.StatusCode != Constant.SuccessCode)
            {
                try
                {
                    await mailtargetMigration(importInfo, SourceService, TargetService, Inbox, itemId);
                    status = Constant.Successmessage;
                }
                catch (Exception ex)
                {
                    if (item.SourceItemClass == "IPM.Schedule.Meeting.Request" && ex.Message.Contains("The type of the object in the store (MeetingRequest) does not match that of the local object (Message)"))
                    {
                        status = Constant.Successmessage;
                    }
                    else
                    {
                        status = null;
                        mailmigrationStatus.Status = Constant.Failedmessage + ex.Message;
                        mailmigrationStatus.StatusCode = Constant.ErrorCode;
                        mailmigrationStatus.LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                    }
                    log.Fatal(ex);
                }

            }
            if (status == Constant.Successmessage)
            {
                mailmigrationStatus.Status = status;
                mailmigrationStatus.StatusCode = Constant.SuccessCode;
                mailmigrationStatus.LastUpdatedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
            }

            // Here the result list is filled before the database write, so an entry is listed even
            // if that write then throws.
            if (mailResult.Find(i => i.SourceMailId == mailmigrationStatus.SourceMailId && i.TargetGroupMail == mailmigrationStatus.TargetGroupMail) == null)
            {
                mailResult.Add(mailmigrationStatus);
            }
             if (mailmigrationStatus != null)
            {
                // The key is rebuilt from the unique ID and the target address exactly as
                // migrateMail builds it, so this write matches the row from the first run.
                await DBManagerV2.UpdateDataInTable("SourceMailKey", mailmigrationStatus.SourceMailKey, mailmigrationStatus, importInfo.MailBoxMigrationSettings.GroupMailMigrationTableName, sqlDbPath);
            }
            else
            {
                PropertyInfo[] propInfoList = mailmigrationStatus.GetType().GetProperties();
                DBManagerV2.AddDataInTable(importInfo.MailBoxMigrationSettings.GroupMailMigrationTableName, propInfoList, mailmigrationStatus, sqlDbPath);
            }
            return status;
        }

        #endregion
        /// <summary>
        /// Returns the static progress record shared by every instance; between runs it still holds
        /// the last run's final state.
        /// </summary>
        public MigrationView GetStatus()
        {
            return statusMessage;
        }

        /// <summary>
        /// Takes effect at the next item check in Migrate or ReMigrate; the item being copied at
        /// that moment finishes first.
        /// </summary>
        public void stopMigration()
        {
            StopMigration = true;
        }
    }
}
