/*
 * Handles a POST that passes the posted AdUser, as JSON, to the "AdAudit_GetAuthenticateAdUser"
 * command through ActionExecutor and reads the reply's Result through a dynamic object. If the
 * reply says the user is authenticated, it asks TokenManager for a token valid for ten days and
 * returns it with the user's details; otherwise it returns the reply's message text.
 */
using Common;
using Common.Modals;
using Common.Security.Authentication.Token;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace DravaRex.Controllers
{
    [Route("api/[controller]")]
    public class AdAuthController : ControllerBase
    {
        private readonly TokenAuthOptions tokenOptions;
        /// <summary>
        /// Overwritten by each GenerateToken call before it is used.
        /// </summary>
        private string userId;
        private string tenantId; 
        public NodeConfig _nodeConfig;
        public readonly CommonDBSettings _SqlSettings;
        public readonly IConfiguration _configuration;
        public AdAuthController(TokenAuthOptions tokenOptions, NodeConfig nodeConfig, IConfiguration configuration, CommonDBSettings sqlSettings)
        {
            this.tokenOptions = tokenOptions;
            _nodeConfig = nodeConfig;
            _configuration = configuration;
            _SqlSettings = sqlSettings;
        }
        [HttpPost]

        public object GenerateToken([FromBody]AdUser json)
        {
            // The result is serialized and parsed back so its fields can be read dynamically by
            // name.
            string resultJson = JsonConvert.SerializeObject(ActionExecutor.ExecuteCommand("AdAudit_GetAuthenticateAdUser", JsonConvert.SerializeObject(json)));
            dynamic data = JsonConvert.DeserializeObject<object>(resultJson);
            // The domain name serves as the tenant id.
            tenantId = data.Result.domainName.ToString();
            userId = data.Result.userGuid.ToString();
            dynamic userName = data.Result.userName.ToString();
            DateTime expiryDate = DateTime.UtcNow.AddDays(10);
            // Boolean.Parse throws unless the value reads as true or false.
            dynamic isAuthenticated = Boolean.Parse(data.Result.isAuthenticated.ToString());
            string message = data.Result.message.ToString();
            if (isAuthenticated)
            {
                // The user table name comes from configuration.
                dynamic token = TokenManager.GetToken(tenantId, userId, expiryDate, tokenOptions, _configuration["CommonProps:DBSettings:UserTableName"], userName, _nodeConfig, _SqlSettings, json.isAddScope);
                return new { isAuthenticated = data.Result.isAuthenticated, userId= userId, token= token.token, expiryDate = expiryDate, userName = userName, roleName = token.roleName };
            }
            return message;
        }

    }

}
