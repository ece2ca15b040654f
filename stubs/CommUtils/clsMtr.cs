// Replacement for the maker's CommUtils library (not to be had): the address of one drive
// variable. Written from how 002_DCTDomain uses it.
using System;

namespace CommUtils
{
    /// <summary>
    /// Module/table/row address of a drive variable. An address by parameter ID is the
    /// module/table/row triple (-2, 0, ID), the form DriveCommunication writes by ID with.
    /// </summary>
    public class clsMtr
    {
        /// <summary>
        /// Module of an address by parameter ID; its table is 0 and its row the ID.
        /// </summary>
        internal const int IDModule = -2;

        private int m_module;
        private int m_table;
        private int m_row;

        public clsMtr(int module, int table, int row)
        {
            m_module = module;
            m_table = table;
            m_row = row;
        }

        public int Module
        {
            get { return m_module; }
        }

        public int Table
        {
            get { return m_table; }
        }

        public int Row
        {
            get { return m_row; }
        }

        /// <summary>
        /// The parameter ID of an address by ID; 0 for a module/table/row address.
        /// </summary>
        public int ID
        {
            get { return (m_module == IDModule && m_table == 0) ? m_row : 0; }
        }

        public override string ToString()
        {
            return "M" + m_module + " T" + m_table + " R" + m_row;
        }
    }

    /// <summary>
    /// The address of a drive parameter by its ID.
    /// </summary>
    public class clsID : clsMtr
    {
        public clsID(int id)
            : base(IDModule, 0, id)
        {
        }

        public override string ToString()
        {
            return "ID " + ID;
        }
    }
}
