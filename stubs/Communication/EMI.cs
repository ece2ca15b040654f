// Replacement for the maker's EMI library (not to be had): the external message interface
// that reads and writes drive tables, variables, process data, faults and files over the HMI
// link. Written from how 002_DCTDomain and 001_DataLogger call it. In this step the requests
// are shells: every request fails (returns false) until the stand-in drive is attached.
using System;
using System.Collections.Generic;
using CommUtils;
using HMI;

namespace EMI
{
    /// <summary>
    /// Memory image access (micro drives) and error reporting.
    /// </summary>
    public class ExternalMessageInterface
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
        /// The HMI link the messages go over.
        /// </summary>
        internal HMIMain HMILink
        {
            get { return m_hmi; }
        }

        /// <summary>
        /// Reads up to length bytes of micro memory at address. memoryType: 2 flash, 3 RAM,
        /// 8 EEPROM. The reply holds each 16-bit word byte-swapped.
        /// </summary>
        public bool ReadMemoryImage(byte requestType, uint address, byte length, byte memoryType, ref byte[] data)
        {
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
    public class ExternalMessageInterface2 : ExternalMessageInterface
    {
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
            return false;
        }

        /// <summary>
        /// One cell as text. Row 0 is the layout row: column "k" names column k and column
        /// "1000+k" gives its IEC type.
        /// </summary>
        public bool GetCellAsString(int userID, int module, int table, int row, string column, ref string value)
        {
            return false;
        }

        /// <summary>
        /// One block of column descriptors from column firstColumn (1-based), big-endian:
        /// [u16 count in block][u16 total columns] then per column name bytes, 0, u16 IEC type,
        /// u16 size.
        /// </summary>
        public bool GetColumnInfo(int userID, int module, int table, int firstColumn, int maxColumns, ref byte[] data)
        {
            return false;
        }

        /// <summary>
        /// The packed bytes of one data row.
        /// </summary>
        public bool GetRow(int userID, int module, int table, int row, ref byte[] data)
        {
            return false;
        }
        #endregion

        #region Parameters and variables
        /// <summary>
        /// size raw bytes at module/table/row.
        /// </summary>
        public bool GetParameterValue(int userID, int module, int table, int row, int size, ref byte[] value)
        {
            return false;
        }

        /// <summary>
        /// Writes raw bytes; status gets the drive's code (0 OK, 13 locked, 75 out of limits).
        /// Module -2 with table 0 addresses the parameter whose ID is row.
        /// </summary>
        public bool SetParameterValue(int userID, int module, int table, int row, int size, byte[] value, ref byte status)
        {
            return false;
        }

        /// <summary>
        /// Batch read: one IEC type and one raw value per address, in order.
        /// </summary>
        public bool GetVariables(List<clsMtr> mtrs, out List<IECDataTypes> types, out List<byte[]> values)
        {
            types = new List<IECDataTypes>();
            values = new List<byte[]>();
            return false;
        }

        /// <summary>
        /// Resolves variable names to addresses.
        /// </summary>
        public bool GetVariableMtrs(List<string> names, out List<clsMtr> mtrs)
        {
            mtrs = new List<clsMtr>();
            return false;
        }

        /// <summary>
        /// Reads a variable in drive byte order. Module 0: system variable; module 1: parameter
        /// by ID.
        /// </summary>
        public bool ReadVariable(byte module, ushort id, byte subIndex, ref byte iecType, ref byte[] data)
        {
            return false;
        }

        public bool ReadSystemVariable(ushort id, ref byte iecType, ref byte[] data)
        {
            return false;
        }

        /// <summary>
        /// Writes a variable given in drive byte order.
        /// </summary>
        public bool WriteVariable(byte module, ushort id, byte[] data)
        {
            return false;
        }
        #endregion

        #region Tool interface
        public bool OpenTool(ref byte handle, ref byte status)
        {
            return false;
        }

        public bool CloseTool(byte handle, ref byte status)
        {
            return false;
        }

        /// <summary>
        /// Makes the drive build its fault table for the masks and returns where it is.
        /// </summary>
        public bool UpdateFaultHistory(byte handle, uint mask1, uint mask2, ref byte status, ref ushort module, ref ushort table)
        {
            return false;
        }

        public bool ClearFaultHistory(byte handle, ref byte status)
        {
            return false;
        }

        /// <summary>
        /// Writes count 32-bit process data values from index.
        /// </summary>
        public bool WritePD(byte handle, byte index, byte count, byte[] data, ref byte status)
        {
            return false;
        }

        public bool ReadPD(byte handle, byte index, byte count, ref byte[] data, ref byte status)
        {
            return false;
        }
        #endregion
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
        /// Downloads a file, e.g. "/flash0/application/appl1/define.vdb".
        /// </summary>
        public bool GetFile(string drivePath, out byte[] content)
        {
            content = null;
            return false;
        }
    }
}
