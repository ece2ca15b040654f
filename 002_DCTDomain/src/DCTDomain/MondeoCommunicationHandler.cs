/*
 * Reads module/table data through the external message interface and turns it into DataTable
 * objects, caching column layouts and keeping the tables it reads as files. Column layouts come
 * from either a block-wise binary read or a cell-by-cell read. They are cached in MTColTable and
 * shared with every table that has the same titlePtr in an index table (module 9, table 204),
 * which is loaded on first need. A table read first looks for a file in the package wrapper chosen
 * by module number, or in the per-session file list. Otherwise it reads each row from the drive
 * and stores the result both in the session list and in the package. Rows can also be fetched
 * unstored, decoding raw row bytes with each column's IEC type and size.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EMI;
using CommUtils;
using FileHandler;
using System.Collections;
using RendaNia.VCX_VCG;

namespace DCTDomain
{
    public class MondeoCommunicationHandler : IDataTables
    {
        private EMI.ExternalMessageInterface2 m_extMsgIntf;
        /// <summary>
        /// Holds index rows with Table_MODULE, Table_TABLE and titlePtr columns. It stays null
        /// until the first GetColumnInfo call that is allowed to load it, and is then kept for the
        /// object's lifetime.
        /// </summary>
        private DataTable m_ColumnIndexTable;
        /// <summary>
        /// When true, tables that are not text tables use GetColumnInfoInBlocks instead of the
        /// cell-by-cell GetColumnInfo1; nothing in this class changes it.
        /// </summary>
        private bool m_newColInfoLoad = true;
        private IECTypeConverter m_typeConverter = new IECTypeConverter();
        private int m_userID;
        /// <summary>
        /// Session files are grouped by module, then by file name. The name is the table number as
        /// text, or T&lt;table&gt;L&lt;language&gt; for text tables.
        /// </summary>
        private Dictionary<ushort,Dictionary<string, SessionFile>> m_Files = new Dictionary<ushort,Dictionary<string,SessionFile>>();
        public PackageWrapper ApplicationFileCommunication { get; set; }
        public PackageWrapper SystemSWFileCommunication { get; set; }
        /// <summary>
        /// Column layouts keyed by (moduleID &lt;&lt; 16) + tableID; for example, module 4, table
        /// 12 gives 262144 + 12 = 262156. This class only adds an entry when its key is absent, so
        /// a layout is read from the drive at most once per key.
        /// </summary>
        public Hashtable MTColTable = new Hashtable();

        /// <summary>
        /// Only read inside this class, where it picks the text-table file name.
        /// UpdateLanguageNumber refreshes it from the drive before a text table is read.
        /// </summary>
        public int LanguageNumber
        {
            private get;
            set;
        }


        public Dictionary<ushort,Dictionary<string, SessionFile>> FileList
        {
            get
            {
                return m_Files;
            }
        }


        public MondeoCommunicationHandler(EMI.ExternalMessageInterface2 EMI, int userID, int languageNumber)
        {
            LanguageNumber = languageNumber;
            m_extMsgIntf = EMI;
            m_userID = userID;
        }

        #region Table files

        /// <summary>
        /// Creates the module's dictionary on first use and replaces any file already held under
        /// the same table name, along with its session ID.
        /// </summary>
        public void AddFile(ushort module, string table, VFile file, Guid sessionID)
        {
            Dictionary<string, SessionFile> moduleFiles = new Dictionary<string, SessionFile>();

            if (m_Files.ContainsKey(module))
            {
                moduleFiles = m_Files[module];
            }
            else
            {
                m_Files.Add(module, moduleFiles);
            }
            if (moduleFiles.ContainsKey(table))
            {
                moduleFiles.Remove(table);
            }
            moduleFiles.Add(table, new SessionFile(file, sessionID));
        }

        /// <summary>
        /// Returns null when either the module or the table name has no entry, which callers take
        /// to mean nothing is stored here.
        /// </summary>
        public SessionFile GetFile(ushort module, string table)
        {
            Dictionary<string, SessionFile> moduleFiles =
                null;

            if (m_Files.ContainsKey(module))
            {
                moduleFiles = m_Files[module];
            }
            else
            {
                return null;
            }
            if (moduleFiles.ContainsKey(table))
            {
                return moduleFiles[table];
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Caches the layout under its own key first, then puts the same DataTable instance under
        /// other tables' keys. Every sharing table therefore holds one object. Any exception while
        /// sharing is ignored, which still leaves the table's own entry.
        /// </summary>
        private void AddToColumnList(DataTable columnInfo, int moduleID, int tableID)
        {
            string columnIndx = null;

            int newModule = 0;
            int newTable = 0;

            if (!MTColTable.ContainsKey((moduleID << 16) + tableID))
            {
                MTColTable.Add((moduleID << 16) + tableID, columnInfo);
            }
            
            columnIndx = null;
            try
            {


                // Every table that shares this table's titlePtr in the index table also gets the
                // same column layout, so later lookups skip the drive. If no row matches,
                // columnIndx stays null and the layout is not shared.
                if (m_ColumnIndexTable != null)
                {
                    foreach (DataRow indexRow in m_ColumnIndexTable.Rows)
                    {
                        // Index values are compared as strings, so a Table_MODULE of "4" matches
                        // moduleID 4. Each matching row is converted back with Convert.ToInt32 to
                        // build its key.
                        if (indexRow["Table_MODULE"].ToString() == (moduleID).ToString() && indexRow["Table_TABLE"].ToString() == tableID.ToString())
                        {
                            columnIndx = indexRow["titlePtr"].ToString();
                            break;
                        }
                    }
                    foreach (DataRow indexRow in m_ColumnIndexTable.Rows)
                    {
                        if (columnIndx == indexRow["titlePtr"].ToString())
                        {
                            newModule = Convert.ToInt32(indexRow["Table_MODULE"].ToString());
                            newTable = Convert.ToInt32(indexRow["Table_TABLE"].ToString());
                            if (!MTColTable.ContainsKey((newModule << 16) + newTable))
                            {
                                MTColTable.Add((newModule << 16) + newTable, columnInfo);
                            }

                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }


        /// <summary>
        /// Returns a table's Name/Type/Size layout, or an empty DataTable (not cached) when the
        /// drive reports zero rows. Any failure is rethrown as a plain Exception whose message
        /// carries the module, the table and the inner message.
        /// </summary>
        public DataTable GetColumnInfo(int moduleID, int tableID, bool loadIndexingTable)
        {
            try
            {
                if (m_ColumnIndexTable == null)
                {
                    // The index table is module 9, table 204. Skipping the load when either number
                    // matches stops the call below from recursing into this same load through
                    // GetDataTable and GetStoredDataTable. The null check is repeated inside the
                    // lock so that two threads don't both load it.
                    if (loadIndexingTable && moduleID != 9 && tableID != 204)
                    {
                        // Load index
                        lock (this)
                        {
                            if (m_ColumnIndexTable == null)
                            {
                                Console.WriteLine(DateTime.Now + " Loading indexing table..");
                                // M_FormSplit, T_COLUMN_INDEX
                                m_ColumnIndexTable = GetDataTable(9, 204, true, Guid.NewGuid());
                                Console.WriteLine(DateTime.Now + " Indexing table loaded..");
                            }
                        }
                    }
                }

                // Get row count
                int rowCount = 0;

                // A failed GetRowCount call leaves rowCount at 0, which takes the empty-layout
                // path below.
                m_extMsgIntf.GetRowCount(m_userID, moduleID, tableID, ref rowCount);

                if ((rowCount == 0))
                {
                    return new DataTable();
                }
                // Text tables always use the cell-by-cell reader, whatever m_newColInfoLoad holds.
                if (WelvoviaDefinitions.IsTextTable(tableID))
                {
                    return GetColumnInfo1(moduleID, tableID);
                }
                if (m_newColInfoLoad)
                {
                    return GetColumnInfoInBlocks(moduleID, tableID);
                }
                else
                {
                    return GetColumnInfo1(moduleID, tableID);
                }
            }
            catch (Exception exe)
            {
                throw new Exception("Unable to load column info.  M" + moduleID.ToString() + " T" + tableID.ToString() + ". " + exe.Message);
            }
        }
        /// <summary>
        /// Reads header row 0 cell by cell: column n's name is in cell "n" and its IEC type is in
        /// cell "n+1000", so the third column's name comes from "3" and its type from "1003".
        /// Reading stops at the first empty name or failed name read. An empty type is taken as 0,
        /// and the size comes from GetIECSize. The table is named like Module4Table12 and cached
        /// through AddToColumnList.
        /// </summary>
        public DataTable GetColumnInfo1(int moduleID, int tableID)
        {
            if (!MTColTable.ContainsKey((moduleID << 16) + tableID))
            {
                // Construct table
                DataTable tablePart = new DataTable();
                tablePart.Columns.Add("Name");
                tablePart.Columns.Add("Type");
                tablePart.Columns.Add("Size");

                string columnName = string.Empty;
                string columnType = "0";
                int columnSize = 0;

                // Get column info
                int columnIndex = 1;
                DataRow newRow;
                while (m_extMsgIntf.GetCellAsString(m_userID, moduleID, tableID, 0, Convert.ToString(columnIndex), ref columnName) && columnName != "")
                {
                    // When the type read fails, reading stops at this column.
                    if (m_extMsgIntf.GetCellAsString(m_userID, moduleID, tableID, 0, Convert.ToString(columnIndex + 1000), ref columnType))
                    {
                        if (columnType == "")
                        {
                            columnType = "0";
                        }
                        columnSize = m_typeConverter.GetIECSize(Convert.ToInt32(columnType));
                        columnIndex++;
                        newRow = tablePart.NewRow();
                        newRow["Name"] = columnName;
                        newRow["Type"] = Convert.ToInt32(columnType);
                        newRow["Size"] = columnSize;
                        tablePart.Rows.Add(newRow);
                        columnName = string.Empty;
                        columnType = "0";
                        columnSize = 0;
                    }
                    else
                    {
                        break;
                    }
                }

                {
                    string tableName = string.Empty;
                    tableName += "Module";
                    tableName += moduleID.ToString();
                    tableName += "Table";
                    tableName += tableID.ToString();
                    tablePart.TableName = tableName;
                }
                AddToColumnList(tablePart, moduleID, tableID);
            }
            return (DataTable)this.MTColTable[(moduleID << 16) + tableID];
        }


        /// <summary>
        /// Fetches column descriptions in blocks of up to 200, each request starting at the column
        /// after those already read. A block begins with a big-endian 16-bit count of the columns
        /// it holds and a big-endian 16-bit total. These are followed by records of a
        /// zero-terminated name, a 16-bit type and a 16-bit size.
        /// </summary>
        private DataTable GetColumnInfoInBlocks(int moduleID, int tableID)
        {
            if (!MTColTable.ContainsKey((moduleID << 16) + tableID))
            {
                // Construct table
                DataTable tablePart = new DataTable();
                tablePart.Columns.Add("Name");
                tablePart.Columns.Add("Type");
                tablePart.Columns.Add("Size");
                int nColRead = 0;
                int maxCol = 0;
                int readSize = 200;
                
                int loopCount = 0;
                while (true)
                {
                    byte[] tableColumnData = null;
                    if (!m_extMsgIntf.GetColumnInfo(m_userID, moduleID, tableID, nColRead + 1, readSize, ref tableColumnData))
                    {
                        throw new Exception("Read error, M" + moduleID.ToString() + " T" + tableID.ToString() + ". Read cols: " + nColRead);
                    }
                    // An empty block returns the columns gathered so far without caching them, so
                    // the next call reads the drive again.
                    if (tableColumnData.Length == 0)
                    {
                        return tablePart;
                    }
                    int dataLoc = 0;
                    // For example, count bytes 0x00 0x03 add 3 to nColRead, and total bytes 0x01
                    // 0x2C set maxCol to 300. With 200 columns per block, the second request then
                    // starts at column 201.
                    nColRead += (Convert.ToUInt16(tableColumnData[dataLoc++]) << 8) + Convert.ToUInt16(tableColumnData[dataLoc++]);
                    maxCol = (Convert.ToUInt16(tableColumnData[dataLoc++]) << 8) + Convert.ToUInt16(tableColumnData[dataLoc++]);
                    int ColumnType = 0;
                    int SizeOfVariable = 0;
                    string ColumnName = System.String.Empty;
                    while (dataLoc < tableColumnData.Length)
                    {
                        if (tableColumnData[dataLoc] != 0)
                        {
                            // Each name byte becomes one char directly, so names are read as
                            // single-byte characters.
                            ColumnName += (char)tableColumnData[dataLoc++];
                        }
                        else
                        {
                            dataLoc++;
                            ColumnType = (Convert.ToUInt16(tableColumnData[dataLoc++]) << 8) + Convert.ToUInt16(tableColumnData[dataLoc++]);
                            // Types 801 through 899 are all stored as type 16.
                            if ((ColumnType > 800) && (ColumnType < 900))
                            {
                                ColumnType = 16;
                            }
                            SizeOfVariable = (Convert.ToUInt16(tableColumnData[dataLoc++]) << 8) + Convert.ToUInt16(tableColumnData[dataLoc++]);
                            DataRow newRow = tablePart.NewRow();
                            newRow["Name"] = ColumnName;
                            newRow["Type"] = ColumnType;
                            newRow["Size"] = SizeOfVariable;
                            tablePart.Rows.Add(newRow);
                            ColumnType = 0;
                            SizeOfVariable = 0;
                            ColumnName = String.Empty;
                        }
                    }
                    if (nColRead == maxCol)
                    {
                        break;
                    }
                    // If the drive never reports reaching the total, the 102nd block that still
                    // falls short of maxCol throws.
                    if (loopCount++ > 100)
                    {
                        throw new Exception("Unable to load column info. M" + moduleID.ToString() + " T" + tableID.ToString() + " Got stuck in a loop.");
                    }
                }
                AddToColumnList(tablePart, moduleID, tableID);
            }
            return (DataTable)this.MTColTable[(moduleID << 16) + tableID];
        }

        #region Get rows and tables


        /// <summary>
        /// UseStoredTables chooses the stored path (package or session file, or a drive read kept
        /// as a file) over a direct drive read that returns a detached row.
        /// </summary>
        public DataRow GetDataTableRow(int moduleID, int tableID, int rowID, bool UseStoredTables, Guid sessionID)
        {
            if (UseStoredTables)
            {
                return GetStoredDataTableRow(moduleID, tableID, rowID);
            }
            else
            {
                return GetUnstoredDataTableRow(moduleID, tableID, rowID);
            }
        }

        private static int langChangeCount = 0;
        /// <summary>
        /// Reads the single variable described by clsMtr(170, 80, 1), converts the first returned
        /// value to text and, if it parses as an int, makes it the new LanguageNumber. Any failed
        /// step leaves the old number in place.
        /// </summary>
        private void UpdateLanguageNumber()
        {
            langChangeCount++;
            List<clsMtr> storage = new List<clsMtr>();
            List<byte[]> dataList = null;
            List<IECDataTypes> typeList = null;
            storage.Add(new clsMtr(170, 80, 1));
            if (m_extMsgIntf.GetVariables(storage, out typeList, out dataList))
            {
                
                // Handle return
                int value;
                string result = string.Empty;
                if (m_typeConverter.ConvertToType(dataList[0], (int)typeList[0], ref result))
                {
                    if (int.TryParse(result, out value))
                    {
                        LanguageNumber = value;
                    }
                }
            }
        }

        




        /// <summary>
        /// When useStoredTables is true, a table already held in the package or session list is
        /// returned. When false, the drive is read again unless a file stored under this same
        /// sessionID exists, and the fresh result replaces the stored files.
        /// </summary>
        public DataTable GetDataTable(int moduleID, int tableID, bool useStoredTables, Guid sessionID, bool loadIndexingTable)
        {
            if (useStoredTables)
            {
                return GetStoredDataTable(moduleID, tableID);
            }
            return GetStoredDataTable(moduleID, tableID, true, sessionID, loadIndexingTable);
        }

        /// <summary>
        /// Uses the default of loading the column index table when needed.
        /// </summary>
        public DataTable GetDataTable(int moduleID, int tableID, bool useStoredTables, Guid sessionID)
        {
            return GetDataTable(moduleID,tableID,useStoredTables,sessionID,true);
        }

        /// <summary>
        /// Builds an untyped table with one column per layout name and fills rows 1 to rowCount
        /// through GetUnstoredDataTableRow; nothing is kept as a file. A row made by tablePart is
        /// added as it is, and any other row is copied by ItemArray.
        /// </summary>
        public DataTable GetUnstoredDataTable(int moduleID, int tableID)
        {
            // Get row count
            int rowCount = 0;
            if ((rowCount == 0) && !m_extMsgIntf.GetRowCount(m_userID, moduleID, tableID, ref rowCount))
            {
                throw new Exception("Error loading table rowcount M " + moduleID + ", T " + tableID + ".");
            }
            DataTable columnInfo = GetColumnInfo(moduleID, tableID, true);
            DataTable tablePart = new DataTable();
            // Add columns..
            foreach (DataRow columnInfoRow in columnInfo.Rows)
            {
                DataColumn column = new DataColumn();
                column.ColumnName = columnInfoRow["Name"].ToString();
                tablePart.Columns.Add(column);
            }
            // Add rows..
            for (int rowID = 1; rowID <= rowCount; rowID++)
            {
                DataRow row = GetUnstoredDataTableRow(moduleID, tableID, rowID, tablePart);
                if (row.Table == tablePart)
                {
                    tablePart.Rows.Add(row);
                }
                else
                {
                    DataRow newRow = tablePart.NewRow();
                    newRow.ItemArray = row.ItemArray;
                    tablePart.Rows.Add(newRow);
                }
            }
            return tablePart;
        }
        /// <summary>
        /// Returns a detached row from a new table shaped by the column layout; the row is not in
        /// any Rows collection.
        /// </summary>
        public DataRow GetUnstoredDataTableRow(int moduleID, int tableID, int rowID)
        {
            DataTable columnInfo = GetColumnInfo(moduleID, tableID, true);
            DataTable dataTable = new DataTable();
            // Add columns..
            foreach (DataRow columnInfoRow in columnInfo.Rows)
            {
                DataColumn column = new DataColumn();
                column.ColumnName = columnInfoRow["Name"].ToString();
                dataTable.Columns.Add(column);
            }
            return GetUnstoredDataTableRow(moduleID, tableID, rowID, dataTable);
        }
        /// <summary>
        /// Non-text tables are read as one raw row and split by column size in layout order. If the
        /// raw read fails, each cell is read as a string by column name instead. Text tables are
        /// always read cell by cell. Errors are rethrown with the module, table and row in the
        /// message.
        /// </summary>
        private DataRow GetUnstoredDataTableRow(int moduleID, int tableID, int rowID, DataTable table)
        {
            try
            {
                DataRow newRow = table.NewRow();
                DataTable columnInfo = GetColumnInfo(moduleID, tableID, true);
                if (newRow.Table.Columns.Count == 0)
                {
                    foreach (DataRow columnInfoRow in columnInfo.Rows)
                    {
                        DataColumn column = new DataColumn();
                        column.ColumnName = columnInfoRow["Name"].ToString();
                        newRow.Table.Columns.Add(column);
                    }
                }
                string value = string.Empty;
                byte[] rowData = null;
                if (!WelvoviaDefinitions.IsTextTable(tableID))
                {
                    if (!m_extMsgIntf.GetRow(m_userID, moduleID, tableID, rowID, ref rowData))
                    {
                        foreach (DataColumn column in newRow.Table.Columns)
                        {
                            value = string.Empty;
                            if (m_extMsgIntf.GetCellAsString(m_userID, moduleID, tableID, rowID, column.ColumnName, ref value))
                            {
                                newRow[column] = value;
                            }
                            else
                            {
                                throw new Exception("Error loading table row, M" + moduleID + ", T" + tableID + ", R" + rowID + ", column " + column.ColumnName + ".");
                            }
                        }
                        return newRow;
                    }

                    int index = 0;
                    for (int columnID = 0; columnID < columnInfo.Rows.Count; columnID++)
                    {

                        int size = Convert.ToInt32(columnInfo.Rows[columnID]["Size"]);
                        string result = string.Empty;
                        m_typeConverter.ConvertToType(rowData, index, size, Convert.ToInt32(columnInfo.Rows[columnID]["Type"]), ref result);
                        // Offsets advance by each column's size, so sizes 2, 4 and 1 read bytes
                        // 0–1, 2–5 and 6.
                        index += size;
                        newRow[columnID] = result;
                    }
                    return newRow;
                }
                // Text table
                foreach (DataColumn column in newRow.Table.Columns)
                {
                    value = string.Empty;
                    if (m_extMsgIntf.GetCellAsString(m_userID, moduleID, tableID, rowID, column.ColumnName, ref value))
                    {
                        newRow[column] = value;
                    }
                    else
                    {
                        throw new Exception("Error loading table row, M" + moduleID + ", T" + tableID + ", R" + rowID + ", column " + column.ColumnName + ".");
                    }
                }
                return newRow;
            }
            catch (Exception exe)
            {
                throw new Exception("Failed to load table row from drive. M,T,R" + moduleID + " " + tableID + " " + rowID + ". " + exe.Message);
            }
        }

        private DataTable GetStoredDataTable(int moduleID, int tableID)
        {
            return this.GetStoredDataTable(moduleID, tableID, false, Guid.NewGuid(), true);
        }


        private DataTable GetStoredDataTable(int moduleID, int tableID, bool updateToStorage, Guid sessionID, bool loadIndexingTable)
        {
            // This is the name the table has inside a VDBFile, for example M4T12.
            string tableName = "M" + moduleID + "T" + tableID;

            PackageWrapper vcg=null;


            // Module 4 is looked up in the application package, and every other module in the
            // system software package.
            if (moduleID != 4)
            {
                vcg = this.SystemSWFileCommunication;
            }
            else
            {
                vcg = this.ApplicationFileCommunication;
            }

            FileHandler.VFile file = null;
            SessionFile sessionFile=null;
            if (vcg != null)
            {
                if (vcg.VCGFile != null)
                {
                    if (WelvoviaDefinitions.IsTextTable(tableID))
                    {
                        file = vcg.VCGFile.GetFile(moduleID.ToString(), "T" + tableID + "L" + this.LanguageNumber);
                    }
                    else
                    {
                        file = vcg.VCGFile.GetFile(moduleID.ToString(), tableID.ToString());
                    }
                }
            }
            // With updateToStorage, only the session list is searched, and a file is returned
            // below only if it was stored under the same sessionID. A package file found above is
            // not returned on this path.
            if ((file == null) || updateToStorage)
            {
                if (WelvoviaDefinitions.IsTextTable(tableID))
                {
                sessionFile = this.GetFile((ushort)moduleID, "T" + tableID + "L" + this.LanguageNumber);
            }
            else
            {
                sessionFile = this.GetFile((ushort)moduleID, tableID.ToString());
                }
                if (sessionFile != null)
                {
                    file = sessionFile.File;
                }
            }

            if (updateToStorage)
            {
                if (sessionFile != null)
                {
                    if (sessionFile.SessionID == sessionID)
                    {
                        if (file is VDBFile)
                        {
                            if (((VDBFile)(file)).FileContent.Tables.Contains(tableName)) return ((VDBFile)(file)).FileContent.Tables[tableName];
                        }
                        else if (file is VBNFile)
                        {
                            return ((VBNFile)(file)).AsDataTable;
                        }
                    }
                }
            }
            else
            {
                if (file != null)
                {
                    // A VDBFile with no table named like M4T12 falls through to the drive read.
                    if (file is VDBFile)
                    {
                        if (((VDBFile)(file)).FileContent.Tables.Contains(tableName)) return ((VDBFile)(file)).FileContent.Tables[tableName];
                    }
                    else if (file is VBNFile)
                    {
                        return ((VBNFile)(file)).AsDataTable;
                    }
                }
            }            



            // Get row count
            int rowCount = 0;

            if (!m_extMsgIntf.GetRowCount(m_userID, moduleID, tableID, ref rowCount))
            {
                throw new Exception("Error loading table rowcount M " + moduleID + ", T " + tableID + ".");
            }

            // Construct data table
            DataTable columnInfo = GetColumnInfo(moduleID, tableID, loadIndexingTable);

            List<FileHandler.VBNColumn> columnsTable = new List<VBNColumn>(); 
            // This is the sum of column sizes in bytes, and each raw row is expected to hold at
            // least this many bytes.
            ushort rowLength = 0;
            for (int i = 0; i < columnInfo.Rows.Count; i++)
            {
                FileHandler.VBNColumn newColumn = new VBNColumn();
                newColumn.Size = Convert.ToUInt16(
                    columnInfo.Rows[i]["Size"]);
                rowLength += newColumn.Size;
                newColumn.IECType = Convert.ToUInt16(
                    columnInfo.Rows[i]["Type"]);
                newColumn.Name = columnInfo.Rows[i]["Name"].ToString();
                columnsTable.Add(newColumn);
            }

            // An empty table is returned without storing any file.
            if (rowCount == 0)
            {                
                return new DataTable();
            }
            if ((WelvoviaDefinitions.IsTextTable(tableID)))
            {

                // The language number is refreshed before reading, so the stored file name uses
                // the current value. This can differ from the name used in the lookup above.
                this.UpdateLanguageNumber();
                
                DataSet tableSet = new DataSet();
                // Empty tables should also be stored for parameter "Custom Button" tables.
                DataTable tablePart = new DataTable(tableName);
                
                foreach (VBNColumn newColumn in columnsTable)
                {
                    tablePart.Columns.Add(newColumn.Name);
                }


                for (int rowID = 1; rowID <= rowCount; rowID++)
                {
                    DataRow newRow = tablePart.NewRow();
                    foreach (VBNColumn columnInfoRow in columnsTable)
                    {
                        string value = string.Empty;
                        if (m_extMsgIntf.GetCellAsString(m_userID, moduleID, tableID, rowID, columnInfoRow.Name, ref value))
                        {
                            // Newlines are removed from every text cell.
                            newRow[columnInfoRow.Name] = value.Replace("\n", "");
                        }
                        else
                        {
                            throw new Exception("Error loading table row, M" + moduleID + ", T" + tableID + ", R" + rowID + ", column " + columnInfoRow.Name + ".");
                        }
                    }
                    tablePart.Rows.Add(newRow);
                }

                tableSet.Tables.Add(tablePart);

                VDBFile fileToStore = new VDBFile(tableSet);

                AddFile((ushort)moduleID,
                    "T" + tableID + "L" + this.LanguageNumber,
                    fileToStore,
                    sessionID);

                #region Save to package
                // Storing into the package marks it as changed. Without a package wrapper, the
                // file is kept only in the session list.
                if (vcg != null)
                {
                    if (vcg.VCGFile != null)
                    {
                        vcg.VCGFile.AddFile(moduleID.ToString(),
                            "T" + tableID + "L" + this.LanguageNumber,
                            fileToStore);
                        vcg.PackageChanged = true;
                    }
                }
                #endregion
                return tablePart;

            }


            List<byte[]> rows = new List<byte[]>();
            byte[] tableRows = new byte[0];
            byte[] joinedarray = null;
            byte[] row = new byte[0];
            for (int rowID = 1; rowID <= rowCount; rowID++)
            {
                if (m_extMsgIntf.GetRow(m_userID, moduleID, tableID, rowID, ref row))
                {
                    rows.Add(row);
                }
                else
                {
                    throw new Exception("Error loading row.");
                }

                // The first rowLength bytes of each row are appended, so row n starts at (n-1) ×
                // rowLength. For example, rowLength 6 and 3 rows give 18 bytes, with row 2 at
                // bytes 6–11. Array.Copy throws if a returned row is shorter than rowLength.
                joinedarray = new byte[tableRows.Length + rowLength];
                System.Array.Copy(tableRows, joinedarray, tableRows.Length);
                System.Array.Copy(row, 0, joinedarray, tableRows.Length, rowLength);
                tableRows = joinedarray;
            }

            // The header carries the row length, the column list, the column count as a byte and
            // the row count.
            FileHandler.VBNHeader header = new VBNHeader(
                1, 
                rowLength, 
                columnsTable, 
                (byte)columnInfo.Rows.Count, 
                (ushort)rowCount);

            FileHandler.VBNFile newFile = new VBNFile(
                (ushort)tableID, 
                header, 
                tableRows);

            AddFile((ushort)moduleID,
                tableID.ToString(), 
                newFile, 
                sessionID);

            #region Save to package
            if (vcg != null)
            {
                if (vcg.VCGFile != null)
                {
                    vcg.VCGFile.AddFile(moduleID.ToString(), tableID.ToString(), newFile);
                    vcg.PackageChanged = true;
                }
            }
            #endregion

            return newFile.AsDataTable;
        }

        private DataRow GetStoredDataTableRow(int moduleID, int tableID, int rowID)
        {
            return GetStoredDataTableRow(moduleID, tableID, rowID, false,Guid.NewGuid());
        }

        /// <summary>
        /// rowID is 1-based. A rowID past the last row gives a new detached row with the table's
        /// columns and unset values.
        /// </summary>
        private DataRow GetStoredDataTableRow(int moduleID, int tableID, int rowID, bool updateToStorage,Guid sessionID)
        {
            
            DataTable table = GetStoredDataTable(moduleID, tableID, updateToStorage,sessionID,true);

            if (table.Rows.Count >= rowID)
            {
                return table.Rows[rowID - 1];
            }
            return table.NewRow();
        }
        #endregion

    }
}
