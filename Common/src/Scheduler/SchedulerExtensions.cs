using Common.Modals;
using Jering.Javascript.NodeJS;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Common.Scheduler
{
    /// <summary>
    /// Extension that wires the stored schedules into the host's background services.
    /// </summary>
    public static class SchedulerExtensions
    {
        /// <summary>
        /// Registers the one SchedulerHostedService, over a TaskScheduling for every stored
        /// schedule, as the host's IHostedService.
        /// </summary>
        public static IServiceCollection AddScheduler(this IServiceCollection services, EventHandler<UnobservedTaskExceptionEventArgs> unobservedTaskExceptionHandler, CommonDBSettings sqlSettings, NodeConfig nodeConfig, IConfiguration configuration, ILog log)
        {
            // The factory runs when the container first resolves IHostedService, so the schedule
            // table is read then, not when AddScheduler is called; DBManagerV2 must already be
            // initialised by that point.
            return services.AddSingleton<IHostedService>(serviceProvider =>
            {
                var nodeServices = serviceProvider.GetRequiredService<INodeJSService>();
                // Select is lazy, so new TaskScheduling objects are built every time
                // scheduledTasks is enumerated.
                var scheduledTasks = DBManagerV2.GetAllSchedules().Select(schedule => new TaskScheduling(nodeServices, nodeConfig, schedule.ScheduleId, configuration, log, sqlSettings));
                var schedulerHostedService = new SchedulerHostedService(scheduledTasks, log);
                // Subscribed before the instance is returned, so the handler is in place before
                // the host can start the service.
                schedulerHostedService.UnobservedTaskException += unobservedTaskExceptionHandler;
                return schedulerHostedService;
            });
        }
    }
}
