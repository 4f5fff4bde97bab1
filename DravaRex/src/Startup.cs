/*
 * Sets up the web host. ConfigureServices reads configuration into settings objects, starts the
 * database layer and the Node.js service, and registers five JWT bearer schemes, a scheduler and
 * CORS. Configure then builds the request pipeline. The value of CommonProps:AppName decides which
 * product-specific settings are read, which static paths are set on ActionExecutor and
 * CommandsController, and whether the database set-up and scheduler run. Several steps write
 * process-wide static state that later steps in the same method read, so their order matters. Any
 * exception in either method is logged as Fatal and rethrown, which stops startup.
 */
using Common;
using Common.CSharpTimer;
using Common.Modals;
using DravaRex.Controllers;
using Common.Scheduler;
using Jering.Javascript.NodeJS;
using log4net;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Common.Security.Authentication.Token;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features.Authentication;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using System.ServiceProcess;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Hosting.WindowsServices;

namespace DravaRex
{
    public class Startup
    {
        /// <summary>
        /// Static logger for this type; it is also registered as the ILog singleton so other
        /// services share this same instance.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Startup));
        /// <summary>
        /// Instance field rather than a local because the CustomAuthenticationScheme options lambda
        /// reads it after ConfigureServices has assigned it.
        /// </summary>
        TokenAuthOptions tokenOptions;
        /// <summary>
        /// Used both when building tokenOptions and, through tokenOptions.Audience, as the
        /// ValidAudience that CustomAuthenticationScheme checks, so both sides always agree.
        /// </summary>
        private const string TokenAudience = "ExampleAudience";
        private const string TokenIssuer = "ExampleIssuer";
        
        /// <summary>
        /// The runtime supplies the configuration here; it is stored in the static property below
        /// before ConfigureServices runs.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Static, so the configuration is reachable process-wide; each construction of Startup
        /// overwrites it.
        /// </summary>
        public static IConfiguration Configuration { get; set; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Every step runs inside this try so any failure is logged as Fatal before the host
            // aborts.
            try
            {
                XmlDocument xmlConfig = new XmlDocument();
                // Reads log4net.config from the current working directory; if the file is absent,
                // File.OpenRead throws and startup fails.
                using (var log4netConfig = File.OpenRead("log4net.config"))
                    xmlConfig.Load(log4netConfig);
                // Creates a hierarchy repository keyed to the entry assembly and fills it from the
                // <log4net> element of the loaded XML.
                ILoggerRepository loggerRepository = log4net.LogManager.CreateRepository(Assembly.GetEntryAssembly(), typeof(Hierarchy));
                log4net.Config.XmlConfigurator.Configure(loggerRepository, xmlConfig["log4net"]);
                // Sets the default repository's threshold to Error, so events below Error are
                // dropped there.
                log4net.LogManager.GetRepository().Threshold = log4net.Core.Level.Error;
                log.Info("Application - started");

                AzureAdOptions azureAdOptions = new AzureAdOptions();
                // The Azure AD values are filled only when a ClientId is configured; otherwise the
                // empty instance from the line above is kept and the schemes below read its unset
                // properties.
                if(Configuration["AzureAd:ClientId"] != null)
                {
                    // Authority is a format string whose {0} receives the tenant id, e.g.
                    // "{0}/v2.0" with TenantId "t1" gives "t1/v2.0".
                    azureAdOptions = new AzureAdOptions
                    {
                        Authority = String.Format(Configuration["AzureAd:Authority"], Configuration["AzureAd:TenantId"]),
                        ClientId = Configuration["AzureAd:ClientId"],
                        TenantId = Configuration["AzureAd:TenantId"]
                    };
                }
                  
                // Endpoint routing is turned off because Configure uses UseMvc with a route
                // template, which needs the older routing model.
                services.AddMvc(option => option.EnableEndpointRouting = false);
                CommonProps commonProps = new CommonProps();
                commonProps.NodeConfig = new NodeConfig();
                // Each NodeConfig value is copied as-is from configuration; a missing key leaves
                // the property null.
                commonProps.NodeConfig.LibraryPath = Configuration["CommonProps:NodeConfig:LibraryPath"];
                commonProps.NodeConfig.DefaultLibKey = Configuration["CommonProps:NodeConfig:DefaultLibKey"];
                commonProps.NodeConfig.DefaultIndexFileName = Configuration["CommonProps:NodeConfig:DefaultIndexFileName"];
                commonProps.NodeConfig.AppClaimsJsonPath = Configuration["CommonProps:NodeConfig:AppClaimsJsonPath"];
                commonProps.NodeConfig.DatabasePath = Configuration["CommonProps:NodeConfig:DatabasePath"];
                commonProps.NodeConfig.ConfigFilePath = Configuration["CommonProps:NodeConfig:ConfigFilePath"];
                commonProps.NodeConfig.RsaConfigPath = Configuration["CommonProps:NodeConfig:RsaConfigPath"];
                commonProps.NodeConfig.GlobalAdminRole = Configuration["CommonProps:NodeConfig:GlobalAdminRole"];

                commonProps.DBSettings = new CommonDBSettings();
                commonProps.DBSettings.DatabaseName = Configuration["CommonProps:DBSettings:DatabaseName"];
                commonProps.DBSettings.UserTableName = Configuration["CommonProps:DBSettings:UserTableName"];
                // GetFullPath resolves DatabasePath against the current directory, then the
                // database name is appended, e.g. "data" and "app.db" give "<cwd>\data\app.db". A
                // missing DatabasePath makes GetFullPath throw, which fails startup.
                commonProps.DBSettings.DBPath = Path.Combine(Path.GetFullPath(Configuration["CommonProps:NodeConfig:DatabasePath"]), Configuration["CommonProps:DBSettings:DatabaseName"]);
                commonProps.DBSettings.ScheduleTableName = Configuration["CommonProps:DBSettings:ScheduleTableName"];

                //JalviMexAutomateSettings
                JalviMexAutomateSettings jalviMexAutomateSettings = null;
                // Settings for this product are built only when AppName matches; otherwise the
                // variable stays null and is passed as null to DBManagerV2.init below.
                if(Configuration["CommonProps:AppName"] == "JalviMexAutomate")
                {
                    jalviMexAutomateSettings = new JalviMexAutomateSettings();
                    jalviMexAutomateSettings.DbSettings = new JalviMexAutomateDBSettings();
                    jalviMexAutomateSettings.DbSettings.ScheduleInfoTableName = Configuration["JalviMexAutomate:DBSettings:ScheduleInfoTableName"];
                    jalviMexAutomateSettings.DbSettings.VelsatoAccountTableName = Configuration["JalviMexAutomate:DBSettings:VelsatoAccountTableName"];
                    jalviMexAutomateSettings.DbSettings.OneDriveAccountTableName = Configuration["JalviMexAutomate:DBSettings:OneDriveAccountTableName"];
                    jalviMexAutomateSettings.DbSettings.HistoryTableName = Configuration["JalviMexAutomate:DBSettings:HistoryTableName"];
                    jalviMexAutomateSettings.DbSettings.PlannerAccountTableName = Configuration["JalviMexAutomate:DBSettings:PlannerAccountTableName"];
                    jalviMexAutomateSettings.DbSettings.PowerBiAccountTableName = Configuration["JalviMexAutomate:DBSettings:PowerBiAccountTableName"];

                    //AdalConfig
                    jalviMexAutomateSettings.adalConfig = new AdalConfig();
                    // The Graph, Outlook, Yammer and Planner-related ids and scopes are plain
                    // copies of configuration strings.
                    jalviMexAutomateSettings.adalConfig.clientId = Configuration["JalviMexAutomate:AdalConfig:clientId"];
                    // officeAppclientId is taken from the AdalConfigForOfficeApp section, not from
                    // AdalConfig like the other fields here.
                    jalviMexAutomateSettings.adalConfig.officeAppclientId = Configuration["JalviMexAutomate:AdalConfigForOfficeApp:clientId"];
                    jalviMexAutomateSettings.adalConfig.resource = Configuration["JalviMexAutomate:AdalConfig:resource"];
                    jalviMexAutomateSettings.adalConfig.outlookResource = Configuration["JalviMexAutomate:AdalConfig:outlookResource"];
                    jalviMexAutomateSettings.adalConfig.yammerResource = Configuration["JalviMexAutomate:AdalConfig:yammerResource"]; 
                    jalviMexAutomateSettings.adalConfig.authority = Configuration["JalviMexAutomate:AdalConfig:Authority"];           
                    jalviMexAutomateSettings.adalConfig.scopeForOneDrive = Configuration["JalviMexAutomate:AdalConfig:scopeForOneDrive"];
                    jalviMexAutomateSettings.adalConfig.scopeForToDoAdmin = Configuration["JalviMexAutomate:AdalConfig:scopeForToDoAdmin"];
                    jalviMexAutomateSettings.adalConfig.scopeForTodoUser = Configuration["JalviMexAutomate:AdalConfig:scopeForTodoUser"];
                    jalviMexAutomateSettings.adalConfig.scopeForPlanner = Configuration["JalviMexAutomate:AdalConfig:scopeForPlanner"];
                    jalviMexAutomateSettings.adalConfig.scopeForPowerBi = Configuration["JalviMexAutomate:AdalConfig:scopeForPowerBi"];
                    jalviMexAutomateSettings.adalConfig.scopeForYammer = Configuration["JalviMexAutomate:AdalConfig:scopeForYammer"];

                    //AdalConfigForVelsato
                    jalviMexAutomateSettings.adalConfigForVelsato = new AdalConfigForVelsato();
                    // The Velsato config reads the same AdalConfigForOfficeApp client id as
                    // officeAppclientId above.
                    jalviMexAutomateSettings.adalConfigForVelsato.clientId = Configuration["JalviMexAutomate:AdalConfigForOfficeApp:clientId"];
                    jalviMexAutomateSettings.adalConfigForVelsato.resource = Configuration["JalviMexAutomate:AdalConfigForOfficeApp:resource"];
                    jalviMexAutomateSettings.adalConfigForVelsato.authority = Configuration["JalviMexAutomate:AdalConfigForOfficeApp:Authority"];
                    jalviMexAutomateSettings.adalConfigForVelsato.scope = Configuration["JalviMexAutomate:AdalConfigForOfficeApp:scope"];
                    // Registered as an existing instance, so every consumer gets this same object.
                    services.AddSingleton<JalviMexAutomateSettings>(jalviMexAutomateSettings);

                }
                // This branch only sets static paths on ActionExecutor and CommandsController,
                // which are then shared by every request in the process.
                if (Configuration["CommonProps:AppName"] == "GingerExAuditor")
                {
                    ActionExecutor.AdAuditDllPath = Configuration["GingerExAuditor:AdAuditDllPath"];
                    ActionExecutor.FsAuditDllPath = Configuration["GingerExAuditor:FsAuditDllPath"];
                    ActionExecutor.LogonAuditDllPath = Configuration["GingerExAuditor:LogonAuditDllPath"];

                    CommandsController.AdAuditPBixFilePath = Configuration["GingerExAuditor:AdAuditPBixFilePath"];
                    CommandsController.FsAuditPBixFilePath = Configuration["GingerExAuditor:FsAuditPBixFilePath"];
                    CommandsController.LogonAuditPBixFilePath = Configuration["GingerExAuditor:LogonAuditPBixFilePath"];

                }

                //MailBoxMigrationSettings
                MailBoxMigrationSettings mailBoxMigrationSettings = null;
                // The same mailbox settings are loaded for two different app names.
                if (Configuration["CommonProps:AppName"] == "MailBoxMigration" || Configuration["CommonProps:AppName"] == "JalviMexMigrationManager")
                {
                    mailBoxMigrationSettings = new MailBoxMigrationSettings();
                    mailBoxMigrationSettings.MailMigrationDllPath = Configuration["MailBoxMigration:MailMigrationDllPath"];
                    mailBoxMigrationSettings.GroupMailMigrationDBPath = Configuration["MailBoxMigration:GroupMailMigrationDBPath"];
                    mailBoxMigrationSettings.GroupMailMigrationDBName = Configuration["MailBoxMigration:GroupMailMigrationDBName"];
                    mailBoxMigrationSettings.GroupMailMigrationTableName = Configuration["MailBoxMigration:GroupMailMigrationTableName"];
                    mailBoxMigrationSettings.ServiceHost = Configuration["MailBoxMigration:ServiceHost"];
                    // The DLL path is stored both in the settings object and in a static field on
                    // ActionExecutor.
                    ActionExecutor.MailMigrationDllPath = Configuration["MailBoxMigration:MailMigrationDllPath"];
                    services.AddSingleton<MailBoxMigrationSettings>(mailBoxMigrationSettings);
                }

                //SharepointMigrationSettings
                SharepointMigrationSettings sharepointMigrationSettings = null;
                // SharePoint settings follow the same pattern: instance registered as a singleton
                // and DLL path copied to ActionExecutor.
                if (Configuration["CommonProps:AppName"] == "SharepointMigration")
                {
                    sharepointMigrationSettings = new SharepointMigrationSettings();
                    sharepointMigrationSettings.SpMigrationDllPath = Configuration["SharepointMigration:SpMigrationDllPath"];
                    sharepointMigrationSettings.SpMigrationDBName = Configuration["SharepointMigration:SpMigrationDBName"];
                    sharepointMigrationSettings.SpFileManifestTableName = Configuration["SharepointMigration:SpFileManifestTableName"];
                    sharepointMigrationSettings.SpListMigrationTableName = Configuration["SharepointMigration:SpListMigrationTableName"];
                    sharepointMigrationSettings.SpDocumentMigrationTableName = Configuration["SharepointMigration:SpDocumentMigrationTableName"];
                    ActionExecutor.SpMigrationDllPath = Configuration["SharepointMigration:SpMigrationDllPath"];
                    services.AddSingleton<SharepointMigrationSettings>(sharepointMigrationSettings);
                }

                // Receives all settings objects; those not built for the current AppName arrive as
                // null, and the ?. passes null when jalviMexAutomateSettings is null.
                DBManagerV2.init(commonProps.DBSettings, commonProps.NodeConfig, jalviMexAutomateSettings?.DbSettings, mailBoxMigrationSettings, sharepointMigrationSettings);
                // Database set-up is skipped for JalviMexMigrationManager and Matrix; the same two
                // names also skip the scheduler further down.
                if (Configuration["CommonProps:AppName"] != "JalviMexMigrationManager" && Configuration["CommonProps:AppName"] != "Matrix")
                {
                    DBManagerV2.InitDbSetting();
                    log.Info("Sqlite db created");
                }
                services.AddNodeJS();
                services.Configure<OutOfProcessNodeJSServiceOptions>(options =>
                {
                    // -1 removes the per-invocation timeout of the out-of-process Node.js service,
                    // so long-running scripts are not cut off.
                    options.TimeoutMS = -1;
                });

                // A provider is built here so a concrete INodeJSService exists during
                // ConfigureServices; it is needed by CSharpTimer below and is then re-registered
                // as that exact instance.
                ServiceProvider serviceProvider = services.BuildServiceProvider();
                INodeJSService nodeJSService = serviceProvider.GetRequiredService<INodeJSService>();
                services.AddSingleton<INodeJSService>(nodeJSService);

                // These static paths must be set before RSAKeyUtils.GetRSAKey is called when
                // tokenOptions is built, since that call reads RsaConfigPath.
                RoleManager.claimFilePath = commonProps.NodeConfig.AppClaimsJsonPath;
                RSAKeyUtils.RsaConfigPath = commonProps.NodeConfig.RsaConfigPath;

                services.AddSingleton<CommonDBSettings>(commonProps.DBSettings);
                services.AddSingleton<NodeConfig>(commonProps.NodeConfig);
                services.AddSingleton<ILog>(log);
                // Only JalviMexAutomate starts CSharpTimer, and it starts right here during
                // service registration, before the request pipeline exists.
                if (Configuration["CommonProps:AppName"] == "JalviMexAutomate")
                {
                    // int.Parse throws if the configured value is missing or not a number, which
                    // aborts startup through the catch below.
                    CSharpTimer cSharpTimer = new CSharpTimer(nodeJSService, commonProps.NodeConfig, Configuration["CommonProps:AppName"], Configuration["JalviMexAutomate:VelsatoSyncEnabled"], int.Parse(Configuration["JalviMexAutomate:SchdeuleAllowed"]));
                    cSharpTimer.InitiateTimer();
                }

                // Options for the self-issued tokens: the fixed audience and issuer constants plus
                // an RSA key signed with RSA-SHA256. The same key is used to check these tokens in
                // CustomAuthenticationScheme.
                tokenOptions = new TokenAuthOptions()
                {
                    Audience = TokenAudience,
                    Issuer = TokenIssuer,
                    SigningCredentials = new SigningCredentials(RSAKeyUtils.GetRSAKey(), SecurityAlgorithms.RsaSha256Signature)
                };

                // The "Bearer" policy accepts only users authenticated by
                // CustomAuthenticationScheme.
                services.AddAuthorization(auth =>
                {
                    auth.AddPolicy("Bearer", new AuthorizationPolicyBuilder()
                        .AddAuthenticationSchemes("CustomAuthenticationScheme").RequireAuthenticatedUser().Build());

                });
                // Registered so code that issues tokens can use the same key, audience and issuer
                // that validation expects.
                services.AddSingleton(tokenOptions);
                services.AddSingleton(Configuration);
                // No default scheme is given, so each named scheme runs only where an attribute or
                // policy names it.
                services.AddAuthentication()
                .AddJwtBearer("AzureAuthenticationScheme", jwtOptions =>
                {
                    // Uses the Azure AD authority and the configured ClientId as the expected
                    // audience; both are unset when no AzureAd:ClientId was configured.
                    jwtOptions.Authority = azureAdOptions.Authority;
                    jwtOptions.Audience = azureAdOptions.ClientId;
                    // Signing keys are fetched from the Microsoft identity platform's
                    // common-tenant metadata document.
                    jwtOptions.MetadataAddress = @"https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";
                    // The issuer is not compared; audience and lifetime checks keep their
                    // defaults.
                    jwtOptions.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateIssuerSigningKey = false,

                    };
                    // Each handler writes the context to the console and returns a completed task
                    // without changing the outcome, so default bearer handling continues.
                    jwtOptions.Events = new JwtBearerEvents()
                    {
                        OnAuthenticationFailed = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnChallenge = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnMessageReceived = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnTokenValidated = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        }
                    };


                })
                .AddJwtBearer("AuthenticationScheme", jwtOptions =>
                {

                    jwtOptions.Authority = azureAdOptions.Authority;
                    // Same as the scheme above except the audience is the JalviMexAutomate
                    // AdalConfig client id.
                    jwtOptions.Audience = Configuration["JalviMexAutomate:AdalConfig:clientId"];

                    jwtOptions.MetadataAddress = @"https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";
                    jwtOptions.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateIssuerSigningKey = false,

                    };
                    jwtOptions.Events = new JwtBearerEvents()
                    {
                        OnAuthenticationFailed = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnChallenge = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnMessageReceived = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnTokenValidated = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        }
                    };
                })
                .AddJwtBearer("AzureW365AuthenticationScheme", jwtOptions =>
                {
                    // Configured exactly like AzureAuthenticationScheme, under a separate name so
                    // endpoints can refer to it on its own.
                    jwtOptions.Authority = azureAdOptions.Authority;
                    jwtOptions.Audience = azureAdOptions.ClientId;

                    jwtOptions.MetadataAddress = @"https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";
                    jwtOptions.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateIssuerSigningKey = false,

                    };
                    jwtOptions.Events = new JwtBearerEvents()
                    {
                        OnAuthenticationFailed = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnChallenge = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnMessageReceived = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnTokenValidated = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        }
                    };

                })
                .AddJwtBearer("MatrixAuthenticationScheme", jwtOptions =>
                {
                    // Authority and audience come from the Matrix section instead of AzureAd.
                    jwtOptions.Authority = Configuration["Matrix:W365Authentication:Authority"];
                    jwtOptions.Audience = Configuration["Matrix:W365Authentication:clientId"];

                    jwtOptions.MetadataAddress = @"https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration";
                    jwtOptions.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateIssuerSigningKey = false,
                    };
                    jwtOptions.Events = new JwtBearerEvents()
                    {
                        OnAuthenticationFailed = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnChallenge = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnMessageReceived = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        },
                        OnTokenValidated = context =>
                        {
                            Console.WriteLine(context.ToString());
                            return Task.FromResult(0);
                        }
                    };

                })
                .AddJwtBearer("CustomAuthenticationScheme", bearerOptions =>
                {
                    // Checks the self-issued tokens against the local RSA key and the fixed
                    // audience and issuer from tokenOptions.
                    bearerOptions.TokenValidationParameters.IssuerSigningKey = tokenOptions.SigningCredentials.Key;
                    bearerOptions.TokenValidationParameters.ValidAudience = tokenOptions.Audience;
                    bearerOptions.TokenValidationParameters.ValidIssuer = tokenOptions.Issuer;
                    bearerOptions.TokenValidationParameters.ValidateLifetime = true;
                    // Zero skew means a token is rejected as soon as its expiry time passes,
                    // instead of after the default five-minute allowance.
                    bearerOptions.TokenValidationParameters.ClockSkew = TimeSpan.FromMinutes(0);
                });

                if (Configuration["CommonProps:AppName"] != "JalviMexMigrationManager" && Configuration["CommonProps:AppName"] != "Matrix")
                {
                    // The scheduler and its task are registered only for apps that also ran the
                    // database set-up above.
                    services.AddSingleton<IScheduledTask, TaskScheduling>();
                    services.AddScheduler((sender, args) =>
                   {
                       // Handler for exceptions from scheduled tasks: it prints the message and
                       // marks the exception observed, so it is not raised further.
                       Console.Write(args.Exception.Message);
                       args.SetObserved();
                   }, commonProps.DBSettings, commonProps.NodeConfig, Configuration, log);
                    log.Info("Scheduler initiated");
                }
                // Controllers serialise JSON with Newtonsoft instead of System.Text.Json.
                services.AddControllers().AddNewtonsoftJson();

                // The "CorsPolicy" name is the one applied in Configure; it allows any origin,
                // method and header.
                services.AddCors(options =>
                {
                    options.AddPolicy(
                        "CorsPolicy",
                            builder => builder
                            .AllowAnyOrigin()
                            .AllowAnyMethod()
                            .AllowAnyHeader());
                });
            }
            catch (Exception ex)
            {
                // Rethrowing after logging makes the host fail to start instead of running
                // half-configured.
                log.Fatal(ex);
                throw;
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            try
            {
                // In Development the developer exception page is added ahead of the JSON handler
                // below.
                if (env.IsDevelopment())
                {
                    app.UseDeveloperExceptionPage();
                }
                app.UseExceptionHandler(options =>
                {
                    options.Run(
                    async context =>
                    {
                        // Defaults to 500 with text/html; when the exception feature is present
                        // the body becomes JSON such as {"success":false,"message":"..."} carrying
                        // only the exception message.
                        context.Response.StatusCode = 500;
                        context.Response.ContentType = "text/html";
                        var ex = context.Features.Get<IExceptionHandlerFeature>();
                        if (ex != null)
                        {
                            context.Response.ContentType = "application/json";
                            await context.Response.WriteAsync(JsonConvert.SerializeObject(new { success = false, message = ex.Error.Message }));
                        }
                    });
                });

                // Routes Microsoft.Extensions.Logging output into log4net.
                loggerFactory.AddLog4Net();

                // Middleware runs in the order it is added: HTTPS redirect, authentication, CORS,
                // static files, then MVC.
                app.UseHttpsRedirection();
                app.UseAuthentication();
                app.UseCors("CorsPolicy");

                app.UseStaticFiles();
                
                // "/" maps to HomeController.Index; "/Orders/Details/5" gives controller Orders,
                // action Details and id 5, and id may be left out.
                app.UseMvc(routes =>
                {
                    routes.MapRoute(
                         name: "default",
                         template: "{controller=Home}/{action=Index}/{id?}");
                });
            }
            catch (Exception ex)
            {
                // Same as ConfigureServices: a pipeline build failure is logged as Fatal and
                // rethrown.
                log.Fatal(ex);
                throw;
            }
        }


    }
}
