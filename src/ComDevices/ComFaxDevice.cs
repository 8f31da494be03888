/*
 * Runs one fax modem's sending work on a background thread that InitDevice starts. While sending
 * is enabled and the time is inside the schedule, the loop asks the fax server for a job and reads
 * it from the XML reply. It converts a cover page to TIFF when the job names one, hands the file
 * to FaxMan and posts the result back. FaxMan's status events are forwarded to the server, tagged
 * with the job held in currentJob. Setting ExitStep to Stopping ends the loop, which then takes
 * the modem off the server's status and sets RemovedAble.
 */
namespace ComDevices
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Web;
    using System.Xml;
    using BlastingFaxClient;
    using BlastingFaxService;
    using DataTech.FaxManJr;
    using log4net;

    /// <summary>
    /// A fax modem on a COM port. Its sending loop fetches the modem's jobs from the fax server,
    /// sends them through FaxMan and reports their status and outcome, until it is asked to stop.
    /// </summary>
    public class ComFaxDevice : FaxDevice
    {
        /// <summary>
        /// Shared by every device and used for errors, while deviceLog holds one device's progress
        /// lines.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("FaxServiceLog");
        private Faxing faxMan;
        private LoggerManager loggerManager;
        private ILog deviceLog;
        /// <summary>
        /// The job being sent, so that OnFaxStatus can name it in its reports; SendFax sets it
        /// before FaxMan is called.
        /// </summary>
        private FaxEx currentJob;

        public override void InitDevice()
        {
            if (EnableLog)
            {
                loggerManager = new LoggerManager();
                deviceLog = loggerManager.AddNamedLogger(LogPath, Port);
            }
            faxMan = new Faxing();
            faxMan.Port = Port;
            faxMan.FaxClass = FaxClass;
            faxMan.SendBaud = SendBaud;
            faxMan.InitString = InitStr;
            faxMan.ResetString = ResetStr;
            faxMan.SilentAT = SilentAT;
            faxMan.LocalID = Sender.LocalID;
            // Subscribed before the thread starts, so the statuses of the first send are not
            // missed.
            faxMan.FaxStatus += OnFaxStatus;
            Thread sendThread = new Thread(SendLoop);
            // A background thread does not keep the process alive if the loop has not reached its
            // exit.
            sendThread.IsBackground = true;
            sendThread.Start();
            WriteLog("Device " + ModemName + " started on " + Port);
        }

        public override void DisposeObjects()
        {
            if (faxMan != null)
            {
                faxMan.Dispose(true);
                faxMan = null;
            }
            if (loggerManager != null)
            {
                loggerManager.RemoveLogger();
                loggerManager = null;
                deviceLog = null;
            }
        }

        /// <summary>
        /// The number that the modem dials for a job's phone number.
        /// </summary>
        protected virtual string DialNumber(string phone)
        {
            return phone;
        }

        private void SendLoop()
        {
            while (ExitStep != ExistSteps.Stopping)
            {
                FaxEx job = null;
                long now = FaxUtilities.AppContext.GetSecondsSinceMidnight(DateTime.Now);
                // StartTime and EndTime are seconds since midnight, and both ends count: at 09:30
                // now is 34200, so with 28800 and 64800 (08:00 to 18:00) a job is fetched.
                if (EnableSend && (!Scheduled || (now >= StartTime && now <= EndTime)))
                {
                    job = GetFaxJob();
                }
                if (job == null)
                {
                    // Idles for up to 2 seconds in 100 ms steps, so a stop request is noticed
                    // within a tenth of a second.
                    for (int i = 0; i < 20 && ExitStep != ExistSteps.Stopping; i++)
                    {
                        Thread.Sleep(100);
                    }
                    continue;
                }
                ExitStep = ExistSteps.Sending;
                try
                {
                    SendFax(job);
                }
                catch (Exception e)
                {
                    Log.Error(Port + ": " + e.Message);
                    WriteLog(e.Message);
                }
                // Only Sending goes back to Ready; a Stopping set during the send is kept, so the
                // loop ends.
                if (ExitStep == ExistSteps.Sending)
                {
                    ExitStep = ExistSteps.Ready;
                }
            }
            // Runs once the loop has ended; RemovedAble is set last, after the modem is taken off
            // the server's status.
            SendCommand(ServerClient.ServerCommand.RemoveFromModemStatus, "");
            WriteLog("Device stopped");
            ExitStep = ExistSteps.RemovedAble;
        }

        private FaxEx GetFaxJob()
        {
            ResponseData response = SendCommand(ServerClient.ServerCommand.GetFaxJob, "");
            // A failed call, a status other than 200 or an empty reply means no job; the loop then
            // idles and asks again.
            if (response == null || response.StatusCode != "200" || response.Content == null)
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            // With no resolver, loading fetches no external DTD or entity that the reply names.
            document.XmlResolver = null;
            document.Load(new MemoryStream(response.Content));
            XmlNode node = document.SelectSingleNode("BlastingFax/FaxJob");
            if (node == null)
            {
                return null;
            }
            // A child element that is missing leaves its field as an empty string.
            FaxEx job = new FaxEx();
            job.ProjectID = NodeText(node, "projectid");
            job.FaxID = NodeText(node, "faxid");
            job.Phone = NodeText(node, "phone");
            job.Faxfile = NodeText(node, "faxfile");
            job.Coverfile = NodeText(node, "coverfile");
            return job;
        }

        /// <summary>
        /// Sends the job's document, behind a cover page when the job has a cover file, and reports
        /// the outcome to the server.
        /// </summary>
        private void SendFax(FaxEx job)
        {
            WriteLog("Send fax " + job.FaxID + " to " + job.Phone);
            currentJob = job;
            string faxFile = string.IsNullOrEmpty(job.Faxfile) ? "" : Path.Combine(FaxPath, job.Faxfile);
            string errorText = "";
            // Stays the reported code when the cover conversion fails, since FaxMan is then not
            // called.
            int errorCode = 1004;
            bool coverPageOnly = false;
            if (!string.IsNullOrEmpty(job.Coverfile))
            {
                CoverPageCovertor covertor = new CoverPageCovertor();
                covertor.FaxNumber = job.Phone;
                string coverFax = Path.Combine(FaxPath, "cover-" + job.FaxID + ".tif");
                // The job's document, if any, is passed along with the cover, and the result in
                // cover-<FaxID>.tif becomes the file to send; an empty return counts as success
                // below.
                errorText = covertor.CoverPage2Tiff(Path.Combine(CoverPath, job.Coverfile), faxFile, coverFax);
                // Example: FaxID 42 with cover c.docx and no Faxfile sends FaxPath/cover-42.tif
                // and deletes it afterwards when RemoveCoverPageOnlyFile is set; a file that also
                // holds a document is kept.
                coverPageOnly = faxFile == "";
                faxFile = coverFax;
            }
            if (errorText == "")
            {
                // Re-read for each send, so a changed sender id takes effect without restarting
                // the device.
                faxMan.LocalID = Sender.LocalID;
                errorCode = faxMan.SendFax(DialNumber(job.Phone), faxFile);
                errorText = FaxUtilities.AppContext.GetFaxErrorText(errorCode);
            }
            WriteLog("Fax " + job.FaxID + ": " + errorText + " (" + errorCode + ")");
            // Sent after a failed conversion too, so the server always hears how the job ended.
            SendCommand(ServerClient.ServerCommand.FaxCompleted, JobParameters(job) + "&errorcode=" + errorCode + "&errortext=" + HttpUtility.UrlEncode(errorText));
            if (coverPageOnly && RemoveCoverPageOnlyFile && File.Exists(faxFile))
            {
                File.Delete(faxFile);
            }
        }

        private void OnFaxStatus(int status)
        {
            string text = FaxUtilities.AppContext.GetFaxStatusText(status);
            WriteLog(text);
            SendCommand(ServerClient.ServerCommand.FaxStatusChanged, JobParameters(currentJob) + "&status=" + status + "&statustext=" + HttpUtility.UrlEncode(text));
        }

        private static string JobParameters(FaxEx job)
        {
            // Starts with & because SendCommand puts modemid first, giving
            // modemid=..&projectid=..&faxid=..
            return "&projectid=" + HttpUtility.UrlEncode(job.ProjectID) + "&faxid=" + HttpUtility.UrlEncode(job.FaxID);
        }

        private ResponseData SendCommand(ServerClient.ServerCommand command, string parameters)
        {
            ResponseData response = null;
            try
            {
                // Errors are only logged, so callers get null and treat it as no answer.
                ServerClient.ExecuteHttpCommandXml(command, "modemid=" + HttpUtility.UrlEncode(ModemID) + parameters, 8000, ref response);
            }
            catch (Exception e)
            {
                Log.Error(Port + " " + command + ": " + e.Message);
            }
            return response;
        }

        private static string NodeText(XmlNode parent, string name)
        {
            XmlNode node = parent.SelectSingleNode(name);
            return node == null ? "" : node.InnerText;
        }

        private void WriteLog(string text)
        {
            // The local copy keeps the null check and the call on the same logger, even if
            // DisposeObjects clears the field in between.
            ILog log = deviceLog;
            if (log != null)
            {
                log.Info(text);
            }
        }
    }
}
