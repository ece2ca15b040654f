using System;
using System.Collections.Generic;
using FileHandler;
using System.Data;
using RendaNia.VCX_VCG;
using CommUtils;

namespace DCTDomain
{
    /// <summary>
    /// Reads table directories and tables from device memory and caches one SessionFile per table
    /// ID. When a package is attached and enabled, each table is also mirrored into it, keyed by
    /// the table list address.
    /// </summary>
    public class MicroCommunicationHandler : IDataTables
    {
        /// <summary>
        /// Every table starts with a fixed 6-byte header, read first to learn the full header size.
        /// </summary>
        private const byte m_VBNHeaderSize = 6;
        /// <summary>
        /// Number of bytes asked for per device read, so a large read is split into several
        /// requests of this size.
        /// </summary>
        private const byte m_tempDataLength = 14;
        private const byte m_flashMemoryType = 2;
        private const byte m_ramMemoryType = 3;
        private const byte m_eepromMemoryType = 8;
        /// <summary>
        /// A block read may fail this many times in a row before ReadMicroMemory gives up and
        /// returns false. A successful read resets the count.
        /// </summary>
        private const byte m_maxRetryCount = 2;

        private PackageWrapper m_FileCommunication = null;
        private bool m_useFileDebug = false;//<-- change this to true when using dynamic adaptation debug files
        /// <summary>
        /// Collects each loaded table once, by table name, so that all loaded tables can be
        /// inspected in one DataSet.
        /// </summary>
        private DataSet m_debugDataSet = new DataSet("TableSet");        
        private MicroFileMemoryDebug m_fileMemoryAccess = new MicroFileMemoryDebug("C:\\Projects\\V\\DCT\\trunk\\documents\\customer\\DCT_Micro_Adaptation\\debug data\\app.bin");
        private EMI.ExternalMessageInterface m_extMsgIntf;

        public bool UseFileCommunication = true;
        private Dictionary<uint, SessionFile> m_VBNFileList = new Dictionary<uint, SessionFile>();

        private MicroFlashHeader m_header;
        private TableList m_tableList;
        private uint? m_flashHeaderBaseAddress = null;
        private uint? m_tableListBaseAddress = null;
        private ushort m_tableCount;

        public FileHandler.MicroModuleType Module { get; private set; }

        public PackageWrapper FileCommunication
        {
            get
            {
                // When UseFileCommunication is false the package is hidden, so tables are neither
                // looked up in it nor written to it, but the stored reference is kept.
                if (UseFileCommunication == true)
                {
                    return m_FileCommunication;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                m_FileCommunication = value;
                // Tables cached before a package was attached are copied into the new package
                // right away.
                IntegrateFilesToVCG();
            }
        }

        public Dictionary<uint, SessionFile> FileList
        {
            get { return m_VBNFileList; }
        }

        /// <summary>
        /// Constructor for micro MicroProductionDataHandling
        /// </summary>
        /// <param name="EMI">ExternalMessageInterface of device</param>
        /// <param name="flashHeaderBaseAddress">Base address in the device to where to look for the flash header</param>
        /// <param name="module">Enumeration of the microelectronics module attached</param>
        public MicroCommunicationHandler(EMI.ExternalMessageInterface EMI, uint flashHeaderBaseAddress, FileHandler.MicroModuleType module)
        {
            Module = module;
            m_flashHeaderBaseAddress = flashHeaderBaseAddress;
            m_extMsgIntf = EMI;

        }

        /// <summary>
        /// Contructor to use when the base address of the table list is known already, meaning, the flash header has already been read
        /// </summary>
        /// <param name="EMI"></param>
        /// <param name="tableListBaseAddress"></param>
        /// <param name="module"></param>
        public MicroCommunicationHandler(EMI.ExternalMessageInterface EMI, uint tableListBaseAddress, ushort tableCount, FileHandler.MicroModuleType module)
        {
            // The flash header is never read in this mode. m_flashHeaderBaseAddress stays null, so
            // the table list must come from the given address and count.
            Module = module;
            m_tableListBaseAddress = tableListBaseAddress;
            m_tableCount = tableCount;
            m_extMsgIntf = EMI;
        }

        #region Public Methods

        /// <summary>
        /// Gets table with the specified ID.
        /// </summary>
        /// <param name="tableID">Table ID</param>
        /// <param name="UseStoredTables">If false, any cached tables will be ignored</param>
        /// <returns></returns>
        public DataTable GetDataTable(int moduleID, int tableID, bool UseStoredTables, Guid sessionID)
        {
            // UseStoredTables is inverted into loadFromDrive. moduleID is not used, and tableID is
            // truncated to a byte, so an ID of 256 reaches table 0.
            return GetVBNFile((byte)tableID, !UseStoredTables, sessionID).AsDataTable;
        }

        public DataTable GetDataTable(int moduleID, int tableID, bool useStoredTables, Guid sessionID, bool loadIndexingTable)
        {
            //This is added to keep compatible old code
            return GetDataTable(moduleID, tableID, useStoredTables, sessionID);
        }

        /// <summary>
        /// Gets a row from a table by its ID values
        /// </summary>
        /// <param name="tableID">Table ID</param>
        /// <param name="rowID">One-based row number in the table</param>
        /// <returns></returns>
        public DataRow GetDataTableRow(int moduleID, int tableID, int rowID, bool UseStoredTables, Guid sessionID)
        {
            DataTable table = GetVBNFile((byte)tableID, !UseStoredTables, sessionID).AsDataTable;
            // rowID is one-based. Zero, negative or too large values throw, so row 1 maps to index
            // 0.
            if (table.Rows.Count >= (rowID) && rowID != 0)
            {
                return table.Rows[rowID - 1];
            }
            else
            {
                throw new Exception("Table " + tableID.ToString() + ", row " + rowID.ToString() + " could not be found!");
            }
        }

        /// <summary>
        /// Tries to get file with the specified ID, first from the stack of files in memory and later on from the USB file wrapper
        /// </summary>
        /// <param name="ID">ID of the file to get.</param>
        /// <returns>VBNFile with the specified ID</returns>
        private FileHandler.VBNFile GetFile(byte ID)
        {
            // The in-memory cache takes priority over the package. A package hit is returned but
            // is not added to the cache.
            if (m_VBNFileList.ContainsKey(ID))
            {
                return (FileHandler.VBNFile)m_VBNFileList[ID].File;
            }
            else if (FileCommunication != null && FileCommunication.VCGFile != null)
            {
                // Package entries are grouped by the table list base address, so the same table ID
                // in a different memory layout does not collide.
                VFile packageFile = FileCommunication.VCGFile.GetFile(ActualTableListBaseAddress.ToString(), ID.ToString());
                if (packageFile != null && packageFile is FileHandler.VBNFile)
                {
                    return (FileHandler.VBNFile)packageFile;
                }
            }

            return null;
        }

        private SessionFile GetSessionFile(byte ID)
        {
            if (m_VBNFileList.ContainsKey(ID))
            {
                return m_VBNFileList[ID];
            }

            return null;
        }

        /// <summary>
        /// Sets file with given ID to USB file wrapper and to the file stack in memory.
        /// </summary>
        /// <param name="ID">ID of the file to get.</param>
        /// <param name="file">VBNFile to set.</param>
        private void SetFile(uint ID, SessionFile file)
        {
            // Replacing an entry keeps only the newest session's copy of each table ID.
            if (m_VBNFileList.ContainsKey(ID))
            {
                m_VBNFileList.Remove(ID);
            }
            m_VBNFileList.Add(ID, file);
            if (FileCommunication != null && FileCommunication.VCGFile != null)
            {
                FileCommunication.VCGFile.AddFile(ActualTableListBaseAddress.ToString(), ID.ToString(), file.File);
                FileCommunication.PackageChanged = true;
            }
        }

        private void IntegrateFilesToVCG()
        {
            if (FileCommunication != null && FileCommunication.VCGFile != null)
            {
                ushort ID;
                foreach (uint key in m_VBNFileList.Keys)
                {
                    // Cache keys are table IDs stored as uint, so the cast to ushort loses nothing
                    // for IDs that came from a byte.
                    ID = (ushort)key;
                    if (FileCommunication.VCGFile.GetFile(ActualTableListBaseAddress.ToString(), ID.ToString()) == null)
                    {
                        FileCommunication.VCGFile.AddFile(ActualTableListBaseAddress.ToString(), ID.ToString(), m_VBNFileList[ID].File);
                        FileCommunication.PackageChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a VBNFile with specified ID. 
        /// </summary>
        /// <param name="ID">File ID</param>
        /// <param name="loadFromDrive">If true, the file is reloaded from the micro unless it was already loaded during the given session</param>
        /// <param name="sessionID">ID of the current session</param>
        /// <returns>VBNFile read from the micro</returns>
        public FileHandler.VBNFile GetVBNFile(byte ID, bool loadFromDrive, Guid sessionID)
        {
            //get table entry
            TableListEntry tableEntry = null;
            // If the directory has duplicate IDs, the last matching entry wins.
            foreach (TableListEntry entry in TableList.TableListEntries)
            {
                if (entry.ID == ID) { tableEntry = entry; }
            }

            if (tableEntry == null)
            {
                throw new Exception("Table with ID " + ID + " can not be found from memory!");
            }

            // Without reload, any cached or packaged copy is used. With reload, only a copy loaded
            // during this same session is reused, so each session reads from the device once per
            // table.
            if (loadFromDrive == false)
            {
                //get a reference to the file from drive or, if not found there, from memory
                if (GetFile(ID) != null)
                {
                    return GetFile(ID);
                }
            }
            else
            {
                //if file is to be reloaded, then check whether it has been loaded during
                //current session
                SessionFile file = GetSessionFile(ID);
                if (loadFromDrive == true && file != null && file.SessionID == sessionID)
                {
                    return (FileHandler.VBNFile)file.File;
                }
            }

            //if VBN was not found, load it from the memory
            VBNFile VBNFromFile = null;
            byte[] data = null;

            //----- READ VBN HEADER FROM THE MEMORY -----
            if (ReadMicroFlash(tableEntry.Address, m_VBNHeaderSize, ref data) == true)
            {
                VBNHeader VBNHeader;
                try
                {
                    //if it is ok, read VBN columns
                    VBNHeader = new VBNHeader(data, tableEntry.RowCount);

                    // The 6-byte fixed header gives TotalHeaderSize. The column descriptions
                    // follow it, so only TotalHeaderSize - 6 more bytes are read.
                    if (ReadMicroFlash(tableEntry.Address + m_VBNHeaderSize, (ushort)(VBNHeader.TotalHeaderSize - m_VBNHeaderSize), ref data) == true)
                    {
                        VBNHeader.AddColumns(data);
                    }
                    else
                    {
                        throw new Exception("Could not read " + (VBNHeader.TotalHeaderSize - m_VBNHeaderSize) + " bytes from flash address " + (tableEntry.Address + m_VBNHeaderSize));
                    }
                    //finally, read the data
                    if (ReadMicroFlash(tableEntry.Address + VBNHeader.TotalHeaderSize, (ushort)(VBNHeader.RowCount * VBNHeader.RowSize), ref data) == true)
                    {
                        VBNFromFile = new VBNFile(tableEntry.ID, VBNHeader, data);
                    }
                    else
                    {
                        throw new Exception("Could not read " + (VBNHeader.RowCount * VBNHeader.RowSize) + " bytes from flash address " + (tableEntry.Address + VBNHeader.TotalHeaderSize));
                    }
                }
                catch (Exception e)
                {
                    // Any read or parse failure is rethrown with the table ID. The table is then
                    // not cached.
                    throw new Exception("Failed to parse table ID " + tableEntry.ID + " from memory. " + e.Message);
                }
            }
            else
            {
                throw new Exception("Could not read " + m_VBNHeaderSize + " bytes from flash address " + tableEntry.Address);
            }

            System.Console.WriteLine("VBN loaded, ID " + VBNFromFile.ID
                + " unpacked " + VBNFromFile.Header.Unpacked.ToString()
                + " multiple "+ VBNFromFile.Header.MultipleTables.ToString());

            SetFile(ID, new SessionFile(VBNFromFile, sessionID));
            // Tables are keyed by name, so a reloaded table with the same name is not added again.
            if (!m_debugDataSet.Tables.Contains(VBNFromFile.AsDataTable.TableName))
            {
                m_debugDataSet.Tables.Add(VBNFromFile.AsDataTable);
            }

            return VBNFromFile;
        }
        
        /// <summary>
        /// Reads memory from the debug memory file instead of reading from MCU via USB commands.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="count"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool ReadMicroFlashFromFile(uint address, ushort count, ref byte[] data)
        {
            data = new byte[count];
            m_fileMemoryAccess.read(address, count, data);
            return true;
        }

        public bool ReadMicroFlash(uint address, ushort count, ref byte[] data)
        {
            if (m_useFileDebug == true)
            {
                return ReadMicroFlashFromFile(address, count, ref data);
            }

            return ReadMicroMemory(address, count, m_flashMemoryType, ref data);
        }

        public bool ReadMicroRam(uint address, ushort count, ref byte[] data)
        {
            return ReadMicroMemory(address, count, m_ramMemoryType, ref data);
        }

        public bool ReadMicroEeprom(uint address, ushort count, ref byte[] data)
        {
            return ReadMicroMemory(address, count, m_eepromMemoryType, ref data);
        }

        /// <summary>
        /// Reads in blocks of m_tempDataLength and swaps each block's 16-bit byte order. The first
        /// argument always passes the EEPROM type code and the memoryType argument selects the
        /// memory, as the calls are written.
        /// </summary>
        private bool ReadMicroMemory(uint address, ushort count, byte memoryType, ref byte[] data)
        {
            byte retryCount = 0;
            byte previousRetryCount= 1;
            try
            {
                Endianness swapper = new Endianness();
                byte[] tempData = null;
                int destIndex = 0;

                data = new byte[count];
                bool takeLastByteOnly = false;
                // Reads appear to be word-aligned. For an odd address the first read starts one
                // byte earlier and drops its first byte.
                if (address%2 != 0)
                {
                    takeLastByteOnly = true;
                }

                int previousDestIndex = -1;
                while (destIndex < count)
                {
                    // Ensure app doesn't get into an infinite loop.
                    if (destIndex == previousDestIndex && previousRetryCount == retryCount)
                    {
                        throw new Exception ("More data could not be loaded.");
                    }
                    
                    // Maintain info about last read to check whether an infinite loop is occurring
                    previousRetryCount = retryCount;
                    previousDestIndex = destIndex;

                    if (takeLastByteOnly == true && destIndex == 0)
                    {
                        if (m_extMsgIntf.ReadMemoryImage(m_eepromMemoryType, (uint)(address + destIndex - 1), m_tempDataLength, memoryType, ref tempData) == true)
                        {
                            tempData = swapper.Swap16Endian(tempData);
                            // When the whole request fits in the first block, only count bytes are
                            // copied. For example, with count 3 and a 14-byte block, bytes 1 to 3
                            // are used.
                            if (data.Length < tempData.Length)
                            {
                                Array.Copy(tempData, 1, data, destIndex, data.Length);
                                destIndex += data.Length;
                            }
                            else
                            {
                                Array.Copy(tempData, 1, data, destIndex, tempData.Length - 1);
                                destIndex += tempData.Length - 1;
                            }
                            retryCount = 0;

                        }
                        else
                        {
                            if (retryCount < m_maxRetryCount)
                            {
                                ++retryCount;
                                Console.WriteLine("Failed to read memory address " + address + ". Retry " + retryCount);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        if (m_extMsgIntf.ReadMemoryImage(m_eepromMemoryType, (uint)(address + destIndex), m_tempDataLength, memoryType, ref tempData) == true)
                        {
                            tempData = swapper.Swap16Endian(tempData);
                            // The last block is trimmed to the bytes still needed. destIndex then
                            // jumps past count, which ends the loop.
                            if (destIndex + tempData.Length > data.Length)
                            {
                                int tempLength = data.Length - destIndex ;
                                Array.Copy(tempData, 0, data, destIndex, tempLength);                                
                                destIndex += tempData.Length;
                                retryCount = 0;                                
                            }
                            else
                            {
                                Array.Copy(tempData, 0, data, destIndex, tempData.Length);
                                destIndex += tempData.Length;
                                retryCount = 0;
                            }
                        }
                        else
                        {
                            if (retryCount < m_maxRetryCount)
                            {
                                ++retryCount;
                                Console.WriteLine("Failed to read memory address " + address + ". Retry " + retryCount);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }

                }
                return true;
            }
            catch (Exception e)
            {
                // Device exceptions are wrapped with the start address. A retry-exhausted failure
                // instead returns false without an exception.
                throw new Exception("Failed to read memory address " + address + ". " + e.Message);
            }
        }

        #endregion Public Methods

        #region Properties

        /// <summary>
        /// Read lazily, once, as 20 bytes at the constructor's flash header address. Reading it
        /// also sets the table list address and count.
        /// </summary>
        private MicroFlashHeader FlashHeader
        {
            get
            {
                if (m_header == null)
                {
                    byte[] data = null;

                    if (ReadMicroFlash((uint)m_flashHeaderBaseAddress, 20, ref data) == true)
                    {
                        m_header = new MicroFlashHeader(data);

                        //curretly the access to the table list is through the flash header. 
                        //It is saved to a new variable so the actual access to table list can be optimized in the future.
                        m_tableListBaseAddress = m_header.TableListHeaderAddress;
                        m_tableCount = m_header.TableListHeaderSize;
                    }
                    else
                    {
                        throw new Exception("Flash header could not be loaded!");
                    }
                }
                return m_header;
            }
        }

        private TableList TableList
        {
            get
            {
                if (m_tableList == null)
                {
                    byte[] data = null;

                    if (m_tableListBaseAddress == null)
                    {
                        // The header's table list size is used as a byte count here, but as an
                        // entry count in the constructor path below.
                        if (ReadMicroFlash(FlashHeader.TableListHeaderAddress, FlashHeader.TableListHeaderSize, ref data) == true)
                        {
                            byte entrySize = 5;

                            //FOR 5 AND 6
                            if (FlashHeader.Version == 5)
                            {
                                entrySize = 6;
                            }
                            //FOR 5 AND 6

                            m_tableList = new TableList(data, entrySize,FlashHeader.TableListHeaderAddress);
                        }
                        else
                        {
                            throw new Exception("Table list could not be loaded!");
                        }
                    }
                    else if (ReadMicroFlash((uint)m_tableListBaseAddress, (ushort)(m_tableCount * 6), ref data))
                    {
                        m_tableList = new TableList(data, 6, (uint) m_tableListBaseAddress);
                    }
                    else
                    {
                        throw new Exception("Table list could not be loaded!");
                    }
                }
                return m_tableList;
            }
        }

        //for debug purposes
        /// <summary>
        /// Gets the flash header memory base address
        /// </summary>
        public uint? FlashHeaderBaseAddress
        {
            get { return m_flashHeaderBaseAddress; }
        }

        /// <summary>
        /// Gets the actual memory address of table list
        /// </summary>
        public uint ActualTableListBaseAddress
        {
            // Reading this may trigger the device reads for the flash header and the table list.
            get { return TableList.BaseAddress; }
        }

        /// <summary>
        /// Get the detected tabel list memory address. Null if microhandler is initiated with flash header memory address
        /// </summary>
        public uint? TableListBaseAddress
        {
            get { return m_tableListBaseAddress; }
        }

        #endregion Properties

    }
}
