using System;

namespace DCTDomain
{
	///<summary>Communication settings of DCT</summary>
	public class CommunicationSettings
	{
		/// <summary>
		/// Unknown is 0, so a new instance starts with Media set to Unknown.
		/// </summary>
		public enum CommunicationType
		{
			Unknown = 0,
			Serial,
			Ethernet
		}
		
		#region Fields

		string m_comPort = string.Empty;
		
		int m_baudrate;
		string m_ip = string.Empty;
		string m_port = string.Empty;
		/// <summary>
		/// Used with Ethernet connections, as a proxy.
		/// </summary>
		string m_device = string.Empty; // proxy used with Ethernet connection

		CommunicationType m_media;

		Serial.SerialPortSettings m_SPS;
		
		private TargetInfo m_info = new TargetInfo();

		private DriveInfoManager m_driveInfoManager = new DriveInfoManager();

		#endregion

		#region Constructors

		public CommunicationSettings()
		{
			m_SPS = new Serial.SerialPortSettings();
		}

		#endregion

		#region Public methods
		
		/// <summary>
		/// Method to query friendly serial port names
		/// </summary>
		/// <returns>Array of port names</returns>
		public string[] GetSerialPortNames()
		{
			return m_SPS.SerialPortNames;
		}

		/// <summary>
		/// Method to query serial port friendly names
		/// </summary>
		/// <returns>Array of friendly port names</returns>
		public string[] GetSerialPortFriendlyNames()
		{
			return m_SPS.SerialPortFriendlyNames;
		}

		/// <summary>
		/// Method to query serial port name that corresponds to the give device friendly name
		/// </summary>
		/// <param name="friendlyName">Friendly name as defined by the driver</param>
		/// <returns>Actual serial port name</returns>
		public string GetSerialPortName(string friendlyName)
		{
			return m_SPS.GetSerialPortName(friendlyName);
		}

		/// <summary>
		/// Method to query alias names corresponding to the given port
		/// </summary>
		/// <param name="portName">Port number e.g. COM1</param>
		/// <returns>Friendly device name as described by the driver</returns>
		public string GetSerialPortFriendlyName(string portName)
		{
			return m_SPS.GetSerialPortFriendlyName(portName);
		}

		/// <summary>
		/// Method to query baudrate values available for communication
		/// </summary>
		/// <returns>Array of available baudrates</returns>
		public Int32[] GetAvailableBaudrates()
		{
			return m_SPS.BaudRateOptions;
		}
		#endregion

		#region Properties
		public string ComPort
		{
			get
			{
				return m_comPort;
			}
			set
			{
				m_comPort = value;
			}
		}
		public int Baudrate
		{
			get
			{
				return m_baudrate;
			}
			set
			{
				m_baudrate = value;
			}
		}
		public string IP
		{
			get
			{
				return m_ip;
			}
			set
			{
				m_ip = value;
			}
		}
		public string Port
		{
			get
			{
				return m_port;
			}
			set
			{
				m_port = value;
			}
		}
		public string Device
		{
			get
			{
				return m_device;
			}
			set
			{
				m_device = value;
			}
		}
		public CommunicationType Media
		{
			get
			{
				return m_media;
			}
			set
			{
				m_media = value;
			}
		}
				
		/// <summary>
		/// Maps the numeric drive model type from Info; any other number, including the default 0,
		/// gives Undefined.
		/// </summary>
		public DriveModel Model
		{
			get
			{
				switch (Info.DriveModelType)
				{
					case (int)DriveModel.Micro:
						return DriveModel.Micro;
					case (int)DriveModel.Mondeo:
						return DriveModel.Mondeo;
					case (int)DriveModel.Twenty:
						return DriveModel.Twenty;
					default:
						return DriveModel.Undefined;
				} 
				
			}
		}
		

		/// <summary>
		/// Target drive information
		/// </summary>
		public TargetInfo Info
		{
			get { return m_info; }
			// Null is ignored, so Info is never null. Assigning DriveName to itself raises the
			// static UpdateDriveNameEvent for the new info.
			set {
				if (value != null) {
					m_info = value;
					m_info.DriveName = m_info.DriveName; //call event
				}
			}
		}

		public DriveInfoManager DriveInfoManager {
			get
			{
				return m_driveInfoManager;
			}
		}
		#endregion
	}
}
