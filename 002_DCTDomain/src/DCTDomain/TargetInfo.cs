/*
 * Describes the connected drive: model code, name, brand, type strings and identification data.
 * Setting DriveName raises a static event shared by all instances. The module list RAM address is
 * looked up in the scan library's supported device list by MCode and device type.
 */
using System;
using CommUtils;
using DeviceScan;

namespace DCTDomain
{
	/// <summary>
	/// Description of TargetInfo.
	/// </summary>
	public class TargetInfo
	{
		private DriveIdentification m_infos;
		
		public int DriveModelType{get; set;}
		
		private string m_driveName = string.Empty;
		public string DriveName
		{
			get
			{
				return m_driveName;
			}
			// Fires on every set, including from the constructor and when the value is unchanged,
			// and subscribers cannot tell which instance changed.
			set
			{
				m_driveName = value;
				if(UpdateDriveNameEvent != null)
					UpdateDriveNameEvent();
			}
		}
		public string Brand{get; set;}
		public string DriveType{get; set;}
		public string MCode{get; set;}
		public UInt16 DeviceType{get; set;}
		
		#region methods
		public TargetInfo()
		{}
		
		public TargetInfo(int driveModelType, string driveName, string brand, string driveType, string mCode, UInt16 deviceType)
		{
			DriveModelType = driveModelType;
			DriveName = driveName;
			Brand = brand;
			DriveType = driveType;
			MCode = mCode;
			DeviceType = deviceType;
		}
		#endregion
		
		public static UInt32? GetModuleListRAMAddress(string MCode, UInt16 DeviceType)
		{
			// Returns the first device matching both MCode and DeviceType, and null when none
			// does.
			foreach (DeviceIdentification device in DeviceScan.DeviceList.SupportedDevices)
			{
				if (device.MCode ==  MCode && device.DeviceType == DeviceType)
				{
					return device.ModuleListRAMAddress;
				}
			}
			
			return null;
		}
		
		public UInt32? GetModuleListRAMAddress()
		{
			return GetModuleListRAMAddress(MCode, DeviceType);
		}
		
		#region events
		public delegate void UpdateDriveNameEventDelegate();
		
		/// <summary>
		/// this is called when setting the drive name. Doesn t check owner.
		/// </summary>
		public static event DCTDomain.UpdateDriveNameEventDelegate UpdateDriveNameEvent;
		#endregion
		
		/// <summary>
		/// Kept out of XML serialization, as are the two typed views below.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public DriveIdentification VersionInfos
		{
			get
			{
				return m_infos;
			}
			set
			{
				m_infos = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnore]
		public MondeoIdentification MondeoVersionInfos
		{
			get
			{
				// Never null: a mismatched or null m_infos yields a new empty MondeoIdentification
				// on each call, so changes made to it are not kept.
				if (m_infos is MondeoIdentification)
				{
					return (MondeoIdentification)m_infos;
				}
				return new MondeoIdentification();
			}
		}
		
		[System.Xml.Serialization.XmlIgnore]
		public MicroIdentification MicroVersionInfos
		{
			get
			{
				if (m_infos is MicroIdentification)
				{
					return (MicroIdentification)m_infos;
				}
				return new MicroIdentification();
			}
		}
	}
}
