// Stand-in drive (not the maker's code, not a rebuild of a drive): a plain device that the
// Serial and TcpIp replacements open by port name or address, with no serial port or socket.
// Its content comes from a device file (XML) in the folder that StandInDrive.DeviceFolder names;
// the EMI, HMI and DeviceScan replacements answer every request from that content, and writes
// change it (in memory, for as long as the process runs). The micro memory image of a micro
// drive is kept by MicroMemory (MicroMemory.cs). Device file format: stubs/Communication/Devices/README.md.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using CommUtils;

namespace StandIn
{
    /// <summary>
    /// One stand-in drive, loaded from its device file. Every member but DeviceFolder is for the
    /// communication replacements of this assembly; callers of a request hold the drive's lock.
    /// </summary>
    public partial class StandInDrive
    {
        #region Types
        /// <summary>
        /// One column of a table: name, IEC type and byte size in a packed row.
        /// </summary>
        internal class Column
        {
            internal string Name;
            internal int Type;
            internal int Size;
        }

        /// <summary>
        /// A table of the drive: columns and rows of cell texts (rows are numbered from 1).
        /// </summary>
        internal class Table
        {
            internal int Module;
            internal int Number;
            internal List<Column> Columns = new List<Column>();
            internal List<string[]> Rows = new List<string[]>();

            internal int IndexOf(string column)
            {
                for (int i = 0; i < Columns.Count; i++)
                {
                    if (Columns[i].Name == column)
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// The cell of row (1-based) in column; null when either is missing.
            /// </summary>
            internal string Cell(int row, string column)
            {
                int index = IndexOf(column);
                if (index < 0 || row < 1 || row > Rows.Count)
                    return null;
                return Rows[row - 1][index];
            }
        }

        /// <summary>
        /// A variable at module/table/row, with an optional parameter ID and name and its live
        /// value as text.
        /// </summary>
        internal class Variable
        {
            internal int Module;
            internal int Table;
            internal int Row;
            internal int ID;
            internal string Name = string.Empty;
            internal int Type;
            internal int Size;
            internal uint Address;
            internal string Value = string.Empty;
            internal bool Locked;
            internal string Bind = string.Empty;
        }

        /// <summary>
        /// One entry of the fault memory.
        /// </summary>
        internal class Fault
        {
            internal int Code;
            internal int ID;
            internal bool Active;
            internal string Time = string.Empty;
            internal uint Category = 1;
        }
        #endregion

        #region Constants
        /// <summary>
        /// appSettings key that names the device folder.
        /// </summary>
        private const string m_folderSetting = "StandInDeviceFolder";
        private const int m_stringType = 9;
        private const int m_defaultStringSize = 32;
        private const int m_idModule = -2;
        private const int m_statusTable = 79;
        private const int m_varTable = 80;

        /// <summary>
        /// Drive status codes of a refused request, as DriveCommunication.WriteValueStatus names
        /// them; 2 is the stand-in's code for an address it does not have.
        /// </summary>
        internal const byte StatusOK = 0;
        internal const byte StatusUnknownAddress = 2;
        internal const byte StatusLocked = 13;
        internal const byte StatusOutOfLimits = 75;

        /// <summary>
        /// UpdateFaultHistory request bits (Drive.UploadFaultsFromDrive names them): active faults,
        /// and the fault bits (0x04), the records of the faults no longer active; the history bit
        /// (0x02), which the active request sends with 0x01, adds no entries of its own.
        /// </summary>
        private const uint m_requestActive = 0x01;
        private const uint m_requestHistory = 0x04;

        /// <summary>
        /// Mondeo status word bits (Drive.GetMotorStatus) and control word bits
        /// (DriveCommunication.InitializePCControlAndResetActiveFaults).
        /// </summary>
        private const uint m_statusRunning = 0x02;
        private const uint m_statusClockwise = 0x04;
        private const uint m_statusFault = 0x08;
        private const uint m_statusPlaceMask = 0xE0000000;
        private const uint m_statusPlacePC = 0xC0000000;
        private const uint m_statusPCControl = 0x00030000;
        private const uint m_controlRun = 0x01;
        private const uint m_controlReverse = 0x02;
        private const uint m_controlFaultReset = 0x04;
        private const uint m_controlPC = 0x300;
        #endregion

        #region Fields
        private static string m_deviceFolder;
        private static readonly Dictionary<string, StandInDrive> m_loaded = new Dictionary<string, StandInDrive>(StringComparer.OrdinalIgnoreCase);
        private static readonly object m_loadLock = new object();

        private static readonly IECTypeConverter m_converter = new IECTypeConverter();

        private string m_mCode = string.Empty;
        private ushort m_deviceType;
        private Dictionary<int, ushort[]> m_identificationStructures = new Dictionary<int, ushort[]>();
        private Dictionary<long, Table> m_tables = new Dictionary<long, Table>();
        private List<Variable> m_variables = new List<Variable>();
        private Dictionary<string, byte[]> m_files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private uint[] m_processDataIn = new uint[0];
        private uint[] m_processDataOut = new uint[0];
        private List<Fault> m_faults = new List<Fault>();
        private int m_faultModule;
        private int m_faultTable;
        private int m_faultRecordTable;
        private Table m_faultSnapshot;
        private List<byte> m_toolHandles = new List<byte>();
        private byte m_lastToolHandle;
        private MicroMemory m_micro;
        #endregion

        #region Setting
        /// <summary>
        /// Folder of the device files. By default the appSettings value "StandInDeviceFolder",
        /// else the Devices folder beside this assembly. Each device file in it is loaded once per
        /// process and folder; a new folder gives drives loaded anew.
        /// </summary>
        public static string DeviceFolder
        {
            get
            {
                if (m_deviceFolder == null)
                {
                    string configured = ConfigurationManager.AppSettings[m_folderSetting];
                    m_deviceFolder = !string.IsNullOrEmpty(configured)
                        ? configured
                        : Path.Combine(AssemblyFolder, "Devices");
                }
                return m_deviceFolder;
            }
            set { m_deviceFolder = value; }
        }

        /// <summary>
        /// The folder this assembly was loaded from (where it lies, not a shadow copy).
        /// </summary>
        internal static string AssemblyFolder
        {
            get { return Path.GetDirectoryName(new Uri(typeof(StandInDrive).Assembly.CodeBase).LocalPath) ?? string.Empty; }
        }
        #endregion

        #region Opening
        /// <summary>
        /// The drive that answers on a serial port; IOException when none does.
        /// </summary>
        internal static StandInDrive OpenSerial(string portName)
        {
            StandInDrive drive = Find(delegate(XmlElement link)
            {
                return link.Name == "Serial" && string.Equals(link.GetAttribute("Port"), (portName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            });
            if (drive == null)
                throw new IOException("No drive answers on serial port " + portName + ".");
            return drive;
        }

        /// <summary>
        /// The drive that answers at an address and TCP port; IOException when none does.
        /// </summary>
        internal static StandInDrive OpenEthernet(string address, int port)
        {
            StandInDrive drive = Find(delegate(XmlElement link)
            {
                return link.Name == "Ethernet"
                    && string.Equals(link.GetAttribute("Address"), (address ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && link.GetAttribute("Port") == port.ToString(CultureInfo.InvariantCulture);
            });
            if (drive == null)
                throw new IOException("No drive answers at " + address + ":" + port + ".");
            return drive;
        }

        /// <summary>
        /// The serial ports of the device files: (port name, device name).
        /// </summary>
        internal static List<KeyValuePair<string, string>> SerialPorts()
        {
            List<KeyValuePair<string, string>> ports = new List<KeyValuePair<string, string>>();
            foreach (XmlDocument document in DeviceDocuments().Values)
            {
                foreach (XmlElement link in document.DocumentElement.SelectNodes("Connections/Serial"))
                    ports.Add(new KeyValuePair<string, string>(link.GetAttribute("Port"), document.DocumentElement.GetAttribute("Name")));
            }
            return ports;
        }

        private static Dictionary<string, XmlDocument> DeviceDocuments()
        {
            Dictionary<string, XmlDocument> documents = new Dictionary<string, XmlDocument>();
            string folder = DeviceFolder;
            if (!Directory.Exists(folder))
                return documents;
            string[] paths = Directory.GetFiles(folder, "*.xml");
            Array.Sort(paths, StringComparer.Ordinal);
            foreach (string path in paths)
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);
                if (document.DocumentElement != null && document.DocumentElement.Name == "Device")
                    documents.Add(Path.GetFullPath(path), document);
            }
            return documents;
        }

        private static StandInDrive Find(Predicate<XmlElement> answers)
        {
            lock (m_loadLock)
            {
                foreach (KeyValuePair<string, XmlDocument> pair in DeviceDocuments())
                {
                    foreach (XmlElement link in pair.Value.DocumentElement.SelectNodes("Connections/*"))
                    {
                        if (!answers(link))
                            continue;
                        StandInDrive drive;
                        if (!m_loaded.TryGetValue(pair.Key, out drive))
                        {
                            drive = new StandInDrive(pair.Key, pair.Value.DocumentElement);
                            m_loaded.Add(pair.Key, drive);
                        }
                        return drive;
                    }
                }
                return null;
            }
        }
        #endregion

        #region Loading
        private StandInDrive(string path, XmlElement device)
        {
            XmlElement identification = (XmlElement)device.SelectSingleNode("Identification");
            if (identification != null)
            {
                m_mCode = identification.GetAttribute("MCode");
                m_deviceType = (ushort)Number(identification, "DeviceType");
                m_identificationStructures[0] = new ushort[] { (ushort)Number(identification, "SoftwareId"), (ushort)Number(identification, "SoftwareRevision") };
            }
            foreach (XmlElement structure in device.SelectNodes("IdentificationStructure"))
                m_identificationStructures[(int)Number(structure, "Number")] = new ushort[] { (ushort)Number(structure, "SoftwareId"), (ushort)Number(structure, "SoftwareRevision") };
            foreach (XmlElement element in device.SelectNodes("Tables/Table"))
            {
                Table table = ReadTable(element);
                m_tables[Key(table.Module, table.Number)] = table;
            }
            foreach (XmlElement element in device.SelectNodes("Variables/Variable"))
                m_variables.Add(ReadVariable(element));
            XmlElement processData = (XmlElement)device.SelectSingleNode("ProcessData");
            if (processData != null)
            {
                m_processDataIn = new uint[Math.Max(2, (int)Number(processData, "Inputs"))];
                m_processDataOut = new uint[Math.Max(1, (int)Number(processData, "Outputs"))];
                m_processDataIn[0] = (uint)Number(processData, "StatusWord");
                m_processDataIn[1] = (uint)Number(processData, "SpeedReference");
            }
            XmlElement faults = (XmlElement)device.SelectSingleNode("Faults");
            if (faults != null)
            {
                m_faultModule = (int)Number(faults, "Module");
                m_faultTable = (int)Number(faults, "Table");
                m_faultRecordTable = (int)Number(faults, "RecordTable");
                foreach (XmlElement element in faults.SelectNodes("Fault"))
                {
                    Fault fault = new Fault();
                    fault.Code = (int)Number(element, "Code");
                    fault.ID = (int)Number(element, "Id");
                    fault.Active = Number(element, "Active") != 0;
                    fault.Time = element.GetAttribute("Time");
                    if (element.HasAttribute("Category"))
                        fault.Category = (uint)Number(element, "Category");
                    m_faults.Add(fault);
                }
            }
            foreach (XmlElement element in device.SelectNodes("Files/File"))
                m_files[element.GetAttribute("Path")] = ReadFile(element);
            m_micro = new MicroMemory(this, device);
        }

        private static Table ReadTable(XmlElement element)
        {
            Table table = new Table();
            table.Module = (int)Number(element, "Module");
            table.Number = (int)Number(element, "Table");
            foreach (XmlElement columnElement in element.SelectNodes("Column"))
            {
                Column column = new Column();
                column.Name = columnElement.GetAttribute("Name");
                column.Type = (int)Number(columnElement, "Type");
                column.Size = columnElement.HasAttribute("Size") ? (int)Number(columnElement, "Size") : SizeOf(column.Type, 0);
                table.Columns.Add(column);
            }
            foreach (XmlElement rowElement in element.SelectNodes("Row"))
            {
                string[] cells = new string[table.Columns.Count];
                for (int i = 0; i < cells.Length; i++)
                {
                    Column column = table.Columns[i];
                    cells[i] = rowElement.HasAttribute(column.Name) ? rowElement.GetAttribute(column.Name) : (column.Type == m_stringType ? string.Empty : "0");
                }
                table.Rows.Add(cells);
            }
            return table;
        }

        private static Variable ReadVariable(XmlElement element)
        {
            Variable variable = new Variable();
            variable.Module = (int)Number(element, "Module");
            variable.Table = (int)Number(element, "Table");
            variable.Row = (int)Number(element, "Row");
            variable.ID = (int)Number(element, "Id");
            variable.Name = element.GetAttribute("Name");
            variable.Type = (int)Number(element, "Type");
            variable.Size = SizeOf(variable.Type, element.HasAttribute("Size") ? (int)Number(element, "Size") : m_defaultStringSize);
            variable.Address = (uint)Number(element, "Address");
            variable.Value = element.GetAttribute("Value");
            variable.Locked = Number(element, "Locked") != 0;
            variable.Bind = element.GetAttribute("Bind");
            return variable;
        }

        /// <summary>
        /// A file of the drive's file system. A file with Table children is a VDB file of those
        /// tables (each row's attributes are its cells).
        /// </summary>
        private static byte[] ReadFile(XmlElement element)
        {
            DataSet content = new DataSet();
            foreach (XmlElement tableElement in element.SelectNodes("Table"))
            {
                DataTable table = new DataTable(tableElement.GetAttribute("Name"));
                foreach (XmlElement rowElement in tableElement.SelectNodes("Row"))
                {
                    foreach (XmlAttribute attribute in rowElement.Attributes)
                    {
                        if (!table.Columns.Contains(attribute.Name))
                            table.Columns.Add(attribute.Name);
                    }
                }
                foreach (XmlElement rowElement in tableElement.SelectNodes("Row"))
                {
                    DataRow row = table.NewRow();
                    foreach (XmlAttribute attribute in rowElement.Attributes)
                        row[attribute.Name] = attribute.Value;
                    table.Rows.Add(row);
                }
                content.Tables.Add(table);
            }
            return new FileHandler.VDBFile(content).GetAsBinary();
        }

        /// <summary>
        /// A number attribute, decimal or hexadecimal with 0x; 0 when absent.
        /// </summary>
        internal static long Number(XmlElement element, string name)
        {
            string text = element.GetAttribute(name).Trim();
            if (text.Length == 0)
                return 0;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static int SizeOf(int type, int stringSize)
        {
            return type == m_stringType ? stringSize : m_converter.GetIECSize(type);
        }

        private static long Key(int module, int table)
        {
            return ((long)module << 32) | (uint)table;
        }
        #endregion

        #region Identity
        internal string MCode
        {
            get { return m_mCode; }
        }

        internal ushort DeviceType
        {
            get { return m_deviceType; }
        }

        /// <summary>
        /// The micro memory image (see MicroMemory.cs).
        /// </summary>
        internal MicroMemory Micro
        {
            get { return m_micro; }
        }

        /// <summary>
        /// Software ID and revision of identification structure number (0: the identification
        /// record itself); false when the device file has none.
        /// </summary>
        internal bool GetIdentificationStructure(int number, out ushort softwareId, out ushort softwareRevision)
        {
            ushort[] values;
            bool found = m_identificationStructures.TryGetValue(number, out values);
            softwareId = found ? values[0] : (ushort)0;
            softwareRevision = found ? values[1] : (ushort)0;
            return found;
        }
        #endregion

        #region Tables
        /// <summary>
        /// The table module/table: the fault table as last built, a table of the device file, or
        /// the status or variable table made of the variables declared in it; null when none.
        /// </summary>
        internal Table GetTable(int module, int table)
        {
            if (m_faultSnapshot != null && module == m_faultModule && table == m_faultTable)
                return m_faultSnapshot;
            Table found;
            if (m_tables.TryGetValue(Key(module, table), out found))
                return found;
            if (table != m_statusTable && table != m_varTable)
                return null;
            Table varTable = null;
            foreach (Variable variable in m_variables)
            {
                if (variable.Module != module || variable.Table != table)
                    continue;
                if (varTable == null)
                {
                    varTable = new Table();
                    varTable.Module = module;
                    varTable.Number = table;
                    varTable.Columns.Add(new Column { Name = "Type", Type = 6, Size = 2 });
                    varTable.Columns.Add(new Column { Name = "Address", Type = 7, Size = 4 });
                    varTable.Columns.Add(new Column { Name = "VarName", Type = m_stringType, Size = m_defaultStringSize });
                }
                while (varTable.Rows.Count < variable.Row)
                    varTable.Rows.Add(new string[] { "0", "0", string.Empty });
                varTable.Rows[variable.Row - 1] = new string[] { variable.Type.ToString(), variable.Address.ToString(), variable.Name };
            }
            return varTable;
        }

        /// <summary>
        /// Column descriptors from firstColumn (1-based), at most maxColumns, big-endian:
        /// [u16 count][u16 total] then per column its name, 0, u16 type, u16 size.
        /// </summary>
        internal byte[] GetColumnInfo(Table table, int firstColumn, int maxColumns)
        {
            List<byte> data = new List<byte>();
            int first = Math.Max(firstColumn, 1) - 1;
            int count = Math.Max(0, Math.Min(maxColumns, table.Columns.Count - first));
            AddUInt16(data, count);
            AddUInt16(data, table.Columns.Count);
            for (int i = first; i < first + count; i++)
            {
                data.AddRange(Encoding.ASCII.GetBytes(table.Columns[i].Name));
                data.Add(0);
                AddUInt16(data, table.Columns[i].Type);
                AddUInt16(data, table.Columns[i].Size);
            }
            return data.ToArray();
        }

        /// <summary>
        /// The packed bytes of row (1-based): each column's value, Size bytes, in column order.
        /// </summary>
        internal byte[] GetRow(Table table, int row)
        {
            List<byte> data = new List<byte>();
            for (int i = 0; i < table.Columns.Count; i++)
                data.AddRange(Encode(table.Rows[row - 1][i], table.Columns[i].Type, table.Columns[i].Size));
            return data.ToArray();
        }

        /// <summary>
        /// One cell as text. Row 0 is the layout: column "k" names column k, "1000+k" gives its
        /// type; "" past the last column.
        /// </summary>
        internal bool GetCell(Table table, int row, string column, out string value)
        {
            value = string.Empty;
            if (row == 0)
            {
                int number;
                if (!int.TryParse(column, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    return false;
                bool type = number > 1000;
                int index = (type ? number - 1000 : number) - 1;
                if (index >= 0 && index < table.Columns.Count)
                    value = type ? table.Columns[index].Type.ToString(CultureInfo.InvariantCulture) : table.Columns[index].Name;
                return index >= 0;
            }
            if (row > table.Rows.Count || table.IndexOf(column) < 0)
                return false;
            value = table.Cell(row, column);
            return true;
        }

        private static void AddUInt16(List<byte> data, int value)
        {
            data.Add((byte)(value >> 8));
            data.Add((byte)value);
        }
        #endregion

        #region Variables
        /// <summary>
        /// The variable behind an address: by ID (module -2, table 0), at module/table/row, or the
        /// one a parameter row links through its Var_MODULE, Var_TABLE and Var columns.
        /// </summary>
        internal Variable ResolveVariable(int module, int table, int row)
        {
            for (int hop = 0; hop < 8; hop++)
            {
                foreach (Variable variable in m_variables)
                {
                    if (module == m_idModule && table == 0 ? variable.ID == row && row != 0
                        : variable.Module == module && variable.Table == table && variable.Row == row)
                        return variable;
                }
                Table parameters;
                if (module == m_idModule || !m_tables.TryGetValue(Key(module, table), out parameters))
                    return null;
                string linkModule = parameters.Cell(row, "Var_MODULE");
                string linkTable = parameters.Cell(row, "Var_TABLE");
                string linkRow = parameters.Cell(row, "Var");
                if (linkModule == null || linkTable == null || linkRow == null || linkTable == "0")
                    return null;
                if (linkModule != "0")
                    module = int.Parse(linkModule, CultureInfo.InvariantCulture);
                table = int.Parse(linkTable, CultureInfo.InvariantCulture);
                row = int.Parse(linkRow, CultureInfo.InvariantCulture);
            }
            return null;
        }

        internal Variable FindVariable(string name)
        {
            foreach (Variable variable in m_variables)
            {
                if (variable.Name.Length > 0 && variable.Name == name)
                    return variable;
            }
            return null;
        }

        /// <summary>
        /// The raw (little-endian) value of a variable; a bound variable shows the first active
        /// fault's code or ID (0 without one).
        /// </summary>
        internal byte[] ReadValue(Variable variable)
        {
            string value = variable.Value;
            Fault active = m_faults.Find(delegate(Fault f) { return f.Active; });
            if (variable.Bind == "ActiveFaultCode")
                value = active == null ? "0" : active.Code.ToString();
            else if (variable.Bind == "ActiveFaultId")
                value = active == null ? "0" : active.ID.ToString();
            return Encode(value, variable.Type, variable.Size);
        }

        /// <summary>
        /// The raw value of address module/table/row: a variable's value, or the Value cell of a
        /// constant row (a row of a table with Type and Value columns).
        /// </summary>
        internal byte[] ReadParameter(int module, int table, int row)
        {
            Variable variable = ResolveVariable(module, table, row);
            if (variable != null)
                return ReadValue(variable);
            Table constants = GetTable(module, table);
            if (constants == null || constants.Cell(row, "Value") == null || constants.Cell(row, "Type") == null)
                return null;
            int type = int.Parse(constants.Cell(row, "Type"), CultureInfo.InvariantCulture);
            return Encode(constants.Cell(row, "Value"), type, SizeOf(type, m_defaultStringSize));
        }

        /// <summary>
        /// Writes raw bytes to the variable behind an address; the drive's status code: 0 OK, 2 no
        /// such variable (or bytes of another size), 13 locked, 75 outside the limits of the
        /// parameter row that links the variable.
        /// </summary>
        internal byte WriteParameter(int module, int table, int row, byte[] raw)
        {
            Variable variable = ResolveVariable(module, table, row);
            if (variable == null || raw == null || (variable.Type != m_stringType && raw.Length != variable.Size))
                return StatusUnknownAddress;
            if (variable.Locked)
                return StatusLocked;
            string text = string.Empty;
            if (!m_converter.ConvertToType(raw, variable.Type, ref text))
                return StatusUnknownAddress;
            double value;
            string min;
            string max;
            FindLimits(variable, out min, out max);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                double limit;
                if (min != null && double.TryParse(min, NumberStyles.Float, CultureInfo.CurrentCulture, out limit) && value < limit)
                    return StatusOutOfLimits;
                if (max != null && double.TryParse(max, NumberStyles.Float, CultureInfo.CurrentCulture, out limit) && value > limit)
                    return StatusOutOfLimits;
            }
            variable.Value = text;
            return StatusOK;
        }

        /// <summary>
        /// The Min and Max of the first parameter row (a row of a table with Min or Max columns)
        /// that links the variable: each a linked variable or constant row (X_MODULE, X_TABLE, X;
        /// table 0 means none) or a literal X.
        /// </summary>
        private void FindLimits(Variable variable, out string min, out string max)
        {
            min = null;
            max = null;
            foreach (Table table in m_tables.Values)
            {
                if (table.IndexOf("Var") < 0 || (table.IndexOf("Min") < 0 && table.IndexOf("Max") < 0))
                    continue;
                for (int row = 1; row <= table.Rows.Count; row++)
                {
                    if (ResolveVariable(table.Module, table.Number, row) != variable)
                        continue;
                    min = LinkedValue(table, row, "Min");
                    max = LinkedValue(table, row, "Max");
                    return;
                }
            }
        }

        private string LinkedValue(Table table, int row, string column)
        {
            string value = table.Cell(row, column);
            if (value == null)
                return null;
            string linkModule = table.Cell(row, column + "_MODULE");
            string linkTable = table.Cell(row, column + "_TABLE");
            if (linkModule == null || linkTable == null)
                return value;
            if (linkTable == "0")
                return null;
            int module = linkModule == "0" ? table.Module : int.Parse(linkModule, CultureInfo.InvariantCulture);
            int linkedTable = int.Parse(linkTable, CultureInfo.InvariantCulture);
            int linkedRow = int.Parse(value, CultureInfo.InvariantCulture);
            Variable target = ResolveVariable(module, linkedTable, linkedRow);
            if (target != null)
            {
                string text = string.Empty;
                return m_converter.ConvertToType(ReadValue(target), target.Type, ref text) ? text : null;
            }
            Table constants = GetTable(module, linkedTable);
            return constants == null ? null : constants.Cell(linkedRow, "Value");
        }

        /// <summary>
        /// Text as raw little-endian bytes of type; a string is padded with zeros (or cut) to size.
        /// </summary>
        internal static byte[] Encode(string text, int type, int size)
        {
            if (type == m_stringType)
            {
                byte[] result = new byte[size];
                byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text ?? string.Empty);
                Array.Copy(bytes, result, Math.Min(bytes.Length, size));
                return result;
            }
            byte[] raw = null;
            if (!m_converter.ConvertToType(string.IsNullOrEmpty(text) ? "0" : text, type, ref raw))
                throw new FormatException("Device file: \"" + text + "\" is not a value of IEC type " + type + ".");
            return raw;
        }
        #endregion

        #region Tool interface, process data and faults
        internal byte OpenTool()
        {
            do
            {
                m_lastToolHandle++;
            }
            while (m_lastToolHandle == 0 || m_toolHandles.Contains(m_lastToolHandle));
            m_toolHandles.Add(m_lastToolHandle);
            return m_lastToolHandle;
        }

        internal bool CloseTool(byte handle)
        {
            return m_toolHandles.Remove(handle);
        }

        internal bool IsToolOpen(byte handle)
        {
            return m_toolHandles.Contains(handle);
        }

        /// <summary>
        /// Drops the tool sessions of a link that closes.
        /// </summary>
        internal void CloseLink()
        {
            m_toolHandles.Clear();
        }

        /// <summary>
        /// Process data inputs from index (1-based), 4 bytes each, big-endian: 1 the status word,
        /// 2 the speed reference; null outside the inputs.
        /// </summary>
        internal byte[] ReadProcessData(int index, int count)
        {
            if (index < 1 || count < 1 || index - 1 + count > m_processDataIn.Length)
                return null;
            byte[] data = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                uint value = index + i == 1 ? StatusWord() : m_processDataIn[index - 1 + i];
                for (int b = 0; b < 4; b++)
                    data[i * 4 + b] = (byte)(value >> (24 - 8 * b));
            }
            return data;
        }

        /// <summary>
        /// Stores process data outputs from index (1-based); output 1 is the control word, whose
        /// fault reset bit makes every active fault history. False outside the outputs.
        /// </summary>
        internal bool WriteProcessData(int index, int count, byte[] data)
        {
            if (data == null || index < 1 || count < 1 || index - 1 + count > m_processDataOut.Length || data.Length < count * 4)
                return false;
            for (int i = 0; i < count; i++)
            {
                uint value = 0;
                for (int b = 0; b < 4; b++)
                    value = (value << 8) | data[i * 4 + b];
                m_processDataOut[index - 1 + i] = value;
            }
            if (index == 1 && (m_processDataOut[0] & m_controlFaultReset) != 0)
            {
                foreach (Fault fault in m_faults)
                    fault.Active = false;
            }
            return true;
        }

        /// <summary>
        /// The status word: the device file's word, with the fault bit from the active faults;
        /// under PC control (control word bits 8 and 9) the control place is PC and the running
        /// and direction bits follow the control word.
        /// </summary>
        private uint StatusWord()
        {
            uint status = m_processDataIn[0] & ~m_statusFault;
            if (m_faults.Exists(delegate(Fault f) { return f.Active; }))
                status |= m_statusFault;
            uint control = m_processDataOut.Length > 0 ? m_processDataOut[0] : 0;
            if ((control & m_controlPC) == m_controlPC)
            {
                status = (status & ~(m_statusPlaceMask | m_statusRunning | m_statusClockwise)) | m_statusPlacePC | m_statusPCControl;
                if ((control & m_controlRun) != 0)
                    status |= m_statusRunning;
                if ((control & m_controlReverse) == 0)
                    status |= m_statusClockwise;
            }
            return status;
        }

        /// <summary>
        /// Builds the fault table for the request bits (0x01 active faults, 0x02 history) and the
        /// fault categories in mask2; false when the device has no fault memory.
        /// </summary>
        internal bool BuildFaultTable(uint mask1, uint mask2, out int module, out int table)
        {
            module = m_faultModule;
            table = m_faultTable;
            Table records;
            if (m_faultTable == 0 || !m_tables.TryGetValue(Key(m_faultModule, m_faultRecordTable), out records))
                return false;
            Table built = new Table();
            built.Module = m_faultModule;
            built.Number = m_faultTable;
            built.Columns.Add(new Column { Name = "Var_MODULE", Type = 3, Size = 2 });
            built.Columns.Add(new Column { Name = "Var_TABLE", Type = 3, Size = 2 });
            built.Columns.Add(new Column { Name = "Var", Type = 3, Size = 2 });
            built.Columns.Add(new Column { Name = "Code", Type = 6, Size = 2 });
            built.Columns.Add(new Column { Name = "FaultID", Type = 6, Size = 2 });
            built.Columns.Add(new Column { Name = "Time", Type = m_stringType, Size = 20 });
            built.Columns.Add(new Column { Name = "Active", Type = 1, Size = 1 });
            foreach (Fault fault in m_faults)
            {
                bool wanted = fault.Active ? (mask1 & m_requestActive) != 0 : (mask1 & m_requestHistory) != 0;
                if (!wanted || (fault.Category & mask2) == 0)
                    continue;
                int record = 0;
                for (int row = 1; row <= records.Rows.Count && record == 0; row++)
                {
                    if (records.Cell(row, "Code") == fault.Code.ToString(CultureInfo.InvariantCulture))
                        record = row;
                }
                built.Rows.Add(new string[] { "0", m_faultRecordTable.ToString(CultureInfo.InvariantCulture), record.ToString(CultureInfo.InvariantCulture),
                    fault.Code.ToString(CultureInfo.InvariantCulture), fault.ID.ToString(CultureInfo.InvariantCulture), fault.Time, fault.Active ? "1" : "0" });
            }
            m_faultSnapshot = built;
            return true;
        }

        /// <summary>
        /// Removes the history (the faults no longer active) from the fault memory.
        /// </summary>
        internal void ClearFaultHistory()
        {
            m_faults.RemoveAll(delegate(Fault f) { return !f.Active; });
        }
        #endregion

        #region Files
        internal byte[] GetFile(string path)
        {
            byte[] content;
            return path != null && m_files.TryGetValue(path, out content) ? (byte[])content.Clone() : null;
        }
        #endregion
    }
}
