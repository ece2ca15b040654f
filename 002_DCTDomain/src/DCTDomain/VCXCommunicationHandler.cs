/*
 * Serves IDataTables requests from an in-memory VCXPackage by matching the table ID against each
 * DCTTable's TableNo and returning its VBN file as a DataTable. The module ID, session and
 * stored-table flags have no effect on the lookup.
 */
using System;
using System.Data;


using FileHandler;

namespace DCTDomain
{
    public class VCXCommunicationHandler : IDataTables
    {
        private VCXPackage m_vcxPackage = null;

        public VCXCommunicationHandler(VCXPackage file)
        {
            m_vcxPackage = file;
        }

        /// <summary>
        /// The first table with a matching TableNo wins; moduleID appears only in the error
        /// message, and a null DCTTables list ends in the same not-found exception.
        /// </summary>
        public DataTable GetDataTable(int moduleID, int tableID, bool UseStoredTables, Guid sessionID)
        {
            if (m_vcxPackage.DCTTables != null)
            {
                foreach (DCTTable table in m_vcxPackage.DCTTables)
                {
                    if (table.TableNo == tableID)
                    {
                        return table.VBNFile.AsDataTable;
                    }
                }
            }

            throw new Exception("Table, module ID " + moduleID + ", table ID " + tableID + " could not be found!");
        }

        /// <summary>
        /// loadIndexingTable is ignored; the call behaves exactly like the four-argument overload.
        /// </summary>
        public DataTable GetDataTable(int moduleID, int tableID, bool useStoredTables, Guid sessionID, bool loadIndexingTable)
        {
            return GetDataTable(moduleID, tableID, useStoredTables, sessionID);
        }
        /// <summary>
        /// rowID is 1-based: for a 5-row table, rowID 5 returns Rows[4] and rowID 6 throws with the
        /// row count in the message.
        /// </summary>
        public DataRow GetDataTableRow(int moduleID, int tableID, int rowID, bool UseStoredTables, Guid sessionID)
        {
            DataTable dataTable;

            dataTable = GetDataTable(moduleID, tableID, UseStoredTables, sessionID);
            
            if (dataTable.Rows.Count < rowID)
            {
                throw new Exception("Row number " + rowID +" not found. Table, module ID " + moduleID + ", table ID " + tableID + " rowcount is "+ dataTable.Rows.Count +"."  );

            }

            return dataTable.Rows[rowID - 1];

        }

        public VCXPackage Package
        {
            get { return m_vcxPackage; }  
        }


    }
}
