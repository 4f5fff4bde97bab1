// Base of the in-process stand-in servers SignInServer and LicenceServer: a Kestrel app on
// 127.0.0.1 with a free port, whose routes the stand-in maps, answering JSON.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Stubs.AzureAdSignIn
{
    public abstract class LoopbackServer : IDisposable
    {
        private readonly WebApplication _app;

        /// <summary>The server's base address, http://127.0.0.1:port, without a trailing slash.</summary>
        public string Address { get; }

        protected LoopbackServer()
        {
            // An empty builder reads no settings file, whatever the working directory.
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.WebHost.UseKestrelCore().UseUrls("http://127.0.0.1:0");
            builder.Services.AddRoutingCore();
            _app = builder.Build();
            MapRoutes(_app);
            _app.Start();
            Address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }

        protected abstract void MapRoutes(WebApplication app);

        protected static Task Answer(HttpContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync(JsonSerializer.Serialize(body));
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)_app).Dispose();
        }
    }
}
