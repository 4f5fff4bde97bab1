using System;
using System.IO;
using System.ServiceProcess;
using Common;
using Common.Modals;
using Jering.Javascript.NodeJS;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DravaRex
{
    /// <summary>
    /// Wraps the web host as a Windows service and can run a Node.js start function after startup
    /// and a stop function before shutdown.
    /// </summary>
    class CustomWebHostService : WebHostService
    {
        private ILogger _logger;

        /// <summary>
        /// The start script's container; disposed on stop, which ends its Node process.
        /// </summary>
        private ServiceProvider _startServiceProvider;

        public CustomWebHostService(IWebHost host) : base(host)
        {
            _logger = host.Services
                .GetRequiredService<ILogger<CustomWebHostService>>();
        }


        protected override void OnStarting(string[] args)
        {
            _logger.LogInformation("OnStarting method called.");
            base.OnStarting(args);
        }

        /// <summary>
        /// Settings are read before the try. A missing LibraryPath makes string.Format throw here
        /// instead of being logged.
        /// </summary>
        protected override void OnStarted()
        {
            ServiceOptions serviceOptions = GetServiceOptions();

            // Only the exact value "node" runs the script. Any other value, or no value, skips it.
            if (serviceOptions.type == "node")
            {
                try
                {
                    _logger.LogInformation("OnStarted method called.");
                    // Each call builds its own container, so the start and stop scripts use
                    // separate Node services that are not shared with the app's DI.
                    var services = new ServiceCollection();
                    services.AddNodeJS();
                    services.Configure<OutOfProcessNodeJSServiceOptions>(options => {
                        // -1 disables the invocation timeout, so a long-running script is not cut
                        // off.
                        options.TimeoutMS = -1;
                    });
                    _startServiceProvider = services.BuildServiceProvider();
                    var nodeService = _startServiceProvider.GetRequiredService<INodeJSService>();
                    _logger.LogInformation(serviceOptions.libraryPath);
                    _logger.LogInformation(serviceOptions.StartFunction);
                    var svc = new NodeService(serviceOptions.StartFunction, nodeService, serviceOptions.libraryPath, string.Empty, null);
                    _ = svc.DoExecute();
                }
                catch (Exception e)
                {
                    // A failing start script is only logged, and the host keeps running.
                    _logger.LogError(e, "Error in starting the service");
                }
            }
            _logger.LogInformation("OnStarted method called.");
            base.OnStarted();
        }

        /// <summary>
        /// Settings are re-read from appsettings.json in the current directory on every call. When
        /// running as a service, Main has already set that directory to the executable's folder.
        /// </summary>
        private ServiceOptions GetServiceOptions()
        {
            //Read appsetting.json dynamically
            var builder = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory()) //Set base path  
                            .AddJsonFile("appsettings.json"); //load this file

            //build configuration  
            IConfiguration configuration = builder.Build();
            
            // LibraryPath is a format string, with {0} as DefaultLibKey and {1} as
            // DefaultIndexFileName. For example, "libs/{0}/{1}" with "core" and "index.js" gives
            // "libs/core/index.js", which GetFullPath then resolves against the current directory.
            string indexFile=string.Format(configuration.GetSection("CommonProps:NodeConfig:LibraryPath")?.Value,
                                       configuration.GetSection("CommonProps:NodeConfig:DefaultLibKey")?.Value,
                                       configuration.GetSection("CommonProps:NodeConfig:DefaultIndexFileName")?.Value);

            string libraryPath = Path.GetFullPath(indexFile);

            // The keys are read under "SeriveOptions" exactly as spelled, so the config file must
            // use the same name.
            string startFunction = configuration.GetSection("CommonProps:WindowServiceSettings:SeriveOptions:StartFunction")?.Value;
            string stopFunction = configuration.GetSection("CommonProps:WindowServiceSettings:SeriveOptions:StopFunction")?.Value;
            string type = configuration.GetSection("CommonProps:WindowServiceSettings:SeriveOptions:type")?.Value;
            return new ServiceOptions()
            {
                libraryPath= libraryPath,
                StartFunction= startFunction,
                StopFunction= stopFunction,
                type= type
            };
        }

        protected override void OnStopping()
        {

            ServiceOptions serviceOptions = GetServiceOptions();

            if (serviceOptions.type == "node")
            {
                try
                {

                    var services = new ServiceCollection();
                    services.AddNodeJS();
                    services.Configure<OutOfProcessNodeJSServiceOptions>(options => {
                        options.TimeoutMS = -1;
                    });
                    var serviceProvider = services.BuildServiceProvider();
                    var nodeService = serviceProvider.GetRequiredService<INodeJSService>();
                    var svc = new NodeService(serviceOptions.StopFunction, nodeService, serviceOptions.libraryPath, string.Empty, null);
                    _ = svc.DoExecute();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error in stopping the service");
                }
            }

            _startServiceProvider?.Dispose();
            _logger.LogInformation("OnStopping method called.");
            // The base call comes last, so the stop script runs before the host begins shutting
            // down.
            base.OnStopping();
        }
    }
}
