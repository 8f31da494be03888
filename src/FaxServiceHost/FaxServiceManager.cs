/*
 * Runs a fax service host that logs in to a local fax web server, loads its settings and fax
 * device list, and drives COM modems and a FoIP gateway process from them. The constructor reads
 * the local config file. It then starts a 300 ms timer whose handler walks the static connectStep
 * through login, device loading and starting a long-poll monitor thread, and it starts a schedule
 * thread that asks the server to run schedules every 30 seconds. Loading devices parses the
 * server's XML, builds the gateway command line and starts the gateway with a watchdog thread that
 * restarts it. Dispose sets isStopping, which each worker loop checks, then ends timer, threads,
 * gateway and devices in that order.
 */
namespace FaxServiceHost {
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Timers;
	using System.Web;
	using System.Xml;
	using BlastingFaxService;
	using ComDevices;
	using FoIPDevices;
	using FaxUtilities;
	using BlastingFaxClient;

    internal class FaxServiceManager : IDisposable {
        private static readonly ILog Log = LogManager.GetLogger("FaxServiceLog");
        /// <summary>
        /// Watchdog thread running MonitorT38Process; it is created only when the gateway
        /// executable exists.
        /// </summary>
        private Thread foipMonitorThread;

        /// <summary>
        /// The gateway path and arguments are kept from StartFoIPService so the watchdog can
        /// restart the process with the same command line.
        /// </summary>
        private string foipExePath;

        private string foipArguments;

        /// <summary>
        /// Current gateway process; the watchdog replaces it when it exits or stops responding, and
        /// Dispose kills it.
        /// </summary>
        private Process foipProcess;

        /// <summary>
        /// License value from the last settings load, compared with
        /// FaxUtilities.AppContext.LicenseKey in ApplySystemSettings.
        /// </summary>
        private string licenseKey;

        private Settings settings;

        /// <summary>
        /// Sender and SIP settings of the last ApplySystemSettings call; StartFoIPService reads its
        /// SIP fields, so it must be filled before the gateway starts.
        /// </summary>
        private ServerSettings serverSettings;

        /// <summary>
        /// Devices keyed by upper-cased port name, e.g. COM3; TerminateDevices casts each value
        /// back to FaxDevice.
        /// </summary>
        private Dictionary<string, Object> comDevices;

		private Dictionary<string, Object> foipDevices;

        /// <summary>
        /// Drives the connection steps; its handler stops it on entry and restarts it on each exit
        /// path, except after a failure during shutdown.
        /// </summary>
        private System.Timers.Timer connectTimer;

        /// <summary>
        /// Static step of the connection sequence: 0 logs in, 1 loads settings and devices, 2
        /// starts the monitor thread, 3 and above idle.
        /// </summary>
        private static int connectStep;

        /// <summary>
        /// Attempt number passed to ExecuteHttpCommandXml; 1 after a success, raised on each
        /// failure and reset once it passes 10.
        /// </summary>
        private int retryCount;

        private Thread monitorThread;

		private ServerClient monitorClient;

        /// <summary>
        /// Set by Dispose; the worker loops and the connect timer restart check it.
        /// </summary>
        private bool isStopping;

        /// <summary>
        /// Keeps step 2 from starting a second monitor thread while one runs; the thread clears it
        /// when it leaves.
        /// </summary>
        private bool isMonitorRunning;

        private Thread scheduleThread;

		private ServerClient scheduleClient;

        private bool disposed;

        /// <summary>
        /// Guards connected and the Sender swap in MonitorApplyServerSettings.
        /// </summary>
        private static object SyncRoot = new object();

        /// <summary>
        /// Set true after login; when a tick finds it false, the sequence restarts from step 0.
        /// </summary>
        private static bool connected;

        public static bool GetConnected() {
            lock (SyncRoot) {
                return connected;
            }
        }

        /// <summary>
        /// Writes are ignored while connectStep is 0, so OnConnectTimerElapsed raises the step to 1
        /// before calling this with true; a value set before the first login is dropped.
        /// </summary>
        public static void SetConnected(bool value) {
            lock (SyncRoot) {
                if (connectStep > 0) {
                    connected = value;
                }
            }
        }

        /// <summary>
        /// InitSettings runs before the timer starts because it sets ServerClient.ServerUrl from
        /// the configured port before any command is sent. The schedule thread starts at once and
        /// does not wait for login.
        /// </summary>
        public FaxServiceManager() {
			foipExePath = "";
			foipArguments = "";
            licenseKey = "";
			settings = new Settings();
			comDevices = new Dictionary<string, Object>();
			foipDevices = new Dictionary<string, Object>();
            connectTimer = new System.Timers.Timer();
            retryCount = 1;
            Log.Debug("FaxJobsManager initialize Enter()");
            Log.Info("Initialize blasting fax service");
            InitSettings();
            StartConnectTimer();
            StartScheduleThread();
            Log.Debug("FaxJobsManager initialize Leave()");
        }

        private void InitSettings() {
            Log.Debug("InitSettings Enter()");
			settings.SettingWebPort = "7070";
			settings.SettingEnableLog = false;
            settings.SettingRemoveCoverpageOnlyFile = false;
			ServerClient.ServerUrl = "http://127.0.0.1:" + settings.SettingWebPort;

            try {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlastingFaxService.exe.config");
				if (File.Exists(configPath)) {
					XmlDocument document = new XmlDocument();
					// With no resolver, external DTDs and entities are not fetched while the file
					// loads.
					document.XmlResolver = null;
					document.Load(configPath);

					// Only add elements with a key attribute are read; a key without a value
					// attribute makes the Value read throw, and the outer catch then ends the
					// whole load.
					XmlNodeList nodes = document.SelectNodes("configuration/FaxSerivceSettings/LoadSettings/add");
					foreach (XmlNode node in nodes) {
						if (node.Attributes["key"] != null) {
							string key = node.Attributes["key"].Value;
							string value = node.Attributes["value"].Value;
                            switch (key) {
							case "ServerPort":
								if (string.IsNullOrEmpty(value)) {
									// Inside the switch, continue moves on to the next node and
									// leaves the default in place.
									continue;
								}
								settings.SettingWebPort = value;
								break;
							case "FaxingLog":
                                if (string.IsNullOrEmpty(value)) {
                                    continue;
                                }
                                // Only the exact value 1 turns the option on; any other text
                                // leaves it false.
                                if (value == "1") {
									settings.SettingEnableLog = true;
								}
								break;
                            case "RemoveCoverpageOnlyFile":
                                if (string.IsNullOrEmpty(value)) {
                                    continue;
                                }
                                if (value == "1") {
                                    settings.SettingRemoveCoverpageOnlyFile = true;
                                }
                                break;
							}
						}
					}
					ServerClient.ServerUrl = "http://127.0.0.1:" + settings.SettingWebPort;
					global::BlastingFaxService.BlastingFaxService.ReadCache();
				}
			} catch (Exception) {
				// Values read so far are kept; if the failure came before the URL was rebuilt,
				// ServerUrl still uses port 7070.
				Log.Error("Load configuration file failed.");
			}
			Log.Debug("InitSettings Leave()");
		}
		
        /// <summary>
        /// Clearing the session cookies makes the next Login start a fresh session, and the step
        /// and retry count return to their starting values.
        /// </summary>
        private void ResetConnection() {
            connectStep = 0;
            retryCount = 1;
            ServerClient.SessionCookies = null;
            ServerClient.SessionCookieContainer = null;
        }

        private void StartConnectTimer() {
            ResetConnection();

            // AutoReset stays true, but the handler stops the timer at entry and restarts it
            // itself, so the next tick is due only after the current attempt has finished.
            connectTimer.AutoReset = true;
            connectTimer.Stop();
            connectTimer.Interval = 300.0;
            // The handler is attached on each call, so this method is meant to run once per
            // instance, as the constructor does.
            connectTimer.Elapsed += OnConnectTimerElapsed;
            connectTimer.Start();
        }
        
        /// <summary>
        /// Only the disposed flag is set here, since the managed cleanup runs only when disposing
        /// is true.
        /// </summary>
        ~FaxServiceManager() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The timer stops first so no new login or device load begins. isStopping is set before
        /// the clients are cancelled so the loops send no further request. Threads and the gateway
        /// end before the devices are terminated.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposed) {
                return;
            }
            if (disposing) {
                Log.Debug("Shutting down service.");
                try {
                    if (connectTimer != null) {
                        connectTimer.Stop();
                        connectTimer.Dispose();
                    }
                    isStopping = true;

                    // The client is read once per check, as the monitor thread clears the field when
                    // it leaves.
                    ServerClient client = monitorClient;
                    if (client != null) {
                        client.Cancel();
                    }
                    while (client != null && client.Response != null && client.Response.IsCanceld) {
                        Thread.Sleep(10);
                        client = monitorClient;
                    }

                    Log.Debug("Terminate monitor thread.");
                    // Abort exceptions are swallowed so shutdown goes on to the remaining threads.
                    if (monitorThread != null) {
						try {
							monitorThread.Abort();
						} catch {
                        }
                    }
                    if (foipMonitorThread != null) {
                        foipMonitorThread.Abort();
                    }
                    // The gateway is ended with the service.
                    if (foipProcess != null) {
                        try {
                            // Kill throws when the process has already exited; that is ignored so
                            // the Process object is still disposed.
                            foipProcess.Kill();
                        } catch {
                        }
                        foipProcess.Dispose();
                    }

                    if (scheduleClient != null) {
                        scheduleClient.Cancel();
                    }
                    if (scheduleThread != null) {
						try {
							scheduleThread.Abort();
						} catch {
                        }
                    }

					Log.Debug("Terminate FoIP service monitor thread.");
                    // This blocks until every device reports RemovedAble; see TerminateDevices.
                    TerminateService();

                    // The fields are cleared after termination; any exception in this block is
                    // only logged, and disposed is still set.
                    connectTimer = null;
                    monitorThread = null;
                    scheduleThread = null;
                    foipMonitorThread = null;
                    comDevices = null;
                } catch (Exception e) {
                    Log.Debug(e.StackTrace);
                }
                Log.Debug("Service has been shutted down.");
            }
            disposed = true;
        }

        /// <summary>
        /// Polls every 200 ms until every device is removable. A Ready or Sending device is
        /// switched to Stopping and keeps the loop going. This method never sets RemovedAble
        /// itself, so it waits for that value to appear, with no time limit. A RemovedAble device
        /// has DisposeObjects called. An empty dictionary takes one 200 ms pass.
        /// </summary>
        private void TerminateDevices(Dictionary<string, Object> devices) {
            bool isAllExist = false;
            do {                
                isAllExist = true;
                foreach (KeyValuePair<string, Object> kvp in devices) {
					FaxDevice dev = (FaxDevice)kvp.Value;
                    if (dev.ExitStep == FaxDeviceEx.ExistSteps.Ready || dev.ExitStep == FaxDeviceEx.ExistSteps.Sending) {
                        dev.ExitStep = FaxDeviceEx.ExistSteps.Stopping;
                        isAllExist = false;
                    } else {
                        if (dev.ExitStep == FaxDeviceEx.ExistSteps.RemovedAble) {
                            dev.DisposeObjects();
                            // Setting dev to null only clears the local variable; the entry stays
                            // in the dictionary until Clear runs after the loop.
                            dev = null;
                        }
                        // A Stopping device is neither null nor RemovedAble, so the flag turns
                        // false and another pass follows.
                        isAllExist = isAllExist && (dev == null || dev.ExitStep == FaxDeviceEx.ExistSteps.RemovedAble);
                    }
                }
                Thread.Sleep(200);
            } while (!isAllExist);
            
            devices.Clear();
        }
        
        /// <summary>
        /// COM modems are stopped before FoIP devices; each call blocks until its set is removable
        /// and then empties it.
        /// </summary>
        private void TerminateService() {
            Log.Debug("Terminate fax devices TerminateService Enter()");

            Log.Debug("Terminate fax modems");
            TerminateDevices(comDevices);

            Log.Debug("Terminate FoIP modems");
			TerminateDevices(foipDevices);

            Log.Debug("TerminateService Leave()");
        }
        
        /// <summary>
        /// Each tick sends at most one server command for the current step. Example: a fresh start
        /// sends Login at step 0; on 200 it moves to 1 and marks connected. The next tick sends
        /// GetFaxModems and applies the reply. Step 2 starts the monitor thread without a request,
        /// and later ticks only idle.
        /// </summary>
        private void OnConnectTimerElapsed(Object sender, ElapsedEventArgs e) {
            connectTimer.Stop();
            // Only intervals below 300 ms are raised; a 1500 ms or backoff interval set earlier
            // stays for this and later ticks until another branch changes it.
            if (connectTimer.Interval < 300.0) {
                connectTimer.Interval = 300.0;
            }
            
            int timeout = 8000;
            string data = "";
			ServerClient.ServerCommand command = ServerClient.ServerCommand.Login;
			ResponseData response = null;
            // When connected is false, for example before the first login, the sequence goes back
            // to step 0 with fresh cookies.
            if (false == GetConnected()) {
                ResetConnection();
            }
            switch (connectStep) {
            case 0:
				Log.Info("Connect to fax server");
				command = ServerClient.ServerCommand.Login;
				data = "userid=blastingserver&pwd=PASSWORD_PLACEHOLDER";
                break;
			case 1:
				Log.Info("Get server settings and fax devices");
				command = ServerClient.ServerCommand.GetFaxModems;
				data = "";
                break;
			// Step 2 sends no request: it starts the monitor thread unless one is already running,
			// then moves on to step 3.
			case 2:
                if (false == isMonitorRunning) {
                    isMonitorRunning = true;
                    monitorThread = new Thread(MonitorSettingChanged);
                    monitorThread.Priority = ThreadPriority.BelowNormal;
                    monitorThread.Start();
                }
                connectStep++;
                connectTimer.Start();
                return;
            // Steps 3 and above only re-arm the timer, so once the sequence has settled each tick
            // just checks the connected flag.
            default:
                connectTimer.Start();
                return;
            }
            bool success = false;
			try {
				// Exceptions are logged and counted as failure; response is read only when success
				// is true.
				success = ServerClient.ExecuteHttpCommandXml(command, data, timeout, ref response, retryCount);
			} catch (Exception ex) {
				Log.Error(String.Format("TimerCommand {0}: {1}", command, ex.Message));
			}

			if (success) {
				// Only the status text 200 counts as success; any other status is logged and
				// handled as a failure below.
				if (response.StatusCode == "200") {
					retryCount = 1;
					switch (connectStep) {
					case 0:
                        connectStep++;
                        SetConnected(true);

                        Log.Info("Connected to server success");
                        break;
                    case 1:
						// When the settings cannot be applied, the step stays at 1 and is retried
						// after 1500 ms.
						if (ApplySystemSettings(response.Content)) {
                            connectStep++;
                        }
						else {
							connectTimer.Interval = 1500.0;
						}
						break;
					}
					connectTimer.Start();
					return;
				}
				Log.Error(response.Message + "(" + response.StatusCode + ").");
			}

			// Any failure, whether an exception, a send that returns false or a status other than
			// 200, raises the retry count that is passed to ExecuteHttpCommandXml.
			retryCount ++;
			// After ten failures in a row the counter starts over at 1 with a 300 ms interval.
			if (retryCount > 10) {
                connectStep = 0;
                retryCount = 1;
                connectTimer.Interval = 300.0;
            }
			else {
                // In C#, * binds tighter than ^, and ^ on ints is bitwise XOR, so this is (750 ×
                // retryCount) XOR 3: retryCount 2 gives 1500 XOR 3 = 1503 ms, and 3 gives 2250 XOR
                // 3 = 2249 ms.
                connectTimer.Interval = 750 * retryCount ^ 3;
            }
            // Any failure drops back to step 0, so the next attempt logs in again, while connected
            // keeps its value.
            if (connectStep > 0) {
                connectStep = 0;
            }
            // During shutdown the timer is left stopped after a failure.
            if (false == isStopping) {
                connectTimer.Start();
            }
        }

        private void StartScheduleThread() {
            scheduleThread = new Thread(RunScheduleTask);
            scheduleThread.Priority = ThreadPriority.BelowNormal;
            scheduleThread.Start();
        }

        /// <summary>
        /// Every 30 seconds, until isStopping is seen after a sleep, this sends RunSchedule with a
        /// five-minute timeout. The result is only logged and each exception is swallowed, so one
        /// failed call does not end the loop. The client sits in a field so Dispose can cancel a
        /// pending call.
        /// </summary>
        private void RunScheduleTask() {
			scheduleClient = new ServerClient();

            Log.Debug("Run schedule task thread enter()");
			ServerClient.ServerCommand command = ServerClient.ServerCommand.RunSchedule;

			while (false == isStopping) {
				Thread.Sleep(30000);
				Log.Debug("Run schedule task now");
				try {
					scheduleClient.AsyncExecuteHttpCommandXml(command, "", 5 * 60 * 1000);
					if (scheduleClient.Response != null) {
						if ("200" == scheduleClient.Response.StatusCode) {
							Log.Debug("Run schedule task result: OK");
						}
					}
				}
				catch {
                }
            }
            scheduleClient = null;
            Log.Debug("Run schedule task Thread Leave()");
        }

        /// <summary>
        /// Wakes every 200 ms so a stop request is noticed quickly, and checks the gateway on every
        /// 21st tick, about every 4.2 s. If the process is missing, has exited or is not
        /// responding, it waits 500 ms and starts a new one from foipExePath and foipArguments.
        /// </summary>
        private void MonitorT38Process() {
            Log.Debug("MonitorT38Process thread enter()");
            int ticks = 0;
            while (false == isStopping) {
                Thread.Sleep(200);
                ticks++;
                if (isStopping) {
                    break;
                }

                if (ticks > 20) {
                    ticks = 0;
                    if (null == foipProcess || foipProcess.HasExited || false == foipProcess.Responding) {
                        Thread.Sleep(500);
                        if (isStopping) {
                            break;
                        }
                        foipProcess = new Process();
						foipProcess.StartInfo.WorkingDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FoIP");
						foipProcess.StartInfo.FileName = foipExePath;
						foipProcess.StartInfo.UseShellExecute = false;
						foipProcess.StartInfo.Arguments = foipArguments;
						foipProcess.StartInfo.CreateNoWindow = true;
						foipProcess.Start();
					}
				}
			}
			Log.Debug("MonitorT38Process Thread Leave()");
		}
        
        /// <summary>
        /// Long-polls the server with MonitorChanged and a five-minute timeout while connected, and
        /// passes the content of each 200 reply to MonitorApplyServerSettings. While not connected
        /// it only sleeps 10 ms per pass. On exit it clears isMonitorRunning and monitorClient,
        /// which lets step 2 start a new thread and ends the wait loop in Dispose.
        /// </summary>
        private void MonitorSettingChanged() {
            monitorClient = new ServerClient();

            Log.Debug("MonitorSettingChanged thread enter()");
			ServerClient.ServerCommand command = ServerClient.ServerCommand.MonitorChanged;
			while (!isStopping) {
                if (GetConnected()) {
                    Log.Info("Monitor changes to server and fax device settings");
                    try {
						monitorClient.AsyncExecuteHttpCommandXml(command, "", 5 * 60 * 1000);
					} catch {
                    }

                    // Non-200 replies that carry a status code are logged; an empty status code is
                    // passed over silently.
                    if (monitorClient.Response != null) {
						if ("200" == monitorClient.Response.StatusCode) {
                            // isStopping is checked again after the long wait, so a reply that
                            // arrives during shutdown is not applied.
                            if (isStopping) {
                                break;
                            }
                            MonitorApplyServerSettings(monitorClient.Response.Content);
                        }
						else if (false == string.IsNullOrEmpty(monitorClient.Response.StatusCode)) {
							Log.Info(monitorClient.Response.Message + "(" + monitorClient.Response.StatusCode + ").");
                        }
                    }
                }
                Thread.Sleep(10);
            }
            isMonitorRunning = false;
            monitorClient = null;
            Log.Debug("MonitorSettingChanged Thread Leave()");
        }

		/// <summary>
		/// Parses the GetFaxModems reply. Settings come first because StartFoIPService reads
		/// serverSettings. FoIP accounts then start the gateway, and the device list is applied
		/// last; its result decides the return value. A false return, from empty content or any
		/// exception, keeps the connect sequence on step 1 with a 1500 ms retry.
		/// </summary>
		private bool ApplySystemSettings(byte[] content) {
			Log.Info("Retrive fax devices and server settings: ");
			bool result = false;
			if ((null == content) || (0 >= content.Length)) {
				Log.Info("\tNone");
				return result;
			}

			try {
				MemoryStream stream = new MemoryStream(content);
				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				document.Load(stream);

				serverSettings = new ServerSettings();
				XmlNode settingsNode = document.SelectSingleNode("BlastingFax/Settings");
				if (settingsNode != null) {
					settings.SettingDataPath = GetNodeValue(settingsNode, "paradatapath");
					// An empty data path falls back to BlastingFax\Data\ under the common
					// application data folder.
					if (string.IsNullOrEmpty(settings.SettingDataPath)) {
						string dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
						settings.SettingDataPath = System.IO.Path.Combine(dataRoot, @"BlastingFax\Data\");
					}
                    Log.Info("Data path: " + settings.SettingDataPath);

					serverSettings.Phone = GetNodeValue(settingsNode, "senderphone");
					serverSettings.Company = GetNodeValue(settingsNode, "sendercompany");
					serverSettings.FaxNo = GetNodeValue(settingsNode, "senderfax");
					serverSettings.Fullname = GetNodeValue(settingsNode, "senderfullname");
					serverSettings.LocalID = GetNodeValue(settingsNode, "senderlocalid");
					serverSettings.Email = GetNodeValue(settingsNode, "senderemail");
					serverSettings.Website = GetNodeValue(settingsNode, "senderwebsite");
					serverSettings.Address = GetNodeValue(settingsNode, "senderaddress");
					serverSettings.Zip = GetNodeValue(settingsNode, "senderzip");
					serverSettings.Resolution = GetNodeValue(settingsNode, "pararesolution");

					licenseKey = GetNodeValue(settingsNode, "License");
					// When a license key is already known and the loaded one differs, the method
					// returns true at once. Cover page data, SIP settings and devices are then not
					// applied, while the connect sequence still moves on.
					if (FaxUtilities.AppContext.LicenseKey != "") {
						if (licenseKey != FaxUtilities.AppContext.LicenseKey) {
							Log.Debug("PublicFunctions.LicenseKey != kong ");
                            return true;
                        }
                    }

					GetNodeValue(settingsNode, "LicenseCalls");
					GetNodeValue(settingsNode, "MaxRecipients");

					// These are static members set only here; MonitorApplyServerSettings does not
					// update them.
					CoverPageCovertor.SenderPhone = serverSettings.Phone;
					CoverPageCovertor.SenderCompany = serverSettings.Company;
					CoverPageCovertor.SenderFaxNo = serverSettings.FaxNo;
					CoverPageCovertor.SenderFullname = serverSettings.Fullname;
					CoverPageCovertor.SenderEmail = serverSettings.Email;
					CoverPageCovertor.SenderWebsite = serverSettings.Website;
					CoverPageCovertor.SenderAddress = serverSettings.Address;
					CoverPageCovertor.SenderZip = serverSettings.Zip;
					CoverPageCovertor.Resolution = serverSettings.Resolution;

					// The SIP fields are read after the license check and before StartFoIPService,
					// which builds the gateway command line from them.
					serverSettings.SipProxy = GetNodeValue(settingsNode, "SipProxy");
					serverSettings.SipProxyuser = GetNodeValue(settingsNode, "SipProxyuser");
					serverSettings.SipProxypwd = GetNodeValue(settingsNode, "SipProxypwd");
					serverSettings.SipStun = GetNodeValue(settingsNode, "SipStun");
					serverSettings.SipRedu = GetNodeValue(settingsNode, "SipRedu");
					serverSettings.SipIpaddress = GetNodeValue(settingsNode, "SipIpaddress");
					serverSettings.SipPort = GetNodeValue(settingsNode, "SipPort");
				}

				int deviceCount = 0;
				int foipCount = 0;

				XmlNodeList foipNodes = document.SelectNodes("BlastingFax/FoIPs/NewDataSet/Table");
                if (null != foipNodes) {
                    foipCount = foipNodes.Count;
                    if (foipCount > 0) {
                        // The gateway starts only when at least one FoIP account row exists.
                        result = StartFoIPService(foipNodes);
                    }
                }

				XmlNodeList deviceNodes = document.SelectNodes("BlastingFax/FaxDevices/NewDataSet/Table");
				if (null != deviceNodes) {
					deviceCount = deviceNodes.Count;
					// When device rows are found, this result replaces the FoIP result;
					// ApplyFaxDevices returns true once it finishes, so a load that gets this far
					// succeeds.
					result = ApplyFaxDevices(deviceNodes, serverSettings);
				}
				Log.Debug(string.Format("\t{0} fax devices(FoIP account(s): {1}).", deviceCount, foipCount));
			} catch (Exception e) {
				Log.Error(e.Message + " ApplySystemSettings()");
				Log.Error(e.StackTrace);
				Console.WriteLine(e.Message + " ApplySystemSettings()");
				result = false;
			}
			Log.Debug("ApplySystemSettings() Leave");
			return result;
		}
		
		/// <summary>
		/// Rebuilds the device set from the rows. Each row becomes a FaxDevice, which is copied
		/// into a ComFaxDevice or FoIPFaxDevice by port prefix and then initialised. Ports are
		/// upper-cased, so com3 and COM3 share one key, and a repeated port makes Dictionary.Add
		/// throw, which ApplySystemSettings catches as a failed load. A port starting with neither
		/// COM nor FOIP is logged and skipped.
		/// </summary>
		private bool ApplyFaxDevices(XmlNodeList nodes, ServerSettings sender) {
			Log.Debug("AppplyFaxDevices Enter() " + 512);
			bool result = false;
			// The devices of an earlier call, whose load failed and is retried, are stopped and
			// disposed first, so their ports are free and foipDevices is empty again.
			if (comDevices.Count > 0 || foipDevices.Count > 0) {
				TerminateService();
			}
			// comDevices gets a new dictionary while foipDevices is reused; after the
			// TerminateService above, both start out empty.
			comDevices = new Dictionary<string, Object>();
			foreach (XmlNode node in nodes) {
				result = true;
				FaxDevice device = new FaxDevice();
				device.ModemID = GetNodeValue(node, "modemid");
				device.ModemName = GetNodeValue(node, "modemname");
				device.Port = GetNodeValue(node, "port");
				device.Port = device.Port.ToUpper();
				device.FaxClass = GetNodeValue(node, "class");
				device.SendBaud = GetNodeValue(node, "sendbaud");
				device.Silent = GetNodeValue(node, "silent");
				device.SilentAT = GetNodeValue(node, "silentat");
				device.SilentAT = device.SilentAT.Trim();
                device.ResetStr = GetNodeValue(node, "reset");
                device.InitStr = GetNodeValue(node, "init");
                device.CallerStr = GetNodeValue(node, "caller");
				device.EnableReceive = GetNodeValue(node, "receive") == "true";
				device.EnableSend = GetNodeValue(node, "send") == "true";
				device.Scheduled = GetNodeValue(node, "scheduled") == "true";
				int number = 0;
				// TryParse leaves 0 for an empty or non-numeric time, e.g. starttime abc gives
				// StartTime 0.
				Int32.TryParse(GetNodeValue(node, "starttime"), out number);
				device.StartTime = number;
				Int32.TryParse(GetNodeValue(node, "endtime"), out number);
				device.EndTime = number;
                device.mtype = GetNodeValue(node, "mtype");
                device.extid = GetNodeValue(node, "extid");

				Log.Info("      " + device.Port + ": " + device.ModemName);
				device.Sender = sender;
				if (device.Port.StartsWith("COM")) {
					ComFaxDevice dev = new ComFaxDevice();
					// CopyPropertyValues fills the subclass from the parsed base object; the path
					// and log fields set afterwards come from AppContext and the local settings.
					ClassValueCopier.CopyPropertyValues(device, dev);
					dev.FaxPath = FaxUtilities.AppContext.FaxPath;
					dev.CoverPath = FaxUtilities.AppContext.CoverPath;
					dev.LogPath = FaxUtilities.AppContext.LogPath;
					dev.EnableLog = settings.SettingEnableLog;
                    dev.RemoveCoverPageOnlyFile = settings.SettingRemoveCoverpageOnlyFile;
					dev.InitDevice();
					comDevices.Add(dev.Port, dev);
				} else if (device.Port.StartsWith("FOIP")) {
					FoIPFaxDevice dev = new FoIPFaxDevice();
					ClassValueCopier.CopyPropertyValues(device, dev);
					dev.ModemID = device.ModemID;
					dev.FaxPath = FaxUtilities.AppContext.FaxPath;
					dev.CoverPath = FaxUtilities.AppContext.CoverPath;
					dev.LogPath = FaxUtilities.AppContext.LogPath;
					dev.EnableLog = settings.SettingEnableLog;
                    dev.RemoveCoverPageOnlyFile = settings.SettingRemoveCoverpageOnlyFile;
					dev.InitDevice();
					foipDevices.Add(dev.Port, dev);
				}
			}
			result = true;
			Log.Debug("AppplyFaxDevices Leave()");
			return result;
		}

		/// <summary>
		/// Builds one gateway command line for all accounts and starts the gateway. Each account
		/// may add a --sip-register argument and always adds a --route argument. The call lines of
		/// all accounts are joined into one -p list, followed by an optional --stun and --sip-proxy
		/// and a --sip-listen address. Passwords are collected so that the logged copy of the
		/// arguments masks them.
		/// </summary>
		private bool StartFoIPService(XmlNodeList nodes) {
			bool result = false;
			FaxUtilities.AppContext.PrepareFoIPService();

			string arguments = "";
			string accountArguments = "";
			string options = "";
			string lines = "";
			string redundancy = "";
			List<string> secrets = new List<string>();

			string logDir = FaxUtilities.AppContext.LogPath;
			string logPrefix = "FoIPService-";
			string logFile = Path.Combine(logDir, logPrefix + DateTime.Now.ToString("yyyyMMdd") + ".log");
			// The output log option is added only when debug logging is on; the file name carries
			// the current day in yyyyMMdd form.
			if (Log.IsDebugEnabled) {
				arguments = "--no-h323 -t -o \"" + logFile + "\" ";
			} else {
				arguments = "--no-h323 -t ";
			}

			// Each redundancy text ends with a closing quote and a space; it is appended last to
			// each --route value and closes the quote that argument opened. Any value other than
			// 1, 2 or 3, including empty, uses the default text.
			switch (serverSettings.SipRedu) {
			case "1":
				redundancy = ";OPAL-T38-UDPTL-Redundancy=2:0,9:0,32767:1\" ";
				break;
			case "2":
                redundancy = ";OPAL-T38-UDPTL-Redundancy=2:1,9:1,32767:2\" ";
                break;
			case "3":
				redundancy = ";OPAL-T38-UDPTL-Redundancy=2:2,9:2,32767:3\" ";
				break;
			default:
				redundancy = ";OPAL-T38-UDPTL-Redundancy=2:0,9:0,32767:0\" ";
				break;
			}


			foreach (XmlNode node in nodes) {
				string foipId = GetNodeValue(node, "foipid");
                int foipNumber = 0;
                Int32.TryParse(foipId, out foipNumber);
                // The account id is brought to two digits: foipid 3 becomes 03, a non-numeric id
                // becomes 00, and 123 stays 123.
                foipId = String.Format("{0:00}", foipNumber);

                string registrar = EscapeArgument(GetNodeValue(node, "registrar"));
				string userName = EscapeArgument(GetNodeValue(node, "username"));
				string authId = EscapeArgument(GetNodeValue(node, "authid"));
				string password = EscapeArgument(GetNodeValue(node, "pwd"));
				// The escaped password is kept so that the same text can be found and masked in
				// the logged arguments.
				secrets.Add(password);
				string displayName = EscapeArgument(GetNodeValue(node, "display"));
				string domain = EscapeArgument(GetNodeValue(node, "domain"));
				string port = EscapeArgument(GetNodeValue(node, "port"));
                if (string.IsNullOrEmpty(port)) {
                    port = "5060";
                }
                GetNodeValue(node, "caller");

				string totalLines = GetNodeValue(node, "totallines");
				int lineCount = 0;
				Int32.TryParse(totalLines, out lineCount);

                string tcpMode = GetNodeValue(node, "tcpmode");
                string noT38 = GetNodeValue(node, "not38");
                string forceFax = GetNodeValue(node, "forcefax");
                string noForceT38 = GetNodeValue(node, "noforcet38");
				accountArguments = "";
				options = "";
				// Registration is added only for accounts that have at least one line and a
				// registrar; other accounts get only a route.
				if ((lineCount > 0) && (false == string.IsNullOrEmpty(registrar))) {
					// Commas in the local id become spaces because the registration options are
					// comma-separated fields; this also changes serverSettings.LocalID itself.
					serverSettings.LocalID = serverSettings.LocalID.Replace(",", " ");
					options = "," + password + "," + EscapeArgument(serverSettings.LocalID) + ",,"+ authId;
					// With password, local id and auth id all empty, the options are only commas
					// and are dropped: user u at registrar r then gives --sip-register "u@r".
					if (options.Replace(",", "") == "") {
						options = "";
					}
					accountArguments = "--sip-register \"" + ((userName == "") ? "" : userName + "@") + registrar + options + "\" ";
					options = "";
				}
				// For example, id 03, domain d, port 5060 and UDP give --route
				// "modem:03.*=sip:<dn!2>@d:5060, and the quote stays open until the redundancy
				// text closes it.
				accountArguments = accountArguments + "--route \"modem:" + foipId + ".*=sip:<dn!" + foipId.Length + ">@" + domain + ":" + port + ((tcpMode == "1") ? ";transport=tcp" : "");
				// Disabling T.38 leaves out both force options; otherwise force-fax and
				// no-force-T38 may both be added.
				if (noT38 == "1") {
					options = ";OPAL-Disable-T38-Mode=true";
				}
				else {
					if (forceFax == "1") {
						options = options + ";OPAL-Force-Fax-Mode=true";
					}
					if (noForceT38 == "1") {
						options = options + ";OPAL-No-Force-T38-Mode=true";
					}
				}
                if (!string.IsNullOrEmpty(displayName)) {
                    options = options + ";OPAL-Calling-Party-Name=" + displayName;
                }
                accountArguments = accountArguments + options + redundancy;
				arguments = arguments + accountArguments;

				// Line names build one comma list across all accounts: id 03 with 2 lines adds
				// npc.foip03.001,npc.foip03.002.
				for (int line = 1; line <= lineCount; line++) {
					if (false == string.IsNullOrEmpty(lines)) {
						lines = lines + ",";
					}
					lines = lines + "npc.foip" + foipId + "." + String.Format("{0:000}", line);
				}
			}

			if (!string.IsNullOrEmpty(serverSettings.SipStun)) {
				arguments = arguments + string.Format(" --stun \"{0}\" ", EscapeArgument(serverSettings.SipStun));
			}
			if (!string.IsNullOrEmpty(serverSettings.SipProxy)) {
				// Credentials are embedded as user:password@proxy when either part is set, and the
				// escaped proxy password joins the masked secrets.
				if (!string.IsNullOrEmpty(serverSettings.SipProxyuser) || !string.IsNullOrEmpty(serverSettings.SipProxypwd)) {
					secrets.Add(EscapeArgument(serverSettings.SipProxypwd));
					arguments = arguments + string.Format(" --sip-proxy \"{0}\"", EscapeArgument(serverSettings.SipProxyuser) + ":" + EscapeArgument(serverSettings.SipProxypwd) + "@" + EscapeArgument(serverSettings.SipProxy));
				} else {
					arguments = arguments + string.Format(" --sip-proxy \"{0}\"", EscapeArgument(serverSettings.SipProxy));
				}
			}
			arguments = arguments + string.Format(" -p \"{0}\"", lines);
			if (!string.IsNullOrEmpty(serverSettings.SipIpaddress) && serverSettings.SipIpaddress != "0.0.0.0") {
				options = EscapeArgument(serverSettings.SipIpaddress);
			} else {
				options = "*";
			}
			if (string.IsNullOrEmpty(serverSettings.SipPort)) {
				serverSettings.SipPort = "5067";
			}
			arguments = arguments + string.Format(" --sip-listen \"udp${0}:{1}\"", options, EscapeArgument(serverSettings.SipPort));

			// Each non-empty secret is replaced in a copy; empty ones are skipped because
			// String.Replace rejects an empty search string.
			string loggedArguments = arguments;
			foreach (string secret in secrets) {
				if (!string.IsNullOrEmpty(secret)) {
					loggedArguments = loggedArguments.Replace(secret, "******");
				}
			}
			Log.Debug(loggedArguments);

			// If the executable is missing, only an error is logged: no process or watchdog
			// starts, and foipArguments keeps its previous value.
			foipExePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"FoIP\" + FaxUtilities.AppContext.FoIPExeName + ".exe");
			if (System.IO.File.Exists(foipExePath)) {
				foipArguments = arguments;
				foipProcess = new Process();
				foipProcess.StartInfo.WorkingDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FoIP");
				foipProcess.StartInfo.FileName = foipExePath;
				foipProcess.StartInfo.UseShellExecute = false;
				foipProcess.StartInfo.Arguments = foipArguments;
				foipProcess.StartInfo.CreateNoWindow = true;
				foipProcess.Start();
				// The watchdog runs as a background thread, so it does not keep the process alive
				// at exit.
				foipMonitorThread = new Thread(MonitorT38Process);
				foipMonitorThread.Priority = ThreadPriority.BelowNormal;
				foipMonitorThread.IsBackground = true;
				foipMonitorThread.Start();
			} else {
				Log.Error("T38Modem doesn't exist(" + foipExePath + ")");
			}

			return result;
		}

		/// <summary>
		/// Escapes quotes for a Windows command line: backslashes directly before a quote are
		/// doubled and the quote gets its own backslash. For example, a"b becomes a\"b, and a\"b
		/// becomes a\\\"b. Other backslashes are left alone, and null or empty input comes back
		/// unchanged.
		/// </summary>
		private static string EscapeArgument(string value) {
			if (string.IsNullOrEmpty(value)) {
				return value;
			}
			return Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
		}

		/// <summary>
		/// Applies a change notice. It updates the data path, builds a fresh sender and stores the
		/// license in AppContext, where ApplySystemSettings compares it on the next load. Each
		/// device in comDevices then gets the new sender under SyncRoot. Empty content, unparsable
		/// XML or a missing Settings node changes nothing.
		/// </summary>
		private void MonitorApplyServerSettings(byte[] content) {
			if (null == content || 0 >= content.Length) {
				return;
			}

			try {
				MemoryStream stream = new MemoryStream(content);
				XmlDocument document = new XmlDocument();
				document.XmlResolver = null;
				document.Load(stream);
				XmlNode settingsNode = document.SelectSingleNode("BlastingFax/Settings");
				if (null != settingsNode) {
					settings.SettingDataPath = GetNodeValue(settingsNode, "paradatapath");
					if (string.IsNullOrEmpty(settings.SettingDataPath)) {
						string dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
						settings.SettingDataPath = System.IO.Path.Combine(dataRoot, @"BlastingFax\Data\");
					}

					ServerSettings sender = new ServerSettings();
					sender.Phone = GetNodeValue(settingsNode, "senderphone");
					sender.Company = GetNodeValue(settingsNode, "sendercompany");
					sender.FaxNo = GetNodeValue(settingsNode, "senderfax");
					sender.Fullname = GetNodeValue(settingsNode, "senderfullname");
					sender.LocalID = GetNodeValue(settingsNode, "senderlocalid");
					sender.Email = GetNodeValue(settingsNode, "senderemail");
					sender.Website = GetNodeValue(settingsNode, "senderwebsite");
					sender.Address = GetNodeValue(settingsNode, "senderaddress");
					sender.Zip = GetNodeValue(settingsNode, "senderzip");
					sender.Resolution = GetNodeValue(settingsNode, "pararesolution");
					FaxUtilities.AppContext.LicenseKey = GetNodeValue(settingsNode, "License");

					lock (SyncRoot) {
						foreach (KeyValuePair<string, Object> kvp in comDevices) {
							FaxDevice dev = (FaxDevice)kvp.Value;
							dev.Sender = sender;
						}
					}
				}
			} catch (Exception e) {
				Log.Error(e.Message + " MonitorApplyServerSettings()");
				Log.Error(e.StackTrace);
				Console.WriteLine(e.Message + " MonitorApplyServerSettings()");
			}
		}

		/// <summary>
		/// Returns the text of the named child, or an empty string for a null parent, an empty name
		/// or a missing child. The name is lower-cased first, so "SipProxy" reads the sipproxy
		/// element. The text is HTML-decoded, then backslash escapes are removed unless unescape is
		/// false.
		/// </summary>
		private string GetNodeValue(XmlNode parent, string name, bool unescape = true) {
			string value = "";
			if ((null != parent) && (string.IsNullOrEmpty(name) == false)) {
				XmlNode node = parent.SelectSingleNode(name.ToLower());
				if (null != node) {
					value = HttpUtility.HtmlDecode(node.InnerText);
					if (unescape) {
						value = UnescapeString(value);
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Drops one backslash in front of any character in the regex's fixed set and keeps that
		/// character; a backslash before any other character stays. On a regex exception the
		/// message is printed and the text comes back unchanged.
		/// </summary>
		private string UnescapeString(string text) {
			string result = text;
			try {
				result = Regex.Replace(text, "(\\\\)([\\000\\010\\011\\012\\015\\032\\042\\047\\134\\140])", "$2");
			} catch (Exception e) {
				Console.WriteLine(e.Message);
			}
			return result;
		}
    }
}
