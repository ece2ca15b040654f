// Replacement for the maker's CommUtils library (not to be had): descriptions of special
// (structured) IEC data types and the format texts and strings they are shown with. Written
// from how 002_DCTDomain (DriveCommunication, ItemXMLParser) uses them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace CommUtils
{
    /// <summary>
    /// One member of a special data type: its IEC type, its byte offset in the value and, for
    /// an array, its element count. For a STRING member (type 9) TableSize is its byte length.
    /// TableSize 0 or 1 means a single element.
    /// </summary>
    public class TypeMemberInfo
    {
        private int m_offset;
        private int m_type;
        private int m_tableSize;
        private string m_memberName;

        public TypeMemberInfo(int offset, int type, int tableSize, string memberName)
        {
            m_offset = offset;
            m_type = type;
            m_tableSize = tableSize;
            m_memberName = memberName ?? string.Empty;
        }

        public int Offset
        {
            get { return m_offset; }
        }

        public int Type
        {
            get { return m_type; }
        }

        public int TableSize
        {
            get { return m_tableSize; }
        }

        public string MemberName
        {
            get { return m_memberName; }
        }
    }

    /// <summary>
    /// A text loaded from a drive text table cell (module/table/row), linked from a format rule.
    /// </summary>
    public class FormatterText
    {
        private int m_module;
        private int m_table;
        private int m_row;
        private string m_value;

        public FormatterText(int module, int table, int row, string value)
        {
            m_module = module;
            m_table = table;
            m_row = row;
            m_value = value ?? string.Empty;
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

        public string Value
        {
            get { return m_value; }
        }
    }

    /// <summary>
    /// A format string loaded from a drive text table cell (module/table/row), linked from a
    /// format rule or a special format number.
    /// </summary>
    public class FormatterString : FormatterText
    {
        public FormatterString(int module, int table, int row, string value)
            : base(module, table, row, value)
        {
        }
    }

    /// <summary>
    /// The layout of one special data type (its members) and its default format string.
    /// Values are little-endian, members at their offsets; Size is the end of the last member.
    /// </summary>
    public class SpecialDataTypeFormatInfo
    {
        /// <summary>
        /// Columns of the drive's member table of a special type (module 304 or 4, table =
        /// IEC type): one row per member. A missing Offset puts the member right after the one
        /// before; a missing TableSize means a single element.
        /// </summary>
        internal const string OffsetColumn = "Offset";
        internal const string TypeColumn = "Type";
        internal const string TableSizeColumn = "TableSize";
        internal const string NameColumn = "Name";

        #region Fields
        private int m_iecType;
        private List<TypeMemberInfo> m_members;
        private string m_formatString;
        private SpecialDataTypeFormatManager m_manager;
        #endregion

        /// <summary>
        /// From the drive's member table (see the column constants) and the type's default
        /// format text.
        /// </summary>
        public SpecialDataTypeFormatInfo(int iecType, DataTable formatInformation, string text, SpecialDataTypeFormatManager manager)
            : this(iecType, ReadMembers(formatInformation, manager), text, manager)
        {
        }

        public SpecialDataTypeFormatInfo(int iecType, List<TypeMemberInfo> members, string formatString, SpecialDataTypeFormatManager manager)
        {
            m_iecType = iecType;
            m_members = members != null ? new List<TypeMemberInfo>(members) : new List<TypeMemberInfo>();
            m_formatString = formatString ?? string.Empty;
            m_manager = manager;
        }

        #region Properties
        public int IECType
        {
            get { return m_iecType; }
        }

        /// <summary>
        /// The default format string (see FormatRuleManager for its syntax).
        /// </summary>
        public string FormatString
        {
            get { return m_formatString; }
        }

        public IEnumerable<TypeMemberInfo> Members
        {
            get { return m_members; }
        }

        /// <summary>
        /// Byte size of a value: the largest member end.
        /// </summary>
        public int Size
        {
            get { return SizeAtDepth(0); }
        }

        internal SpecialDataTypeFormatManager Manager
        {
            get { return m_manager; }
        }

        internal List<TypeMemberInfo> MemberList
        {
            get { return m_members; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Byte size of one element of an IEC type: plain size, 1 for STRING characters, the
        /// described size for a special type (0 when not described).
        /// </summary>
        internal static int GetElementSize(int type, SpecialDataTypeFormatManager manager, int depth)
        {
            IECTypeConverter converter = new IECTypeConverter();
            if (type == (int)IECDataTypes.STRING)
                return 1;
            if (converter.IsSpecialType(type))
            {
                if (manager == null || depth > SpecialDataTypeFormatManager.MaxNesting)
                    return 0;
                SpecialDataTypeFormatInfo info = manager.GetSpecialDataTypeFormatInformation(type);
                return info == null ? 0 : info.SizeAtDepth(depth + 1);
            }
            return converter.GetIECSize(type);
        }

        internal static int GetMemberSize(int type, int tableSize, SpecialDataTypeFormatManager manager, int depth)
        {
            return GetElementSize(type, manager, depth) * Math.Max(1, tableSize);
        }

        private int SizeAtDepth(int depth)
        {
            int size = 0;
            foreach (TypeMemberInfo member in m_members)
                size = Math.Max(size, member.Offset + GetMemberSize(member.Type, member.TableSize, m_manager, depth));
            return size;
        }

        private static List<TypeMemberInfo> ReadMembers(DataTable table, SpecialDataTypeFormatManager manager)
        {
            List<TypeMemberInfo> members = new List<TypeMemberInfo>();
            if (table == null)
                return members;
            if (!table.Columns.Contains(TypeColumn))
                throw new FormatException("Special data type table " + table.TableName + " has no " + TypeColumn + " column.");
            int nextOffset = 0;
            foreach (DataRow row in table.Rows)
            {
                int type = ParseInt(row, TypeColumn, 0);
                int tableSize = ParseInt(row, TableSizeColumn, 0);
                int offset = ParseInt(row, OffsetColumn, nextOffset);
                string name = table.Columns.Contains(NameColumn) ? row[NameColumn].ToString() : string.Empty;
                if (name.Length == 0)
                    name = "Member" + (members.Count + 1);
                members.Add(new TypeMemberInfo(offset, type, tableSize, name));
                nextOffset = offset + GetMemberSize(type, tableSize, manager, 0);
            }
            return members;
        }

        private static int ParseInt(DataRow row, string column, int defaultValue)
        {
            if (!row.Table.Columns.Contains(column))
                return defaultValue;
            string text = row[column].ToString().Trim();
            if (text.Length == 0)
                return defaultValue;
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                throw new FormatException("Special data type member " + column + " \"" + text + "\" is not a number.");
            return value;
        }
        #endregion
    }

    /// <summary>
    /// The special data type descriptions, format texts and format strings loaded for one drive,
    /// with the drive's conversion pair tables the formats refer to.
    /// </summary>
    public class SpecialDataTypeFormatManager
    {
        /// <summary>
        /// Deepest nesting of special types and format links followed.
        /// </summary>
        internal const int MaxNesting = 8;

        #region Fields
        private readonly object m_lock = new object();
        private ConvPairTables m_convPairTables;
        private List<SpecialDataTypeFormatInfo> m_formatInformation = new List<SpecialDataTypeFormatInfo>();
        private List<FormatterText> m_formatterTexts = new List<FormatterText>();
        private List<FormatterString> m_formatterStrings = new List<FormatterString>();
        #endregion

        public SpecialDataTypeFormatManager(ConvPairTables convPairTables)
        {
            m_convPairTables = convPairTables;
        }

        #region Properties
        /// <summary>
        /// The known type descriptions; callers add to this list.
        /// </summary>
        public List<SpecialDataTypeFormatInfo> SpecialDataTypeDefaultFormatInformation
        {
            get { return m_formatInformation; }
        }

        public List<FormatterText> FormatterTexts
        {
            get { return m_formatterTexts; }
            set
            {
                lock (m_lock)
                {
                    m_formatterTexts = value ?? new List<FormatterText>();
                }
            }
        }

        public List<FormatterString> FormatterStrings
        {
            get { return m_formatterStrings; }
            set
            {
                lock (m_lock)
                {
                    m_formatterStrings = value ?? new List<FormatterString>();
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Stores the format string of module/table/row, replacing an earlier one.
        /// </summary>
        public void AddFormatterString(int module, int table, int row, string formatString)
        {
            Replace(m_formatterStrings, new FormatterString(module, table, row, formatString));
        }

        /// <summary>
        /// Stores the text of module/table/row, replacing an earlier one.
        /// </summary>
        public void AddFormatterText(int module, int table, int row, string text)
        {
            Replace(m_formatterTexts, new FormatterText(module, table, row, text));
        }

        /// <summary>
        /// The description of a special type, or null when it is not known.
        /// </summary>
        public SpecialDataTypeFormatInfo GetSpecialDataTypeFormatInformation(int iecType)
        {
            lock (m_lock)
            {
                foreach (SpecialDataTypeFormatInfo info in m_formatInformation)
                {
                    if (info != null && info.IECType == iecType)
                        return info;
                }
                return null;
            }
        }

        /// <summary>
        /// The stored format string of module/table/row, or null.
        /// </summary>
        internal string GetFormatterString(int module, int table, int row)
        {
            return Find(m_formatterStrings, module, table, row);
        }

        /// <summary>
        /// The stored text of module/table/row, or null.
        /// </summary>
        internal string GetFormatterText(int module, int table, int row)
        {
            return Find(m_formatterTexts, module, table, row);
        }

        /// <summary>
        /// Stores the entry, replacing an earlier one of the same module/table/row.
        /// </summary>
        private void Replace<T>(List<T> entries, T entry) where T : FormatterText
        {
            lock (m_lock)
            {
                entries.RemoveAll(delegate(T f) { return f.Module == entry.Module && f.Table == entry.Table && f.Row == entry.Row; });
                entries.Add(entry);
            }
        }

        /// <summary>
        /// The value of the entry of module/table/row, or null.
        /// </summary>
        private string Find<T>(List<T> entries, int module, int table, int row) where T : FormatterText
        {
            lock (m_lock)
            {
                foreach (T f in entries)
                {
                    if (f.Module == module && f.Table == table && f.Row == row)
                        return f.Value;
                }
                return null;
            }
        }

        /// <summary>
        /// The text of value in conversion pair table module/table, or null.
        /// </summary>
        internal string GetConvPairText(int module, int table, int value)
        {
            if (m_convPairTables == null)
                return null;
            ConvPairTable convPairTable = null;
            if (!m_convPairTables.GetConvPairTable(module, table, ref convPairTable))
                return null;
            string text = null;
            return convPairTable.GetText(value, ref text) ? text : null;
        }
        #endregion
    }
}
