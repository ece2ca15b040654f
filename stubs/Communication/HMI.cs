// Replacement for the maker's HMI library (not to be had): the HMI protocol object that runs on
// a data link, with its frame events and diagnostic counters. Written from how 002_DCTDomain
// uses it. Each request of the EMI and DeviceScan replacements is one frame sent to the link's
// stand-in drive (StandInDrive.cs) and one frame received from it.
using System;
using System.Data;
using CommInterfaces;

namespace HMI
{
    /// <summary>
    /// One frame sent or received on the link.
    /// </summary>
    public class HMIEventArgs : EventArgs
    {
        /// <summary>
        /// Message direction: 1 sent, 2 received.
        /// </summary>
        internal const int Sent = 1;
        internal const int Received = 2;

        private int m_messageType;
        private int m_frameType;
        private byte[] m_messageFrame;

        internal HMIEventArgs(int messageType, int frameType, byte[] messageFrame)
        {
            m_messageType = messageType;
            m_frameType = frameType;
            m_messageFrame = messageFrame;
        }

        /// <summary>
        /// 1 sent, 2 received.
        /// </summary>
        public int MessageType
        {
            get { return m_messageType; }
        }

        /// <summary>
        /// 0 UNKNOWN, 1 ACK, 2 NAK, 3 NULL_M, 4 NULL_NX, 5 BLOCK, 6 LBLOCK.
        /// </summary>
        public int FrameType
        {
            get { return m_frameType; }
        }

        public byte[] MessageFrame
        {
            get { return m_messageFrame; }
        }
    }

    /// <summary>
    /// The HMI protocol on one data link.
    /// </summary>
    public class HMIMain
    {
        #region Types
        public delegate void HMIFrameEventHandler(object sender, HMIEventArgs e);
        public delegate void HMIDebugInfoEventHandler(object sender, string debugInfo);

        /// <summary>
        /// The link's diagnostic counters, in the row order of GetCounters.
        /// </summary>
        public enum DiagnosticCounter
        {
            FramesSent = 0,
            FramesReceived = 1,
            MessagesSent = 2,
            MessagesReceived = 3,
            Retries = 4,
            Timeouts = 5,
            Errors = 6
        }

        /// <summary>
        /// GetMode: 0 when the link is closed, 1 when HMI messages run on it.
        /// </summary>
        private const int m_modeClosed = 0;
        private const int m_modeHMI = 1;

        /// <summary>
        /// HMIEventArgs.FrameType of a data frame and of a refusal.
        /// </summary>
        private const int m_frameBlock = 5;
        private const int m_frameNak = 2;
        #endregion

        #region Fields
        private IDataLinkLayer m_link;
        private int m_maxBlockDataSize = 512;
        private int m_maxMessageDataSize = 512;
        private uint[] m_counters = new uint[Enum.GetValues(typeof(DiagnosticCounter)).Length];
        private bool m_closed;
        private readonly object m_lock = new object();
        #endregion

        #region Events
        public event HMIFrameEventHandler FrameReceivedEvent;
        public event HMIFrameEventHandler FrameSentEvent;
        public event HMIDebugInfoEventHandler DebugInfoEvent;
        #endregion

        public HMIMain(IDataLinkLayer link)
        {
            m_link = link;
            m_closed = link == null;
        }

        #region Properties
        public IDataLinkLayer CommLinkObject
        {
            get { return m_link; }
        }

        /// <summary>
        /// Largest data part of one transfer block.
        /// </summary>
        public int MaxBlockDataSize
        {
            get { return m_maxBlockDataSize; }
            set { m_maxBlockDataSize = value; }
        }

        /// <summary>
        /// Largest data part of one message.
        /// </summary>
        public int MaxMessageDataSize
        {
            get { return m_maxMessageDataSize; }
            set { m_maxMessageDataSize = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// 1 while the link is open for HMI messages, 0 after Close or without a link.
        /// </summary>
        public int GetMode()
        {
            return m_closed ? m_modeClosed : m_modeHMI;
        }

        public void Close()
        {
            StandIn.StandInDrive device = Device;
            if (device != null)
            {
                lock (device)
                {
                    device.CloseLink();
                }
            }
            m_closed = true;
        }

        /// <summary>
        /// The counters as rows: column 0 the name, column 1 the value.
        /// </summary>
        public DataTable GetCounters()
        {
            DataTable table = new DataTable("HMICounters");
            table.Columns.Add("Counter", typeof(string));
            table.Columns.Add("Value", typeof(uint));
            lock (m_lock)
            {
                foreach (DiagnosticCounter counter in Enum.GetValues(typeof(DiagnosticCounter)))
                    table.Rows.Add(counter.ToString(), m_counters[(int)counter]);
            }
            return table;
        }

        /// <summary>
        /// One counter; 0 for a value outside DiagnosticCounter.
        /// </summary>
        public uint GetCounter(DiagnosticCounter counter)
        {
            lock (m_lock)
            {
                int index = (int)counter;
                if (index < 0 || index >= m_counters.Length)
                    return 0;
                return m_counters[index];
            }
        }

        /// <summary>
        /// The stand-in drive of the link; null without one.
        /// </summary>
        internal StandIn.StandInDrive Device
        {
            get
            {
                IStandInLink link = m_link as IStandInLink;
                return link == null ? null : link.Device;
            }
        }

        /// <summary>
        /// Sends one request frame and receives the drive's answer frame: answer runs under the
        /// drive's lock and returns the answer bytes. False, with nothing sent, while the link is
        /// closed; false, counted as an error, when the drive gives no answer (answer returns
        /// null or throws).
        /// </summary>
        internal bool Transfer(byte[] request, Func<StandIn.StandInDrive, byte[]> answer)
        {
            StandIn.StandInDrive device = Device;
            if (m_closed || device == null)
                return false;
            Count(DiagnosticCounter.MessagesSent);
            ReportFrame(HMIEventArgs.Sent, m_frameBlock, request);
            byte[] reply;
            try
            {
                lock (device)
                {
                    reply = answer(device);
                }
            }
            catch (Exception e)
            {
                ReportDebugInfo("No answer: " + e.Message);
                reply = null;
            }
            if (reply == null)
            {
                Count(DiagnosticCounter.Errors);
                ReportFrame(HMIEventArgs.Received, m_frameNak, new byte[0]);
                return false;
            }
            Count(DiagnosticCounter.MessagesReceived);
            ReportFrame(HMIEventArgs.Received, m_frameBlock, reply);
            return true;
        }

        /// <summary>
        /// Counts one event on a counter.
        /// </summary>
        internal void Count(DiagnosticCounter counter)
        {
            lock (m_lock)
            {
                m_counters[(int)counter]++;
            }
        }

        /// <summary>
        /// Raises FrameSentEvent or FrameReceivedEvent and counts the frame.
        /// </summary>
        internal void ReportFrame(int messageType, int frameType, byte[] frame)
        {
            HMIEventArgs args = new HMIEventArgs(messageType, frameType, frame);
            HMIFrameEventHandler handler;
            if (messageType == HMIEventArgs.Received)
            {
                Count(DiagnosticCounter.FramesReceived);
                handler = FrameReceivedEvent;
            }
            else
            {
                Count(DiagnosticCounter.FramesSent);
                handler = FrameSentEvent;
            }
            if (handler != null)
                handler(this, args);
        }

        internal void ReportDebugInfo(string info)
        {
            HMIDebugInfoEventHandler handler = DebugInfoEvent;
            if (handler != null)
                handler(this, info);
        }
        #endregion
    }
}
