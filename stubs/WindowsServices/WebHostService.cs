// Stand-in for WebHostService of Microsoft.AspNetCore.Hosting.WindowsServices, which NuGet does
// not serve: a ServiceBase that starts the web host when the Windows service manager starts the
// service and stops it when the service is stopped, around the OnStarting, OnStarted and
// OnStopping hooks.
using System.ServiceProcess;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public class WebHostService : ServiceBase
    {
        private readonly IWebHost _host;
        private bool _stopRequestedByWindows;

        public WebHostService(IWebHost host)
        {
            _host = host;
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            _host.Start();
            OnStarted();
            // A host that shuts down by itself stops the service too.
            _host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped.Register(() =>
            {
                if (!_stopRequestedByWindows)
                    Stop();
            });
        }

        protected sealed override void OnStop()
        {
            _stopRequestedByWindows = true;
            OnStopping();
            try
            {
                _host.StopAsync().GetAwaiter().GetResult();
            }
            finally
            {
                _host.Dispose();
            }
        }

        protected virtual void OnStarting(string[] args)
        {
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStopping()
        {
        }
    }
}
