/*
 * Defines a task run by schedule id, given its next run time, sync interval and optional RunNow,
 * false by default.
 */
using System;
using System.Threading.Tasks;
using Common.Modals;

namespace Common.Scheduler
{
    public interface IScheduledTask
    {
        string ScheduleId { get; set; }

        Task<object> ExecuteAsync(string ScheduleId, DateTime NextRunTime, SyncTimeInterval syncTimeInterval, bool RunNow = false);

    }
}
