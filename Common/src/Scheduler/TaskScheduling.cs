/*
 * Runs one stored schedule and records its outcome. ExecuteAsync loads the schedule by id. If the
 * schedule type is powerShell, it builds a PowerShell command from an action claim and a
 * configured DLL path; otherwise it hands the action to a Node script located through NodeConfig.
 * The result, or the exception message on failure, is written back to the schedule as
 * LastRunStatus with a UTC timestamp. A Queued result also sets Status to Queued inside the
 * schedule-info row's JSON.
 */
using Common.Modals;
using Jering.Javascript.NodeJS;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Common.Service;
using Microsoft.Extensions.Configuration;

namespace Common.Scheduler
{
    public class TaskScheduling : IScheduledTask
    {
        /// <summary>
        /// This class-wide logger is used only for the Fatal entry in the catch block; every other
        /// message goes to the injected _log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// ExecuteAsync loads its schedule using its own ScheduleId parameter, not this field.
        /// </summary>
        public string _ScheduleId;
        private INodeJSService _nodeServices;
        private NodeConfig _nodeConfig;
        private CommonDBSettings _sqlSettings;
        private string _instrumentationKey;
        private string _serviceHost;
        private readonly SubscriptionService _subscriptionService;
        private readonly IConfiguration _configuration;
        private readonly ILog _log;
        public string ScheduleId
        {
            get => _ScheduleId;
            set => _ScheduleId = value;
        }
        public
             TaskScheduling(INodeJSService nodeServices, NodeConfig nodeConfig, string ScheduleId, IConfiguration configuration, ILog log, CommonDBSettings sqlSettings)
        {

            _nodeServices = nodeServices;
            _nodeConfig = nodeConfig;
            _ScheduleId = ScheduleId;
            _configuration = configuration;
            _log = log;
            _sqlSettings = sqlSettings;
        }

        public async Task<object> ExecuteAsync(string ScheduleId, DateTime NextRunTime, SyncTimeInterval syncTimeInterval, bool RunNow = false)
        {
            _log.Info("Initiate Schedule " + ScheduleId);
            // If the PowerShell claim has no command, result stays an empty string, and that empty
            // string is stored as LastRunStatus.
            dynamic result = string.Empty;
            dynamic payload = new JObject();
            ScheduleWrapper Schedule = DBManagerV2.GetSchedule(ScheduleId);
            try
            {
                // The schedule's own LibraryKey and IndexFileName replace the NodeConfig defaults
                // only when they are non-empty.
                string libraryKey = _nodeConfig.DefaultLibKey;
                string indexFileName = _nodeConfig.DefaultIndexFileName;
                if (!string.IsNullOrEmpty(Schedule.LibraryKey))
                {
                    libraryKey = Schedule.LibraryKey;
                }
                if (!string.IsNullOrEmpty(Schedule.IndexFileName))
                {
                    indexFileName = Schedule.IndexFileName;
                }
                // LibraryPath is a composite format string: {0} takes the library key and {1} the
                // index file. With ./libs/{0}/{1}, synclib and index.js, this gives
                // ./libs/synclib/index.js, resolved to a full path against the current directory.
                var FilePath = System.IO.Path.GetFullPath(string.Format(_nodeConfig.LibraryPath, libraryKey, indexFileName));
                if (Schedule.Type == Constant.SchedulePowershellType)
                {
                    _log.Info("Initiate Do Execute function for  powerShell " + JsonConvert.SerializeObject(Schedule));
                    // ActionName is split on underscores: FsAudit_Scan gives the app FsAudit, the
                    // action Scan and the claim file ./Resources/FsAuditAppClaims.json. Any parts
                    // after a second underscore are ignored. A name with no underscore throws at
                    // index 1 and goes to the catch block.
                    string[] appAndAction = Schedule.ActionName.Split("_");
                    string ActionName = appAndAction[1];
                    RoleManager.claimFilePath = "./Resources/" + appAndAction[0] + "AppClaims.json";
                    ActionClaim actionClaim = RoleManager.GetActionClaim(ActionName);
                    if (!string.IsNullOrEmpty(actionClaim.Command))
                    {
                        var updatedCommand = string.Empty;
                        // The app prefix picks which configured DLL path replaces the
                        // [~EXECUTINGDIR] placeholder; any prefix other than FsAudit or LogonAudit
                        // gets the AdAudit path. A command without the matching placeholder is
                        // passed on unchanged.
                        if (appAndAction[0] == "FsAudit")
                        {
                            updatedCommand = actionClaim.Command.Replace("[~EXECUTINGDIR]/FsAuditor.dll", _configuration["GingerExAuditor:FsAuditDllPath"]);

                        }
                        else if (appAndAction[0] == "LogonAudit")
                        {
                            updatedCommand = actionClaim.Command.Replace("[~EXECUTINGDIR]/LogonAuditor.dll", _configuration["GingerExAuditor:LogonAuditDllPath"]);

                        }
                        else 
                        {
                            updatedCommand = actionClaim.Command.Replace("[~EXECUTINGDIR]/AdAuditor.dll", _configuration["GingerExAuditor:AdAuditDllPath"]);
                        }
                        GingerExAuditEngine.PowerShellExecutor callPowerShellExecute = new GingerExAuditEngine.PowerShellExecutor(updatedCommand, Schedule.Input, "");
                        result = callPowerShellExecute.DoExecute();
                    }
                }
                else
                {
                    _log.Info("Initiate Do Execute function for nodeService " + JsonConvert.SerializeObject(Schedule));
                    NodeService nodeService;
                    // Only JalviMexAutomate passes the service host, the client ids and the four
                    // license settings (as one tuple) to the Node script.
                    if (_configuration["CommonProps:AppName"] == "JalviMexAutomate")
                    {
                        nodeService = new NodeService(Schedule.ActionName, _nodeServices, FilePath, Schedule.Input, _configuration["JalviMexAutomate:ServiceHost"], _configuration["JalviMexAutomate:AdalConfig:ClientId"], (_configuration["JalviMexAutomate:LicenseInfo:JalvimexLicenseHost"], _configuration["JalviMexAutomate:LicenseInfo:VelsatoLicenseHost"], _configuration["JalviMexAutomate:LicenseInfo:VelsatoBoardsProLicenseId"], _configuration["JalviMexAutomate:LicenseInfo:PlannerProComponent"]), _configuration["JalviMexAutomate:AdalConfigForOfficeApp:ClientId"]);
                    }
                    else
                    {
                        nodeService = new NodeService(Schedule.ActionName, _nodeServices, FilePath, Schedule.Input);
                    }
                    result = await nodeService.DoExecute(false);
                }
                _log.Info(string.Format("Initiate Do Execute function result {0} - ScheduleId {1}", result, Schedule.ScheduleId));
            }
            catch (Exception ex)
            {
                // On failure, the exception message is saved as LastRunStatus with a timestamp,
                // and then the exception is rethrown, so the caller still sees it and the Queued
                // handling below does not run.
                result = ex.Message;
                log.Fatal(ex);
                _log.Error("Error in Taskscheduling ExecuteAsync function " + ex + " ScheduleId - " + Schedule.ScheduleId);
                payload["LastRunStatus"] = result;
                payload["LastUpdatedTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                DBManagerV2.UpdateSchedule(Schedule.ScheduleId, payload);
                throw ex;

            }
                // Only LastRunStatus and LastUpdatedTime are sent. The timestamp is UTC with a
                // literal Z, and FFF prints up to three fraction digits without trailing zeros.
                payload["LastRunStatus"] = result;
                payload["LastUpdatedTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                DBManagerV2.UpdateSchedule(Schedule.ScheduleId, payload);

                // Only a result equal to Queued, from either branch, updates the schedule-info
                // row; if no row is found for the ScheduleId, this step is skipped.
                if (result == "Queued")
                {
                    Modals.PowerBiSyncModel.ScheduleInfo ScheduleInfo = await DBManagerV2.GetScheduleInfo(Schedule.ScheduleId);
                    if (ScheduleInfo != null)
                    {
                        // The row's value holds serialized backup settings. It is deserialized,
                        // given the Status Queued and serialized again, and then the row is
                        // written, keyed by ScheduleId, to the table named in configuration.
                        Modals.PowerBiSyncModel.BackupSettingsWrapper backupSettings = JsonConvert.DeserializeObject<Modals.PowerBiSyncModel.BackupSettingsWrapper>(ScheduleInfo.value);
                        backupSettings.Status = "Queued";
                        ScheduleInfo.value = JsonConvert.SerializeObject(backupSettings);
                        await DBManagerV2.UpdateDataInTable("ScheduleId", Schedule.ScheduleId, ScheduleInfo, _configuration["JalviMexAutomate:DBSettings:ScheduleInfoTableName"]);
                    }
                }

                return result;
            }
        }
    }
