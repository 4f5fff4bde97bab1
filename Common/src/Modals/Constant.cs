/*
 * Shared string names used across the program: queue, job and role names, run-status texts,
 * schedule types, cron expressions, library and report names, and the settings file name.
 */
namespace Common.Modals
{
    public static class Constant
    {
        /// <summary>
        /// Only this member is a compile-time const; every other member is a static field.
        /// </summary>
        public const string appsettingsJson = "appsettings.json";
        public static string CheckOutQueue = "checkout";
        public static string CheckInQueue = "checkin";
        public static string RenewalQueue = "renewal";

        public static string CheckoutJob = "CheckoutJob";

        public static string User = "User";

        /// <summary>
        /// Status texts; TaskScheduling stores the run result itself as LastRunStatus, not one of
        /// these values.
        /// </summary>
        public static string RunStatus = "Running";
        public static string CompleteStatus = "Completed";
        public static string ErrorStatus = "Error";
        public static string UnknownStatus = "Unknown";

        /// <summary>
        /// TaskScheduling compares a schedule's Type with SchedulePowershellType using
        /// case-sensitive string equality, so only exactly powerShell takes the PowerShell path;
        /// Common, NodeScript and any other value run through Node.
        /// </summary>
        public static string ScheduleCommonType = "Common";
        public static string SchedulePowershellType = "powerShell";
        public static string ScheduleNodeScriptType = "NodeScript";

        public static string CheckOut = "checkOut";
        public static string CheckIn = "checkIn";
        public static string Renewal = "renewal";

        /// <summary>
        /// Standard five-field cron expressions: every 10 minutes for check-out, check-in and
        /// backup, and every 15 minutes for renewal.
        /// </summary>
        public static string CheckOutCron = "*/10 * * * *";
        public static string CheckInCron = "*/10 * * * *";
        public static string RenewalCron = "*/15 * * * *";

        public static string syncLib = "synclib";

        public static string backup = "backupToOneDrive";
        public static string BackupCron = "*/10 * * * *";

        public static string powerbiSyncLib = "PowerBiSyncLib";
        public static string plannerSyncLib = "PlannerSync";

        public static string saveSettings = "saveSettings";
        public static string getSettings = "getSettings";
        public static string AdAuditorReports = "AdAuditorReports";
        public static string FileServerAuditorReports = "FileServerAuditorReports";
        public static string LogonAuditorReports = "LogonAuditorReports";
 
    }
}
