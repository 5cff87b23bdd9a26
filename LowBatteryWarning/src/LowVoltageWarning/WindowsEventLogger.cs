using System.Windows.Forms;

namespace LowVoltageWarning
{
    public class WindowsEventLogger
    {
        public WindowsEventLogger(string logSource, string logName, int logID)
        {
            LogName = logName;
            LogSource = logSource;
            LogID = logID;
            // Registering a new source needs administrator rights; once it exists, later runs skip
            // this and only write entries.
            if (!System.Diagnostics.EventLog.SourceExists(LogSource))
                System.Diagnostics.EventLog.CreateEventSource(LogSource, LogName);
        }


        /// <summary>
        /// Event Log Name;    The friendly name of the log that entries in Eventvwr.exe will refer to.
        /// </summary>
        public string LogName
        {
            get;
            set;
        }

        /// <summary>
        /// The source: almost always your EXE name without the extension.
        /// </summary>
       public string LogSource
        {
            get;
            set;
        }

        /// <summary>
        /// To avoid confusion when troubleshooting applications with lots of entries in the logs.
        /// </summary>
        public int LogID
        {
            get;
            set;
        }

        public void WriteToWindowsEvent(string aMessage, System.Diagnostics.EventLogEntryType aType)
        {
            // Each write opens and disposes its own handle, so the logger holds no open log
            // between calls.
            using (System.Diagnostics.EventLog elog = new System.Diagnostics.EventLog(LogName))
            {
                elog.Source = LogSource;
                // LogID is passed as the event ID, so every entry from this logger carries the
                // same number.
                elog.WriteEntry(aMessage, aType, LogID);
            }
        }


        /// <summary>
        /// Deletes the given source, not LogSource; later writes under a deleted source fail until
        /// it is registered again.
        /// </summary>
        public void DelectEventLogger(string logSource)
        {
            if (System.Diagnostics.EventLog.SourceExists(logSource))
                System.Diagnostics.EventLog.DeleteEventSource(logSource);
        }
    }


}
