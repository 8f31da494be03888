/*
 * Holds the settings shared by every fax device: modem name and port, command strings, fax class,
 * send and receive switches, a start and end time schedule, and log, fax and cover page paths. The
 * constructor gives most string settings "" or "0", leaving ModemID and FaxPath null and
 * RemoveCoverPageOnlyFile and EnableLog false. Subclasses supply InitDevice and DisposeObjects.
 * ExitStep is read and written under a lock.
 */
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Drawing.Imaging;
using System.Drawing.Printing;

namespace BlastingFaxService
{
	public abstract class FaxDeviceEx
	{
		
		public FaxDeviceEx()
		{
			CallerStr = "";
			EnableReceive = true;
			EnableSend = true;
			EndTime = 0;
			// Goes through the locked setter, so a new device starts in Ready.
			ExitStep = ExistSteps.Ready;
			extid = "0";
			FaxClass = "0";
			SendBaud = "3";
			Silent = "0";
			SilentAT = "";
			InitStr = "";
			ModemName = "";
			mtype = "0";
			Port = "";
			ResetStr = "";
			Scheduled = false;
			StartTime = 0;
			LogPath = "";
			CoverPath = "";
			// A fresh ServerSettings means Sender is not null after construction unless a caller
			// sets it so.
			Sender = new ServerSettings();
		}
		#region Properties

		public ServerSettings Sender { get; set; }
		public string ModemID { get; set; }
		public string ModemName { get; set; }
		public string Port { get; set; }
		public string SendBaud { get; set; }
		public string Silent { get; set; }
		public string SilentAT { get; set; }
		/// <summary>
		/// Fax Class
		/// </summary>
		public string FaxClass { get; set; }
		public string ResetStr { get; set; }
		/// <summary>
		/// modem setting
		/// </summary>
		public string InitStr { get; set; }
		public bool EnableReceive { get; set; }
		public bool EnableSend { get; set; }
		public bool Scheduled { get; set; }
		public int StartTime { get; set; }
		public int EndTime { get; set; }
		public string CallerStr { get; set; }
		public string mtype { get; set; }
		public string extid { get; set; }
		public bool RemoveCoverPageOnlyFile { get; set; }
		public bool EnableLog { get; set; }
		public string FaxPath { get; set; }
		public string LogPath { get; set; }
		/// <summary>
		/// Cover page path
		/// </summary>
		public string CoverPath { get; set; }
		#endregion

		#region Abstract methods

		public abstract void InitDevice();
		public abstract void DisposeObjects();
		#endregion

		#region ExitSteps
		public enum ExistSteps
		{
			Ready,
			Sending,
			Stopping,
			RemovedAble
		}
		/// <summary>
		/// Static, so one lock is shared by every device instance. Each single get or set of
		/// ExitStep is atomic, but a read followed by a write is not.
		/// </summary>
		private static object objLock = new object();
		private ExistSteps _existSteps;

		public ExistSteps ExitStep {
			get {
				lock (objLock) {
					return _existSteps;
				}
			}
			set {
				lock (objLock) {
					_existSteps = value;
				}
			}
		}
		#endregion
	}
}
