/*
 * Runs named functions exported by a Node.js library file through INodeJSService, either right
 * away or deferred into a shared static queue. DoExecute splits by command. For "runSyncTask" and
 * "velsatoonedriveSync" it asks the library whether a sync is in progress and, if not, queues a
 * NodeFunctionCallInfo unless one with the same input is already queued. Every other command is
 * packed into the same record and passed straight to InitiateNodeFunction. That method first
 * pushes configuration through the library's SetConfig for certain commands, then calls the
 * command function with the input string. A queued record holds every field InitiateNodeFunction
 * reads, so it can be run later.
 */
using Common.CSharpTimer;
using Common.Modals;
using Jering.Javascript.NodeJS;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Common
{
	public class NodeService
	{
		private readonly string _command = string.Empty;
		private readonly string _libraryPath = string.Empty;
		private readonly string _input = string.Empty;
		private readonly string _serviceHost = string.Empty;
		private readonly INodeJSService _nodeService = null;
		private readonly string _adalConfig_clientId = null;
		private readonly string _adalConfig_ofcApp_ClientId = null;
		private readonly object _licenseInfo;

		/// <summary>
		/// This queue is shared by all instances, and the shown code touches it only while holding
		/// a lock on the queue object.
		/// </summary>
		public static Queue<NodeFunctionCallInfo> NodeQueuedCall = new Queue<NodeFunctionCallInfo>();
		public NodeService(string command, INodeJSService nodeService, string libraryPath, string input = "", string serviceHost = null, string AdalConfig_ClientId = null, object LicenseInfo = null, string AdalConfig_ofcApp_ClientId = null)
		{
			_command = command;
			_libraryPath = libraryPath;
			_input = input;
			_serviceHost = serviceHost;
			_nodeService = nodeService;
			_adalConfig_clientId = AdalConfig_ClientId;
			_adalConfig_ofcApp_ClientId = AdalConfig_ofcApp_ClientId;
			_licenseInfo = LicenseInfo;
		}
		/// <summary>
		/// Returns "In Progress" when the library reports a running sync, and "Queued" for a queued
		/// sync request. For any other command it returns the string the Node function produced.
		/// </summary>
		public async Task<object> DoExecute(bool sendResult = false)
		{
			try
			{
				if (_command == "runSyncTask" || _command == "velsatoonedriveSync")
				{
					// The library answers IsSyncInProgress for this exact input, and only a false
					// answer lets the request reach the queue.
					var inProgress = await _nodeService.InvokeFromFileAsync<bool>(_libraryPath, "IsSyncInProgress", args: new[] { _input });
					if (!inProgress)
					{
						// A duplicate is matched on the exact input string. A repeat request still
						// returns "Queued", so callers cannot tell a new entry from an existing
						// one.
						// The check and the enqueue hold the queue's lock together, so two requests
						// cannot both queue the same input.
						lock (NodeQueuedCall)
						{
							var exist = NodeQueuedCall.Where(a => a != null && a.input == _input).FirstOrDefault();
							if (exist == null)
							{
								// QueuedTime is UTC with a literal Z, and FFF drops trailing zero
								// digits. A time of 08:30:05.120 becomes 08:30:05.12Z, and an
								// exact second becomes 08:30:05Z with no decimal point.
								var que = new NodeFunctionCallInfo()
								{
									Command = _command,
									libraryPath = _libraryPath,
									input = _input,
									licenseInfo = _licenseInfo,
									serviceHost = _serviceHost,
									clientId = _adalConfig_clientId,
									ofcAppclientId = _adalConfig_ofcApp_ClientId,
									QueuedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow)
								};
								NodeQueuedCall.Enqueue(que);
								return "Queued";
							}
							return "Queued";
						}
					}
					return "In Progress";
				}
				else
				{
					// Non-sync commands skip both the in-progress check and the queue and run at
					// once.
					var que = new NodeFunctionCallInfo()
					{
						Command = _command,
						libraryPath = _libraryPath,
						input = _input,
						licenseInfo = _licenseInfo,
						serviceHost = _serviceHost,
						clientId = _adalConfig_clientId,
						ofcAppclientId = _adalConfig_ofcApp_ClientId,
						QueuedTime = string.Format("{0:yyyy-MM-ddTHH:mm:ss.FFFZ}", DateTime.UtcNow)
					};
					return await InitiateNodeFunction(que);
				}
			}
			catch (Exception ex)
			{
				// Writes the input and command to the console before rethrowing, so the failing
				// request can be traced.
				Console.WriteLine(_input);
				Console.WriteLine(_command);
				throw ex;
			}
		}

		/// <summary>
		/// SetConfig is invoked on this instance's _libraryPath, while the command itself runs on
		/// the record's libraryPath. The two differ when a record built elsewhere is passed in.
		/// </summary>
		public async Task<object> InitiateNodeFunction(NodeFunctionCallInfo nodeInfo)
		{
			try
			{
				// These commands receive only the service host and license info as configuration.
				if (nodeInfo.Command == Constant.backup || nodeInfo.Command == "velsatoonedriveSync" || nodeInfo.Command == "licenseCheckForVelsato")
				{
					var set_only_host_name_string = JsonConvert.SerializeObject(new
					{
						serviceHost = nodeInfo.serviceHost,
						licenseInfo = nodeInfo.licenseInfo
					});
					await _nodeService.InvokeFromFileAsync<string>(_libraryPath, "SetConfig", args: new[] { set_only_host_name_string });
				}
				// These commands also receive both client ids, for the main app and the office
				// app.
				if (nodeInfo.Command == "runSyncTask" || nodeInfo.Command == "getGroups" || nodeInfo.Command == "getAllPlans" || nodeInfo.Command == "licenseCheck")
				{
					var set_host_client_id_string = JsonConvert.SerializeObject(new
					{
						serviceHost = nodeInfo.serviceHost,
						clientId = nodeInfo.clientId,
						licenseInfo = nodeInfo.licenseInfo,
						ofcAppclientId = nodeInfo.ofcAppclientId
					});

					await _nodeService.InvokeFromFileAsync<string>(_libraryPath, "SetConfig", args: new[] { set_host_client_id_string });
				}

				// The input must be JSON that parses to Input, or this step throws before the
				// command runs. Configuration with just the host is sent only when IncludeMailBox
				// is true.
				if (nodeInfo.Command == "manageMigrationActions" || nodeInfo.Command == "manageReMigrationActions")
				{

					var set_only_host_name_string = string.Empty;
					var requestInput = JsonConvert.DeserializeObject<Input>(nodeInfo.input);
					if (requestInput.IncludeMailBox)
					{
						set_only_host_name_string = JsonConvert.SerializeObject(new
						{
							serviceHost = nodeInfo.serviceHost,
						});
						await _nodeService.InvokeFromFileAsync<string>(_libraryPath, "SetConfig", args: new[] { set_only_host_name_string });
					}
				}

				// The log line uses the instance's _command, not nodeInfo.Command.
				Console.WriteLine(_command + "-" + Thread.CurrentThread.ManagedThreadId);
				// The library's string result is returned as object.
				return await _nodeService.InvokeFromFileAsync<string>(nodeInfo.libraryPath, nodeInfo.Command, args: new[] { nodeInfo.input });

			}
			catch (Exception ex)
			{
				throw ex;
			}

		}

	}
}
