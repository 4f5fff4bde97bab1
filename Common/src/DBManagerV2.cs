/*
 * Keeps shared database settings in static fields and reads and writes SQLite tables for users,
 * schedules, schedule info, history, accounts and migration records. init must run before anything
 * else, since nearly every method reads those static settings; InitDbSetting or CreateTables then
 * build tables whose column lists come from a JSON configuration file. Every query opens its own
 * connection through GetDBConnection and disposes it, with values bound as named parameters
 * through AddParameters while table and column names are joined into the SQL text. Writes map an
 * object's public properties to columns, storing non-string values as JSON, and reads map named
 * columns back into model objects. Adding or updating a schedule can also register a
 * TaskScheduling with the scheduler service.
 */
using Common.Modals;
using static Common.Modals.PowerBiSyncModel;
using ColumnSettings = Common.Modals.ColumnSettings;
using Common.Scheduler;
using Jering.Javascript.NodeJS;
using log4net;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// All state is static, so every caller in the process shares one set of settings and one
    /// database path. RemoveSchedule is the only instance method, though it also uses only static
    /// state.
    /// </summary>
    public class DBManagerV2
    {
        /// <summary>
        /// Logger named after this class, shared by all static methods; the two scheduling wrappers
        /// log through a logger passed in by the caller instead.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Main settings: the default database path, database name and the user and schedule table
        /// names. Most methods read it without a null check, so init must have set it first.
        /// </summary>
        internal static CommonDBSettings _SqlSettings;
        /// <summary>
        /// Holds the path of the JSON configuration file that CreateTables reads for column
        /// definitions, and is handed to each TaskScheduling that is created.
        /// </summary>
        public static NodeConfig _nodeConfig;
        /// <summary>
        /// Optional settings naming the schedule info, history and account tables. CreateTables
        /// guards it with a null check, but the schedule info and history readers use it directly,
        /// so those need it set by init.
        /// </summary>
        public static JalviMexAutomateDBSettings _jalviMexAutomateDBSettings;
        public static MailBoxMigrationSettings _MailBoxMigrationSettings;
        public static SharepointMigrationSettings _SharepointMigrationSettings;
        /// <summary>
        /// Overwrites every static setting on each call; an optional argument left out sets its
        /// field back to null rather than keeping an earlier value.
        /// </summary>
        public static void init(CommonDBSettings CommonDbSettings, NodeConfig nodeConfig, JalviMexAutomateDBSettings jalvimexAutomateDBSettings = null, MailBoxMigrationSettings mailBoxMigrationSettings = null, SharepointMigrationSettings sharepointMigrationSettings = null)
        {
            _SqlSettings = CommonDbSettings;
            _nodeConfig = nodeConfig;
            _jalviMexAutomateDBSettings = jalvimexAutomateDBSettings;
            _MailBoxMigrationSettings = mailBoxMigrationSettings;
            _SharepointMigrationSettings = sharepointMigrationSettings;
        }

        /// <summary>
        /// Creates the database file if needed and the user and schedule tables, plus the schedule
        /// info table when the optional settings were given; any failure is logged as fatal and
        /// rethrown to the caller.
        /// </summary>
        public static void InitDbSetting() {
            log.Info("Db Path " + _SqlSettings.DBPath);
            try
            {
                CreateDatabaseAndTable(_SqlSettings.DBPath, _SqlSettings.UserTableName);
                CreateDatabaseAndTable(_SqlSettings.DBPath, _SqlSettings.ScheduleTableName);
                if (_jalviMexAutomateDBSettings != null)
                {
                    CreateDatabaseAndTable(_SqlSettings.DBPath, _jalviMexAutomateDBSettings.ScheduleInfoTableName);
                }
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }

        /// <summary>
        /// Creates an empty SQLite file at DBPath when none exists, then delegates to CreateTables
        /// with the same path; the returned text is a fixed message, not a result of the work.
        /// </summary>
        public static string CreateDatabaseAndTable(string DBPath, string tableName, string dbName = null)
        {
            log.Info("Db Path " + DBPath);
            // CreateFile is only reached for a missing file, so an existing database is never
            // overwritten.
            if (!File.Exists(DBPath))
            {
                SQLiteConnection.CreateFile(DBPath);
            }
            CreateTables(tableName, DBPath, dbName);
            return "Db and Table added";
        }

        /// <summary>
        /// Empty or null dbName and dbPath fall back to the main settings, so calling with only a
        /// table name targets the default database.
        /// </summary>
        public static void CreateTables(string tableName, string dbPath = null, string dbName = null)
        {
            if (String.IsNullOrEmpty(dbName))
            {
                dbName = _SqlSettings.DatabaseName;
            }
            if (String.IsNullOrEmpty(dbPath))
            {
                dbPath = _SqlSettings.DBPath;
            }
            log.Info("Create Table " + tableName);
            // Reading config details..
            ConfigDetails configDetails = JsonConvert.DeserializeObject<ConfigDetails>(File.ReadAllText(Path.GetFullPath(_nodeConfig.ConfigFilePath)));
            List<ColumnSettings> columns = new List<ColumnSettings>();
            // Names are compared case-insensitively in this order and the first match wins. A
            // branch for optional settings is only tried when those settings are non-null, so
            // unset optional settings cannot throw here.
            if (_SqlSettings.UserTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.UserTableColumns.ToList();

            }
            else if (_SqlSettings.ScheduleTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.ScheduleTableColumns.ToList();

            }
            else if (_jalviMexAutomateDBSettings != null && _jalviMexAutomateDBSettings.ScheduleInfoTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.ScheduleInfoTableColumns.ToList();
            }
            else if (_jalviMexAutomateDBSettings != null && _jalviMexAutomateDBSettings.HistoryTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.HistoryTableColumns.ToList();
            }
            else if (_jalviMexAutomateDBSettings != null && (_jalviMexAutomateDBSettings.VelsatoAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase) ||
                _jalviMexAutomateDBSettings.OneDriveAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase) ||
                _jalviMexAutomateDBSettings.PowerBiAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase) ||
                _jalviMexAutomateDBSettings.PlannerAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
            {
                columns = configDetails.AccountTableColumns.ToList();
            }
            else if (_MailBoxMigrationSettings != null && _MailBoxMigrationSettings.GroupMailMigrationTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.GroupMailMigrationTableColumns.ToList();
            }
            else if (_SharepointMigrationSettings != null && _SharepointMigrationSettings.SpFileManifestTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.SpFileManifestColumns.ToList();
            }
            else if (_SharepointMigrationSettings != null && _SharepointMigrationSettings.SpListMigrationTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.SpListMigrationColumns.ToList();
            }
            else if(_SharepointMigrationSettings != null && _SharepointMigrationSettings.SpDocumentMigrationTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.SpDocumentMigrationColumns.ToList();
            }
            // Each column becomes "name type". For example columns Id TEXT and Name TEXT give "Id
            // TEXT,Name TEXT", and the query below becomes "CREATE TABLE IF NOT EXISTS [Users] (Id
            // TEXT,Name TEXT)".
            String columnValueForCreationOfTable = string.Join(",", columns.Select(w => w.ColumnName + " " + w.ColumnType));
            // IF NOT EXISTS makes repeated calls harmless, but an existing table keeps its old
            // columns; columns added to the configuration later are not added here, apart from the
            // schedule table's Status column below.
            RunQuery("CREATE TABLE IF NOT EXISTS [" + tableName + "] (" + columnValueForCreationOfTable + ")", dbPath);
            if (_SqlSettings.ScheduleTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)) {
                // Adds the Status field when it is missing in the schedule table
                // (if db is shared between different versions)
                try
                {
                    // When the column already exists SQLite rejects the ALTER; the empty catch
                    // below swallows that, so table creation can run on every start.
                    RunQuery("ALTER TABLE " + tableName + " ADD Status String", dbPath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs a statement with no bound parameters; a null or empty dbPath means the main
        /// database.
        /// </summary>
        public static void RunQuery(string query, string dbPath = null)
        {
            RunQuery(query, dbPath, null);
        }

        /// <summary>
        /// Each call opens a fresh connection and disposes it when done, so no connection or
        /// transaction spans two calls and each statement commits on its own.
        /// </summary>
        private static void RunQuery(string query, string dbPath, Dictionary<string, object> parameters)
        {
            if (String.IsNullOrEmpty(dbPath))
            {
                dbPath = _SqlSettings.DBPath;
            }
            using (SQLiteConnection connection = GetDBConnection(dbPath))
            {
                using (SQLiteCommand command = new SQLiteCommand(query, connection))
                {
                    AddParameters(command, parameters);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A null dictionary adds nothing. A null value is bound as an empty string, so these
        /// helpers write "" rather than SQL NULL.
        /// </summary>
        private static void AddParameters(SQLiteCommand command, Dictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                return;
            }
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? string.Empty);
            }
        }

        /// <summary>
        /// The connection is returned already open and the caller owns it and must dispose it, as
        /// every caller here does with a using block.
        /// </summary>
        public static SQLiteConnection GetDBConnection(string dbPath)
        {
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;");
            conn.Open();
            return conn;
        }

        public static void AddDataInTable(string tableName, PropertyInfo[] keys, Object RowValues, string dbPath = null)
        {
            String columnName = string.Join(",", keys.Select(x => x.Name));
            String columnValue = string.Join(",", keys.Select(x => "@" + x.Name));
            // Only properties whose type name is exactly String or DateTime are stored with
            // Convert.ToString; everything else is JSON-serialized. So an int 5 is stored as "5",
            // a list as JSON array text, and a nullable DateTime, whose type name is not DateTime,
            // as a JSON string in quotes.
            var parameters = keys.ToDictionary(x => "@" + x.Name, x => x.PropertyType.Name == "String" || x.PropertyType.Name == "DateTime" ? (object)Convert.ToString(RowValues.GetType().GetProperty(x.Name).GetValue(RowValues)) : JsonConvert.SerializeObject(RowValues.GetType().GetProperty(x.Name).GetValue(RowValues)));
            // OR REPLACE only replaces an existing row when a unique or primary-key constraint
            // from the configured columns conflicts; without such a constraint every call adds a
            // new row.
            RunQuery("INSERT OR REPLACE INTO " + tableName + "(" + columnName + ") VALUES(" + columnValue + ")", dbPath, parameters);
        }

        /// <summary>
        /// Always reads from the main database path, whichever database the table was created in.
        /// </summary>
        public static List<User> GetAllDataFromUserTableDB(string tablename)
        {
            log.Info("Get All Data from user table " + tablename);
            var dataTable = new DataTable();

            var users = new List<User>();
            String SqlQuery = "SELECT * FROM " + tablename;
            try
            {
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        User user = new User
                        {
                            Id = dataRow["Id"].ToString(),
                            Name = dataRow["Name"].ToString(),
                            UserId = dataRow["UserId"].ToString(),
                            TenantId = dataRow["TenantId"].ToString(),
                            UserPermissions = JsonConvert.DeserializeObject<List<Permission>>(dataRow["UserPermissions"].ToString()),
                            UserRole = dataRow["UserRole"].ToString()
                        };
                        users.Add(user);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in Get All Data from user table " + ex);
                // The match is on the exact provider message text, with the platform line break. Any other
                // wording falls through to the rethrow. When the text matches, the table is
                // created and the method returns the empty list built before the failure.
                if (ex.Message == "SQL logic error" + Environment.NewLine + "no such table: " + tablename)
                {
                    log.Info("SQL logic error\r\nno such table block");
                    CreateTables(tablename);
                    GetAllDataFromUserTableDB(tablename);
                }
                else
                {
                    log.Error("Error in Get All Data from user table " + ex);
                    throw ex;
                }
            }
            return users;
        }

        /// <summary>
        /// Returns the DataRow objects themselves, boxed as object, so callers read columns by name
        /// and the rows stay tied to the DataTable filled here.
        /// </summary>
        public static List<object> GetAllDataFromDB(string tablename)
        {
            log.Info("Get All Data from DB " + tablename);
            var dataTable = new DataTable();

            var users = new List<object>();
            String SqlQuery = "SELECT * FROM " + tablename;
            try
            {
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        users.Add(dataRow);
                    }
                    log.Info("Got All Data from DB " + tablename);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in Get All Data from DB " + ex);
                // Same recovery as the user table read: only the exact missing-table message from
                // the provider leads to table creation, and the empty list is returned.
                if (ex.Message == "SQL logic error" + Environment.NewLine + "no such table: " + tablename)
                {
                    log.Info("SQL logic error\r\nno such table block");
                    CreateTables(tablename);
                    GetAllDataFromDB(tablename);
                }
                else
                {
                    log.Error("Error in Get All Data from DB " + ex);
                    throw ex;
                }
            }            
            return users;
        }

        /// <summary>
        /// The id is bound as a parameter. A missing schedule throws, and when several rows share
        /// the id only the first is returned.
        /// </summary>
        public static ScheduleWrapper GetSchedule(string ScheduleId) {
            log.Info("Get schedule " + ScheduleId);
            String SqlQuery = "SELECT * FROM " + _SqlSettings.ScheduleTableName + " WHERE ScheduleId= @ScheduleId";
            List<ScheduleWrapper> schedules = GetSchedules(SqlQuery, new Dictionary<string, object> { { "@ScheduleId", ScheduleId } });
            if (schedules.Count == 0) { 
                throw new Exception("Schedule with Id " + ScheduleId + " not found.");
            }
            log.Info("Got schedule " + ScheduleId);
            return schedules[0];
        }

        /// <summary>
        /// Reads every row of the schedule table with no filter and maps it through GetSchedules.
        /// </summary>
        public static List<ScheduleWrapper> GetAllSchedules()
        {   
            String SqlQuery = "SELECT * FROM " + _SqlSettings.ScheduleTableName;
            return GetSchedules(SqlQuery);
        }

        /// <summary>
        /// Shared reader for schedule queries: binds the optional parameters to the adapter's
        /// select command, fills a table and maps sixteen named columns into ScheduleWrapper. Any
        /// column missing from the table raises an error, which is logged and rethrown.
        /// </summary>
        private static List<ScheduleWrapper> GetSchedules(String query, Dictionary<string, object> parameters = null) {
            var dataTable = new DataTable();

            var schedules = new List<ScheduleWrapper>();            
            try
            {
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(query, connection);
                    AddParameters(adapter.SelectCommand, parameters);
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // DBNull.ToString() returns an empty string, so NULL columns come back as
                        // "" rather than null. The Status column added by CreateTables is not read
                        // into the wrapper.
                        ScheduleWrapper schedule = new ScheduleWrapper
                        {
                            Schedule = dataRow["Schedule"].ToString(),
                            Title = dataRow["Title"].ToString(),
                            Description = dataRow["Description"].ToString(),
                            ScheduleId = dataRow["ScheduleId"].ToString(),
                            ActionName = dataRow["ActionName"].ToString(),
                            Input = dataRow["Input"].ToString(),
                            LibraryKey = dataRow["LibraryKey"].ToString(),
                            LastRunTime = dataRow["LastRunTime"].ToString(),
                            NextRunTime = dataRow["NextRunTime"].ToString(),
                            StartTime = dataRow["StartTime"].ToString(),
                            Type = dataRow["Type"].ToString(),
                            Key = dataRow["Key"].ToString(),
                            CreatedTime = dataRow["CreatedTime"].ToString(),
                            LastUpdatedTime = dataRow["LastUpdatedTime"].ToString(),
                            LastRunStatus = dataRow["LastRunStatus"].ToString(),
                            IndexFileName = dataRow["IndexFileName"].ToString()
                        };
                        schedules.Add(schedule);
                    }
                    return schedules;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in Get schedules " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes by ScheduleId and returns the same id whether or not any row matched; failures
        /// are logged and rethrown.
        /// </summary>
        public string RemoveSchedule(string ScheduleId)
        {
            try
            {
                log.Info("Remove schedule " + ScheduleId);
                RunQuery("DELETE FROM " + _SqlSettings.ScheduleTableName + " WHERE ScheduleId= @ScheduleId", null, new Dictionary<string, object> { { "@ScheduleId", ScheduleId } });
                log.Info("Schedule removed " + ScheduleId);
                return ScheduleId;
            }
            catch (Exception e) {
                log.Error("Error in Remove Schedule " + ScheduleId + " " + e);
                throw e;
            }
        }

        /// <summary>
        /// Assigns a new GUID when ScheduleId is null or empty, then writes every public property
        /// of the schedule's runtime type, so the schedule table needs a column for each of them.
        /// The same instance, now holding the id, is returned.
        /// </summary>
        public static ScheduleWrapper AddSchedule(ScheduleWrapper schedule){ 
            try
            {
                log.Info("Add schedule " + schedule.ScheduleId);
                // The property list is taken before the id is assigned, which is harmless because
                // values are read later, inside AddDataInTable.
                PropertyInfo[] keys = schedule.GetType().GetProperties();
                if (String.IsNullOrEmpty(schedule.ScheduleId))
                {
                    schedule.ScheduleId = Guid.NewGuid().ToString();
                }
                AddDataInTable(_SqlSettings.ScheduleTableName, keys, schedule);
                log.Info("Schedule added " + schedule.ScheduleId);
                return schedule;
            }
            catch (Exception e)
            {
                log.Error("Error in Add schedule " + schedule.ScheduleId + " " + e);
                throw e;
            }
        }

        /// <summary>
        /// data must be enumerable as JProperty items, as a JObject is. Only the properties it
        /// contains are updated, so this is a partial update of the row with the given id.
        /// </summary>
        public static void UpdateSchedule(string ScheduleId, Object data) { 
            try
            {
                log.Info("update schedule " + ScheduleId);
                List<String> itemvalues = new List<String>();
                var parameters = new Dictionary<string, object>();

                // Each property becomes a bracket-quoted column with a numbered placeholder. For
                // {"Title":"A","Status":"Done"} the text is "[Title]= @p0,[Status]= @p1", bound to
                // "A" and "Done".
                foreach (JProperty jProperty in (IEnumerable)data)
                {
                    string parameterName = "@p" + itemvalues.Count;
                    // A "]" inside a property name is doubled so that it stays inside the
                    // bracket-quoted identifier.
                    itemvalues.Add("[" + jProperty.Name.Replace("]", "]]") + "]= " + parameterName);
                    // JToken.ToString() gives the raw text for a string value and JSON text for
                    // nested objects or arrays, and that text is what is stored.
                    parameters.Add(parameterName, jProperty.Value?.ToString());
                }
                var result = String.Join(",",itemvalues);
                parameters.Add("@ScheduleId", ScheduleId);
                RunQuery("UPDATE " + _SqlSettings.ScheduleTableName + " SET " + result + " WHERE ScheduleId = @ScheduleId", null, parameters);
                log.Info("schedule updated " + ScheduleId);
            }
            catch (Exception e)
            {
                log.Info("Error in update schedule - " + ScheduleId + " " + e);
                throw e;
            }
        }

        /// <summary>
        /// PropertyName is placed into the SQL text as given and only PropertyValue is bound.
        /// Errors are logged and not rethrown, so the caller cannot tell a failed delete from a
        /// successful one.
        /// </summary>
        public static void RemoveDataFromDB(string tableName, string PropertyName, string PropertyValue)
        {
            try
            {
                log.Info("Remove data from DB " + PropertyName + " - " + PropertyValue);
                RunQuery("DELETE FROM " + tableName + " WHERE " + PropertyName + "= @PropertyValue", null, new Dictionary<string, object> { { "@PropertyValue", PropertyValue } });
                log.Info("Data removed from DB " + PropertyName + " - " + PropertyValue);
            }
            catch (Exception e)
            {
                log.Error("Error in Remove data from DB " + PropertyName + " - " + PropertyValue + " " + e);
            }
        }

        /// <summary>
        /// Saves the schedule first, then registers a TaskScheduling for the saved id, so the task
        /// only exists for a schedule that is already in the table. The method contains no await
        /// and runs synchronously; any failure is logged and turns into a null result.
        /// </summary>
        public static async Task<ScheduleWrapper> AddScheduleInDB(ScheduleWrapper Schedule, SchedulerHostedService schedulerService, INodeJSService nodeServices, IConfiguration configuration, log4net.ILog log)
        { 
            try
            {
                log.Info("Add schedule in DB " + Schedule.ScheduleId);
                ScheduleWrapper data = DBManagerV2.AddSchedule(Schedule);
                var myTask = new TaskScheduling(nodeServices, _nodeConfig, data.ScheduleId, configuration, log, _SqlSettings);
                schedulerService.AddScheduleTask(myTask);
                log.Info("Schedule added in DB " + Schedule.ScheduleId);
                return data;
            }
            catch (Exception e)
            {
                log.Error("Error in Add schedule in DB  " + Schedule.ScheduleId + " " + e);
                return null;
            }        
        }

        public static async Task<ScheduleWrapper> UpdateScheduleInDB(ScheduleWrapper Schedule, SchedulerHostedService schedulerService, INodeJSService nodeServices, IConfiguration configuration, log4net.ILog log, bool FromLib = false)
        { 
            try
            {
                log.Info("Update schedule in DB " + Schedule.ScheduleId);
                // The update is awaited, so a failed update returns null.
                await UpdateScheduleV2(Schedule.ScheduleId, Schedule);
                // FromLib true updates only the row and skips registering a new TaskScheduling
                // with the scheduler service.
                if (!FromLib) { 
                    var myTask = new TaskScheduling(nodeServices, _nodeConfig, Schedule.ScheduleId, configuration, log, _SqlSettings);
                    schedulerService.AddScheduleTask(myTask);
                }
                log.Info("Schedule updated in DB " + Schedule.ScheduleId);
                return Schedule;
            }
            catch (Exception e)
            {
                log.Error("Error in Add schedule in DB " + Schedule.ScheduleId + " " + e);
                return null;
            }
        }

        public static async Task UpdateScheduleV2(string ScheduleId, ScheduleWrapper data)
        {
            try
            {
                log.Info("update schedule " + ScheduleId);
                List<String> itemvalues = new List<String>();
                var parameters = new Dictionary<string, object>();
                foreach (var prop in data.GetType().GetProperties())
                {
                    string parameterName = "@p" + itemvalues.Count;
                    itemvalues.Add(prop.Name + "= " + parameterName);
                    // A null property value reaches AddParameters as null and is stored as an
                    // empty string.
                    parameters.Add(parameterName, prop.GetValue(data)?.ToString());
                }
                var result = String.Join(",", itemvalues);
                parameters.Add("@ScheduleId", ScheduleId);
                RunQuery("UPDATE " + _SqlSettings.ScheduleTableName + " SET " + result + " WHERE ScheduleId = @ScheduleId", null, parameters);
                log.Info("schedule updated " + ScheduleId);
            }
            catch (Exception e)
            {
                log.Info("Error in update schedule " + ScheduleId + " " + e);
                throw e;
            }
        }

        /// <summary>
        /// Looks a schedule up by its Key column. Both "not found" and any error return null, so
        /// callers cannot tell the two apart.
        /// </summary>
        public static ScheduleWrapper GetScheduleByKey(string Key)
        {
            try
            {
                log.Info("Get schedule by key " + Key);
                String SqlQuery = "SELECT * FROM " + _SqlSettings.ScheduleTableName + " WHERE Key= @Key";
                List<ScheduleWrapper> schedules = GetSchedules(SqlQuery, new Dictionary<string, object> { { "@Key", Key } });
                if (schedules.Count == 0)
                {
                    return null;
                }
                log.Info("Got schedule by key " + Key);
                return schedules[0];

            }
            catch (Exception)
            {
                log.Error("Error in Get schedule by key " + Key);
                return null;
            }
        }

        /// <summary>
        /// Reads the schedule info table from the main database path and returns the first row for
        /// the id, or null when there is none or when anything fails.
        /// </summary>
        public static async Task<ScheduleInfo> GetScheduleInfo(string scheduleId)
        {
            try
            {
                log.Info("Get scheduleInfo " + scheduleId);
                String SqlQuery = "SELECT * FROM " + _jalviMexAutomateDBSettings.ScheduleInfoTableName + " WHERE ScheduleId= @ScheduleId";
                var dataTable = new DataTable();
                List<ScheduleInfo> scheduleInfos = new List<ScheduleInfo>();
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    AddParameters(adapter.SelectCommand, new Dictionary<string, object> { { "@ScheduleId", scheduleId } });
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var scheduleInfo = new ScheduleInfo
                        {
                            ScheduleId = dataRow["ScheduleId"].ToString(),
                            value = dataRow["value"].ToString(),            
                        };
                        scheduleInfos.Add(scheduleInfo);
                    }
                }
                if (scheduleInfos.Count == 0)
                {
                    return null;
                }
                log.Info("Got ScheduleInfo " + scheduleId);
                return scheduleInfos[0];

            }
            catch (Exception e)
            {
                log.Error("Error in get ScheduleInfo " + e);
                return null;
            }
        }

        public static async Task UpdateDataInTable(string columnName, string columnValue, Object data, string tableName, string DbPath = null)
        {
            try
            {
                log.Info("Update data in table");
                List<string> itemvalues = new List<string>();
                var parameters = new Dictionary<string, object>();

                foreach (PropertyInfo prop in data.GetType().GetProperties())
                {
                    string parameterName = "@p" + itemvalues.Count;
                    itemvalues.Add(prop.Name + "= " + parameterName);
                    parameters.Add(parameterName, prop.GetValue(data)?.ToString());
                }
                String result = String.Join(",", itemvalues);
                parameters.Add("@columnValue", columnValue);
                RunQuery("UPDATE " + tableName + " SET " + result + " WHERE " + columnName + "= @columnValue", DbPath, parameters);
                log.Info("Data updated in table");
            }
            catch (Exception e)
            {
                log.Error("Error in update data in table " + e);
                throw e;
            }
        }

        /// <summary>
        /// For every schedule info row, loads the matching schedule with GetSchedule and pairs the
        /// two. GetSchedule throws when the schedule is missing, so one info row without a schedule
        /// fails the whole call, and the error is rethrown.
        /// </summary>
        public static List<ScheduleDetails> GetAllScheduleInfos() {
            String SqlQuery = "SELECT * FROM " + _jalviMexAutomateDBSettings.ScheduleInfoTableName;
            log.Info("Get schedules");
            var dataTable = new DataTable();
            var scheduleDetailsList = new List<ScheduleDetails>();
            try
            {
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var scheduleInfo = new ScheduleInfo
                        {
                            ScheduleId = dataRow["ScheduleId"].ToString(),
                            value = dataRow["value"].ToString(),
                        };
                        // GetSchedule opens its own second connection while this one is still open
                        // for the outer read.
                        var schedule = GetSchedule(dataRow["ScheduleId"].ToString());
                        var backupSettings = JsonConvert.DeserializeObject<BackupSettingsWrapper>(scheduleInfo.value);
                        var scheduleDetails = new ScheduleDetails
                        {
                            Schedule = schedule,
                            ScheduleInfo = scheduleInfo
                        };
                        scheduleDetailsList.Add(scheduleDetails);
                    }
                    log.Info("Got schedules");
                }
                return scheduleDetailsList;
            }
            catch (Exception e)
            {
                log.Error("Error in Get schedules " + e);
                throw e;
            }
        }

        /// <summary>
        /// The user id is bound as a parameter. Returns the first matching account row, or null
        /// both when none matches and on any error.
        /// </summary>
        public static AccountWrapper GetTokenValue(string userId, string tablename) {
            try {
                log.Info("Get Token For User " + userId);
                String SqlQuery = "SELECT * FROM " + tablename + " WHERE userId= @userId";
                var dataTable = new DataTable();
                List<AccountWrapper> accounts = new List<AccountWrapper>();
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    AddParameters(adapter.SelectCommand, new Dictionary<string, object> { { "@userId", userId } });
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var account = new AccountWrapper
                        {
                            userId = dataRow["userId"].ToString(),
                            value = dataRow["value"].ToString()
                        };
                        accounts.Add(account);
                    }
                }
                if (accounts.Count == 0)
                {
                    return null;
                }
                log.Info("Got Token For User " + userId);
                return accounts[0];
            }
            catch (Exception e) {
                log.Error("Error in get token from user " + e);
                return null;
            }
        }

        /// <summary>
        /// Each row's value column must hold JSON for a DeviceCodeResTokenWrapper; userId and upn
        /// come from that JSON, not from the row's userId column.
        /// </summary>
        public static List<AccountInfo> GetAccounts(string tablename)
        {
            String SqlQuery = "SELECT * FROM " + tablename;
            log.Info("Get accounts");
            var dataTable = new DataTable();
            var accountInfoList = new List<AccountInfo>();
            try
            {
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var account = new AccountWrapper
                        {
                            userId = dataRow["userId"].ToString(),
                            value = dataRow["value"].ToString()
                        };
                        var tokenWrapper = JsonConvert.DeserializeObject<DeviceCodeResTokenWrapper>(account.value);
                        var accountInfo = new AccountInfo
                        {
                            userId = tokenWrapper.userId,
                            upn = tokenWrapper.upn,
                            type = tablename,
                            isInvalidGrant = tokenWrapper.isInvalidGrant
                        };
                        accountInfoList.Add(accountInfo);
                    }
                    log.Info("Got accounts");
                }
                return accountInfoList;
            }
            catch (Exception e)
            {
                log.Error("Error in Get accounts " + e);
                throw e;
            }
        }

        /// <summary>
        /// limit and offset are ints joined into the SQL text, while from, to and the id are bound
        /// as parameters. BETWEEN includes both ends, and rows come newest first, so limit 10 with
        /// offset 20 gives the third page of ten.
        /// </summary>
        public static async Task<List<HistoryData>> GetHistoryLog(string scheduleId, string from, string to, int limit, int offset)
        {
            String SqlQuery = "SELECT * FROM " + _jalviMexAutomateDBSettings.HistoryTableName + " WHERE CreatedDateTime BETWEEN @from AND @to AND ScheduleId= @ScheduleId ORDER BY CreatedDateTime DESC Limit " + limit + " Offset " + offset;
            log.Info("Get histories " + scheduleId + " ");
            var dataTable = new DataTable();
            var historyDatas = new List<HistoryData>();
            try
            {
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    AddParameters(adapter.SelectCommand, new Dictionary<string, object> { { "@from", from }, { "@to", to }, { "@ScheduleId", scheduleId } });
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var historyTableWrapper = new HistoryTableWrapper
                        {
                            ScheduleId = dataRow["ScheduleId"].ToString(),
                            value = dataRow["value"].ToString()
                        };
                        // Only the value column is kept; each row's value must be JSON for
                        // HistoryData, and a row that fails to parse makes the whole call throw.
                        var historyData = JsonConvert.DeserializeObject<HistoryData>(historyTableWrapper.value);
                        historyDatas.Add(historyData);
                    }
                    log.Info("Got histories " + scheduleId);
                }
                return historyDatas;
            }
            catch (Exception e)
            {
                log.Error("Error in Get histories " + e);
                throw e;
            }
        }

        /// <summary>
        /// Pages a schedule's history with no date filter and no ORDER BY, so rows come in SQLite's
        /// own scan order rather than by CreatedDateTime.
        /// </summary>
        public static async Task<List<HistoryData>> GetHistoryLogWithLimit(string scheduleId, int limit, int offset)
        {
            String SqlQuery = "SELECT * FROM " + _jalviMexAutomateDBSettings.HistoryTableName + " WHERE ScheduleId= @ScheduleId Limit "+limit+ " Offset "+offset;
            log.Info("Get histories " + scheduleId + " ");
            var dataTable = new DataTable();
            var historyDatas = new List<HistoryData>();
            try
            {
                using (SQLiteConnection connection = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                    AddParameters(adapter.SelectCommand, new Dictionary<string, object> { { "@ScheduleId", scheduleId } });
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var historyTableWrapper = new HistoryTableWrapper
                        {
                            ScheduleId = dataRow["ScheduleId"].ToString(),
                            value = dataRow["value"].ToString()
                        };
                        var historyData = JsonConvert.DeserializeObject<HistoryData>(historyTableWrapper.value);
                        historyDatas.Add(historyData);
                    }
                    log.Info("Got histories " + scheduleId);
                }
                return historyDatas;
            }
            catch (Exception e)
            {
                log.Error("Error in Get histories " + e);
                throw e;
            }
        }

        /// <summary>
        /// Reads rows from the given database path and keeps only the Key and Value columns, as
        /// anonymous objects typed as object.
        /// </summary>
        private static List<object> GetSpListMigrationDetails(string query, string dbPath, Dictionary<string, object> parameters = null) {
            log.Info("Get sharepoint list migration details");
            var dataTable = new DataTable();
            var values = new List<object>();
            try {
                using (var connection = GetDBConnection(dbPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(query, connection);
                    AddParameters(adapter.SelectCommand, parameters);
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {                        
                        var data = new
                        {
                            Key = dataRow["Key"].ToString(),
                            Value = dataRow["Value"].ToString()
                        };
                        values.Add(data);
                    }
                    log.Info("Got sharepoint list migration details");
                }
                return values;
            }
            catch (Exception e)
            {
                log.Error("Error in Get sp list migration details " + e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the first row for the key as a dynamic object with Key and Value, or null when
        /// no row matches; errors from the read are rethrown.
        /// </summary>
        public static dynamic GetSpListMigrationInfo(string key,string dbPath)
        {
            log.Info("Get Sp list migration information ");
            var SqlQuery = "SELECT * FROM " + _SharepointMigrationSettings.SpListMigrationTableName + " WHERE Key= @Key";            
            var migrationInfo = GetSpListMigrationDetails(SqlQuery, dbPath, new Dictionary<string, object> { { "@Key", key } });
            if (migrationInfo.Count == 0)
            {
                log.Info("list migration details not found");
                return null;
            }
            log.Info("Got list migration info ");
            return migrationInfo[0];
        }

        /// <summary>
        /// Same shape as the list reader above, but keeps the Key and Status columns.
        /// </summary>
        private static List<object> GetSpDocumentMigrationDetails(string query, string dbPath, Dictionary<string, object> parameters = null)
        {
            log.Info("Get sharepoint document migration details");
            var dataTable = new DataTable();
            var values = new List<object>();
            try
            {
                using (var connection = GetDBConnection(dbPath))
                {
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(query, connection);
                    AddParameters(adapter.SelectCommand, parameters);
                    adapter.Fill(dataTable);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        var data = new
                        {
                            Key = dataRow["Key"].ToString(),
                            Status = dataRow["Status"].ToString()
                        };
                        values.Add(data);
                    }
                    log.Info("Got sharepoint document migration details");
                }
                return values;
            }
            catch (Exception e)
            {
                log.Error("Error in Get sp document migration details " + e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the first row for the key as a dynamic object with Key and Status, or null when
        /// no row matches.
        /// </summary>
        public static dynamic GetSpDocumentMigrationInfo(string key, string dbPath)
        {
            log.Info("Get Sp document migration information ");
            var SqlQuery = "SELECT * FROM " + _SharepointMigrationSettings.SpDocumentMigrationTableName + " WHERE Key= @Key";
            var migrationInfo = GetSpDocumentMigrationDetails(SqlQuery, dbPath, new Dictionary<string, object> { { "@Key", key } });
            if (migrationInfo.Count == 0)
            {
                log.Info("document migration details not found");
                return null;
            }
            log.Info("Got document migration info ");
            return migrationInfo[0];
        }

        /// <summary>
        /// Looks rows up by SourceMailKey in the given database. There is no try/catch, so read or
        /// JSON errors reach the caller; null means no row matched.
        /// </summary>
        public static dynamic GetMailMigrationStatus(string key,string dbPath)
        {
            log.Info("Get Sp migration information ");
            var SqlQuery = "SELECT * FROM " + _MailBoxMigrationSettings.GroupMailMigrationTableName + " WHERE SourceMailKey= @SourceMailKey";
            var dataTable = new DataTable();
            var values = new List<Object>();
            using (var connection = DBManagerV2.GetDBConnection(dbPath))
            {
                SQLiteDataAdapter adapter = new SQLiteDataAdapter(SqlQuery, connection);
                AddParameters(adapter.SelectCommand, new Dictionary<string, object> { { "@SourceMailKey", key } });
                adapter.Fill(dataTable);
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    var data = new
                    {
                        SourceGroupMail = dataRow["SourceGroupMail"].ToString(),
                        TargetGroupMail = dataRow["TargetGroupMail"].ToString(),
                        SourceGroupSiteUrl = dataRow["SourceGroupSiteUrl"].ToString(),
                        TargetGroupSiteUrl = dataRow["TargetGroupSiteUrl"].ToString(),
                        SourceMailId = dataRow["SourceMailId"].ToString(),
                        Message = dataRow["Message"].ToString(),
                        LastUpdatedTime = dataRow["LastUpdatedTime"].ToString(),
                        SourceItemId = JsonConvert.DeserializeObject(dataRow["SourceItemId"].ToString()),
                        SourceItemClass = dataRow["SourceItemClass"].ToString(),
                        Status = dataRow["Status"].ToString(),
                        StatusCode = dataRow["StatusCode"].ToString(),
                        Details = JsonConvert.DeserializeObject(dataRow["Details"].ToString()),
                        SourceMailKey = dataRow["SourceMailKey"].ToString()
                    };
                    values.Add(data);
                }
                log.Info("Got mail migration details");
            }
            if (values.Count == 0)
            {
                log.Info("migration details not found");
                return null;
            }
            log.Info("Got migration info ");
            return values[0];
        }
    }
}
