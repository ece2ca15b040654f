// Replacement for the maker's DeviceScan library (not to be had): identification of the
// connected device and the catalogue of supported devices. Written from how 002_DCTDomain
// uses it. The catalogue is the data file DeviceCatalogue.xml beside this assembly; the
// identification requests are answered by the link's stand-in drive (StandInDrive.cs) from the
// Identification and IdentificationStructure elements of its device file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using HMI;

namespace DeviceScan
{
    /// <summary>
    /// The raw identification record of a device.
    /// </summary>
    public class IdentificationStructure
    {
        private byte[] m_welvoviaCode = new byte[0];

        /// <summary>
        /// The device's M-code as ASCII bytes, padded with zeros or spaces
        /// (IdentificationChecker.GetAsString makes the M-code string of it).
        /// </summary>
        public byte[] WelvoviaCode
        {
            get { return m_welvoviaCode; }
            internal set { m_welvoviaCode = value ?? new byte[0]; }
        }

        public UInt16 DeviceType { get; internal set; }

        /// <summary>
        /// Software ID of the structure's block.
        /// </summary>
        public UInt16 VS_id { get; internal set; }

        /// <summary>
        /// Software revision of the structure's block.
        /// </summary>
        public UInt16 VS_rev { get; internal set; }
    }

    /// <summary>
    /// One supported device of the catalogue.
    /// </summary>
    public class DeviceIdentification
    {
        public string MCode { get; internal set; }

        public UInt16 DeviceType { get; internal set; }

        /// <summary>
        /// RAM address of the module list of a micro drive; null for other devices.
        /// </summary>
        public UInt32? ModuleListRAMAddress { get; internal set; }

        /// <summary>
        /// Key into FixedIDIndexPairDictionary.Tables; only custom devices have one.
        /// </summary>
        public int? FixedIndexTableNumber { get; internal set; }

        internal string Name { get; set; }

        internal string ApplicationVersion { get; set; }

        internal string T201Stamp { get; set; }

        /// <summary>
        /// 10 micro, 20 twenty, 100 Mondeo.
        /// </summary>
        internal int DriveIdentifier { get; set; }
    }

    /// <summary>
    /// The catalogue of supported devices, read once from DeviceCatalogue.xml beside this
    /// assembly:
    /// &lt;DeviceCatalogue&gt;
    ///   &lt;Device MCode="..." DeviceType="n" Name="..." ApplicationVersion="..." T201Stamp="..."
    ///           DriveIdentifier="10|20|100" [ModuleListRAMAddress="0x..."] [FixedIndexTableNumber="n"]/&gt;
    /// &lt;/DeviceCatalogue&gt;
    /// Numbers are decimal, or hexadecimal with a 0x prefix. A missing file gives an empty list.
    /// </summary>
    public static class DeviceList
    {
        private const string m_catalogueFileName = "DeviceCatalogue.xml";
        private static readonly object m_lock = new object();
        private static List<DeviceIdentification> m_supportedDevices;

        public static List<DeviceIdentification> SupportedDevices
        {
            get
            {
                lock (m_lock)
                {
                    if (m_supportedDevices == null)
                        m_supportedDevices = LoadCatalogue();
                    return m_supportedDevices;
                }
            }
        }

        private static List<DeviceIdentification> LoadCatalogue()
        {
            List<DeviceIdentification> devices = new List<DeviceIdentification>();
            string path = Path.Combine(StandIn.StandInDrive.AssemblyFolder, m_catalogueFileName);
            if (!File.Exists(path))
                return devices;

            XmlDocument document = new XmlDocument();
            document.Load(path);
            foreach (XmlNode node in document.SelectNodes("/DeviceCatalogue/Device"))
            {
                DeviceIdentification device = new DeviceIdentification();
                device.MCode = GetText(node, "MCode");
                device.DeviceType = (UInt16)GetNumber(node, "DeviceType", true);
                device.Name = GetText(node, "Name");
                device.ApplicationVersion = GetText(node, "ApplicationVersion");
                device.T201Stamp = GetText(node, "T201Stamp");
                device.DriveIdentifier = (int)GetNumber(node, "DriveIdentifier", true);
                long? address = GetNumber(node, "ModuleListRAMAddress", false);
                if (address != null)
                    device.ModuleListRAMAddress = (UInt32)address;
                long? fixedIndexTable = GetNumber(node, "FixedIndexTableNumber", false);
                if (fixedIndexTable != null)
                    device.FixedIndexTableNumber = (int)fixedIndexTable;
                devices.Add(device);
            }
            return devices;
        }

        private static string GetText(XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes[name];
            return attribute == null ? string.Empty : attribute.Value;
        }

        private static long? GetNumber(XmlNode node, string name, bool required)
        {
            XmlAttribute attribute = node.Attributes[name];
            if (attribute == null)
            {
                if (required)
                    throw new FormatException("Device catalogue entry without " + name + ".");
                return null;
            }
            string text = attribute.Value.Trim();
            long number;
            bool parsed;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                parsed = long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number);
            else
                parsed = long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
            if (!parsed)
                throw new FormatException("Device catalogue: " + name + " \"" + text + "\" is not a number.");
            return number;
        }
    }

    /// <summary>
    /// Identifies the device on an open HMI link.
    /// </summary>
    public class IdentificationChecker
    {
        private const int m_welvoviaCodeLength = 8;
        private HMIMain m_hmi;

        public IdentificationChecker(HMIMain hmi)
        {
            m_hmi = hmi;
        }

        /// <summary>
        /// Reads the device's identification record: its M-code (Welvovia code, 8 bytes padded
        /// with zeros), device type and software ID and revision.
        /// </summary>
        public bool CheckIdentification(out IdentificationStructure identification)
        {
            return Read(0, out identification);
        }

        /// <summary>
        /// Reads identification structure number structureNumber (11: hardware identification);
        /// false when the device has none of that number.
        /// </summary>
        public bool GetIdentificationStructure(int structureNumber, out IdentificationStructure identification)
        {
            return Read(structureNumber, out identification);
        }

        private bool Read(int structureNumber, out IdentificationStructure identification)
        {
            IdentificationStructure read = new IdentificationStructure();
            identification = read;
            if (m_hmi == null)
                return false;
            byte[] request = Encoding.ASCII.GetBytes("GetIdentificationStructure " + structureNumber.ToString(CultureInfo.InvariantCulture));
            return m_hmi.Transfer(request, delegate(StandIn.StandInDrive drive)
            {
                ushort softwareId;
                ushort softwareRevision;
                if (!drive.GetIdentificationStructure(structureNumber, out softwareId, out softwareRevision))
                    return null;
                byte[] code = new byte[m_welvoviaCodeLength];
                byte[] mCode = Encoding.ASCII.GetBytes(drive.MCode);
                Array.Copy(mCode, code, Math.Min(mCode.Length, code.Length));
                read.WelvoviaCode = code;
                read.DeviceType = drive.DeviceType;
                read.VS_id = softwareId;
                read.VS_rev = softwareRevision;
                List<byte> reply = new List<byte>(code);
                reply.Add((byte)(drive.DeviceType >> 8));
                reply.Add((byte)drive.DeviceType);
                reply.Add((byte)(softwareId >> 8));
                reply.Add((byte)softwareId);
                reply.Add((byte)(softwareRevision >> 8));
                reply.Add((byte)softwareRevision);
                return reply.ToArray();
            });
        }

        /// <summary>
        /// Looks up the first device with the M-code and device type. False, with empty texts and
        /// identifier 0, when there is none.
        /// </summary>
        public bool GetDriveInfo(IEnumerable<DeviceIdentification> devices, string mCode, UInt16 deviceType, out string deviceName, out string applicationVersion, out string t201Stamp, out int driveIdentifier)
        {
            deviceName = string.Empty;
            applicationVersion = string.Empty;
            t201Stamp = string.Empty;
            driveIdentifier = 0;
            if (devices == null)
                return false;
            foreach (DeviceIdentification device in devices)
            {
                if (device != null && device.MCode == mCode && device.DeviceType == deviceType)
                {
                    deviceName = device.Name;
                    applicationVersion = device.ApplicationVersion;
                    t201Stamp = device.T201Stamp;
                    driveIdentifier = device.DriveIdentifier;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The M-code in a raw Welvovia code: its ASCII characters up to the first zero byte,
        /// without surrounding spaces. Empty for null.
        /// </summary>
        public string GetAsString(byte[] welvoviaCode)
        {
            if (welvoviaCode == null)
                return string.Empty;
            int length = Array.IndexOf(welvoviaCode, (byte)0);
            if (length < 0)
                length = welvoviaCode.Length;
            return Encoding.ASCII.GetString(welvoviaCode, 0, length).Trim();
        }
    }

    /// <summary>
    /// A link the device scan has already opened.
    /// </summary>
    public class Connection
    {
        private HMIMain m_hmiConnection;

        public Connection(HMIMain hmiConnection)
        {
            m_hmiConnection = hmiConnection;
        }

        public HMIMain HMIConnection
        {
            get { return m_hmiConnection; }
        }
    }
}
