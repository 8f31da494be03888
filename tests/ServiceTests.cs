/*
 * Runs FaxServiceManager end to end against a FaxServer started per test, whose data each test can
 * rewrite before start-up or edit while the service runs. Results are read from the lines the
 * server records for each request and from manager fields such as isMonitorRunning, comDevices and
 * foipDevices, which FaxServer.Field fetches by name. The cases cover sending one job per device,
 * the gateway's command line, retries after a failed settings load or a refused login, settings
 * changes reaching the modems, scheduled hours and the device log switch. Every test disposes the
 * manager in finally and then checks what shutdown left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BlastingFaxClient;
using ComDevices;
using FaxServiceHost;
using FoIPDevices;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace BlastingFaxService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceConnectsSendsEachDevicesJobAndStopsCleanly()
        {
            using (FaxServer server = new FaxServer())
            {
                FaxServiceManager manager = server.StartService();
                ComFaxDevice com;
                FoIPFaxDevice foip;
                try
                {
                    Assert.Equal("http://127.0.0.1:" + server.Port, ServerClient.ServerUrl);
                    // Fax 1001 is the job of modem 1 (COM1) and fax 1002 the job of modem 2
                    // (FOIP03.001); both must report error code 0.
                    Assert.True(server.WaitFor("faxcompleted modemid=1 projectid=1 faxid=1001 errorcode=0 errortext=Send success"));
                    Assert.True(server.WaitFor("faxcompleted modemid=2 projectid=1 faxid=1002 errorcode=0 errortext=Send success"));
                    Assert.True(FaxServer.Wait(() => FaxServer.Field<bool>(manager, "isMonitorRunning")));
                    List<string> lines = server.Lines.ToList();
                    // The login must be recorded before the modem list is asked for.
                    Assert.True(lines.IndexOf("login blastingserver") < lines.IndexOf("getfaxmodems"));
                    Assert.Contains("faxstatuschanged modemid=1 projectid=1 faxid=1001 status=5 statustext=Dialing", lines);

                    com = (ComFaxDevice)FaxServer.Field<Dictionary<string, object>>(manager, "comDevices")["COM1"];
                    foip = (FoIPFaxDevice)FaxServer.Field<Dictionary<string, object>>(manager, "foipDevices")["FOIP03.001"];
                    Assert.True(com.EnableLog);
                    Assert.Equal(Path.Combine(server.DataPath, "Logs"), com.LogPath);
                    Assert.Single(Directory.GetFiles(Path.Combine(server.Outbox, "COM1"), "5551001-*.tif"));
                    // The FoIP file name starts with 03, the same prefix the gateway's route
                    // matches in the next test, while the COM file has none.
                    Assert.Single(Directory.GetFiles(Path.Combine(server.Outbox, "FOIP03.001"), "035551002-*.tif"));
                    Assert.Contains("Fax 1001: Send success (0)", File.ReadAllText(Directory.GetFiles(com.LogPath, "COM1-*.log").Single()));
                }
                finally
                {
                    manager.Dispose();
                }
                Assert.Contains("removefrommodemstatus modemid=1", server.Lines);
                Assert.Contains("removefrommodemstatus modemid=2", server.Lines);
                // Dispose must take both devices to RemovedAble, after the server has been told to
                // drop each modem from its status.
                Assert.Equal(FaxDeviceEx.ExistSteps.RemovedAble, com.ExitStep);
                Assert.Equal(FaxDeviceEx.ExistSteps.RemovedAble, foip.ExitStep);
                // The device's named logger keeps no appender once the service has stopped.
                Assert.Empty(((Logger)LogManager.GetLogger("COM1").Logger).Appenders);
            }
        }

        [Fact]
        public void GatewayStartsWithTheAccountsArgumentsAndItsPasswordMaskedInTheLog()
        {
            MemoryAppender memory = new MemoryAppender();
            Logger serviceLogger = (Logger)LogManager.GetLogger("FaxServiceLog").Logger;
            // The appender is added to the shared FaxServiceLog logger to catch the gateway
            // command line the service logs; finally removes it so later tests don't get these
            // events.
            serviceLogger.AddAppender(memory);
            int sipPort = FaxServer.FreePort();
            // A STUN server and a free SIP port are written into the data, so the arguments can be
            // checked for both and the port can be seen free again after shutdown.
            using (FaxServer server = new FaxServer(data => data.Replace("\"SipStun\": \"\"", "\"SipStun\": \"stun.local\"").Replace("\"SipPort\": \"5067\"", "\"SipPort\": \"" + sipPort + "\"")))
            {
                FaxServiceManager manager = server.StartService();
                try
                {
                    // The arguments are built after start-up, so the test waits until the field is
                    // no longer empty.
                    Assert.True(FaxServer.Wait(() => FaxServer.Field<string>(manager, "foipArguments") != ""));
                    string arguments = FaxServer.Field<string>(manager, "foipArguments");
                    Assert.Contains("--sip-register \"faxuser@localhost,sip-secret,555 0101,,faxuser\" --route \"modem:03.*=sip:<dn!2>@localhost:5060;OPAL-Calling-Party-Name=Blasting Fax;OPAL-T38-UDPTL-Redundancy=2:0,9:0,32767:1\" ", arguments);
                    Assert.EndsWith(" --stun \"stun.local\"  -p \"npc.foip03.001\" --sip-listen \"udp$*:" + sipPort + "\"", arguments);
                    string logged = memory.GetEvents().Select(e => e.RenderedMessage).Single(m => m.Contains("--sip-register"));
                    // In the logged copy of the register argument the password is replaced by six
                    // asterisks; the real arguments above still hold it.
                    Assert.Contains("faxuser@localhost,******,555 0101", logged);
                    Assert.DoesNotContain("sip-secret", logged);
                    // The gateway writes a log file named after today's date in the data's Logs
                    // folder.
                    string gatewayLog = Path.Combine(server.DataPath, "Logs", "FoIPService-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    Assert.True(FaxServer.Wait(() => File.Exists(gatewayLog) && File.ReadAllText(gatewayLog).Contains("BlastingFoIP --no-h323")));
                }
                finally
                {
                    manager.Dispose();
                    serviceLogger.RemoveAppender(memory);
                }
                // The gateway ends with the service: the port it held is free again.
                Assert.True(FaxServer.Wait(() => FaxServer.FreePort(sipPort) == sipPort, 5));
            }
        }

        [Fact]
        public void SettingsLoadThatFailsIsRetriedWithTheDevicesOfTheFailedLoadStopped()
        {
            // A third modem entry that reuses port FOIP03.001 is added after the extid 3 entry,
            // and the foips list is renamed so it is not read.
            string duplicate = ", {\"modemid\": \"3\", \"port\": \"FOIP03.001\", \"send\": \"false\"}";
            using (FaxServer server = new FaxServer(data => data.Replace("\"mtype\": \"1\", \"extid\": \"3\"}", "\"mtype\": \"1\", \"extid\": \"3\"}" + duplicate).Replace("\"foips\": [", "\"unused\": [")))
            {
                FaxServiceManager manager = server.StartService();
                try
                {
                    // Two or more getfaxmodems requests show the failed load was tried again.
                    Assert.True(FaxServer.Wait(() => server.Lines.Count(l => l == "getfaxmodems") >= 2));
                    // Removing the duplicate lets the next retry load, after which the monitor
                    // starts.
                    server.EditData(duplicate, "");
                    Assert.True(FaxServer.Wait(() => FaxServer.Field<bool>(manager, "isMonitorRunning")));
                    // Modem 1, started during the failed load, must have been removed from the
                    // modem status.
                    Assert.Contains("removefrommodemstatus modemid=1", server.Lines);
                }
                finally
                {
                    manager.Dispose();
                }
            }
        }

        [Fact]
        public void DeviceLogSwitchedOffTwiceWritesAgainOnceSwitchedOn()
        {
            // A fresh random folder ensures the Single below finds only this test's COM9 log.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            LoggerManager loggerManager = new LoggerManager();
            ILog log = loggerManager.AddNamedLogger(folder, "COM9");
            loggerManager.EnableLog = false;
            // Switching the log off twice in a row must not need two switch-ons: one EnableLog =
            // true makes "written" reach the file while "dropped" does not.
            loggerManager.EnableLog = false;
            log.Info("dropped");
            loggerManager.EnableLog = true;
            log.Info("written");
            loggerManager.RemoveLogger();
            string text = File.ReadAllText(Directory.GetFiles(folder, "COM9-*.log").Single());
            Assert.Contains("written", text);
            Assert.DoesNotContain("dropped", text);
        }

        [Fact]
        public void SettingsChangeReachesTheModemsThroughTheMonitor()
        {
            using (FaxServer server = new FaxServer())
            {
                FaxServiceManager manager = server.StartService();
                try
                {
                    Assert.True(FaxServer.Wait(() => FaxServer.Field<bool>(manager, "isMonitorRunning")));
                    ComFaxDevice com = (ComFaxDevice)FaxServer.Field<Dictionary<string, object>>(manager, "comDevices")["COM1"];
                    Assert.Equal("555-0100", com.Sender.Phone);
                    // Only the data changes here; the new phone must reach COM1 through the
                    // monitor's "settings changed" report, not through a restart.
                    server.EditData("\"senderphone\": \"555-0100\"", "\"senderphone\": \"555-0199\"");
                    Assert.True(server.WaitFor("monitorchanged: settings changed"));
                    Assert.True(FaxServer.Wait(() => com.Sender.Phone == "555-0199"));
                }
                finally
                {
                    manager.Dispose();
                }
            }
        }

        [Fact]
        public void WrongPasswordIsRefusedAndLoginRetried()
        {
            // The data's password is replaced so the server refuses the login.
            using (FaxServer server = new FaxServer(data => data.Replace("\"pwd\": \"PASSWORD_PLACEHOLDER\"", "\"pwd\": \"other\"")))
            {
                FaxServiceManager manager = server.StartService();
                try
                {
                    // At least two refusals show the login is retried; since none succeeds, the
                    // modem list is never asked for and the monitor never starts.
                    Assert.True(FaxServer.Wait(() => server.Lines.Count(l => l.StartsWith("login refused")) >= 2));
                    Assert.DoesNotContain("getfaxmodems", server.Lines);
                    Assert.False(FaxServer.Field<bool>(manager, "isMonitorRunning"));
                }
                finally
                {
                    manager.Dispose();
                }
            }
        }

        [Fact]
        public void ScheduledLinesTakeJobsOnlyInTheirHoursAndAJobWithoutItsDocumentFails()
        {
            // Both windows are built from the seconds since midnight now. At 10:00, now is 36000,
            // so the mtype 0 line gets 39600 to 43200, which has not begun, and the mtype 1 line
            // gets 32400 to 39600, which includes now.
            long now = FaxUtilities.AppContext.GetSecondsSinceMidnight(DateTime.Now);
            using (FaxServer server = new FaxServer(data => data
                .Replace("\"scheduled\": \"false\", \"starttime\": \"0\", \"endtime\": \"86399\", \"mtype\": \"0\"",
                    string.Format("\"scheduled\": \"true\", \"starttime\": \"{0}\", \"endtime\": \"{1}\", \"mtype\": \"0\"", now + 3600, now + 7200))
                .Replace("\"scheduled\": \"false\", \"starttime\": \"0\", \"endtime\": \"86399\", \"mtype\": \"1\"",
                    string.Format("\"scheduled\": \"true\", \"starttime\": \"{0}\", \"endtime\": \"{1}\", \"mtype\": \"1\"", now - 3600, now + 3600))
                .Replace("foip-document.tif", "missing.tif")))
            {
                FaxServiceManager manager = server.StartService();
                try
                {
                    Assert.True(server.WaitFor("faxcompleted modemid=2 projectid=1 faxid=1002 errorcode=19 errortext=Invalid Fax File"));
                    Assert.True(((ComFaxDevice)FaxServer.Field<Dictionary<string, object>>(manager, "comDevices")["COM1"]).Scheduled);
                    // Outside its hours COM1 is marked Scheduled and never asks for a job for
                    // modem 1.
                    Assert.DoesNotContain(server.Lines, l => l.StartsWith("getfaxjob modemid=1"));
                }
                finally
                {
                    manager.Dispose();
                }
            }
        }
    }
}
