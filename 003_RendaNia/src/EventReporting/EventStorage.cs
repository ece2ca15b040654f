using System;
using System.Collections.Generic;

namespace RendaNia.EventReporting
{
    /// <summary>
    /// The program's event log. Drives add events from several threads; the user interface reads
    /// the log through Events and shows the events handed to it through EventReported.
    /// </summary>
    public static class EventStorage
    {
        private static List<DCTEvent> m_events = new List<DCTEvent>();
        private static object m_lock = new object();

        /// <summary>
        /// Raised by AddAndReport, on the caller's thread, after the event is stored.
        /// </summary>
        public static event Action<DCTEvent> EventReported;

        public static void AddEvent(DCTEvent newEvent)
        {
            lock (m_lock)
            {
                m_events.Add(newEvent);
            }
        }

        /// <summary>
        /// Stores the event and hands it on to be shown to the user.
        /// </summary>
        public static void AddAndReport(DCTEvent newEvent)
        {
            AddEvent(newEvent);
            Action<DCTEvent> handler = EventReported;
            if (handler != null)
                handler(newEvent);
        }

        /// <summary>
        /// A copy of the log, oldest event first, taken under the lock.
        /// </summary>
        public static DCTEvent[] Events
        {
            get
            {
                lock (m_lock)
                {
                    return m_events.ToArray();
                }
            }
        }
    }
}
