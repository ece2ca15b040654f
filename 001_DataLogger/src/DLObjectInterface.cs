#region Using Directives
using System;
using System.Collections.Generic;
using System.Threading;

using CommUtils;
#endregion Using Directives

namespace DataLogger
{
    /// <summary>
    /// DataLogger number N of a drive, reached through EMI. Polls the logger's status word
    /// (M:T:R 10:79:N) in the background until StopStatusPolling.
    /// </summary>
    public class DLObjectInterface
    {
        #region Members
        private const int m_pollInterval = 1000;
        private byte m_number;
        private EMI.ExternalMessageInterface2 m_emi;
        private Thread m_statusPoller;
        private ManualResetEvent m_stopPolling = new ManualResetEvent(false);
        private DataLogger.DataLoggerStatus? m_status = null;
        #endregion Members

        #region C'Tors
        public DLObjectInterface(byte number, EMI.ExternalMessageInterface2 emi)
        {
            m_number = number;
            m_emi = emi;
            m_statusPoller = new Thread(PollStatus);
            m_statusPoller.IsBackground = true;
            m_statusPoller.Name = "DataLogger " + number + " status poller";
            m_statusPoller.Start();
        }
        #endregion C'Tors

        #region Properties
        /// <summary>
        /// Last status read from the drive; null until a read succeeds.
        /// </summary>
        public DataLogger.DataLoggerStatus? Status
        {
            get { return m_status; }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Releases the EMI link; no request reaches the drive after this.
        /// </summary>
        public void CloseConnection()
        {
            m_emi = null;
        }

        public void StopStatusPolling()
        {
            m_stopPolling.Set();
            m_statusPoller.Join();
        }

        private void PollStatus()
        {
            do
            {
                EMI.ExternalMessageInterface2 emi = m_emi;
                List<IECDataTypes> types;
                List<byte[]> values;
                string text = string.Empty;
                ushort word;
                if (emi != null
                    && emi.GetVariables(new List<clsMtr> { new clsMtr(10, 79, m_number) }, out types, out values)
                    && new IECTypeConverter().ConvertToType(values[0], (int)types[0], ref text)
                    && ushort.TryParse(text, out word))
                {
                    m_status = new DataLogger.DataLoggerStatus(word);
                }
            }
            while (!m_stopPolling.WaitOne(m_pollInterval));
        }
        #endregion Methods
    }
}
