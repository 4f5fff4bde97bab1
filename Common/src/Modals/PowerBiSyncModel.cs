/*
 * Groups, as nested classes, the data shapes for scheduled export and sync jobs: per-job settings
 * for board and plan exports, user token records, device-code sign-in results, and schedule and
 * history rows. BackupSettingsWrapper is the hub, carrying job identity, account pairs and run
 * state plus up to three kinds of export settings, and ScheduleData wraps it with an action name
 * and library details. Several small classes pair a key such as a user or schedule id with one
 * string value. Lists and nested objects have no defaults, so they are null until filled.
 */
using Jering.Javascript.NodeJS;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace Common.Modals
{
    public class PowerBiSyncModel
    {
        /// <summary>
        /// Export settings for boards: column choices, file name and type, target drive item, an
        /// overwrite flag and board selection, where areAllBoards sits beside explicit
        /// SelectedBoards and ExcludedBoards lists.
        /// </summary>
        public class OneDriveBackupSettings
        {
            public ColumnSettings ColumnSettings { get; set; }
            public bool DonotOverwriteFile { get; set; }
            /// <summary>
            /// Typed as object, so excluded entries keep whatever JSON shape they arrive in, unlike
            /// SelectedBoards which binds to Board.
            /// </summary>
            public List< object> ExcludedBoards { get; set; }
            public string FileName { get; set; }
            public string FileType { get; set; }
            public DriveSettings SelectedOneDriveItem { get; set; }    
            public bool areAllBoards { get; set; }
            public List<Board> SelectedBoards { get; set; }
        }

        /// <summary>
        /// Inside PowerBiSyncModel this nested ColumnSettings hides Common.Modals.ColumnSettings
        /// from ConfigItems, so the bare name here always means this one; outside code must qualify
        /// it.
        /// </summary>
        public class ColumnSettings
        {
            public string activitiesType { get; set; }

            public string assignedToFormat { get; set; }

            public string attachmentFormat { get; set; }

            public string checklistFormat { get; set; }

            public string likesFormat { get; set; }

            public string followsFormat { get; set; }

            public bool includeCustomFields { get; set; }

            public bool resolveSubCardsandDep { get; set; }

            public bool includeBoardDetails { get; set; }

            public string teamsCommentsType { get; set; }

            public string commentsType { get; set; }

            public List<string> selectedColumns { get; set; }
        }

        /// <summary>
        /// Plan counterpart of OneDriveBackupSettings, using ColumnSettingsForPlanner; here
        /// SelectedPlans is a list of object rather than of Plan.
        /// </summary>
        public class OneDriveBackupSettingsForPlanner
        {
            public ColumnSettingsForPlanner ColumnSettings { get; set; }
            public bool DonotOverwriteFile { get; set; }
            public List<object> ExcludedPlans { get; set; }
            public string FileName { get; set; }
            public string FileType { get; set; }
            public DriveSettings SelectedOneDriveItem { get; set; }
            public bool areAllPlans { get; set; }
            public List<object> SelectedPlans { get; set; }
        }


        /// <summary>
        /// A subset of the board ColumnSettings fields plus fetchTaskdetails and
        /// resolveTaskDependencies flags.
        /// </summary>
        public class ColumnSettingsForPlanner
        {
            public string assignedToFormat { get; set; }

            public string attachmentFormat { get; set; }

            public string checklistFormat { get; set; }

            public bool includeCustomFields { get; set; }

            public bool fetchTaskdetails { get; set; }

            public bool resolveTaskDependencies { get; set; }      

            public string commentsType { get; set; }

            public List<string> selectedColumns { get; set; }
        }

        public class  DriveSettings {
            public string name { get; set; }
            public string id { get; set; }
        }
        /// <summary>
        /// Plan selection for a PowerBiInfo job: the same all, selected and excluded plan fields as
        /// the planner export, plus description and custom-field flags and an id and name.
        /// </summary>
        public class PowerBiInfo
        {
            public List<object> ExcludedPlans { get; set; }
            public string id { get; set; }
            public string name { get; set; }
            public bool includeDescription { get; set; }
            public bool includeCustomFields { get; set; }
            public bool areAllPlans { get; set; }
            public List<object> SelectedPlans { get; set; }
            
            
        }
        /// <summary>
        /// SelectedBoards binds here, so JSON for a selected board must fit these fields; Id is an
        /// int, so a non-numeric id value fails deserialization.
        /// </summary>
        public class Board
        {
            public string key { get; set; }
            public string text { get; set; }

            public int Id { get; set; }

         
            public string siteUrl { get; set; }

            
            public string BoardListId { get; set; }

         
            public string Type { get; set; }

            public string siteTitle { get; set; }


            public string siteName { get; set; }

            public bool selected { get; set; }
        }
       
        /// <summary>
        /// Plan carries both Id and id as ints; Newtonsoft binds a JSON key to an exact-case match
        /// first, so an "id" key fills id and leaves Id at zero.
        /// </summary>
        public class Plan
        {
            public string key { get; set; }
            public string text { get; set; }
            public int Id { get; set; }
            public bool selected { get; set; }
            public int id { get; set; }
            public string owner { get; set; }
            [JsonProperty("@odata.etag", NullValueHandling = NullValueHandling.Ignore)]
            public string etag { get; set; }
            public string createdDateTime { get; set; }
            public CreatedBy createdBy { get; set; }
        }

        public class UserOrApplication
        {
            public string displayName { get; set; }
            public string id { get; set; }
        }

        public class CreatedBy
        {
            public UserOrApplication user { get; set; }
            public UserOrApplication application { get; set; }
        }

      

        /// <summary>
        /// One signed-in user's token record: tenant, UPN and user id with a refresh token and a
        /// second one named RefreshTokenForW365.
        /// </summary>
        public class UserTokenValue
        {
            public string tenantId { get; set; }
            public string upn { get; set; }
            public string userId { get; set; }

            public string refreshToken { get; set; }
            public string RefreshTokenForW365 { get; set; }
        }

        /// <summary>
        /// Same key-plus-string-value shape as AccountWrapper, ScheduleInfo and
        /// HistoryTableWrapper; any structure in value is left to the caller to parse.
        /// </summary>
        public class TokenWrapper
        {
            public string key { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Token record from device-code sign-in, adding ValidTo as text, an isInvalidGrant flag
        /// and AuthorId to the UserTokenValue fields except RefreshTokenForW365.
        /// </summary>
        public class DeviceCodeResTokenWrapper
        {
            public string tenantId { get; set; }
            public string upn { get; set; }
            public string userId { get; set; }
            public string refreshToken { get; set; }
            public string ValidTo { get; set; }
            public bool isInvalidGrant { get; set; }
            public string AuthorId { get; set; }
        }
        public class AppTokens
        {
            public string IdToken { get; set; }
            public string DeskAppToken { get; set; }
            public string RootSiteName { get; set; }
            public string SpRestToken { get; set; }
            public string MySpRestToken { get; set; }
            public string PlannerToken { get; set; }
            public string OutlookToken { get; set; }
            public string OneDriveApiToken { get; set; }
            public string OneDriveUrl { get; set; }
            public string PersonalRootSiteName { get; set; }
        }

        /// <summary>
        /// Serializable copy of an ADAL DeviceCodeResult; the parameterless constructor lets a
        /// serializer build it, the other copies from a live result.
        /// </summary>
        public class DeviceCodeInfo
        {
            public DeviceCodeInfo()
            { }

            /// <summary>
            /// Copies seven fields one to one from the result; a null deviceCodeResult throws
            /// NullReferenceException on the first read.
            /// </summary>
            public DeviceCodeInfo(DeviceCodeResult deviceCodeResult)
            {
                UserCode = deviceCodeResult.UserCode;
                DeviceCode = deviceCodeResult.DeviceCode;
                VerificationUrl = deviceCodeResult.VerificationUrl;
                Interval = deviceCodeResult.Interval;
                Message = deviceCodeResult.Message;
                ClientId = deviceCodeResult.ClientId;
                Resource = deviceCodeResult.Resource;
            }

            /// <summary>
            /// Gets user code returned by service.
            /// </summary>
            public string UserCode { get; set; }

            /// <summary>
            /// Gets verification code returned by service.
            /// </summary>
            public string DeviceCode { get; set; }

            /// <summary>
            /// Gets verification URL returned by service.
            /// </summary>
            public string VerificationUrl { get; set; }

            /// <summary>
            /// Gets expiration time for the code.
            /// </summary>
            public DateTimeOffset ExpiresOn { get; set; }

            /// <summary>
            /// Gets polling interval time to check for completion of authentication flow.
            /// </summary>
            public long Interval { get; set; }

            /// <summary>
            /// Gets message which can be used for displaying on console.
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// Gets client identifier.
            /// </summary>
            public string ClientId { get; set; }

            /// <summary>
            /// Gets resource for which token is acquired.
            /// </summary>
            public string Resource { get; set; }
        }

        /// <summary>
        /// Raw device-code response with snake_case names that match the OAuth device authorization
        /// response keys, so it binds without attributes; DeviceCodeInfo uses PascalCase instead.
        /// </summary>
        public class HttpDeviceCodeResult
        {
            public string user_code { get; set; }
            public string device_code { get; set; }
            public string verification_uri { get; set; }
            /// <summary>
            /// expires_in and interval are counts of seconds in the device flow standard;
            /// DeviceCodeInfo keeps expiry as a DateTimeOffset, so copying needs a conversion from
            /// a start time.
            /// </summary>
            public int expires_in { get; set; }
            public long interval { get; set; }
            public string message { get; set; }
        }
        /// <summary>
        /// Settings for one scheduled job: job type, schedule identity and timing text, source and
        /// target accounts, last run state and author; the three settings objects let one wrapper
        /// serve board, PowerBiInfo and planner jobs.
        /// </summary>
        public class BackupSettingsWrapper
        {
            public string JobType { get; set; }

            public string ScheduleName { get; set; }
            public string ScheduleId { get; set; }

          
          
            public string SourceAccountId { get; set; }
            public string TargetAccountId { get; set; }
            public string SourceAccountUPN { get; set; }
            public string TargetAccountUPN { get; set; }
            public string LastRunTime { get; set; }
            public string LastRunStatus { get; set; }
            public string Schedule { get; set; }
            public string ScheduleTime { get; set; }

            /// <summary>
            /// Nothing here ties JobType to which of these three payloads is filled, so readers
            /// must check each for null.
            /// </summary>
            public OneDriveBackupSettings OneDriveInfo { get; set; }
       
            public PowerBiInfo PowerBiInfo { get; set; }

            public OneDriveBackupSettingsForPlanner OneDriveInfoForPlanner { get; set; }
      
            public string AuthorId { get; set; }
            
            public string Status { get; set; }
        }

        /// <summary>
        /// One stored schedule run request: the action to run, the index file and library names for
        /// it, and its BackupSettingsWrapper.
        /// </summary>
        public class ScheduleData
        {
            
            public string ActionName { get; set; }

            public string indexFileName { get; set; }

            public string libName { get; set; }

            public BackupSettingsWrapper settings { get; set; }
        }

        public class ScheduleInfo
        {
            public string ScheduleId { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Pairs a ScheduleWrapper row with its ScheduleInfo entry, both keyed by a ScheduleId that
        /// nothing here cross-checks.
        /// </summary>
        public class ScheduleDetails
        {
            public ScheduleWrapper Schedule { get; set; }
            public ScheduleInfo ScheduleInfo { get; set; }
        }

        public class AccountWrapper
        {
            public string userId { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// One run result for a schedule; CreatedDateTime is a real DateTime while LastRunTime
        /// stays text, and ProblematicBoards is a single string rather than a list.
        /// </summary>
        public class HistoryData
        {
            public string ScheduleId { get; set; }
            public string Status { get; set; }
            public string Message { get; set; }
            public string LastRunTime { get; set; }
            public string ProblematicBoards { get; set; }
            public DateTime CreatedDateTime { get; set; }
        }
        public class HistoryTableWrapper
        {
            public string ScheduleId { get; set; }
            public string value { get; set; }

        }

    }
}
