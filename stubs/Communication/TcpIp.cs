// Replacement for the maker's TcpIp library (not to be had): Ethernet link settings and the
// TCP data link. Written from how 002_DCTDomain uses them. No socket is opened: a link reaches
// the stand-in drive whose device file names its address and port (StandInDrive.cs).
using System;
using CommInterfaces;

namespace TcpIp
{
    /// <summary>
    /// Settings of an Ethernet link. Drive.cs passes (ip, port, 512, 2): the largest frame and
    /// the number of tries per request.
    /// </summary>
    public class TCPCommSettings
    {
        #region Fields
        private string m_ipAddress;
        private int m_port;
        #endregion

        public TCPCommSettings(string ipAddress, int port, int maxFrameSize, int tries)
        {
            m_ipAddress = ipAddress ?? string.Empty;
            m_port = port;
        }

        internal string IPAddress
        {
            get { return m_ipAddress; }
        }

        internal int Port
        {
            get { return m_port; }
        }
    }

    /// <summary>
    /// A TCP data link.
    /// </summary>
    public class TCPComm : IDataLinkLayer, IStandInLink
    {
        private TCPCommSettings m_settings;
        private StandIn.StandInDrive m_device;

        public event ErrorEventDelegate ErrorInfoEvent;

        /// <summary>
        /// Connects; IOException when no drive answers at the address and port.
        /// </summary>
        public TCPComm(TCPCommSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            m_settings = settings;
            m_device = StandIn.StandInDrive.OpenEthernet(settings.IPAddress, settings.Port);
        }

        StandIn.StandInDrive IStandInLink.Device
        {
            get { return m_device; }
        }

        /// <summary>
        /// "address:port".
        /// </summary>
        public string GetDataLinkName()
        {
            return m_settings.IPAddress + ":" + m_settings.Port;
        }
    }
}
