/*
 * Plain settings classes with no logic, grouped by area: common database and Node settings, the
 * automate app's table names, hosts and ADAL settings, and mailbox and SharePoint migration paths
 * and table names. TaskScheduling receives a CommonDBSettings and a NodeConfig through its
 * constructor, but it reads several automate-app values straight from configuration keys instead
 * of from these classes.
 */
namespace Common.Modals
{
    #region Common
    public class CommonDBSettings
    {
        public string DatabaseName { get; set; }
        public string UserTableName { get; set; }
        public string ScheduleTableName { get; set; }
        public string DBPath { get; set; }
    }
    /// <summary>
    /// CommonProps:AppName, which selects the JalviMexAutomate path in the scheduler, is read
    /// straight from configuration, not through this class.
    /// </summary>
    public class CommonProps
    {
        /// <summary>
        /// CommonProps nests the database settings and the NodeConfig; TaskScheduling uses that
        /// NodeConfig's LibraryPath, DefaultLibKey and DefaultIndexFileName to find the Node script
        /// it runs.
        /// </summary>
        public CommonDBSettings DBSettings { get; set; }
        public NodeConfig NodeConfig { get; set; }
    }
    #endregion 
    #region JalvimexAutomate
    public class JalviMexAutomateSettings
    {
        public JalviMexAutomateDBSettings DbSettings { get; set; }
        /// <summary>
        /// TaskScheduling reads the service host from the JalviMexAutomate:ServiceHost key
        /// directly, not from this property.
        /// </summary>
        public string ServiceHost { get; set; }
        public string isTodoSyncEnabled { get; set; }
        public AdalConfig adalConfig { get; set; }
        public AdalConfigForVelsato adalConfigForVelsato { get; set; }

    }
    public class JalviMexAutomateDBSettings
    {
        /// <summary>
        /// TaskScheduling takes the schedule-info table name from the
        /// JalviMexAutomate:DBSettings:ScheduleInfoTableName key when it marks a row Queued.
        /// </summary>
        public string ScheduleInfoTableName { get; set; }
        public string VelsatoAccountTableName { get; set; }
        public string OneDriveAccountTableName { get; set; }
        public string PowerBiAccountTableName { get; set; }
        public string PlannerAccountTableName { get; set; }
        public string HistoryTableName { get; set; }
    }
    #endregion
    #region MailBox-Migration

    public class MailBoxMigrationSettings
    {
        public string MailMigrationDllPath { get; set; }
        public string GroupMailMigrationDBPath { get; set; }
        public string GroupMailMigrationDBName { get; set; }
        public string GroupMailMigrationTableName { get; set; }
        public string ServiceHost { get; set; }
    }

    #endregion
    #region SharepointMigration

    public class SharepointMigrationSettings
    {
        public string SpMigrationDllPath { get; set; }
        public string SpMigrationDBName { get; set; }
        public string SpFileManifestTableName { get; set; }
        public string SpListMigrationTableName { get; set; }
        public string SpDocumentMigrationTableName { get; set; }
    }

    #endregion SharepointMigration
}
