/*
 * Plain settings holders for a SQL store and its files, with no logic and no defaults, so every
 * property is null until set. SQLSettings names the database, its path and each table, ConfigPath
 * keeps two file paths, and ColumnSettings pairs a column name with a type string. ConfigDetails
 * keeps one list of those pairs per table kind, so a table's name sits in SQLSettings and its
 * column layout in ConfigDetails.
 */
using System.Collections.Generic;

namespace Common.Modals
{
    /// <summary>
    /// Names only: the main database name and path, one name per table, and two more database names
    /// for the group mail and Sp migration tables.
    /// </summary>
    public class SQLSettings
    {
        public string DatabaseName
        {
            get;
            set;
        }

        public string UserTableName
        {
            get;
            set;
        }

        public string DBPath
        {
            get;
            set;
        }

        public string ScheduleTableName
        {
            get;
            set;
        }
        public string ScheduleInfoTableName
        {
            get;
            set;
        }
        public string TokenTableName
        {
            get;
            set;
        }
        public string VelsatoAccountTableName
        {
            get;
            set;
        }
        public string OneDriveAccountTableName
        {
            get;
            set;
        }
        public string HistoryTableName
        {
            get;
            set;
        }

        public string PlannerAccountTableName
        {
            get;
            set;
        }

        public string PowerBiAccountTableName
        {
            get;
            set;
        }

        public string ToDoAccountTableName
        {
            get;
            set;
        }

        public string MembersTableName
        {
            get;
            set;
        }
        public string GroupMailMigrationDBName
        {
            get;
            set;
        }

        public string GroupMailMigrationTableName
        {
            get;
            set;
        }
        public string SpMigrationDBName
        {
            get;
            set;
        }
        public string SpMigrationTableName
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Two file locations, one for a token JSON file and one for subscription info; nothing here
    /// checks that they exist.
    /// </summary>
    public class ConfigPath
    {
        public string TokenJSONPath
        {
            get;
            set;
        }

        public string SubscriptionInfoPath
        {
            get;
            set;
        }
    }
    /// <summary>
    /// One column as a name plus a type held as free text; nothing checks the type against any SQL
    /// type list.
    /// </summary>
    public class ColumnSettings
    {
        public string ColumnName
        {
            get;
            set;
        }

        public string ColumnType
        {
            get;
            set;
        }
    }

    /// <summary>
    /// AccountTableColumns is a single list while SQLSettings names several account tables; the
    /// three Sp lists split file manifest, list and document columns.
    /// </summary>
    public class ConfigDetails
    {
        /// <summary>
        /// Each list is null until assigned or deserialized, so code adding a column must create
        /// the list first.
        /// </summary>
        public List<ColumnSettings> UserTableColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> ScheduleTableColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> TokenTableColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> ScheduleInfoTableColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> AccountTableColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> GroupMailMigrationTableColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> SpFileManifestColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> SpListMigrationColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> SpDocumentMigrationColumns
        {
            get;
            set;
        }
        public List<ColumnSettings> HistoryTableColumns
        {
            get;
            set;
        }
    }
}
