using System;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;
using Common;
using Common.Security.Authentication.Token;
using Microsoft.Extensions.Configuration;
using Common.Modals;
using System.Security;
using System.Security.Claims;

namespace AuthApi.Controllers

{
    /// <summary>
    /// Every action needs a caller authenticated by "AzureAuthenticationScheme" unless it is marked
    /// AllowAnonymous, as GetCustomToken is.
    /// </summary>
    [Authorize(AuthenticationSchemes = "AzureAuthenticationScheme")]
    public class AzureAuthController : ControllerBase
    {
        private readonly TokenAuthOptions tokenOptions;
        private string userId;
        private string tenantId;
        public readonly IConfiguration _configuration;

        public NodeConfig _nodeConfig;

        public readonly CommonDBSettings _SqlSettings;


        public AzureAuthController(TokenAuthOptions tokenOptions, IConfiguration configuration, NodeConfig nodeConfig, CommonDBSettings sqlSettings)
        {
            this.tokenOptions = tokenOptions;
            _configuration = configuration;
            _nodeConfig = nodeConfig;
            _SqlSettings = sqlSettings;
        }
        [HttpGet]
        public object GetToken()
        {
            // Any missing claim comes back as null and is passed to TokenManager as it is.
            tenantId = User.FindFirstValue("http://schemas.microsoft.com/identity/claims/tenantid");
            userId = User.FindFirstValue("http://schemas.microsoft.com/identity/claims/objectidentifier");
            string name = User.FindFirstValue("name");
            // The lifetime is fixed at ten days in UTC. The same value goes to TokenManager and is
            // returned as expires_on. For example, a token issued at 12:00 on the 1st expires at
            // 12:00 on the 11th.
            DateTime expiryDate = DateTime.UtcNow.AddDays(10);
            try
            {
                CustomToken customToken = TokenManager.GetToken(tenantId, userId, expiryDate, tokenOptions, _configuration["CommonProps:DBSettings:UserTableName"], name, _nodeConfig, _SqlSettings);
                return new { success = true, UID = userId, access_token = customToken.token, expires_on = expiryDate , uname= name,rolename= customToken.roleName };

            }
            catch (System.UnauthorizedAccessException ua)
            {
               
               // The inner message is replaced by this fixed text, so the caller never sees why
               // TokenManager refused.
               throw new System.UnauthorizedAccessException("You are not having privilage to login this portal. Please contact administrator");


            }
            catch (Exception ex)
            {
                
                throw ex;

            }
        }

        [HttpGet]
        [AllowAnonymous]
        public object GetCustomToken()
        {
            // Anonymous tokens are issued only when the setting is exactly "true". The compare is
            // case-sensitive, so "True" or a missing key leaves anonymous access off.
            if(_configuration["CommonProps:AllowAnonymous"]== "true")
            {
                // Tenant, user and name share one fixed value, so every anonymous caller receives
                // the same identity.
                tenantId = "ElrevanCustom";
                userId = "ElrevanCustom";
                string name = "ElrevanCustom";
                DateTime expiryDate = DateTime.UtcNow.AddDays(10);
                try
                {
                    CustomToken customToken = TokenManager.GetCustomToken(tenantId, userId, expiryDate, tokenOptions, _configuration["CommonProps:DBSettings:UserTableName"], name, _nodeConfig, _SqlSettings);
                    return new { success = true, UID = userId, access_token = customToken.token, expires_on = expiryDate, uname = name, rolename = customToken.roleName };

                }
                catch (System.UnauthorizedAccessException ua)
                {

                    throw new System.UnauthorizedAccessException("You are not having privilage to login this portal. Please contact administrator");


                }
                catch (Exception ex)
                {

                    throw ex;

                }
            }
            else
            {
                throw new System.UnauthorizedAccessException("unauthorized");
            }
            
        }
    }
}
