/*
 * Keeps DataRow objects in a hash table under one 64-bit key that packs module, table and row
 * numbers, and prints a summary of what is held. SetRow puts the module in bits 32–47, the table
 * in bits 16–31 and the row in bits 0–15. DEBUGCount unpacks the same layout to count distinct
 * modules and module/table pairs, and adds up the columns of one sample row's table per pair.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;

namespace DCTDomain
{
    public class MTRStorage
    {
        /// <summary>
        /// A second call for the same module, table and row removes the old row before adding, so
        /// the new row replaces it. For example, module 2, table 3, row 5 packs to 8589934592 +
        /// 196608 + 5 = 8590131205.
        /// </summary>
        public void SetRow(ushort module, ushort table, ushort row, DataRow dataRow)
        {
            if (m_MTRTable.ContainsKey((((ulong)module << 32) +
                                        ((ulong)table << 16) +
                                        row)))
            {
                m_MTRTable.Remove((((ulong)module << 32) +
                                  ((ulong)table << 16) +
                                  row));
            }
            m_MTRTable.Add((((ulong)module << 32) +
                              ((ulong)table << 16) +
                              row), dataRow);

        }

        public DataRow GetRow(ushort module, ushort table, ushort row)
        {
            return null;
        }


        public void DEBUGCount()
        {
            List<ushort> mod = new List<ushort>();
            List<UInt32> tab = new List<uint>();
            int rows=0;
            ushort columns = 0;
            List<DataTable> tables = new List<DataTable>();


            ushort moduleID;
            UInt32 moduleTableKey;
            ushort tableID;

            foreach (ulong key in m_MTRTable.Keys)
            {
                rows++;
                moduleID = (ushort)(key >> 32);
                // moduleTableKey keeps the module bits above the table bits, so the same table
                // number in two modules counts as two tables. tableID is the table number alone,
                // used for printing.
                moduleTableKey=(UInt32)(key >>16);
                tableID= (ushort)(key >> 16);
                if (!mod.Contains(moduleID))
                {
                    mod.Add(moduleID);
                }
                if (!tab.Contains(moduleTableKey))
                {
                    tables.Add(((DataRow)m_MTRTable[key]).Table);
                    tab.Add(moduleTableKey);
                    Console.WriteLine("M "+moduleID+" T "+tableID);
                }
            }
            foreach (DataTable table in tables)
            {
                foreach (DataColumn dataCol in table.Columns)
                {
                    columns++;
                }
            }
            Console.Write("MTR storage contains " + rows + " rows, " + tab.Count + " tables, " + mod.Count + " modules, " + columns + " table columns.");
        }


        /// <summary>
        /// Keys are the packed ulong values built in SetRow, and values are the stored DataRow
        /// objects, cast back when read.
        /// </summary>
        private Hashtable m_MTRTable = new Hashtable();
    }
}
