// Replacement for the maker's EMI library (not to be had): the external message interface
// that reads and writes drive tables, variables, process data, faults and files over the HMI
// link. Written from how 002_DCTDomain and 001_DataLogger call it. Every request is one
// HMIMain.Transfer to the link's stand-in drive (StandInDrive.cs), answered from its content in
// the byte layouts the handlers parse; the micro requests are answered by the drive's
// MicroMemory (MicroMemory.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CommUtils;
using HMI;
using StandIn;

namespace EMI
{
    /// <summary>
    /// Memory image access (micro drives) and error reporting.
    /// </summary>
    public partial class ExternalMessageInterface
    {
        #region Types
        public enum EMIErrorType
        {
            ERROR,
            WARNING,
            INFO
        }

        public delegate void EMIErrorEventHandler(object sender, string message, EMIErrorType type);
        #endregion

        #region Fields
        private HMIMain m_hmi;
        #endregion

        public event EMIErrorEventHandler ErrorReceivedEvent;

        public ExternalMessageInterface(HMIMain hmi)
        {
            m_hmi = hmi;
        }

        /// <summary>
        /// Reads up to length bytes of micro memory at address. memoryType: 2 flash, 3 RAM,
        /// 8 EEPROM. The reply holds each 16-bit word byte-swapped.
        /// </summary>
        public bool ReadMemoryImage(byte requestType, uint address, byte length, byte memoryType, ref byte[] data)
        {
            byte[] read = null;
            bool answered = Request("ReadMemoryImage", new object[] { requestType, address, length, memoryType }, delegate(StandInDrive drive)
            {
                return drive.Micro.ReadMemoryImage(requestType, address, length, memoryType, ref read) ? read ?? new byte[0] : null;
            });
            if (answered)
                data = read;
            return answered;
        }

        /// <summary>
        /// Sends one request (its name and arguments as the frame) and takes the drive's answer;
        /// answer returns the answer bytes, or null when the drive refuses. A refusal is reported
        /// as a warning.
        /// </summary>
        internal bool Request(string name, object[] arguments, Func<StandInDrive, byte[]> answer)
        {
            StringBuilder frame = new StringBuilder(name);
            foreach (object argument in arguments)
                frame.Append(' ').Append(Convert.ToString(argument, CultureInfo.InvariantCulture));
            if (m_hmi == null)
                return false;
            if (m_hmi.Transfer(Encoding.ASCII.GetBytes(frame.ToString()), answer))
                return true;
            ReportError(frame + " failed.", EMIErrorType.WARNING);
            return false;
        }

        /// <summary>
        /// Raises ErrorReceivedEvent.
        /// </summary>
        internal void ReportError(string message, EMIErrorType type)
        {
            EMIErrorEventHandler handler = ErrorReceivedEvent;
            if (handler != null)
                handler(this, message, type);
        }
    }

    /// <summary>
    /// Table, variable, tool-interface and process-data messages (Mondeo drives, and variables
    /// by ID for micro drives).
    /// </summary>
    public partial class ExternalMessageInterface2 : ExternalMessageInterface
    {
        /// <summary>
        /// Status of a tool-interface request with a handle the drive did not open.
        /// </summary>
        private const byte m_statusNoToolSession = 1;

        public ExternalMessageInterface2(HMIMain hmi)
            : base(hmi)
        {
        }

        #region Tables
        /// <summary>
        /// Number of data rows (1..n) of table module/table.
        /// </summary>
        public bool GetRowCount(int userID, int module, int table, ref int rowCount)
        {
            int count = 0;
            bool answered = Request("GetRowCount", new object[] { userID, module, table }, delegate(StandInDrive drive)
            {
                StandInDrive.Table found = drive.GetTable(module, table);
                if (found == null)
                    return null;
                count = found.Rows.Count;
                return BitConverter.GetBytes(count);
            });
            if (answered)
                rowCount = count;
            return answered;
        }

        /// <summary>
        /// One cell as text. Row 0 is the layout row: column "k" names column k and column
        /// "1000+k" gives its IEC type ("" past the last column).
        /// </summary>
        public bool GetCellAsString(int userID, int module, int table, int row, string column, ref string value)
        {
            string cell = null;
            bool answered = Request("GetCellAsString", new object[] { userID, module, table, row, column }, delegate(StandInDrive drive)
            {
                StandInDrive.Table found = drive.GetTable(module, table);
                return found != null && found.Columns.Count > 0 && drive.GetCell(found, row, column, out cell) ? Encoding.UTF8.GetBytes(cell) : null;
            });
            if (answered)
                value = cell;
            return answered;
        }

        /// <summary>
        /// One block of column descriptors from column firstColumn (1-based), big-endian:
        /// [u16 count in block][u16 total columns] then per column name bytes, 0, u16 IEC type,
        /// u16 size.
        /// </summary>
        public bool GetColumnInfo(int userID, int module, int table, int firstColumn, int maxColumns, ref byte[] data)
        {
            byte[] block = null;
            bool answered = Request("GetColumnInfo", new object[] { userID, module, table, firstColumn, maxColumns }, delegate(StandInDrive drive)
            {
                StandInDrive.Table found = drive.GetTable(module, table);
                block = found == null ? null : drive.GetColumnInfo(found, firstColumn, maxColumns);
                return block;
            });
            if (answered)
                data = block;
            return answered;
        }

        /// <summary>
        /// The packed bytes of one data row.
        /// </summary>
        public bool GetRow(int userID, int module, int table, int row, ref byte[] data)
        {
            byte[] packed = null;
            bool answered = Request("GetRow", new object[] { userID, module, table, row }, delegate(StandInDrive drive)
            {
                StandInDrive.Table found = drive.GetTable(module, table);
                packed = found == null || row < 1 || row > found.Rows.Count ? null : drive.GetRow(found, row);
                return packed;
            });
            if (answered)
                data = packed;
            return answered;
        }
        #endregion

        #region Parameters and variables
        /// <summary>
        /// size raw bytes at module/table/row (a variable, a parameter row's variable or a
        /// constant row; module -2 with table 0: the parameter whose ID is row); size 0 takes the
        /// value whatever its size.
        /// </summary>
        public bool GetParameterValue(int userID, int module, int table, int row, int size, ref byte[] value)
        {
            byte[] raw = null;
            bool answered = Request("GetParameterValue", new object[] { userID, module, table, row, size }, delegate(StandInDrive drive)
            {
                raw = drive.ReadParameter(module, table, row);
                return raw == null || (size != 0 && size != raw.Length) ? null : raw;
            });
            if (answered)
                value = raw;
            return answered;
        }

        /// <summary>
        /// Writes raw bytes; status gets the drive's code (0 OK, 13 locked, 75 out of limits, 2 no
        /// such parameter), and only 0 returns true. Module -2 with table 0 addresses the
        /// parameter whose ID is row.
        /// </summary>
        public bool SetParameterValue(int userID, int module, int table, int row, int size, byte[] value, ref byte status)
        {
            byte code = StandInDrive.StatusUnknownAddress;
            bool answered = Request("SetParameterValue", new object[] { userID, module, table, row, size, Hex(value) }, delegate(StandInDrive drive)
            {
                byte[] raw = value;
                if (value != null && size >= 0 && size < value.Length)
                {
                    raw = new byte[size];
                    Array.Copy(value, raw, size);
                }
                code = drive.WriteParameter(module, table, row, raw);
                return new byte[] { code };
            });
            if (!answered)
                return false;
            status = code;
            return code == StandInDrive.StatusOK;
        }

        /// <summary>
        /// Batch read: one IEC type and one raw value per address, in order. False, with empty
        /// lists, when the drive has any of the addresses not.
        /// </summary>
        public bool GetVariables(List<clsMtr> mtrs, out List<IECDataTypes> types, out List<byte[]> values)
        {
            List<IECDataTypes> readTypes = new List<IECDataTypes>();
            List<byte[]> readValues = new List<byte[]>();
            types = new List<IECDataTypes>();
            values = new List<byte[]>();
            if (mtrs == null)
                return false;
            bool answered = Request("GetVariables", mtrs.ConvertAll(delegate(clsMtr m) { return (object)m; }).ToArray(), delegate(StandInDrive drive)
            {
                List<byte> reply = new List<byte>();
                foreach (clsMtr mtr in mtrs)
                {
                    StandInDrive.Variable variable = mtr == null ? null : drive.ResolveVariable(mtr.Module, mtr.Table, mtr.Row);
                    if (variable == null)
                        return null;
                    byte[] raw = drive.ReadValue(variable);
                    readTypes.Add((IECDataTypes)variable.Type);
                    readValues.Add(raw);
                    reply.Add((byte)variable.Type);
                    reply.AddRange(raw);
                }
                return reply.ToArray();
            });
            if (answered)
            {
                types = readTypes;
                values = readValues;
            }
            return answered;
        }

        /// <summary>
        /// Resolves variable names to addresses; false when a name is unknown to the drive.
        /// </summary>
        public bool GetVariableMtrs(List<string> names, out List<clsMtr> mtrs)
        {
            List<clsMtr> found = new List<clsMtr>();
            mtrs = new List<clsMtr>();
            if (names == null)
                return false;
            bool answered = Request("GetVariableMtrs", names.ConvertAll(delegate(string n) { return (object)n; }).ToArray(), delegate(StandInDrive drive)
            {
                List<byte> reply = new List<byte>();
                foreach (string name in names)
                {
                    StandInDrive.Variable variable = drive.FindVariable(name);
                    if (variable == null)
                        return null;
                    found.Add(new clsMtr(variable.Module, variable.Table, variable.Row));
                    reply.AddRange(BitConverter.GetBytes(variable.Row));
                }
                return reply.ToArray();
            });
            if (answered)
                mtrs = found;
            return answered;
        }

        /// <summary>
        /// Reads a variable in drive byte order. Module 0: system variable; module 1: parameter
        /// by ID. Answered by the drive's MicroMemory.
        /// </summary>
        public bool ReadVariable(byte module, ushort id, byte subIndex, ref byte iecType, ref byte[] data)
        {
            byte type = 0;
            byte[] raw = null;
            bool answered = Request("ReadVariable", new object[] { module, id, subIndex }, delegate(StandInDrive drive)
            {
                return drive.Micro.ReadVariable(module, id, subIndex, ref type, ref raw) ? raw ?? new byte[0] : null;
            });
            if (answered)
            {
                iecType = type;
                data = raw;
            }
            return answered;
        }

        /// <summary>
        /// Reads a system variable; answered by the drive's MicroMemory.
        /// </summary>
        public bool ReadSystemVariable(ushort id, ref byte iecType, ref byte[] data)
        {
            byte type = 0;
            byte[] raw = null;
            bool answered = Request("ReadSystemVariable", new object[] { id }, delegate(StandInDrive drive)
            {
                return drive.Micro.ReadSystemVariable(id, ref type, ref raw) ? raw ?? new byte[0] : null;
            });
            if (answered)
            {
                iecType = type;
                data = raw;
            }
            return answered;
        }

        /// <summary>
        /// Writes a variable given in drive byte order; answered by the drive's MicroMemory.
        /// </summary>
        public bool WriteVariable(byte module, ushort id, byte[] data)
        {
            return Request("WriteVariable", new object[] { module, id, Hex(data) }, delegate(StandInDrive drive)
            {
                return drive.Micro.WriteVariable(module, id, data) ? new byte[0] : null;
            });
        }
        #endregion

        #region Tool interface
        /// <summary>
        /// Opens a tool-interface session; handle gets its number.
        /// </summary>
        public bool OpenTool(ref byte handle, ref byte status)
        {
            byte opened = 0;
            bool answered = Request("OpenTool", new object[0], delegate(StandInDrive drive)
            {
                opened = drive.OpenTool();
                return new byte[] { StandInDrive.StatusOK, opened };
            });
            if (!answered)
                return false;
            handle = opened;
            status = StandInDrive.StatusOK;
            return true;
        }

        public bool CloseTool(byte handle, ref byte status)
        {
            return ToolRequest("CloseTool", handle, new object[0], ref status, delegate(StandInDrive drive)
            {
                drive.CloseTool(handle);
                return new byte[0];
            });
        }

        /// <summary>
        /// Makes the drive build its fault table for the masks (mask1: 0x01 active faults, 0x02
        /// history; mask2: fault categories) and returns where it is.
        /// </summary>
        public bool UpdateFaultHistory(byte handle, uint mask1, uint mask2, ref byte status, ref ushort module, ref ushort table)
        {
            int builtModule = 0;
            int builtTable = 0;
            bool built = ToolRequest("UpdateFaultHistory", handle, new object[] { mask1, mask2 }, ref status, delegate(StandInDrive drive)
            {
                return drive.BuildFaultTable(mask1, mask2, out builtModule, out builtTable) ? new byte[] { (byte)(builtModule >> 8), (byte)builtModule, (byte)(builtTable >> 8), (byte)builtTable } : null;
            });
            if (built)
            {
                module = (ushort)builtModule;
                table = (ushort)builtTable;
            }
            return built;
        }

        public bool ClearFaultHistory(byte handle, ref byte status)
        {
            return ToolRequest("ClearFaultHistory", handle, new object[0], ref status, delegate(StandInDrive drive)
            {
                drive.ClearFaultHistory();
                return new byte[0];
            });
        }

        /// <summary>
        /// Writes count 32-bit process data values (big-endian) from index.
        /// </summary>
        public bool WritePD(byte handle, byte index, byte count, byte[] data, ref byte status)
        {
            return ToolRequest("WritePD", handle, new object[] { index, count, Hex(data) }, ref status, delegate(StandInDrive drive)
            {
                return drive.WriteProcessData(index, count, data) ? new byte[0] : null;
            });
        }

        /// <summary>
        /// Reads count 32-bit process data values (big-endian) from index.
        /// </summary>
        public bool ReadPD(byte handle, byte index, byte count, ref byte[] data, ref byte status)
        {
            byte[] read = null;
            bool answered = ToolRequest("ReadPD", handle, new object[] { index, count }, ref status, delegate(StandInDrive drive)
            {
                read = drive.ReadProcessData(index, count);
                return read;
            });
            if (answered)
                data = read;
            return answered;
        }

        /// <summary>
        /// A request of an open tool session: status 1, and false, for a handle the drive did not
        /// open; else status 0 and what answer returns (null: refused).
        /// </summary>
        private bool ToolRequest(string name, byte handle, object[] arguments, ref byte status, Func<StandInDrive, byte[]> answer)
        {
            byte code = m_statusNoToolSession;
            object[] frame = new object[arguments.Length + 1];
            frame[0] = handle;
            arguments.CopyTo(frame, 1);
            bool answered = Request(name, frame, delegate(StandInDrive drive)
            {
                if (!drive.IsToolOpen(handle))
                    return null;
                code = StandInDrive.StatusOK;
                return answer(drive);
            });
            status = code;
            return answered;
        }
        #endregion

        private static string Hex(byte[] data)
        {
            return data == null ? string.Empty : BitConverter.ToString(data).Replace("-", string.Empty);
        }
    }

    /// <summary>
    /// File transfer from the drive's file system.
    /// </summary>
    public class FileActions
    {
        private ExternalMessageInterface2 m_emi;

        public FileActions(ExternalMessageInterface2 emi)
        {
            m_emi = emi;
        }

        /// <summary>
        /// Downloads a file, e.g. "/flash0/application/appl1/define.vdb"; false when the drive has
        /// no file at that path.
        /// </summary>
        public bool GetFile(string drivePath, out byte[] content)
        {
            byte[] file = null;
            bool answered = m_emi != null && m_emi.Request("GetFile", new object[] { drivePath }, delegate(StandInDrive drive)
            {
                file = drive.GetFile(drivePath);
                return file;
            });
            content = answered ? file : null;
            return answered;
        }
    }
}
