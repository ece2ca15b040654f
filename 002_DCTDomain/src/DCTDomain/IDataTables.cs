/*
 * Contract for fetching a whole DataTable, or one DataRow of it, by module and table ID, with
 * stored-table and session parameters.
 */
using System;
using System.Data;

namespace DCTDomain
{
	interface IDataTables
	{
		DataTable GetDataTable(int moduleID, int tableID, bool useStoredTables, Guid sessionID);
		DataTable GetDataTable(int moduleID, int tableID, bool useStoredTables, Guid sessionID, bool loadIndexingTable);
		DataRow GetDataTableRow(int moduleID, int tableID, int rowID, bool useStoredTables, Guid sessionID);
	}
}
