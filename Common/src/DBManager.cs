/*
 * Keeps application data in one SQLite file: users, schedules, and optional feature tables. The
 * column lists for those tables come from a JSON config file, and their names come from settings
 * objects. The constructor stores those settings in static fields, so a DBManager must be built
 * before any static member is used, and every call shares the settings supplied last. Writes go
 * through RunQuery, which opens a fresh connection for each statement. Reads fill a DataTable
 * through a SQLiteDataAdapter and map each row to a model or an anonymous object. Row values are
 * bound as parameters, while table and column names are put into the SQL text, and adding or
 * updating a schedule can also register a TaskScheduling with the hosted scheduler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Common.Modals;
using static Common.Modals.PowerBiSyncModel;
using ColumnSettings = Common.Modals.ColumnSettings;
using Jering.Javascript.NodeJS;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using Common.Scheduler;

namespace Common
{
    public class DBManager
    {
        /// <summary>
        /// Shared by all members; methods that take their own ILog parameter log to that one
        /// instead, because the parameter hides this field.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the database file path, the user and schedule table names and the database name.
        /// Only the constructor sets it, and static methods read it without a null check.
        /// </summary>
        private static CommonDBSettings _SqlSettings;
        /// <summary>
        /// Supplies the path of the JSON column config, read on every CreateTables call, and of the
        /// app claims file read by the role methods. It is also handed to each TaskScheduling.
        /// </summary>
        public static NodeConfig _nodeConfig;

        /// <summary>
        /// These three settings objects are optional. When one is null, CreateTables skips the
        /// table names it holds, but methods that read its table names directly need it to be set.
        /// </summary>
        public static JalviMexAutomateDBSettings _jalviMexAutomateDBSettings;
        public static MailBoxMigrationSettings _MailBoxMigrationSettings;
        public static SharepointMigrationSettings _SharepointMigrationSettings;

        /// <summary>
        /// Each construction overwrites all five static fields, and omitted optional settings are
        /// set back to null. The settings of the DBManager built last therefore apply to every
        /// instance and static call.
        /// </summary>
        public DBManager(CommonDBSettings CommonDbSettings, NodeConfig nodeConfig, JalviMexAutomateDBSettings jalvimexAutomateDBSettings = null,
            MailBoxMigrationSettings mailBoxMigrationSettings = null, SharepointMigrationSettings sharepointMigrationSettings = null)
        {
            _SqlSettings = CommonDbSettings;
            _nodeConfig = nodeConfig;
            _jalviMexAutomateDBSettings = jalvimexAutomateDBSettings;
            _MailBoxMigrationSettings = mailBoxMigrationSettings;
            _SharepointMigrationSettings = sharepointMigrationSettings;
        }

        /// <summary>
        /// Creates the database file if it is absent, then the user and schedule tables, plus the
        /// schedule-info table when _jalviMexAutomateDBSettings is set. Any failure is logged as
        /// fatal and rethrown so that startup sees it.
        /// </summary>
        public void InitDbSetting()
        {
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
        /// Creates an empty SQLite file at DBPath when none exists, then makes sure the table
        /// exists. The returned text is a fixed message, not a status from the database.
        /// </summary>
        public string CreateDatabaseAndTable(string DBPath, string tableName, string dbName = null)
        {
            log.Info("Db Path " + DBPath);
            if (!File.Exists(DBPath))
            {
                SQLiteConnection.CreateFile(DBPath);
            }
            CreateTables(tableName, DBPath, dbName);
            return "Db and Table added";
        }

        /// <summary>
        /// Builds and runs a CREATE TABLE IF NOT EXISTS, so calling it for an existing table
        /// changes nothing apart from the schedule table's Status step below. A null or empty
        /// dbPath or dbName falls back to the core settings.
        /// </summary>
        public static void CreateTables(string tableName, string dbPath = null, string dbName = null)
        {
            if (string.IsNullOrEmpty(dbName))
            {
                dbName = _SqlSettings.DatabaseName;
            }

            if (string.IsNullOrEmpty(dbPath))
            {
                dbPath = _SqlSettings.DBPath;
            }

            log.Info("Create Table " + tableName);

            // The column config is read from disk and parsed on every call, so edits to the file
            // apply to tables created later without a restart.
            ConfigDetails configDetails = JsonConvert.DeserializeObject<ConfigDetails>(File.ReadAllText(Path.GetFullPath(_nodeConfig.ConfigFilePath)));
            List<ColumnSettings> columns = new List<ColumnSettings>();

            // Table names are compared case-insensitively in this fixed order, and the first match
            // picks the column list. The Velsato, OneDrive, PowerBi and Planner account tables
            // share one list. A name that matches none leaves columns empty, which gives a CREATE
            // statement with no column definitions.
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
            else if (_jalviMexAutomateDBSettings != null && (_jalviMexAutomateDBSettings.VelsatoAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)
                || _jalviMexAutomateDBSettings.OneDriveAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)
                || _jalviMexAutomateDBSettings.PowerBiAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)
                || _jalviMexAutomateDBSettings.PlannerAccountTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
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
            else if (_SharepointMigrationSettings != null && _SharepointMigrationSettings.SpDocumentMigrationTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                columns = configDetails.SpDocumentMigrationColumns.ToList();
            }

            // For example, columns Id/String and Name/String give "Id String,Name String". String
            // is not a type name SQLite recognises, so a column declared that way, like the Status
            // column added below, gets numeric affinity: text that looks like a number is stored
            // as a number.
            var mappings = String.Join(",", columns.Select(w => $"{w.ColumnName} {w.ColumnType}"));
            // The square brackets quote the table name, so names with spaces or SQL keywords still
            // work.
            RunQuery("CREATE TABLE IF NOT EXISTS [" + tableName + "] (" + mappings + ")", dbPath);

            // For the schedule table only, this tries to add a Status column. When the column
            // already exists, SQLite raises a duplicate-column error, which the empty catch
            // ignores, so repeated calls leave the table as it is.
            if (_SqlSettings.ScheduleTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    RunQuery("ALTER TABLE " + tableName + " ADD Status String", dbPath);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs one statement without parameters on a fresh connection, using the core database
        /// path when none is given. The using block closes the connection even when the statement
        /// throws, and exceptions reach the caller.
        /// </summary>
        public static void RunQuery(string query, string dbPath = null)
        {
            if (string.IsNullOrEmpty(dbPath))
                dbPath = _SqlSettings.DBPath;

            using (var dbConnection = GetDBConnection(dbPath))
            {
                lock (dbConnection)
                {
                    dbConnection.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(query, dbConnection))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Works like the public overload but binds the given parameters first. Their names must
        /// match the @ placeholders in the query text.
        /// </summary>
        private static void RunQuery(string query, string dbPath, SQLiteParameter[] parameters)
        {
            if (string.IsNullOrEmpty(dbPath))
                dbPath = _SqlSettings.DBPath;

            using (var dbConnection = GetDBConnection(dbPath))
            {
                lock (dbConnection)
                {
                    dbConnection.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(query, dbConnection))
                    {
                        cmd.Parameters.AddRange(parameters);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new, unopened connection on each call. BusyTimeout sets how long SQLite waits
        /// on another connection's lock before it reports the database as busy.
        /// </summary>
        public static SQLiteConnection GetDBConnection(string dbPath)
        {
            return new SQLiteConnection("Data Source=" + dbPath + ";Version=3;BusyTimeout=3000;");
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any double quote inside it, so that the result
        /// is read as one identifier, even for names with spaces or keywords.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Inserts the user with every public property as a column, through AddDataInTable. Because
        /// the statement is INSERT OR REPLACE, a row that clashes on a unique key configured for
        /// the user table is replaced instead of rejected.
        /// </summary>
        public User AddUser(User user)
        {
            log.Info("Add User " + user.Name);
            PropertyInfo[] keys = user.GetType().GetProperties();

            AddDataInTable(_SqlSettings.UserTableName, keys, user);

            log.Info("User added " + user.Name);
            return user;
        }

        public void AddDataInTable(string tableName, PropertyInfo[] keys, object RowValues, string dbPath = null)
        {
            var ColumnNames = String.Join(",", keys.Select(x => x.Name));
            var ColumnValues = String.Join(",", keys.Select((x, i) => "@p" + i));
            // String and DateTime values are stored with ToString, and null becomes an empty
            // string; every other type is stored as JSON. For example, Name "Ann" binds "Ann", a
            // List<Permission> binds a JSON array, and a null list binds the text null. DateTime
            // text follows the current culture.
            var Parameters = keys.Select((x, i) => new SQLiteParameter("@p" + i, (x.PropertyType.Name == "String") || (x.PropertyType.Name == "DateTime") ? RowValues.GetType().GetProperty(x.Name).GetValue(RowValues)?.ToString() ?? "" : JsonConvert.SerializeObject(RowValues.GetType().GetProperty(x.Name).GetValue(RowValues)))).ToArray();
            // For example, properties Id and Name give INSERT OR REPLACE INTO T(Id,Name)
            // VALUES(@p0,@p1). Each property needs a matching column, or SQLite rejects the
            // statement.
            RunQuery("INSERT OR REPLACE INTO " + tableName + "(" + ColumnNames + ") VALUES(" + ColumnValues + ")", dbPath, Parameters);
        }

        /// <summary>
        /// Deletes every row with this UserId and returns the id whether or not any row matched;
        /// errors propagate to the caller.
        /// </summary>
        public string RemoveUser(string userId)
        {
            log.Info("Remove User " + userId);
            RunQuery("DELETE FROM " + _SqlSettings.UserTableName + " WHERE UserId= @userId", null, new[] { new SQLiteParameter("@userId", userId) });
            log.Info("User removed " + userId);
            return userId;
        }

        /// <summary>
        /// Returns the first row with the given UserId as a User, or null when there is none.
        /// UserPermissions is parsed back from the JSON that AddDataInTable wrote, and the other
        /// fields come back as text. Errors are logged and rethrown.
        /// </summary>
        public static User GetUser(string userId)
        {
            log.Info("Get User " + userId);
            DataTable dt = new DataTable();

            string CommandText = "SELECT * FROM " + _SqlSettings.UserTableName + " WHERE UserId= @userId";

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(CommandText, cnn);
                    mDA.SelectCommand.Parameters.AddWithValue("@userId", userId);
                    // Fill opens the connection and closes it again by itself, because the
                    // connection was not opened here.
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        return new User
                        {
                            Id = dr["Id"].ToString(),
                            Name = dr["Name"].ToString(),
                            UserId = dr["UserId"].ToString(),
                            TenantId = dr["TenantId"].ToString(),
                            UserPermissions = JsonConvert.DeserializeObject<List<Permission>>(dr["UserPermissions"].ToString()),
                            UserRole = dr["UserRole"].ToString()
                        };
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get user " + e);
                throw e;
            }
        }

        /// <summary>
        /// Reads every row of the named table from the core database file and maps each one to a
        /// User. The table must have the six columns read below, or the DataRow lookup throws.
        /// </summary>
        public static List<User> GetAllDataFromUserTableDB(string tablename)
        {
            log.Info("Get All Data from user table " + tablename);
            DataTable dt = new DataTable();

            List<User> listData = new List<User>();

            string CommandText = "SELECT * FROM " + tablename;

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(CommandText, cnn);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        User user = new User
                        {
                            Id = dr["Id"].ToString(),
                            Name = dr["Name"].ToString(),
                            UserId = dr["UserId"].ToString(),
                            TenantId = dr["TenantId"].ToString(),
                            UserPermissions = JsonConvert.DeserializeObject<List<Permission>>(dr["UserPermissions"].ToString()),
                            UserRole = dr["UserRole"].ToString()
                        };
                        listData.Add(user);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get All Data from user table " + e);

                // The exact System.Data.SQLite message text, with the platform line break, is compared. Any
                // other wording is rethrown.
                if (e.Message == "SQL logic error" + Environment.NewLine + "no such table: " + tablename)
                {
                    log.Info("SQL logic error\r\nno such table block");
                    // The missing table is created from the column list that CreateTables matches
                    // to this name.
                    CreateTables(tablename);
                    GetAllDataFromUserTableDB(tablename);
                }
                else
                {
                    log.Error("Error in Get All Data from user table " + e);
                    throw e;
                }
            }
            return listData;
        }

        /// <summary>
        /// Returns the raw DataRow of every row, boxed as object, so callers read columns by name.
        /// The rows stay attached to the local DataTable, and the read always uses the core
        /// database path.
        /// </summary>
        public static List<Object> GetAllDataFromDB(string tablename)
        {
            log.Info("Get All Data from DB " + tablename);
            DataTable dt = new DataTable();

            List<Object> listData = new List<Object>();

            string CommandText = "SELECT * FROM " + tablename;

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(CommandText, cnn);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        listData.Add(dr);
                    }
                    log.Info("Got All Data from DB " + tablename);
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get All Data from DB " + e);

                if (e.Message == "SQL logic error" + Environment.NewLine + "no such table: " + tablename)
                {
                    log.Info("SQL logic error\r\nno such table block");
                    CreateTables(tablename);
                    GetAllDataFromDB(tablename);
                }
                else
                {
                    log.Error("Error in Get All Data from DB " + e);
                    throw e;
                }
            }
            return listData;
        }

        /// <summary>
        /// Returns the List of Roles defined in the app claims file
        /// </summary>
        public static List<string> GetAllRoles()
        {
            // The claims file is read again on each call. Roles must be a JSON object whose
            // property names are the roles; they are returned in file order, and any other shape
            // fails the cast.
            log.Info("Get All Roles");

            AppClaims appClaims = JsonConvert.DeserializeObject<AppClaims>(File.ReadAllText(Path.GetFullPath(_nodeConfig.AppClaimsJsonPath)));

            List<string> listData = new List<string>();

            foreach (JProperty item in (IEnumerable)appClaims.Roles)
            {
                listData.Add(item.Name);
            }

            log.Error("Got All Roles");
            return listData;
        }

        /// <summary>
        /// Compares role names case-insensitively and keeps looping after a match. If two names
        /// match, such as Admin and admin for ADMIN, the value of the later one wins. Returns that
        /// JToken, or null when no role matches.
        /// </summary>
        public static object GetActionForRole(string Role)
        {
            log.Info("Get Action for Role");

            AppClaims appClaims = JsonConvert.DeserializeObject<AppClaims>(File.ReadAllText(Path.GetFullPath(_nodeConfig.AppClaimsJsonPath)));

            object listData = null;
            foreach (JProperty item in (IEnumerable)appClaims.Roles)
            {
                if (Role.Equals(item.Name, StringComparison.OrdinalIgnoreCase))
                {
                    listData = item.Value;
                }
            }
            log.Error("Got Action for Role");
            return listData;
        }

        /// <summary>
        /// Throws when no schedule has this id, unlike GetScheduleByKey, which returns null. When
        /// several rows match, only the first one returned is used.
        /// </summary>
        public static ScheduleWrapper GetSchedule(string ScheduleId)
        {
            log.Info("Get schedule " + ScheduleId);
            var data = GetSchedules("SELECT * FROM " + _SqlSettings.ScheduleTableName + " WHERE ScheduleId= @scheduleId", new SQLiteParameter("@scheduleId", ScheduleId));
            if (data.Count == 0)
            {
                throw new Exception("Schedule with Id " + ScheduleId + " not found.");
            }
            log.Info("Got schedule " + ScheduleId);
            return data[0];
        }

        /// <summary>
        /// Returns every schedule row; an empty table gives an empty list.
        /// </summary>
        public static List<ScheduleWrapper> GetAllSchedules()
        {
            return GetSchedules("SELECT * FROM " + _SqlSettings.ScheduleTableName);
        }

        /// <summary>
        /// Shared reader for schedule queries. Each row becomes a ScheduleWrapper with fifteen
        /// columns read as text, so a missing column throws. An empty parameter array works for
        /// queries without placeholders.
        /// </summary>
        private static List<ScheduleWrapper> GetSchedules(string query, params SQLiteParameter[] parameters)
        {
            DataTable dt = new DataTable();

            List<ScheduleWrapper> listData = new List<ScheduleWrapper>();

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(query, cnn);
                    mDA.SelectCommand.Parameters.AddRange(parameters);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        ScheduleWrapper schedule = new ScheduleWrapper
                        {
                            Schedule = dr["Schedule"].ToString(),
                            Title = dr["Title"].ToString(),
                            Description = dr["Description"].ToString(),
                            ScheduleId = dr["ScheduleId"].ToString(),
                            ActionName = dr["ActionName"].ToString(),
                            Input = dr["Input"].ToString(),
                            LibraryKey = dr["LibraryKey"].ToString(),
                            LastRunTime = dr["LastRunTime"].ToString(),
                            NextRunTime = dr["NextRunTime"].ToString(),
                            Type = dr["Type"].ToString(),
                            Key = dr["Key"].ToString(),
                            CreatedTime = dr["CreatedTime"].ToString(),
                            LastUpdatedTime = dr["LastUpdatedTime"].ToString(),
                            LastRunStatus = dr["LastRunStatus"].ToString(),
                            IndexFileName = dr["IndexFileName"].ToString()
                        };
                        listData.Add(schedule);
                    }
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get schedules " + e);
                throw e;
            }
        }

        /// <summary>
        /// Deletes the row by id and returns the id even when nothing matched; database errors are
        /// logged and rethrown. This method changes only the table, not the hosted scheduler.
        /// </summary>
        public string RemoveSchedule(string ScheduleId)
        {
            try
            {
                log.Info("Remove schedule " + ScheduleId);
                RunQuery("DELETE FROM " + _SqlSettings.ScheduleTableName + " WHERE ScheduleId= @scheduleId", null, new[] { new SQLiteParameter("@scheduleId", ScheduleId) });
                log.Info("Schedule removed " + ScheduleId);
                return ScheduleId;
            }
            catch (Exception e)
            {
                log.Error("Error in Remove Schedule " + ScheduleId + " " + e);
                throw e;
            }
        }

        /// <summary>
        /// Fills in a new GUID when ScheduleId is null or empty, then inserts or replaces the row.
        /// keys holds properties, not values, and AddDataInTable reads the values later, so the
        /// generated id is stored. The same object is returned with its id set.
        /// </summary>
        public ScheduleWrapper AddSchedule(ScheduleWrapper schedule)
        {
            try
            {
                log.Info("Add schedule " + schedule.ScheduleId);
                PropertyInfo[] keys = schedule.GetType().GetProperties();

                if (string.IsNullOrEmpty(schedule.ScheduleId))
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

        public static void UpdateSchedule(string ScheduleId, object data)
        {
            try
            {
                log.Info("update schedule " + ScheduleId);
                List<string> DataSet = new List<string>();
                List<SQLiteParameter> Parameters = new List<SQLiteParameter>();
                foreach (JProperty item in (IEnumerable)data)
                {
                    // Naming each parameter by the current list count gives @p0, @p1 and so on in
                    // order. @scheduleId is added after the loop, so it never takes one of these
                    // numbers.
                    string parameterName = "@p" + Parameters.Count;
                    DataSet.Add(QuoteIdentifier(item.Name) + "= " + parameterName);
                    // JToken.ToString gives a string value without quotes, but gives an object or
                    // array as indented JSON. A JSON null is a JValue that prints as "".
                    Parameters.Add(new SQLiteParameter(parameterName, item.Value?.ToString() ?? ""));
                }
                Parameters.Add(new SQLiteParameter("@scheduleId", ScheduleId));
                string DataString = string.Join(",", DataSet);
                RunQuery("UPDATE " + _SqlSettings.ScheduleTableName + " SET " + DataString + " WHERE ScheduleId = @scheduleId", null, Parameters.ToArray());
                log.Info("schedule updated " + ScheduleId);
            }
            catch (Exception e)
            {
                log.Info("Error in update schedule - " + ScheduleId + " " + e);
                throw e;
            }
        }

        /// <summary>
        /// Runs the same JSON-object update as UpdateSchedule but keyed by UserId. Unlike
        /// UpdateSchedule, failures are only logged, so the caller gets no exception and cannot
        /// tell whether the row changed.
        /// </summary>
        public static void UpdateUser(string UserId, object data)
        {
            try
            {
                log.Info("update user " + UserId);

                List<string> DataSet = new List<string>();
                List<SQLiteParameter> Parameters = new List<SQLiteParameter>();
                foreach (JProperty item in (IEnumerable)data)
                {
                    string parameterName = "@p" + Parameters.Count;
                    DataSet.Add(QuoteIdentifier(item.Name) + "= " + parameterName);
                    Parameters.Add(new SQLiteParameter(parameterName, item.Value?.ToString() ?? ""));
                }
                Parameters.Add(new SQLiteParameter("@userId", UserId));
                string DataString = string.Join(",", DataSet);
                RunQuery("UPDATE " + _SqlSettings.UserTableName + " SET " + DataString + " WHERE UserId = @userId", null, Parameters.ToArray());
                log.Info("user updated " + UserId);
            }
            catch (Exception e)
            {
                log.Error("Error in update user " + UserId + " " + e);
            }
        }

        /// <summary>
        /// Deletes the rows where PropertyName equals the value, always on the core database path.
        /// The table and column names go into the SQL text as given, and only the value is bound.
        /// Errors are logged, not rethrown.
        /// </summary>
        public void RemoveDataFromDB(string tableName, string PropertyName, string PropertyValue)
        {
            try
            {
                log.Info("Remove data from DB " + PropertyName + " - " + PropertyValue);
                RunQuery("DELETE FROM " + tableName + " WHERE " + PropertyName + "= @propertyValue", null, new[] { new SQLiteParameter("@propertyValue", PropertyValue) });
                log.Info("Data removed from DB " + PropertyName + " - " + PropertyValue);
            }
            catch (Exception e)
            {
                log.Error("Error in Remove data from DB " + PropertyName + " - " + PropertyValue + " " + e);
            }
        }

        /// <summary>
        /// Inserts the schedule, then registers a TaskScheduling for its id with the hosted
        /// scheduler, so the task is built only after the row exists. A failure in either step
        /// returns null instead of throwing. If the registration fails, the inserted row stays.
        /// </summary>
        public async Task<ScheduleWrapper> AddScheduleInDB(ScheduleWrapper Schedule, SchedulerHostedService schedulerService, INodeJSService nodeServices, IConfiguration configuration, ILog log)
        {
            ScheduleWrapper ResponseFromAdd;
            try
            {
                log.Info("Add schedule in DB " + Schedule.ScheduleId);
                ScheduleWrapper AddedSchedule = this.AddSchedule(Schedule);
                // The task receives the schedule id rather than the wrapper, together with the
                // shared node config and core settings.
                TaskScheduling taskScheduling = new TaskScheduling(nodeServices, _nodeConfig, AddedSchedule.ScheduleId, configuration, log, _SqlSettings);
                schedulerService.AddScheduleTask(taskScheduling);
                log.Info("Schedule added in DB " + Schedule.ScheduleId);
                ResponseFromAdd = AddedSchedule;
            }
            catch (Exception Exp)
            {
                log.Error("Error in Add schedule in DB  " + Schedule.ScheduleId + " " + Exp);
                ResponseFromAdd = null;
            }
            return ResponseFromAdd;
        }

        /// <summary>
        /// Writes every property of Schedule over the row with the same id. Unless FromLib is true,
        /// it then registers a new TaskScheduling for that id. Errors are logged with the caller's
        /// logger and give null.
        /// </summary>
        public async Task<ScheduleWrapper> UpdateScheduleInDB(ScheduleWrapper Schedule, SchedulerHostedService schedulerService, INodeJSService nodeServices, IConfiguration configuration, ILog log, bool FromLib = false)
        {
            ScheduleWrapper ResponseFromAdd;
            try
            {
                log.Info("Update schedule in DB " + Schedule.ScheduleId);
                // The update is awaited, so the row is updated before the task is re-registered and
                // a failed update returns null.
                await this.UpdateScheduleV2(Schedule.ScheduleId, Schedule);

                if (!FromLib)
                {
                    TaskScheduling taskScheduling = new TaskScheduling(nodeServices, _nodeConfig, Schedule.ScheduleId, configuration, log, _SqlSettings);
                    schedulerService.AddScheduleTask(taskScheduling);
                }

                log.Info("Schedule updated in DB " + Schedule.ScheduleId);
                ResponseFromAdd = Schedule;
            }
            catch (Exception Exp)
            {
                log.Error("Error in Add schedule in DB " + Schedule.ScheduleId + " " + Exp);
                ResponseFromAdd = null;
            }
            return ResponseFromAdd;
        }

        /// <summary>
        /// Writes every public property of the wrapper, ScheduleId included, as text, and null
        /// becomes an empty string, so properties left unset clear their columns. Column names are
        /// the property names, unquoted, so each property needs a matching column.
        /// </summary>
        public async Task UpdateScheduleV2(string ScheduleId, ScheduleWrapper data)
        {
            try
            {
                log.Info("update schedule " + ScheduleId);

                List<string> DataSet = new List<string>();
                List<SQLiteParameter> Parameters = new List<SQLiteParameter>();
                foreach (PropertyInfo item in data.GetType().GetProperties())
                {
                    string parameterName = "@p" + Parameters.Count;
                    DataSet.Add(item.Name + "= " + parameterName);
                    // ToString on a non-string property stores its default text form, not the JSON
                    // that AddDataInTable stores for the same types.
                    Parameters.Add(new SQLiteParameter(parameterName, item.GetValue(data)?.ToString() ?? ""));
                }
                Parameters.Add(new SQLiteParameter("@scheduleId", ScheduleId));

                string DataString = string.Join(",", DataSet);
                RunQuery("UPDATE " + _SqlSettings.ScheduleTableName + " SET " + DataString + " WHERE ScheduleId = @scheduleId", null, Parameters.ToArray());
                log.Info("schedule updated " + ScheduleId);
            }
            catch (Exception e)
            {
                log.Info("Error in update schedule " + ScheduleId + " " + e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the first schedule whose Key column equals Key. It returns null both when
        /// nothing matches and when the query fails, so a null result does not tell the two cases
        /// apart.
        /// </summary>
        public static ScheduleWrapper GetScheduleByKey(string Key)
        {
            try
            {
                log.Info("Get schedule by key " + Key);
                var data = GetSchedules("SELECT * FROM " + _SqlSettings.ScheduleTableName + " WHERE Key= @key", new SQLiteParameter("@key", Key));
                if (data.Count == 0)
                {
                    return null;
                }
                log.Info("Got schedule by key " + Key);
                return data[0];
            }
            catch (Exception)
            {
                log.Error("Error in Get schedule by key " + Key);
                return null;
            }
        }

        #region JalviMex Automate

        /// <summary>
        /// Reads the schedule-info table from the core database file and returns its first row for
        /// this id, or null. Any error, including _jalviMexAutomateDBSettings being null, is logged
        /// and becomes null. The body has no await, so it runs synchronously and returns a
        /// completed task.
        /// </summary>
        public async static Task<ScheduleInfo> GetScheduleInfo(string scheduleId)
        {
            try
            {
                log.Info("Get scheduleInfo " + scheduleId);

                string commandText = "SELECT * FROM " + _jalviMexAutomateDBSettings.ScheduleInfoTableName + " WHERE ScheduleId= @scheduleId";
                DataTable dt = new DataTable();
                List<ScheduleInfo> listData = new List<ScheduleInfo>();
                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(commandText, cnn);
                    mDA.SelectCommand.Parameters.AddWithValue("@scheduleId", scheduleId);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        ScheduleInfo scheduleInfo = new ScheduleInfo
                        {
                            ScheduleId = dr["ScheduleId"].ToString(),
                            value = dr["value"].ToString()
                        };
                        listData.Add(scheduleInfo);
                    }
                }

                if (listData.Count == 0)
                {
                    return null;
                }

                log.Info("Got ScheduleInfo " + scheduleId);
                return listData[0];
            }
            catch (Exception e)
            {
                log.Error("Error in get ScheduleInfo " + e);
                return null;
            }
        }

        public async static Task UpdateDataInTable(string columnName, string columnValue, object data, string tableName, string DbPath = null)
        {
            try
            {
                log.Info("Update data in table");

                List<string> DataSet = new List<string>();
                List<SQLiteParameter> Parameters = new List<SQLiteParameter>();
                foreach (PropertyInfo item in data.GetType().GetProperties())
                {
                    string parameterName = "@p" + Parameters.Count;
                    DataSet.Add(item.Name + "= " + parameterName);
                    Parameters.Add(new SQLiteParameter(parameterName, data.GetType().GetProperty(item.Name).GetValue(data)?.ToString() ?? ""));
                }
                Parameters.Add(new SQLiteParameter("@columnValue", columnValue));
                string DataString = string.Join(",", DataSet);
                RunQuery("UPDATE " + tableName + " SET " + DataString + " WHERE " + columnName + "= @columnValue", DbPath, Parameters.ToArray());
                log.Info("Data updated in table");
            }
            catch (Exception e)
            {
                log.Error("Error in update data in table " + e);
                throw e;
            }
        }

        /// <summary>
        /// Scans the whole schedule-info table and parses each value column as
        /// BackupSettingsWrapper JSON. A row is kept when its AuthorId equals AuthorID exactly,
        /// with case counting, and each kept row is paired with its schedule.
        /// </summary>
        public static List<ScheduleDetails> GetAllScheduleInfos(string AuthorID)
        {
            var commandText = "SELECT * FROM " + _jalviMexAutomateDBSettings.ScheduleInfoTableName;
            log.Info("Get schedules");

            DataTable dt = new DataTable();

            List<ScheduleDetails> listData = new List<ScheduleDetails>();
            try
            {
                using (var cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(commandText, cnn);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        ScheduleInfo scheduleInfo = new ScheduleInfo
                        {
                            ScheduleId = dr["ScheduleId"].ToString(),
                            value = dr["value"].ToString()
                        };

                        // GetSchedule runs before the author check and throws when the schedule
                        // row is gone. One info row without a schedule therefore makes the whole
                        // call throw, even when it belongs to another author.
                        ScheduleWrapper schedule = GetSchedule(dr["ScheduleId"].ToString());
                        if (JsonConvert.DeserializeObject<BackupSettingsWrapper>(scheduleInfo.value).AuthorId == AuthorID)
                        {
                            ScheduleDetails scheduleDetails = new ScheduleDetails { Schedule = schedule, ScheduleInfo = scheduleInfo };
                            listData.Add(scheduleDetails);
                        }
                    }
                    log.Info("Got schedules");
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get schedules " + e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the first row of the given account table for userId, with value as the stored
        /// text. It returns null when there is no row and when any error occurs.
        /// </summary>
        public static AccountWrapper GetTokenValue(string userId, string tablename)
        {
            try
            {
                log.Info("Get Token For User " + userId);
                string CommandText = "SELECT * FROM " + tablename + " WHERE userId= @userId";

                DataTable dt = new DataTable();

                List<AccountWrapper> listData = new List<AccountWrapper>();

                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(CommandText, cnn);
                    mDA.SelectCommand.Parameters.AddWithValue("@userId", userId);
                    mDA.Fill(dt);

                    foreach (DataRow dr in dt.Rows)
                    {
                        AccountWrapper account = new AccountWrapper
                        {
                            userId = dr["userId"].ToString(),
                            value = dr["value"].ToString()
                        };
                        listData.Add(account);
                    }
                }

                if (listData.Count == 0)
                {
                    return null;
                }

                log.Info("Got Token For User " + userId);
                return listData[0];
            }
            catch (Exception e)
            {
                log.Error("Error in get token from user " + e);
                return null;
            }
        }

        /// <summary>
        /// Reads every row of the account table, parses each value as DeviceCodeResTokenWrapper,
        /// and keeps the ones whose AuthorId matches. The table name is copied into type, so
        /// results from several account tables can be merged and still told apart. Errors are
        /// logged and rethrown.
        /// </summary>
        public static List<AccountInfo> GetAccounts(string tablename, string AuthorId)
        {
            var commandText = "SELECT * FROM " + tablename;
            log.Info("Get accounts");

            DataTable dt = new DataTable();

            List<AccountInfo> listData = new List<AccountInfo>();

            try
            {
                using (var cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(commandText, cnn);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        AccountWrapper account = new AccountWrapper
                        {
                            userId = dr["userId"].ToString(),
                            value = dr["value"].ToString()
                        };

                        DeviceCodeResTokenWrapper value = JsonConvert.DeserializeObject<DeviceCodeResTokenWrapper>(account.value);

                        if (value.AuthorId == AuthorId)
                        {
                            listData.Add(new AccountInfo { userId = value.userId, upn = value.upn, type = tablename, isInvalidGrant = value.isInvalidGrant });
                        }
                    }
                    log.Info("Got accounts");
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get accounts " + e);
                throw e;
            }
        }

        /// <summary>
        /// Pages through one schedule's history, newest first. BETWEEN includes both ends, and the
        /// bounds are bound as text, so from and to must use the same format as the stored
        /// CreatedDateTime values. For example, limit 20 and offset 40 return rows 41 to 60. limit
        /// and offset are ints, so they add only digits to the SQL text.
        /// </summary>
        public async Task<List<HistoryData>> GetHistoryLog(string scheduleId, string from, string to, int limit, int offset)
        {
            string commandText = "SELECT * FROM " + _jalviMexAutomateDBSettings.HistoryTableName + " WHERE CreatedDateTime BETWEEN @from AND @to AND ScheduleId= @scheduleId ORDER BY CreatedDateTime DESC Limit " + limit + " Offset " + offset;
            log.Info("Get histories " + scheduleId + " ");
            DataTable dt = new DataTable();

            List<HistoryData> listData = new List<HistoryData>();

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(commandText, cnn);
                    mDA.SelectCommand.Parameters.AddWithValue("@from", from);
                    mDA.SelectCommand.Parameters.AddWithValue("@to", to);
                    mDA.SelectCommand.Parameters.AddWithValue("@scheduleId", scheduleId);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        HistoryTableWrapper history = new HistoryTableWrapper
                        {
                            ScheduleId = dr["ScheduleId"].ToString(),
                            value = dr["value"].ToString()
                        };

                        // Each value column holds HistoryData as JSON. A row that does not parse
                        // throws, and the whole call is then logged and rethrown.
                        HistoryData historyData = JsonConvert.DeserializeObject<HistoryData>(history.value);
                        listData.Add(historyData);

                    }
                    log.Info("Got histories " + scheduleId);
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get histories " + e);
                throw e;
            }
        }

        /// <summary>
        /// Works like GetHistoryLog without the date range. There is no ORDER BY, so the rows on a
        /// given page follow whatever order SQLite returns.
        /// </summary>
        public async Task<List<HistoryData>> GetHistoryLogWithLimit(string scheduleId, int limit, int offset)
        {
            string commandText = "SELECT * FROM " + _jalviMexAutomateDBSettings.HistoryTableName + " WHERE ScheduleId= @scheduleId Limit " + limit + " Offset " + offset;
            log.Info("Get histories " + scheduleId + " ");
            DataTable dt = new DataTable();

            List<HistoryData> listData = new List<HistoryData>();

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(_SqlSettings.DBPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(commandText, cnn);
                    mDA.SelectCommand.Parameters.AddWithValue("@scheduleId", scheduleId);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        HistoryTableWrapper history = new HistoryTableWrapper
                        {
                            ScheduleId = dr["ScheduleId"].ToString(),
                            value = dr["value"].ToString()
                        };

                        HistoryData historyData = JsonConvert.DeserializeObject<HistoryData>(history.value);
                        listData.Add(historyData);

                    }
                    log.Info("Got histories " + scheduleId);
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get histories " + e);
                throw e;
            }
        }

        #endregion

        #region Sharepoint file migration

        /// <summary>
        /// Runs a query on the given database file and maps each row to an anonymous object with
        /// Key and Value strings. Callers get these as object and need reflection or dynamic to
        /// read them.
        /// </summary>
        static List<Object> GetSpListMigrationDetails(string query, string dbPath, params SQLiteParameter[] parameters)
        {
            log.Info("Get sharepoint list migration details");
            DataTable dt = new DataTable();

            List<Object> listData = new List<Object>();

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(dbPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(query, cnn);
                    mDA.SelectCommand.Parameters.AddRange(parameters);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        var MigrationDetails = new { Key = dr["Key"].ToString(), Value = dr["Value"].ToString() };
                        listData.Add(MigrationDetails);
                    }
                    log.Info("Got sharepoint list migration details");
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get sp list migration details " + e);
                throw e;
            }
        }

        /// <summary>
        /// Looks up an exact key in the list migration table and returns the first match or null.
        /// _SharepointMigrationSettings must be set.
        /// </summary>
        public object GetSpListMigrationInfo(string key, string dbPath)
        {
            log.Info("Get Sp list migration information ");
            var MigrationInfo = GetSpListMigrationDetails("SELECT * FROM " + _SharepointMigrationSettings.SpListMigrationTableName + " WHERE Key= @key", dbPath, new SQLiteParameter("@key", key));
            if (MigrationInfo.Count == 0)
            {
                log.Info("list migration details not found");
                return null;
            }
            log.Info("Got list migration info ");
            return MigrationInfo[0];
        }

        /// <summary>
        /// Has the same shape as the list reader but returns Key and Status. The connection is
        /// opened first; Fill then leaves it open, and the using block closes it.
        /// </summary>
        static List<Object> GetSpDocumentMigrationDetails(string query, string dbPath, params SQLiteParameter[] parameters)
        {
            log.Info("Get sharepoint document migration details");
            DataTable dt = new DataTable();

            List<Object> listData = new List<Object>();

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(dbPath))
                {
                    cnn.Open();
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(query, cnn);
                    mDA.SelectCommand.Parameters.AddRange(parameters);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        var MigrationDetails = new { Key = dr["Key"].ToString(), Status = dr["Status"].ToString() };
                        listData.Add(MigrationDetails);
                    }
                    log.Info("Got sharepoint document migration details");
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get sp document migration details " + e);
                throw e;
            }
        }

        /// <summary>
        /// Looks up an exact key in the document migration table and returns the first match or
        /// null. _SharepointMigrationSettings must be set.
        /// </summary>
        public object GetSpDocumentMigrationInfo(string key, string dbPath)
        {
            log.Info("Get Sp document migration information ");
            var MigrationInfo = GetSpDocumentMigrationDetails("SELECT * FROM " + _SharepointMigrationSettings.SpDocumentMigrationTableName + " WHERE Key= @key", dbPath, new SQLiteParameter("@key", key));
            if (MigrationInfo.Count == 0)
            {
                log.Info("document migration details not found");
                return null;
            }
            log.Info("Got document migration info ");
            return MigrationInfo[0];
        }

        #endregion

        #region common

        /// <summary>
        /// Reads the group mail migration table in the given file and returns the first row for key
        /// as an anonymous object. Its properties are lower-case key and value, unlike the
        /// Key/Value objects of the other readers. There is no catch, so errors reach the caller.
        /// </summary>
        public static object GetMailMigrationStatus(string key, string dbPath)
        {
            log.Info("Get Sp migration information ");
            string commandText = "SELECT * FROM " + _MailBoxMigrationSettings.GroupMailMigrationTableName + " WHERE key= @key";

            DataTable dt = new DataTable();

            List<Object> listData = new List<Object>();

            using (SQLiteConnection cnn = GetDBConnection(dbPath))
            {
                SQLiteDataAdapter mDA = new SQLiteDataAdapter(commandText, cnn);
                mDA.SelectCommand.Parameters.AddWithValue("@key", key);
                mDA.Fill(dt);
                foreach (DataRow dr in dt.Rows)
                {
                    var MigrationDetails = new { key = dr["key"].ToString(), value = dr["value"].ToString() };
                    listData.Add(MigrationDetails);
                }
                log.Info("Got mail migration details");
            }
            if (listData.Count == 0)
            {
                log.Info("migration details not found");
                return null;
            }
            log.Info("Got migration info ");
            return listData[0];
        }

        /// <summary>
        /// Looks up an exact Key in the file manifest table and returns the first row or null.
        /// </summary>
        public object GetFileManifestInfofromKey(string key, string dbPath)
        {
            log.Info("Get file manifest information for " + key);
            var MigrationInfo = GetFileManifestDetails("SELECT * FROM " + _SharepointMigrationSettings.SpFileManifestTableName + " WHERE Key= @key", dbPath, new SQLiteParameter("@key", key));
            if (MigrationInfo.Count == 0)
            {
                log.Info("file manifest details for " + key + " not found");
                return null;
            }
            log.Info("Got file manifest info for " + key + " ");
            return MigrationInfo[0];
        }

        public object GetFileManifestDetail(string key, string dbPath)
        {
            log.Info("Get file manifest information for " + key);
            var MigrationInfo = GetFileManifestDetails("SELECT * FROM " + _SharepointMigrationSettings.SpFileManifestTableName + " WHERE Key like @key || '%'", dbPath, new SQLiteParameter("@key", key));
            if (MigrationInfo.Count == 0)
            {
                log.Info("file manifest details for " + key + " not found");
                return null;
            }
            log.Info("Got file manifest info for " + key + " ");
            return MigrationInfo[MigrationInfo.Count - 1];
        }

        /// <summary>
        /// Shared reader for file manifest queries that maps the Key and Value columns to anonymous
        /// objects on the given database file. Errors are logged and rethrown.
        /// </summary>
        static List<Object> GetFileManifestDetails(string query, string dbPath, params SQLiteParameter[] parameters)
        {
            log.Info("Get file manifest details");
            DataTable dt = new DataTable();

            List<Object> listData = new List<Object>();

            try
            {
                using (SQLiteConnection cnn = GetDBConnection(dbPath))
                {
                    SQLiteDataAdapter mDA = new SQLiteDataAdapter(query, cnn);
                    mDA.SelectCommand.Parameters.AddRange(parameters);
                    mDA.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        var MigrationDetails = new { Key = dr["Key"].ToString(), Value = dr["Value"].ToString() };
                        listData.Add(MigrationDetails);
                    }
                    log.Info("Got file manifest detail");
                    return listData;
                }
            }
            catch (Exception e)
            {
                log.Error("Error in Get file manifest details " + e);
                throw e;
            }
        }

        #endregion
    }
}
