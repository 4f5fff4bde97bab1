/*
 * Runs a web host as a Windows service by wrapping it in CustomWebHostService; ServiceBase.Run
 * blocks until the service stops.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using System.ServiceProcess;

namespace DravaRex
{
    public static class WebHostServiceExtensions
    {
        public static void RunAsCustomService(this IWebHost host)
        {
            var webHostService = new CustomWebHostService(host);
            ServiceBase.Run(webHostService);
        }
    }
}
