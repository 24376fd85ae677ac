/*
 * Lazily creates one shared EventLog bound to a source and a log both named
 * RemoteSecureMessagingService, registering that source first when it does not yet exist.
 */
using System;
using System.Diagnostics;

namespace RalreLia.AE.SM
{
    class EventLogger
    {
        public static EventLog m_eventlog = null;

        /// <summary>
        /// Builds the log only while m_eventlog is null, so later calls return true at once; any
        /// exception resets the field to null and returns false, which lets a later call try again.
        /// </summary>
        static bool CreateEventLog()
        {
            try
            {
                if (m_eventlog == null)
                {
                    m_eventlog = new EventLog();
                    if (!(EventLog.SourceExists("RemoteSecureMessagingService")))
                    {
                        EventLog.CreateEventSource("RemoteSecureMessagingService", "RemoteSecureMessagingService");
                    }


                    m_eventlog.Source = "RemoteSecureMessagingService";
                    m_eventlog.Log = "RemoteSecureMessagingService";
                }
                return true;
            }
            catch (System.Exception)
            {
                m_eventlog = null;
                return false;
            }

        }
        public static void WriteToEventLog(string strMessage, EventLogEntryType Type)
        {
            if (CreateEventLog())
                m_eventlog.WriteEntry(strMessage, Type);
        }

    }
}
