/*
 * Owns the one HMIMain link the domain talks through, either taken from an existing Connection or
 * built from serial or TCP settings. OpenCommunication picks the data link by the settings'
 * runtime type, CloseCommunication closes and drops it, and the status and mode queries read the
 * current link, treating null as closed. Failures are reported as error events, not thrown.
 */
using System;
using Serial;
using HMI;
using CommInterfaces;
using TcpIp;
using CommUtils;
using DeviceScan;
using RendaNia.EventReporting;
using RendaNia;

namespace DCTDomain
{
	/// <summary>
	/// Description of CommunicationManager.
	/// </summary>
	[Serializable]
	public class CommunicationManager
	{
		#region Fields
		object CommunicatioSettings;

		public HMI.HMIMain m_CommunicationObject;
		#endregion

		#region Properties
		public bool CommunicationCreatedByScanView{get; set;}
		#endregion

		#region Constructors
		public CommunicationManager()
		{
			CommunicatioSettings = new object();
		}
		#endregion

		#region methods
		/// <summary>
		/// Takes a link that already exists instead of opening one, and records that it came from
		/// the scan view.
		/// </summary>
		public void SetConnection(Connection conn)
		{
			CommunicationObject = conn.HMIConnection;
			CommunicationCreatedByScanView = true;
		}

		public int OpenCommunication(object settings)
		{
			CommunicatioSettings = settings;
			

			try
			{
				object dataLink = InitializeDataLink(settings);
				// Settings of an unknown type give a null data link, which is passed to HMIMain
				// as it is.
				CommunicationObject = new HMI.HMIMain((IDataLinkLayer)dataLink);
			}
			catch (Exception e)
			{
				EventStorage.AddAndReport(new DCTEvent(EventDefinitionManager.GetDefinitionText("COMM1") + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.Error));
				CommunicationObject = null;
			}
			// A constructor call never yields null, so 0 comes back only when building the link
			// threw and the catch cleared it.
			if (CommunicationObject != null)
				return 1;
			else
				return 0;
			
		}

		public void CloseCommunication()
		{
			try
			{
				if (CommunicationObject != null)
				{
					// If Close throws, the catch runs before the reset, so the old object stays
					// set.
					CommunicationObject.Close();
					CommunicationObject = null;
				}
			}
			catch (Exception e)
			{
				EventStorage.AddAndReport(new DCTEvent(EventDefinitionManager.GetDefinitionText("COMM2") + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.Error));
			}
		}

		private object InitializeDataLink(object settings)
		{
			object comInterface = null;

			if (settings is Serial.SerialPortSettings)
			{
				comInterface = new Serial.SerialComm((SerialPortSettings)settings);
			}
			else if (settings is TcpIp.TCPCommSettings)  
			{
				comInterface = new TcpIp.TCPComm((TCPCommSettings)settings);
			}
			
			return comInterface;
		}
		
		public int GetDataLinkStatus(string name)
		{
			// Reports OK only when a link is open and its data link has the given name; any other
			// name counts as closed.
			if (CommunicationObject != null && (CommunicationObject.CommLinkObject).GetDataLinkName() == name)
			{
				return Convert.ToInt16(DataLinkErrorCodes.CONNECTION_OK);
			}
			else
			{
				return Convert.ToInt16(DataLinkErrorCodes.CONNECTION_CLOSED);
			}
		}
		
		public int GetCommunicationMode()
		{
			if (CommunicationObject != null)
			{
				return CommunicationObject.GetMode();
			}
			else
			{
				// -1 means no link is open.
				return -1;
			}
		}
		#endregion

		#region Properties
		public HMIMain CommunicationObject {
			get { return m_CommunicationObject; }
			set { m_CommunicationObject = value; }
		}
		#endregion
	}
}
