// Replacement for the maker's Serial library (not to be had): serial link settings and the
// serial data link. Written from how 002_DCTDomain uses them. No serial port is opened: the
// ports are those of the stand-in drives' device files (StandInDrive.cs), and a link reaches
// the drive whose device file names its port.
using System;
using System.Collections.Generic;
using CommInterfaces;

namespace Serial
{
    /// <summary>
    /// Settings of a serial link: port and baud rate, plus the lists a settings dialog offers.
    /// </summary>
    public class SerialPortSettings
    {
        #region Fields
        private static readonly int[] m_baudRateOptions = { 9600, 19200, 38400, 57600, 115200 };
        private int m_baudRate = 9600;
        private string m_portName = string.Empty;
        #endregion

        #region Properties
        public int BaudRate
        {
            get { return m_baudRate; }
            set { m_baudRate = value; }
        }

        public string PortName
        {
            get { return m_portName; }
            set { m_portName = value; }
        }

        /// <summary>
        /// Names of the ports that can be opened.
        /// </summary>
        public string[] SerialPortNames
        {
            get
            {
                List<string> names = new List<string>();
                foreach (KeyValuePair<string, string> port in StandIn.StandInDrive.SerialPorts())
                    names.Add(port.Key);
                return names.ToArray();
            }
        }

        /// <summary>
        /// Friendly names of the ports, in the order of SerialPortNames.
        /// </summary>
        public string[] SerialPortFriendlyNames
        {
            get
            {
                string[] names = SerialPortNames;
                string[] friendly = new string[names.Length];
                for (int i = 0; i < names.Length; i++)
                    friendly[i] = GetSerialPortFriendlyName(names[i]);
                return friendly;
            }
        }

        public Int32[] BaudRateOptions
        {
            get { return (int[])m_baudRateOptions.Clone(); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// The port behind a friendly name; the name itself when it is not a friendly name.
        /// </summary>
        public string GetSerialPortName(string friendlyName)
        {
            if (friendlyName == null)
                return string.Empty;
            foreach (string name in SerialPortNames)
            {
                if (GetSerialPortFriendlyName(name) == friendlyName)
                    return name;
            }
            return friendlyName;
        }

        /// <summary>
        /// The friendly name of a port: "device name (port)"; the port name itself when no device
        /// file names it.
        /// </summary>
        public string GetSerialPortFriendlyName(string portName)
        {
            if (portName == null)
                return string.Empty;
            foreach (KeyValuePair<string, string> port in StandIn.StandInDrive.SerialPorts())
            {
                if (port.Key == portName)
                    return port.Value + " (" + port.Key + ")";
            }
            return portName;
        }
        #endregion
    }

    /// <summary>
    /// A serial data link.
    /// </summary>
    public class SerialComm : IDataLinkLayer, IStandInLink
    {
        private SerialPortSettings m_settings;
        private StandIn.StandInDrive m_device;

        public event ErrorEventDelegate ErrorInfoEvent;

        /// <summary>
        /// Opens the port; IOException when no drive answers on it.
        /// </summary>
        public SerialComm(SerialPortSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            m_settings = settings;
            m_device = StandIn.StandInDrive.OpenSerial(settings.PortName);
        }

        StandIn.StandInDrive IStandInLink.Device
        {
            get { return m_device; }
        }

        public string GetDataLinkName()
        {
            return m_settings.PortName;
        }
    }
}
