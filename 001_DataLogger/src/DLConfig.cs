#region Using Directives

using System;
using System.Data;
using System.Globalization;

#endregion

namespace DataLogger
{
    #region DataLog Config

    /// <summary>
    /// DataLogger configuration: how it triggers and how it keeps the logged data. Stored as a
    /// table of one row with a column per setting, numbers written as text.
    /// </summary>
    public class DLConfig
    {
        #region Column name constants
        private const string m_modeColumnName = "Mode";
        private const string m_operatorColumnName = "Operator";
        private const string m_overWriteColumnName = "OverWrite";
        private const string m_memoryColumnName = "Memory";
        private const string m_bufferCountColumnName = "BufferCount";
        private const string m_postTriggerCyclesColumnName = "PostTriggerCycles";
        #endregion Column name constants

        #region Properties
        /// <summary>
        /// Single stops after one trigger, Auto keeps logging until all buffers are occupied
        /// </summary>
        public TriggerMode Mode { get; set; }

        /// <summary>
        /// How the trigger variable is compared with the constants
        /// </summary>
        public OperatorType Operator { get; set; }

        /// <summary>
        /// Whether occupied buffers are overwritten
        /// </summary>
        public OverWriteType OverWrite { get; set; }

        /// <summary>
        /// Where the logged data is kept
        /// </summary>
        public MemoryType Memory { get; set; }

        /// <summary>
        /// Number of data log buffers
        /// </summary>
        public ushort BufferCount { get; set; }

        /// <summary>
        /// Data log cycles counted after the trigger before logging stops
        /// </summary>
        public uint PostTriggerCycles { get; set; }

        /// <summary>
        /// Display symbol of Operator. The two range operators are templates in which "x" stands
        /// for the trigger variable: "&gt;x&gt;" and "&lt;x||x&lt;".
        /// </summary>
        public string OperatorStr
        {
            get
            {
                switch (Operator)
                {
                    case OperatorType.GreaterOrEqual: return ">=";
                    case OperatorType.GreaterThan: return ">";
                    case OperatorType.LessOrEqual: return "<=";
                    case OperatorType.LessThan: return "<";
                    case OperatorType.Equal: return "==";
                    case OperatorType.Different: return "!=";
                    case OperatorType.Rising: return "rises above";
                    case OperatorType.Falling: return "falls below";
                    case OperatorType.LessThanOneAndGreaterThanTwo: return ">x>";
                    default: return "<x||x<";
                }
            }
        }
        #endregion Properties

        #region C'Tors
        /// <summary>
        /// C'Tor
        /// </summary>
        public DLConfig()
        {
            BufferCount = 1;
        }

        /// <summary>
        /// Reads the settings from the first row of a table made by GetAsDataTable; throws when
        /// the table is null or a setting is missing or invalid.
        /// </summary>
        public DLConfig(DataTable table)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }
            DataRow row = table.Rows[0];
            Mode = ParseEnum<TriggerMode>(row[m_modeColumnName]);
            Operator = ParseEnum<OperatorType>(row[m_operatorColumnName]);
            OverWrite = ParseEnum<OverWriteType>(row[m_overWriteColumnName]);
            Memory = ParseEnum<MemoryType>(row[m_memoryColumnName]);
            BufferCount = Convert.ToUInt16(row[m_bufferCountColumnName], CultureInfo.InvariantCulture);
            PostTriggerCycles = Convert.ToUInt32(row[m_postTriggerCyclesColumnName], CultureInfo.InvariantCulture);
        }
        #endregion C'Tors

        #region Methods
        /// <summary>
        /// Returns a new table on every call
        /// </summary>
        public DataTable GetAsDataTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add(m_modeColumnName);
            table.Columns.Add(m_operatorColumnName);
            table.Columns.Add(m_overWriteColumnName);
            table.Columns.Add(m_memoryColumnName);
            table.Columns.Add(m_bufferCountColumnName);
            table.Columns.Add(m_postTriggerCyclesColumnName);

            DataRow row = table.NewRow();
            row[m_modeColumnName] = (int)Mode;
            row[m_operatorColumnName] = (int)Operator;
            row[m_overWriteColumnName] = (int)OverWrite;
            row[m_memoryColumnName] = (int)Memory;
            row[m_bufferCountColumnName] = BufferCount;
            row[m_postTriggerCyclesColumnName] = PostTriggerCycles;
            table.Rows.Add(row);
            return table;
        }

        private static T ParseEnum<T>(object value)
        {
            int number = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (!Enum.IsDefined(typeof(T), number))
            {
                throw new ArgumentException("Invalid " + typeof(T).Name + " value " + value + ".");
            }
            return (T)Enum.ToObject(typeof(T), number);
        }
        #endregion Methods
    }

    #endregion DataLog Config
}
