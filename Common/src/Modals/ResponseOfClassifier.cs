/*
 * Plain data shapes shared across the service: user and token info, schedule rows, Cosmos DB
 * settings and documents, subscription and history records, mail and directory settings, migration
 * requests and query filters. Classes with _self, id or _etag fields mirror stored documents,
 * while the settings classes carry keys, secrets and paths as plain strings. Times are kept as
 * text throughout, so parsing and time zones are left to callers, and list and object members are
 * null until set.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Cryptography;

namespace Common.Modals
{
    /// <summary>
    /// A user id paired with one role name, as a single string rather than a list.
    /// </summary>
    public class UserInfo
    {
        public string UserId { get; set; }
        public string UserRole { get; set; }
    }
    public class CustomToken
    {
        public string token { get; set; }
        public string roleName { get; set; }
    }
    /// <summary>
    /// One schedule row; every field, the run times included, is a string, and ActionName, Input,
    /// LibraryKey and IndexFileName hold the same four values that Command carries.
    /// </summary>
    public class ScheduleWrapper
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string ScheduleId { get; set; }
        public string Schedule { get; set; }
        public string ActionName { get; set; }
        public string Input { get; set; }
        public string LibraryKey { get; set; }
        public string LastRunTime { get; set; }
        public string NextRunTime { get; set; }
        public string StartTime { get; set; }
        public string CreatedTime { get; set; }
        public string LastUpdatedTime { get; set; }
        public string LastRunStatus { get; set; }
        public string Type { get; set; }
        public string Key { get; set; }
        public string IndexFileName { get; set; }
    }
    public class UserTokenData
    {
        public string IdToken { get; set; }
        public string upn { get; set; }
    }

    /// <summary>
    /// User identity fields with expiry exp stored as a string, so any expiry comparison must parse
    /// it first.
    /// </summary>
    public class UserTokenInfo
    {
        public string UserName { get; set; }
        public string TenantId { get; set; }
        public string ObjectId { get; set; }
        public string UPN { get; set; }
        public string exp { get; set; }
        public string clientId { get; set; }
    }
    /// <summary>
    /// Same appId and appSecret pair as W365AccessTokenSetting, which adds only W365Host.
    /// </summary>
    public class W365AccessAuthModel
    {
        public string appId { get; set; }
        public string appSecret { get; set; }
    }
    public class SharepointSyncInfo
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string GraphResource { get; set; }
        public string OutlookUrl { get; set; }
        public string OutlookFolderName { get; set; }
        public string notificationUrlForList { get; set; }
        public string notificationUrlForTodo { get; set; }
    }
    /// <summary>
    /// Connection settings for Cosmos DB: endpoint, key and database, then five collection ids each
    /// paired with a partition key setting.
    /// </summary>
    public class cosmosDb
    {
        public string EndPointUrl { get; set; }
        public string PrimaryKey { get; set; }
        public string DatabaseId { get; set; }
        public string UserCollectionID { get; set; }
        public string UserPartitionKey { get; set; }
        public string SPCollectionID { get; set; }
        public string SPPartitionKey { get; set; }
        public string ToDoCollectionID { get; set; }
        public string ToDoPartitionKey { get; set; }
        public string HistoryCollectionID { get; set; }
        public string HistoryPartitionKey { get; set; }
        public string RunningQueueCollectionID { get; set; }
        public string RunningQueuePartitionKey { get; set; }
    }
    /// <summary>
    /// _self and id follow the system and id fields Cosmos DB puts on every document, so a read
    /// document fills them on deserialization.
    /// </summary>
    public class UserCollection
    {
        public string UserName { get; set; }
        public string RefreshToken { get; set; }
        public string _self { get; set; }
        public string id { get; set; }
    }

    /// <summary>
    /// One list subscription: site and list identity, expiry and notification times as text, the
    /// users that configured it with their times, invitations sent, and BoardInfo typed as object
    /// so any board shape fits.
    /// </summary>
    public class SPSubscription
    {
        public string ListId { get; set; }
        public string SubscriptionId { get; set; }
        public List<UserData> Users { get; set; }
        public string SiteUrl { get; set; }
        public string SiteTitle { get; set; }
        public string ListTitle { get; set; }
        public string _self { get; set; }
        public string id { get; set; }
        public string SpNotifiedTime { get; set; }
        public string lastCheckOutTime { get; set; }
        public string SubscriptionExpirationDateTime { get; set; }
        public string Mapping { get; set; }
        public string BoardId { get; set; }
        public List<InvitationInfo> InvitationSent { get; set; }
        public string TenantId { get; set; }
        public string SubscriptionOwner { get; set; }
        public object BoardInfo { get; set; }
    }
    /// <summary>
    /// The to-do counterpart, keyed by task folder and user name, with check-in and notification
    /// times as text.
    /// </summary>
    public class ToDoSubscription
    {
        public string TaskFolderId { get; set; }
        public string UserName { get; set; }
        public string ToDoNotifiedTime { get; set; }
        public string _self { get; set; }
        public string id { get; set; }
        public string SubscriptionId { get; set; }
        public string lastCheckInTime { get; set; }
        public string SubscriptionExpirationDateTime { get; set; }
    }
    public class UserData
    {
        public string UserId { get; set; }
        public string ConfiguredTime { get; set; }
    }
    public class Settings
    {
        public string LastSyncTime { get; set; }
        public string SubscriptionId { get; set; }
        public List<string> ItemIds { get; set; }
    }
    /// <summary>
    /// Queue payload naming a list, a sync time as text and the trigger source.
    /// </summary>
    public class queueMessage
    {
        public string listId { get; set; }
        public string syncTime { get; set; }
        public string triggeredFrom { get; set; }
    }
    /// <summary>
    /// One stored history document per run, with the acting users, the subscription and a list or
    /// folder id, status, and action text.
    /// </summary>
    public class HistoryLog
    {
        public string id { get; set; }
        public List<string> Users { get; set; }
        public string SubscriptionId { get; set; }
        public string ListOrFolderId { get; set; }
        public string LastRunTime { get; set; }
        public string Status { get; set; }
        public string _self { get; set; }
        public string Action { get; set; }
    }
    /// <summary>
    /// Status document for a running key; _etag, like _self, is a Cosmos DB system field that fills
    /// on read, which lets a write be matched against the version read.
    /// </summary>
    public class RunningKeyStatus
    {
        public string Key { get; set; }
        public string id { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string LastUpdatedTime { get; set; }
        public string _self { get; set; }
        public string _etag { get; set; }
    }
    /// <summary>
    /// Mail to send: one sender, recipients as InvitationInfo entries carrying from, to and status,
    /// plain BCC strings, and the content.
    /// </summary>
    public class InviteMailInfo
    {
        public string FromAddress { get; set; }
        public List<InvitationInfo> ToAddresses { get; set; }
        public List<string> BccAddresses { get; set; }
        public string content { get; set; }
    }
    public class InvitationInfo
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Status { get; set; }
    }
    public class MailServiceSettings
    {
        public string accessKey { get; set; }
        public string secretKey { get; set; }
        public string fromAddress { get; set; }
    }
    public class W365AccessTokenSetting
    {
        public string appId { get; set; }
        public string appSecret { get; set; }
        public string W365Host { get; set; }
    }
    public class AdUser
    {
        public string userName { get; set; }
        public string password { get; set; }
        public string server { get; set; }
        public bool isAddScope { get; set; }
    }
    public class ScopeInfoDto
    {
        public string DomainName { get; set; }
        public string DomainController { get; set; }
        public List<string> Servers { get; set; }
        public bool IsAuthenticated { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool isEdit { get; set; }
        public string Message { get; set; }
        public bool isSaved { get; set; }
        public bool UseBasicAuthForExchange { get; set; }
        public bool UseCredential { get; set; }
    }
    /// <summary>
    /// Input is a single string, so structured arguments must be packed into it.
    /// </summary>
    public class Command
    {
        public string actionName { get; set; }
        public string input { get; set; }
        public string libKey { get; set; }
        public string indexFileName { get; set; }
    }

    /// <summary>
    /// SyncTimeInterval and DateLimit both hold a from and to time as text; only DateLimit's names
    /// say UTC.
    /// </summary>
    public class SyncTimeInterval
    {
        public string from { get; set; }
        public string to { get; set; }
    }
    /// <summary>
    /// File content kept whole in memory as a byte array, with a type string.
    /// </summary>
    public class FileData
    {
        public string type { get; set; }
        public byte[] data { get; set; }
    }
    public class DateLimit
    {
        public string fromUtc { get; set; }
        public string toUtc { get; set; }
    }

    public class ServiceOptions
    {
        public string libraryPath { get; set; }
        public string StartFunction { get; set; }
        public string StopFunction { get; set; }
        public string type { get; set; }
    }
    /// <summary>
    /// Request for mail export or import between two group addresses: token and password for each
    /// side, site URLs, the action, nested settings, and two result slots typed as object.
    /// </summary>
    public class MailExportImportInfo
    {
        public string sourceUserToken { get; set; }
        public string sourcePassword { get; set; }
        public string sourceGroupAddress { get; set; }
        public string targetGroupAddress { get; set; }
        public string targetUserToken { get; set; }
        public string targetPassword { get; set; }
        public string sourceSiteUrl { get; set; }
        public string targetSiteUrl { get; set; }
        public object migrationResult { get; set; }
        public string action { get; set; }
        public object results { get; set; }
        public CommonDBSettings SQLSettings { get; set; }
        public MailBoxMigrationSettings MailBoxMigrationSettings { get; set; }
        public NodeConfig nodeConfig { get; set; }
    }
    public class AssociatedSite
    {
        public string sourceSiteUrl { get; set; }
        public string targetSiteUrl { get; set; }
    }
    /// <summary>
    /// Site migration request: source and target URLs and credentials, chosen handlers, lists and
    /// documents with all-or-selected flags, user mappings, extra settings and associated site
    /// pairs.
    /// </summary>
    public class migrateInfo
    {
        public string sourceSiteUrl { get; set; }
        public string sourceUsername { get; set; }
        public string sourcePassword { get; set; }
        public string targetUsername { get; set; }
        public string targetPassword { get; set; }
        public string targetSiteUrl { get; set; }
        public List<string> handlers { get; set; }
        public List<string> lists { get; set; }
        public List<string> Documents { get; set; }
        public bool IsAllLists { get; set; }
        public bool IsAllDocuments { get; set; }
        public List<userMapping> userMappings { get; set; }
        public bool isEmailAttachmentMigration { get; set; }
        public CommonDBSettings SQLSettings { get; set; }
        public NodeConfig nodeConfig { get; set; }
        public bool includeHiddenList { get; set; }
        public SharepointMigrationSettings SharepointMigrationSettings { get; set; }
        public List<AssociatedSite> AssociatedSites { get; set; }
    }
    /// <summary>
    /// Maps one source user to one target user by name and by login name.
    /// </summary>
    public class userMapping
    {
        public string sourceUser { get; set; }
        public string targetUser { get; set; }
        public string sourceUserLoginName { get; set; }
        public string targetUserLoginName { get; set; }
    }
    /// <summary>
    /// One linked account: UPN, type and user id, with an isInvalidGrant flag and license info
    /// typed as object.
    /// </summary>
    public class AccountInfo
    {
        public string upn { get; set; }
        public string type { get; set; }
        public string userId { get; set; }
        public bool isInvalidGrant { get; set; }
        public object LicenseInfo { get; set; }
    }
    /// <summary>
    /// FilterObj and SortObj hold field names and operator or direction as free strings; nothing
    /// here restricts them to known fields.
    /// </summary>
    public class FilterObj
    {
        public string Field { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }
    public class SortObj
    {
        public string Field { get; set; }
        public string dir { get; set; }
    }
    public class Input
    {
        public bool IncludeMailBox { get; set; }
    }
    /// <summary>
    /// Paths and keys for the runtime: library path with its default key and index file, then
    /// claims JSON, database, config and RSA config paths, the global admin role name and an auth
    /// key.
    /// </summary>
    public class NodeConfig
    {
        public string LibraryPath { get; set; }
        public string DefaultLibKey { get; set; }
        public string DefaultIndexFileName { get; set; }
        public string AppClaimsJsonPath { get; set; }
        public string DatabasePath { get; set; }
        public string ConfigFilePath { get; set; }
        public string RsaConfigPath { get; set; }
        public string GlobalAdminRole { get; set; }
        public string AuthKey { get; set; }
    }
}
