/*
 * Polls the Node libraries once a minute and starts queued Node calls while the running-schedule
 * count is below a limit. InitiateTimer must be called for polling to begin: GetScheduleStatus
 * fires after one second, then every 60 seconds. Each tick gathers running schedules from the
 * plannerSyncLib library, and also from powerbiSyncLib when the flag is "true", counts them, and
 * starts up to the free-slot count of calls from the static NodeService.NodeQueuedCall queue.
 * NodeFunctionCallInfo is the record held in that queue.
 */
using Common.Modals;
using Jering.Javascript.NodeJS;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Common.CSharpTimer
{
    public class CSharpTimer
    {
        public readonly NodeConfig _nodeConfig;
        public readonly string _AppName;
        /// <summary>
        /// Only the exact string "true" turns on the powerbiSyncLib query; null or "True" leaves it
        /// off.
        /// </summary>
        public readonly string _VelsatoEnabled;
        public readonly INodeJSService _nodeServices;
        public static Timer stateTimer;
        /// <summary>
        /// Upper bound on running schedules; at zero or below, no queued call is ever started.
        /// </summary>
        public readonly int _SchdeuleAllowed;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CSharpTimer(INodeJSService nodeService,
            NodeConfig nodeConfig, string AppName, string W365Enabled, int SchdeuleAllowed)
        {
            _nodeConfig = nodeConfig;
            _AppName = AppName;
            _VelsatoEnabled = W365Enabled;
            _nodeServices = nodeService;
            _SchdeuleAllowed = SchdeuleAllowed;
        }

        public async void InitiateTimer()
        {
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            // Kept in a static field because an unreferenced System.Threading.Timer can be garbage
            // collected and stop firing.
            stateTimer = new System.Threading.Timer(GetScheduleStatus, autoEvent, 1000, 60000);
        }

        public async void GetScheduleStatus(Object stateInfo)
        {
            try
            {
                Console.WriteLine("test");
                AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;
                // Stays an empty object when the flag is off, so only the planner-sync result gets
                // counted.
                JObject RunningSchedules = new JObject();
                if (_VelsatoEnabled != null && _VelsatoEnabled == "true")
                {
                    // LibraryPath is a format template filled with the library name and the script
                    // file name, then made absolute.
                    var libraryPath = Path.GetFullPath(string.Format(_nodeConfig.LibraryPath, Constant.powerbiSyncLib, "index.js"));
                    var result = await new NodeService("GetScheduleStatus", _nodeServices, libraryPath).DoExecute(false);
                    // The Node result must be a JSON object string; anything else throws, and the
                    // outer catch ends the tick.
                    RunningSchedules = JsonConvert.DeserializeObject<JObject>((string)result);
                }
                var plannerSyncLibraryPath = Path.GetFullPath(string.Format(_nodeConfig.LibraryPath, Constant.plannerSyncLib, "nodeSync.js"));
                var plannerSyncResult = await new NodeService("GetScheduleStatus", _nodeServices, plannerSyncLibraryPath).DoExecute(false);
                JObject Schedule = JsonConvert.DeserializeObject<JObject>((string)plannerSyncResult);
                // Merge unions top-level properties, so a key found in both results is counted
                // once.
                RunningSchedules.Merge(Schedule);
                log.Info("Running Schedules Count - " + RunningSchedules.Count);
                log.Info("Queued Schedules Count - " + NodeService.NodeQueuedCall.Count);
                //Check no of schedule currently running and allowed count
                if (RunningSchedules.Count < _SchdeuleAllowed && NodeService.NodeQueuedCall.Count > 0 )
                {
                    // Example: limit 5, 3 running and 4 queued give 2 free slots, so 2 calls
                    // start; with 1 queued, only 1 starts.
                    int freeScheduleSlot = _SchdeuleAllowed - RunningSchedules.Count;
                    int noOfIteration = freeScheduleSlot;
                    if (freeScheduleSlot > (NodeService.NodeQueuedCall.Count))
                    {
                        noOfIteration = NodeService.NodeQueuedCall.Count;
                    }
                    for (int i = 0; i < noOfIteration; i++)
                    {
                        // Peek leaves the job queued; it is dequeued only after it starts, so a failed
                        // start keeps it queued.
                        var savedObj = NodeService.NodeQueuedCall.Peek();
                        if (savedObj != null)
                        {
                            try
                            {
                                 // Each start is awaited, so calls begin one after another and a
                                 // thrown exception reaches the catch below.
                                 await new NodeService(savedObj.Command, _nodeServices, savedObj.libraryPath, savedObj.input).InitiateNodeFunction(savedObj);
                                log.Info("Schedule Triggered " + savedObj.input);
                                lock (NodeService.NodeQueuedCall)
                                {
                                    NodeService.NodeQueuedCall.Dequeue();
                                    continue;
                                }
                            }
                            catch (Exception e)
                            {
                                log.Fatal(e);
                                // The job goes to the back of the queue, so the jobs behind it
                                // still start; it is tried again after them.
                                lock (NodeService.NodeQueuedCall)
                                {
                                    NodeService.NodeQueuedCall.Enqueue(NodeService.NodeQueuedCall.Dequeue());
                                }
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    log.Info("No other schedule triggered");
                }
            }
            catch (Exception e)
            {
                // A failed tick is logged; the timer keeps running and tries again next minute.
                log.Fatal(e);
            }
        }
    }
    /// <summary>
    /// One queued Node call: Command, libraryPath and input rebuild the NodeService, and the whole
    /// record goes to InitiateNodeFunction.
    /// </summary>
    public class NodeFunctionCallInfo
    {
        public string Command { get; set; }
        public string libraryPath { get; set; }
        public string input { get; set; }
        public object licenseInfo { get; set; }
        public string serviceHost { get; set; }
        public string clientId { get; set; }
        public string ofcAppclientId { get; set; }
        public string QueuedTime { get; set; }
    }
}
