// Replacement for the maker's CommUtils library (not to be had): value-to-text conversion pair
// tables. Written from how 002_DCTDomain (DriveCommunication, ItemXMLParser) uses them.
using System;
using System.Collections.Generic;

namespace CommUtils
{
    /// <summary>
    /// The conversion pairs of one drive table (module/table): each integer value has a text and
    /// a visible-lock text. Values keep the order they were first added in.
    /// </summary>
    public class ConvPairTable
    {
        #region Fields
        private int m_module;
        private int m_table;
        private readonly List<int> m_values = new List<int>();
        private readonly Dictionary<int, string> m_texts = new Dictionary<int, string>();
        private readonly Dictionary<int, string> m_visibleLocks = new Dictionary<int, string>();
        #endregion

        public ConvPairTable(int module, int table)
        {
            m_module = module;
            m_table = table;
        }

        #region Properties
        public int Module
        {
            get { return m_module; }
        }

        public int Table
        {
            get { return m_table; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Adds a pair; a value already present gets the new text and lock.
        /// </summary>
        public void AddPair(int value, string text, string visibleLock)
        {
            lock (m_values)
            {
                if (!m_texts.ContainsKey(value))
                    m_values.Add(value);
                m_texts[value] = text ?? string.Empty;
                m_visibleLocks[value] = visibleLock ?? string.Empty;
            }
        }

        /// <summary>
        /// The values of all pairs, in the order they were added.
        /// </summary>
        public IEnumerable<int> GetValues()
        {
            lock (m_values)
            {
                return new List<int>(m_values);
            }
        }

        /// <summary>
        /// The text of a value; false (text unchanged) when the table has no such value.
        /// </summary>
        public bool GetText(int value, ref string text)
        {
            lock (m_values)
            {
                string found;
                if (!m_texts.TryGetValue(value, out found))
                    return false;
                text = found;
                return true;
            }
        }

        /// <summary>
        /// The visible-lock text of a value; empty when the table has no such value.
        /// </summary>
        public string GetVisibleLock(int value)
        {
            lock (m_values)
            {
                string found;
                return m_visibleLocks.TryGetValue(value, out found) ? found : string.Empty;
            }
        }
        #endregion
    }

    /// <summary>
    /// The conversion pair tables loaded for one drive, one per module/table.
    /// </summary>
    public class ConvPairTables
    {
        private readonly List<ConvPairTable> m_tables = new List<ConvPairTable>();

        public void ClearTables()
        {
            lock (m_tables)
            {
                m_tables.Clear();
            }
        }

        /// <summary>
        /// The stored table of module/table in table; false, with table left as it was, when
        /// there is none.
        /// </summary>
        public bool GetConvPairTable(int module, int table, ref ConvPairTable convPairTable)
        {
            lock (m_tables)
            {
                int index = IndexOf(module, table);
                if (index < 0)
                    return false;
                convPairTable = m_tables[index];
                return true;
            }
        }

        /// <summary>
        /// Stores a table; it replaces a stored table of the same module/table.
        /// </summary>
        public void AddConvPairTable(ConvPairTable convPairTable)
        {
            if (convPairTable == null)
                throw new ArgumentNullException("convPairTable");
            lock (m_tables)
            {
                int index = IndexOf(convPairTable.Module, convPairTable.Table);
                if (index < 0)
                    m_tables.Add(convPairTable);
                else
                    m_tables[index] = convPairTable;
            }
        }

        /// <summary>
        /// All stored tables, in the order they were first added.
        /// </summary>
        public IEnumerable<ConvPairTable> GetConvPairTables()
        {
            lock (m_tables)
            {
                return new List<ConvPairTable>(m_tables);
            }
        }

        private int IndexOf(int module, int table)
        {
            for (int i = 0; i < m_tables.Count; i++)
            {
                if (m_tables[i].Module == module && m_tables[i].Table == table)
                    return i;
            }
            return -1;
        }
    }
}
