/*
 * Runs cron-scheduled tasks inside a hosted service and keeps their run times in a store reached
 * through DBManagerV2. The constructor copies the tasks into _taskQueue and calls
 * InitScheduledTasks, which reads each stored schedule, parses its crontab, works out the next run
 * time, writes it back and adds a wrapper to _scheduledTasks. ExecuteAsync polls once a minute,
 * and each pass picks the wrappers whose ShouldRun is true, advances them with Increment, runs
 * them and stores the new times. AddScheduleTask and RemoveScheduleTask change both lists under
 * the lock on _scheduledTasks, and ExecuteOnceAsyncNow runs one task on demand, found by key.
 */
using AppWithScheduler.Code.Cron;
using Common.Modals;
using log4net;
using NCrontab;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Scheduler
{
    public class SchedulerHostedService : HostedService
    {
        private readonly ILog log;
        public event EventHandler<UnobservedTaskExceptionEventArgs> UnobservedTaskException;
        /// <summary>
        /// Holds one wrapper per schedule id with its runtime state; this list is the object the
        /// lock is taken on.
        /// </summary>
        private readonly List<SchedulerTaskWrapper> _scheduledTasks = new List<SchedulerTaskWrapper>();
        /// <summary>
        /// Holds every registered task; AddScheduleTask passes the whole list back through
        /// InitScheduledTasks.
        /// </summary>
        private List<IScheduledTask> _taskQueue = new List<IScheduledTask>();
        public SchedulerHostedService(IEnumerable<IScheduledTask> scheduledTasks, ILog _log)
        {
            log = _log;
            _taskQueue = scheduledTasks.ToList();
            log.Info("Starting Scheduling service");
            // AppStart is true here, so next run times already in the store are kept across
            // restarts.
            InitScheduledTasks(_taskQueue, DateTime.UtcNow, true);
        }

        /// <summary>
        /// A task whose id is already present has its wrapper replaced, so calling this again for
        /// the same tasks leaves one wrapper per id. A schedule string that is not valid crontab
        /// makes CrontabSchedule.Parse throw.
        /// </summary>
        public void InitScheduledTasks(IEnumerable<IScheduledTask> scheduledTasks, DateTime referenceTime, bool AppStart = false)
        {
            log.Info("InitScheduleTasks function initiated");
            foreach (var scheduledTask in scheduledTasks)
            {
                ScheduleWrapper schedule = DBManagerV2.GetSchedule(scheduledTask.ScheduleId);
                // This matches ids exactly, while RemoveIfExists ignores case.
                var existingIndex = _scheduledTasks.FindIndex(x => x.ScheduleId == scheduledTask.ScheduleId);
                if (existingIndex != -1)
                {
                    _scheduledTasks.RemoveAt(existingIndex);
                }
                SchedulerTaskWrapper task = new SchedulerTaskWrapper
                {
                    ScheduleId = scheduledTask.ScheduleId,
                    Schedule = CrontabSchedule.Parse(schedule.Schedule),
                    Task = scheduledTask,
                    StartTime = !string.IsNullOrEmpty(schedule.StartTime) ? DateTime.Parse(schedule.StartTime).ToUniversalTime() : DateTime.UtcNow,
                };
                // A schedule that is added or re-added at runtime gets its next occurrence after
                // the later of now and StartTime. For example, with StartTime in the past and "0 *
                // * * *" at 10:20 UTC, the next run is 11:00.
                if (!AppStart)
                {
                    task.NextRunTime = task.Schedule.GetNextOccurrence(task.StartTime < DateTime.UtcNow ? DateTime.UtcNow : task.StartTime);
                }
                else
                {
                    // At startup the stored NextRunTime wins. Without one, the first occurrence
                    // after StartTime is used, even if that time has already passed.
                    task.NextRunTime = !string.IsNullOrEmpty(schedule.NextRunTime) ? DateTime.Parse(schedule.NextRunTime).ToUniversalTime(): task.Schedule.GetNextOccurrence(task.StartTime);
                }
                dynamic schData = new JObject();
                schData["NextRunTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", task.NextRunTime);
                schData["LastUpdatedTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                schData["StartTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", task.StartTime);
                // Writes the computed times back, so the store matches the wrapper held in memory.
                DBManagerV2.UpdateSchedule(task.ScheduleId, schData);
                _scheduledTasks.Add(task);
                log.Info("InitScheduleTasks function executed successfully " + scheduledTask.ScheduleId);
            }
        }

        /// <summary>
        /// Requests add and remove schedules while the loop reads them, so every access to the
        /// lists holds the lock on _scheduledTasks.
        /// </summary>
        public void AddScheduleTask(IScheduledTask task)
        {
            lock (_scheduledTasks)
            {
                // Removing first keeps a second registration of the same id from leaving a
                // duplicate in _taskQueue.
                RemoveIfExists(task.ScheduleId);
                _taskQueue.Add(task);
                // All queued tasks are rescheduled, not just the new one. Their next run times are
                // therefore worked out again from now.
                InitScheduledTasks(_taskQueue, DateTime.UtcNow, false);
            }
        }

        public void RemoveScheduleTask(string scheduleId)
        {
            lock (_scheduledTasks)
                RemoveIfExists(scheduleId);
        }

        /// <summary>
        /// Callers must hold the lock on _scheduledTasks. Ids are compared with OrdinalIgnoreCase,
        /// and only the first match in each list is removed.
        /// </summary>
        private void RemoveIfExists(string scheduleId)
        {
            var sTask = _scheduledTasks.FirstOrDefault(t => string.Equals(t.ScheduleId, scheduleId, StringComparison.OrdinalIgnoreCase));
            if (sTask != null) _scheduledTasks.Remove(sTask);

            var queuedTask = _taskQueue.FirstOrDefault(t => string.Equals(t.ScheduleId, scheduleId, StringComparison.OrdinalIgnoreCase));
            if (queuedTask != null) _taskQueue.Remove(queuedTask);
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await ExecuteOnceAsync(cancellationToken);
                // Each pass waits one minute, so a task can start up to about a minute after its
                // due time. Cancelling the token during the delay makes Task.Delay throw and ends
                // the loop.
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
            }
        }

        private async Task ExecuteOnceAsync(CancellationToken cancellationToken)
        {
            try
            {
                var taskFactory = new TaskFactory(TaskScheduler.Current);
                var referenceTime = DateTime.UtcNow;

                // ToList takes a snapshot under the lock, so adding or removing schedules while the
                // loop runs does not break the enumeration.
                List<SchedulerTaskWrapper> tasksThatShouldRun;
                lock (_scheduledTasks)
                    tasksThatShouldRun = _scheduledTasks.Where(t => t.ShouldRun(referenceTime)).ToList();
                foreach (var taskThatShouldRun in tasksThatShouldRun)
                {
                    // The next run time is moved forward before the task runs, so a task that is
                    // slow or fails does not run again on the next pass.
                    taskThatShouldRun.Increment();//Set next run time

                    // StartNew with an async lambda returns a Task<Task>. Awaiting it waits only
                    // until the lambda reaches its first await, so the task body may still be
                    // running when the loop moves on.
                    await taskFactory.StartNew(async () =>
                    {
                        try
                        {
                            log.Info("Running scheduler Id " + taskThatShouldRun.ScheduleId);
                            // The NextRunTime passed here is the already advanced value from
                            // Increment.
                            await taskThatShouldRun.Task.ExecuteAsync(taskThatShouldRun.ScheduleId, taskThatShouldRun.NextRunTime, null, false);
                            Console.WriteLine(_scheduledTasks);
                            dynamic schData = new JObject();
                            schData["LastRunTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", taskThatShouldRun.LastRunTime);
                            schData["NextRunTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", taskThatShouldRun.NextRunTime);
                            schData["LastUpdatedTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                            DBManagerV2.UpdateSchedule(taskThatShouldRun.ScheduleId, schData);
                            log.Info("Schedule run successfully " + taskThatShouldRun.ScheduleId);
                        }
                        catch (Exception ex)
                        {
                            log.Fatal(ex);
                            // A handler can set Observed on these args; if none does, the
                            // exception is rethrown inside the started task.
                            var args = new UnobservedTaskExceptionEventArgs(ex as AggregateException ?? new AggregateException(ex));
                            UnobservedTaskException?.Invoke(this, args);

                            if (!args.Observed)
                                throw;
                        }
                    }, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Logged, then rethrown out of ExecuteAsync, which ends the polling loop.
                log.Fatal(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the task registered for the given key straight away. Only LastRunTime and
        /// LastUpdatedTime are written, so the cron cycle and NextRunTime stay as they were.
        /// </summary>
        public async Task<dynamic> ExecuteOnceAsyncNow(string action, string key, SyncTimeInterval syncTimeInterval)
        {
            try
            {
                var scheduleThatShouldRun = DBManagerV2.GetScheduleByKey(key);
                log.Info("Running scheduler Id " + scheduleThatShouldRun.ScheduleId);
                SchedulerTaskWrapper taskThatShouldRun;
                lock (_scheduledTasks)
                    taskThatShouldRun = _scheduledTasks.Find(t => t.ScheduleId == scheduleThatShouldRun.ScheduleId);
                // The last argument is true here and false in the polling path, and
                // syncTimeInterval is passed on to the task.
                var retData = await taskThatShouldRun.Task.ExecuteAsync(taskThatShouldRun.ScheduleId, taskThatShouldRun.NextRunTime, syncTimeInterval, true);
                
                dynamic schData = new JObject();
                schData["LastRunTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                schData["LastUpdatedTime"] = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow);
                DBManagerV2.UpdateSchedule(taskThatShouldRun.ScheduleId, schData);
                log.Info("ExecuteOnceAsyncNow function executed successfully " + retData);

                return retData;
            }
            catch (Exception ex)
            {
                log.Fatal(ex);
                var args = new UnobservedTaskExceptionEventArgs(ex as AggregateException ?? new AggregateException(ex));
                UnobservedTaskException?.Invoke(this, args);

                // If no handler marks the exception as observed, it is rethrown with its original
                // stack trace.
                if (!args.Observed)
                    throw;

                throw ex;
            }
        }

        /// <summary>
        /// Holds the runtime state for one schedule. Increment and ShouldRun together decide when
        /// the polling loop runs a task.
        /// </summary>
        private class SchedulerTaskWrapper
        {
            public string ScheduleId { get; set; }
            public CrontabSchedule Schedule { get; set; }
            public IScheduledTask Task { get; set; }
            public DateTime LastRunTime { get; set; }
            public DateTime NextRunTime { get; set; }

            public DateTime StartTime { get; set; }
            public string LastRunStatus { get; set; }

            public void Increment()
            {
                LastRunTime = NextRunTime < DateTime.UtcNow ? DateTime.UtcNow : NextRunTime;
                NextRunTime = Schedule.GetNextOccurrence(NextRunTime < DateTime.UtcNow ? DateTime.UtcNow : NextRunTime);
            }

            public bool ShouldRun(DateTime currentTime)
            {
                // A task is due once its next run time has passed. The inequality check stops a
                // wrapper whose times were not advanced from running twice.
                return NextRunTime < currentTime && LastRunTime != NextRunTime;
            }
        }
    }
}
