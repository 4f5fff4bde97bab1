/*
 * Shared string constants and plain data classes for moving mail between a source group and a
 * target group. Constant supplies status keys, messages and codes. ExportImportInfo bundles one
 * run's credentials, group addresses, site URLs and settings. The other classes are property bags
 * with no behavior, so any rules on their values belong to the code that fills and reads them.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace GroupMailMigration.Common
{
    /// <summary>
    /// These are static fields, not const, so their values are read at run time and can be
    /// reassigned by any code that references them.
    /// </summary>
    public static class Constant
    {
        public static string ExportItemTotalCount = "ExportItemTotalCount";
        public static string LastExportedItem = "LastExportedItem";
        public static string ImportItemTotalCount = "ImportItemTotalCount";
        public static string LastImportedItem = "LastImportedItem";
        public static string Error = "Error";
        public static string ExportImportSuccessmessage = "Export And Import completed";
        public static string Successmessage = "Success"; 
        public static string InProgressmessage = "InProgress";
        public static string Failedmessage = "Failed";
        /// <summary>
        /// The codes are strings, so they only match string values such as "0", never the integer
        /// 0.
        /// </summary>
        public static string SuccessCode = "0";
        public static string InProgressCode = "1";
        public static string ErrorCode = "2";
    }
    class Model
    {
    }

    public class ExportImportInfo
    {
        public string sourceUserToken { get; set; }
        public string sourcePassword { get; set; }
        public string sourceGroupAddress { get; set; }
        public string targetGroupAddress { get; set; }
        public string targetUserToken { get; set; }
        public string targetPassword { get; set; }
        public string sourceSiteUrl { get; set; }
        public string targetSiteUrl { get; set; }
        public migrationResult migrationResult { get; set; }
        public string action { get; set; }
        /// <summary>
        /// The object type lets any result shape be stored here, so readers must cast it to the
        /// type the writer used.
        /// </summary>
        public object results { get; set; }
        /// <summary>
        /// The global:: prefix is needed because inside namespace GroupMailMigration.Common a bare
        /// "Common" would bind to that namespace, not to the root Common.Modals.
        /// </summary>
        public global::Common.Modals.CommonDBSettings SQLSettings { get; set; }
        public global::Common.Modals.MailBoxMigrationSettings MailBoxMigrationSettings { get; set; }
        public global::Common.Modals.NodeConfig nodeConfig { get; set; }
    }

    public class migrationResult
    {
        public string ActionLastRunTime { get; set; }
    }

    public class ExchangeServiceResponse
    {
        /// <summary>
        /// Both types come from the Exchange Web Services managed API, so one return value can
        /// carry a connection and a folder together.
        /// </summary>
        public ExchangeService ExchangeService { get; set; }
        public Folder Inbox { get; set; }
    }

    public class MigrationStatus 
    { 
        public string SourceGroupMail { get; set; }
        public string SourceGroupSiteUrl { get; set; }
        public string TargetGroupMail { get; set; }
        public string TargetGroupSiteUrl { get; set; }
        public string SourceMailId { get; set; }
        public string SourceMailKey { get; set; }
        public Object SourceItemId { get; set; }
        public string SourceItemClass { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// The time is kept as text, so its format is whatever the writer chose, and sorting
        /// compares characters rather than instants.
        /// </summary>
        public string LastUpdatedTime { get; set; }
        public string StatusCode { get; set; }
        public string Status { get; set; }
        public Object Details { get; set; }
    }

    public class MailMigrationStatus
    {
        public string key { get; set; }
        public string value { get; set; }
    } 

    public class InitialStatus
    {
        public string status { get; set; }
    }

    public class MigrationView
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public object Results { get; set; }
    }

    public class FailedItem 
    {
        /// <summary>
        /// The Id is untyped, so the reader must cast it back to the id type the writer stored.
        /// </summary>
        public Object Id { get; set; }
        public string ItemClass { get; set; }
    }
}
