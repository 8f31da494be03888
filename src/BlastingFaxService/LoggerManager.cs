using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.IO;
using log4net.Core;

namespace BlastingFaxService
{
	public class LoggerManager
	{
		private PatternLayout layout;
		private Logger logger;
		private RollingFileAppender roller;
		private string loggerName = "";
		private bool enableLog = false;
		private Level oldLevel = Level.All;
		public string DefaultPattern
		{
			get
			{
				return "%d [%-3t] %-5p %m%n";
			}
		}
		public bool EnableLog
		{
			get
			{
				return enableLog;
			}
			set
			{
				enableLog = value;
				if (!enableLog)
				{
					// Remember the current level so switching logging back on restores it; a
					// logger already switched off keeps the level it had before. Requires
					// AddNamedLogger to have run first, since logger is set only there.
					if (logger.Level != Level.Off)
					{
						oldLevel = logger.Level;
					}
					logger.Level = Level.Off;
				}
				else logger.Level = oldLevel;
			}
		}
		public LoggerManager()
		{
			layout = new PatternLayout(); 
			layout.ConversionPattern = DefaultPattern;
			layout.ActivateOptions();
			// Marks the repository as configured so log4net writes without a config file.
			Hierarchy hier = (Hierarchy)LogManager.GetRepository();
			hier.Configured = true;
		}

		public PatternLayout DefaultLayout
		{
			get
			{
				return layout;
			}
		}
		public void RemoveLogger()
		{
			// Removes the appender by the logger's name, which AddNamedLogger gives it, and closes
			// its file.
			logger.RemoveAppender(loggerName);
			roller.Close();
			roller = null;
		}

		public ILog AddNamedLogger(string logpath, string name)
		{
			loggerName = name;

			Hierarchy hier = (Hierarchy)LogManager.GetRepository();
			logger = hier.GetLogger(name) as Logger;
			PatternLayout pl = new PatternLayout();
			pl.ConversionPattern = DefaultPattern;
			pl.ActivateOptions();
			roller = new RollingFileAppender();
			roller.Name = name;
			roller.Layout = pl;
			// The trailing dash separates the logger name from the date suffix appended on roll.
			roller.File = Path.Combine(logpath, name + "-");
			roller.AppendToFile = true;
			// Negative count direction keeps the newest backup at the highest index, so existing
			// files are not renamed on each roll.
			roller.CountDirection = -1;
			roller.RollingStyle = RollingFileAppender.RollingMode.Date;
			// With StaticLogFileName off, the file name is the base path plus this date, one file
			// per day.
			roller.DatePattern = "yyyyMMdd'.log'";
			roller.MaxSizeRollBackups = 10;
			roller.MaximumFileSize = "50MB";
			roller.StaticLogFileName = false;
			roller.ActivateOptions();
			logger.AddAppender(roller);
			return LogManager.GetLogger(name);			
		}

	}


}
