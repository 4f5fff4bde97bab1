using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common.WindowServiceActions
{
    /// <summary>
    /// Console front end over ServiceManagerUtil; it does nothing when the named service is not
    /// installed or the action is neither "stop" nor "start".
    /// </summary>
    public static class ServiceActions
    {
        public static async Task ExecuteCommand(string action, string ServiceName)
        {
            if (ServiceManagerUtil.IsServiceInstalled(ServiceName))
            {
                if (action.ToLower() == "stop")
                {
                    Console.WriteLine("Stopping service...");
                    if (ServiceManagerUtil.CheckIsServiceRunning(ServiceName))
                    {
                        ServiceManagerUtil.StopService(ServiceName);
                        // The fixed pause comes after StopService, which already waits up to a
                        // minute for Stopped, so it only delays the success message.
                        Thread.Sleep(6000);
                        Console.WriteLine("Service stopped successfully");
                    }
                }
                else if (action.ToLower() == "start")
                {
                    Console.WriteLine("Starting service...");
                    // A service that is already running is left alone, but "Starting service..."
                    // is still printed.
                    if (!ServiceManagerUtil.CheckIsServiceRunning(ServiceName))
                    {
                        ServiceManagerUtil.StartService(ServiceName);
                        Thread.Sleep(2000);
                        Console.WriteLine("Service started successfully");
                    }
                }
            }
        }
    }
}
