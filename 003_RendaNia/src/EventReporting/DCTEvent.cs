using System;

namespace RendaNia.EventReporting
{
    /// <summary>
    /// One entry of the program's event log: its text, the drive it concerns and its type.
    /// </summary>
    public class DCTEvent
    {
        /// <summary>
        /// Severity or kind of an event.
        /// </summary>
        public enum EventType
        {
            INFORMATION,
            MINOR_FAULT,
            MAJOR_FAULT,
            Error,
            TreeLoading
        }

        private String m_text;
        private String m_driveName;
        private EventType m_type;

        /// <summary>
        /// An event that concerns no drive; its drive name is empty.
        /// </summary>
        public DCTEvent(String text, EventType type)
            : this(text, string.Empty, type)
        {
        }

        public DCTEvent(String text, String driveName, EventType type)
        {
            m_text = text;
            m_driveName = driveName;
            m_type = type;
        }

        public String Text
        {
            get { return m_text; }
        }

        public String DriveName
        {
            get { return m_driveName; }
        }

        public EventType Type
        {
            get { return m_type; }
        }
    }
}
