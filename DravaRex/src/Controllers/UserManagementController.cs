namespace DravaRex.Controllers
{
    using System.Collections.Generic;
    using Common;
    using Common.Modals;
    using Jering.Javascript.NodeJS;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Configuration;
    using Newtonsoft.Json;
    using Tasks = System.Threading.Tasks;

    /// <summary>
    /// User Management Controller
    /// </summary>
    [Authorize(AuthenticationSchemes = "CustomAuthenticationScheme", Roles = "GlobalAdmin")]
    public class UserManagementController : ControllerBase
    {
        /// <summary>
        /// DB setting for storing creds
        /// </summary>
        private CommonDBSettings _SqlSettings;

        /// <summary>
        /// Gets or sets DBManager
        /// </summary>
        private DBManager _DBManager;

        /// <summary>
        /// Gets or sets nodeconfig
        /// </summary>
        private NodeConfig nodeconfig;

        /// <summary>
        /// Constructor for UserManagement APIs
        /// </summary>
        /// <param name="SqlSettings">CommonDBSettings object</param>
        /// <param name="nodeConfig">NodeConfig object</param>
        public UserManagementController(CommonDBSettings SqlSettings, NodeConfig nodeConfig)
        {
            _SqlSettings = SqlSettings;
            _DBManager = new DBManager(_SqlSettings, nodeConfig, null, null, null);
        }

        /// <summary>
        /// API to create database and the user table
        /// </summary>
        /// <returns>Return string saying the status</returns>
        [HttpPost]
        public string CreateDatabaseAndTable()
        {
            return _DBManager.CreateDatabaseAndTable(_SqlSettings.DBPath, _SqlSettings.UserTableName);
        }

        /// <summary>
        /// API to add new user to DB
        /// </summary>
        /// <param name="user">User that is passed via api</param>
        /// <returns>The existing or added user</returns>
        [HttpPost]
        public User AddUserAndRole([FromBody] User user)
        {
            if (string.IsNullOrEmpty(user.UserId))
            {
                var result = ActionExecutor.ExecuteCommand("AdAudit_GetUserGuid", user.Name);
                var resultString = JsonConvert.SerializeObject(result);
                var valueAsDynamicObject = JsonConvert.DeserializeObject<dynamic>(resultString);

                if (!string.IsNullOrEmpty(valueAsDynamicObject.Result.ToString()))
                {
                    user.UserId = valueAsDynamicObject.Result.userId;
                    user.Id = valueAsDynamicObject.Result.userId;
                    user.TenantId = valueAsDynamicObject.Result.tenantId;
                }
                else
                {
                    return null;
                }
            }

            var found = DBManager.GetUser(user.UserId);
            return found is null ? _DBManager.AddUser(user) : found;
        }

        /// <summary>
        /// API to modify the existing record with a particular UserId
        /// </summary>
        /// <param name="UserId">Id of the record to be modified</param>
        /// <param name="User">New user object</param>
        [HttpPatch]
        public void UpdateUser([FromQuery] string UserId, [FromBody] dynamic User)
        {
            DBManager.UpdateUser(UserId, User);
        }

        /// <summary>
        /// API to Remove the existing record with a particular UserId
        /// </summary>
        /// <param name="userId">Id of the record to be removed</param>
        [HttpDelete]
        public void RemoveUserAndRole([FromQuery] string userId)
        {
            _DBManager.RemoveDataFromDB(_SqlSettings.UserTableName, "UserId", userId);
        }

        /// <summary>
        /// API to Query and GET the User
        /// </summary>
        /// <param name="userId">Id of the record to be queried</param>
        /// <returns>User object</returns>
        [HttpGet]
        public User GetUserAndRole([FromQuery]string userId)
        {
            return DBManager.GetUser(userId);
        }

        /// <summary>
        /// API to GET the roles
        /// </summary>
        /// <returns>List of Roles</returns>
        [HttpGet]
        public List<string> GetRoles()
        {
            return DBManager.GetAllRoles();
        }

        /// <summary>
        /// Api to GET actions for role
        /// </summary>
        /// <param name="role">The role </param>
        /// <returns>Actions</returns>
        [HttpGet]
        public dynamic GetActionsForRole([FromQuery]string role)
        {
            return DBManager.GetActionForRole(role);
        }

        /// <summary>
        /// API to Query and GET the whole database
        /// </summary>
        /// <returns>User object list</returns>
        [HttpGet]
        public List<User> GetAllUsersandRoles()
        {
            return DBManager.GetAllDataFromUserTableDB(this._SqlSettings.UserTableName);
        }
    }
}
