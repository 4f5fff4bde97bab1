namespace DravaRex.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Common;
    using Common.Modals;
    using Common.Scheduler;
    using Jering.Javascript.NodeJS;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Hosting;
    using Newtonsoft.Json;

    /// <summary>
    /// Schedule APIs controller
    /// </summary>
    [Authorize(AuthenticationSchemes = "CustomAuthenticationScheme", Roles = "GlobalAdmin")]
    public class SchedulerController : ControllerBase
    {
        /// <summary>
        /// DB setting for storing creds
        /// </summary>
        private CommonDBSettings _SqlSettings;

        /// <summary>
        /// Node config
        /// </summary>
        private NodeConfig nodeconfig;

        /// <summary>
        /// Scheduler service
        /// </summary>
        private SchedulerHostedService _schedulerService;

        /// <summary>
        /// Node.js service
        /// </summary>
        private INodeJSService _nodeServices;

        /// <summary>
        /// For Configurations
        /// </summary>
        public readonly IConfiguration _configuration;

        /// <summary>
        /// Used as object to log messages
        /// </summary>
        private readonly log4net.ILog _log;

        /// <summary>
        /// Constructor which accpetes DI
        /// </summary>
        /// <param name="SqlSettings">Db setting</param>
        /// <param name="nodeConfig">Node conig</param>
        /// <param name="service">Service</param>
        /// <param name="nodeServices">NodeServices</param>
        /// <param name="configuration">Configuration</param>
        /// <param name="log">Log</param>
        public SchedulerController(CommonDBSettings SqlSettings, NodeConfig nodeConfig, IHostedService service, INodeJSService nodeServices, IConfiguration configuration, log4net.ILog log)
        {
            _SqlSettings = SqlSettings;
            this.nodeconfig = nodeConfig;
            _nodeServices = nodeServices;
            _schedulerService = service as SchedulerHostedService;
            this._configuration = configuration;
            this._log = log;
        }

        /// <summary>
        /// API to create database and the table
        /// </summary>
        /// <returns>Return string saying the status</returns>
        [HttpPost]
        public string CreateDatabaseAndTable()
        {
            return DBManagerV2.CreateDatabaseAndTable(_SqlSettings.DBPath, _SqlSettings.ScheduleTableName, null);
        }

        /// <summary>
        /// API to add a new schedule to DB also start the scheduler
        /// </summary>
        /// <param name="Schedule">Schedule that is passed via api</param>
        /// <returns>Schedule along with ScheduleId</returns>
        [HttpPost]
        public ScheduleWrapper AddSchedule([FromBody] ScheduleWrapper Schedule)
        {
            var schedule = DBManagerV2.AddSchedule(Schedule);

            var scheduledTask = new TaskScheduling(_nodeServices, nodeconfig, schedule.ScheduleId, _configuration, _log, _SqlSettings);
            _schedulerService.AddScheduleTask(scheduledTask);
            return schedule;
        }

        /// <summary>
        /// API to get the schedule with a particular ScheduleId
        /// </summary>
        /// <param name="ScheduleId">Id of the schedule</param>
        /// <returns>Schedule Object</returns>
        [HttpGet]
        public ScheduleWrapper GetSchedule([FromQuery] string ScheduleId)
        {
            return DBManagerV2.GetSchedule(ScheduleId);
        }

        /// <summary>
        /// API to get all schedules in the database
        /// </summary>
        /// <returns>Returns list of Schedule</returns>
        [HttpGet]
        public List<ScheduleWrapper> GetAllScheduels()
        {
            return DBManagerV2.GetAllSchedules();
        }

        /// <summary>
        /// API to modify the existing record with a particular ScheduleId
        /// </summary>
        /// <param name="ScheduleId">Id of the record to be modified</param>
        /// <param name="schedule">New schedule object</param>
        [HttpPatch]
        public void UpdateSchedule([FromQuery] string ScheduleId, [FromBody] dynamic schedule)
        {
			DBManagerV2.UpdateSchedule(ScheduleId, schedule);
        }

        /// <summary>
        /// API to Remove the existing record with a particular ScheduleId
        /// </summary>
        /// <param name="ScheduleId">Id of the record to be removed</param>
        [HttpDelete]
        public void RemoveSchedule([FromQuery] string ScheduleId)
        {
            DBManagerV2.RemoveDataFromDB(_SqlSettings.ScheduleTableName, "ScheduleId", ScheduleId);
            _schedulerService.RemoveScheduleTask(ScheduleId);
        }

        /// <summary>
        /// API to add a new schedule to DB also start the scheduler, without a token only when
        /// CommonProps:AllowAnonymous is "true"
        /// </summary>
        /// <param name="Schedule">Schedule that is passed via api</param>
        /// <returns>Schedule along with ScheduleId</returns>
        [HttpPost]
        [AllowAnonymous]
        public ScheduleWrapper AddScheduleAnonymous([FromBody] ScheduleWrapper Schedule)
        {
            if (_configuration["CommonProps:AllowAnonymous"] != "true")
                throw new UnauthorizedAccessException("unauthorized");
            var schedule = DBManagerV2.AddSchedule(Schedule);

            var scheduledTask = new TaskScheduling(_nodeServices, nodeconfig, schedule.ScheduleId, _configuration, _log, _SqlSettings);
            _schedulerService.AddScheduleTask(scheduledTask);
            return schedule;
        }

        /// <summary>
        /// API to run the scheduler now
        /// </summary>
        /// <returns> string "Scheduler run successfully" </returns>
        [HttpPost]
        [AllowAnonymous]
        public async Task<string> RunSchedule([FromQuery] string key)
        {
            await _schedulerService.ExecuteOnceAsyncNow(null, key, null);
            return "Scheduler run successfully";
        }
    }
}
