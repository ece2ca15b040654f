// Replacement for the maker's CommUtils library (not to be had): the table-number conventions
// of the drive platform. The rules are this replacement's own, derived from every caller in
// 002_DCTDomain; the stand-in drive's device files follow them.
using System;

namespace CommUtils
{
    /// <summary>
    /// Table numbers:
    /// <list type="bullet">
    /// <item>79 status table and 80 variable table: rows with Type and Address whose values are
    /// read live (DriveCommunication.GetValuesFromVarTable).</item>
    /// <item>400 to 499 text tables: language-dependent texts, read cell by cell (layout in row
    /// 0) and stored per language. 440 holds the default format texts of special data types
    /// (DriveCommunication.LoadSpecialDataTypeInfo reads module 4 / 171, table 440, column
    /// "Text"); 441 holds the format strings of special formats 0 to 9 (row n + 1, column
    /// "Text", see GetFormatHandlingMTR).</item>
    /// <item>950 and up: member tables of special data types (module 304 for 950 to 1023,
    /// module 4 above).</item>
    /// <item>Module 9 table 204: the column index table of the Mondeo layouts.</item>
    /// <item>Every other table, 0 included (the virtual groups of micro drives), is a menu or
    /// parameter table.</item>
    /// </list>
    /// </summary>
    public static class WelvoviaDefinitions
    {
        private const int m_statusTable = 79;
        private const int m_varTable = 80;
        private const int m_firstTextTable = 400;
        private const int m_lastTextTable = 499;
        private const int m_firstTypeTable = 950;
        private const int m_indexModule = 9;
        private const int m_indexTable = 204;

        private const int m_formatModule = 4;
        private const int m_formatTable = 441;
        private const int m_specialFormatCount = 10;

        /// <summary>
        /// True for the text tables 400 to 499.
        /// </summary>
        public static bool IsTextTable(int table)
        {
            return table >= m_firstTextTable && table <= m_lastTextTable;
        }

        /// <summary>
        /// True when table (of module) is a menu or parameter table that may be fetched and shown
        /// as a group: not the status or variable table, not a text table, not a special data
        /// type table and not the column index table M9 T204.
        /// </summary>
        public static bool IsDownloadableTable(int table, int module)
        {
            if (table == m_statusTable || table == m_varTable)
                return false;
            if (IsTextTable(table))
                return false;
            if (table >= m_firstTypeTable)
                return false;
            if (module == m_indexModule && table == m_indexTable)
                return false;
            return table >= 0;
        }

        /// <summary>
        /// Where the format string of special format specialFormatNumber (0 to 9) lives: module 4,
        /// text table 441, row specialFormatNumber + 1, column "Text".
        /// </summary>
        public static void GetFormatHandlingMTR(ref int module, ref int table, ref int row, byte specialFormatNumber)
        {
            if (specialFormatNumber >= m_specialFormatCount)
                throw new ArgumentOutOfRangeException("specialFormatNumber", "Special formats are numbered 0 to 9.");
            module = m_formatModule;
            table = m_formatTable;
            row = specialFormatNumber + 1;
        }
    }
}
