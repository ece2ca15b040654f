#region Using directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using CommUtils;

#endregion

namespace FileHandler
{
    /// <summary>
    /// A binary parameter table as it lies in micro memory (memory order), or as built from
    /// Mondeo rows. The image is the header, the column descriptors and then the rows:
    /// [0] version in bits 0-5, bit 6 MultipleTables, bit 7 Unpacked; [1] column count;
    /// [2..3] row size; [4..5] total header size, which is 6 plus the descriptors (both
    /// little-endian). Each descriptor is the column name in ISO-8859-1 ended by a 0 byte, then its
    /// IEC type and its byte size, both 16-bit little-endian. The row count is not in the image;
    /// it comes from the table list. Rows follow back to back, RowSize bytes each, and inside a row
    /// the columns sit back to back in descriptor order, each value in the byte order of
    /// CommUtils.IECTypeConverter (little-endian).
    /// </summary>
    public class VBNFile : VFile
    {
        #region Private members

        private ushort m_id;
        private VBNHeader m_header;
        private byte[] m_rowData;

        #endregion

        #region Public methods

        public VBNFile(ushort id, VBNHeader header, byte[] rowData)
        {
            m_id = id;
            m_header = header;
            m_rowData = rowData;
        }

        /// <summary>
        /// Reads an image written by GetAsBinary; the row count is the space after the header
        /// divided by the row size.
        /// </summary>
        public static VBNFile FromBinary(ushort id, byte[] image)
        {
            byte[] fixedHeader = new byte[VBNHeader.FixedSize];
            Array.Copy(image, fixedHeader, VBNHeader.FixedSize);
            VBNHeader header = new VBNHeader(fixedHeader, 0);
            int rowBytes = image.Length - header.TotalHeaderSize;
            ushort rowCount = (ushort)(header.RowSize == 0 ? 0 : rowBytes / header.RowSize);
            header = new VBNHeader(fixedHeader, rowCount);
            byte[] descriptors = new byte[header.TotalHeaderSize - VBNHeader.FixedSize];
            Array.Copy(image, VBNHeader.FixedSize, descriptors, 0, descriptors.Length);
            header.AddColumns(descriptors);
            byte[] rowData = new byte[rowBytes];
            Array.Copy(image, header.TotalHeaderSize, rowData, 0, rowBytes);
            return new VBNFile(id, header, rowData);
        }

        public override byte[] GetAsBinary()
        {
            byte[] header = m_header.GetAsBinary();
            byte[] image = new byte[header.Length + m_rowData.Length];
            header.CopyTo(image, 0);
            m_rowData.CopyTo(image, header.Length);
            return image;
        }

        #endregion

        #region Public properties

        public ushort ID
        {
            get { return m_id; }
        }

        public VBNHeader Header
        {
            get { return m_header; }
        }

        /// <summary>
        /// A new table on each call, named "T" and the ID, one string column per VBN column and
        /// one row per table row, each cell holding the converter's text ("" when the type cannot
        /// be converted).
        /// </summary>
        public DataTable AsDataTable
        {
            get
            {
                DataTable table = new DataTable("T" + m_id);
                foreach (VBNColumn column in m_header.Columns)
                {
                    table.Columns.Add(column.Name);
                }
                IECTypeConverter converter = new IECTypeConverter();
                for (int r = 0; r < m_header.RowCount; r++)
                {
                    DataRow row = table.NewRow();
                    int offset = r * m_header.RowSize;
                    for (int c = 0; c < m_header.Columns.Count; c++)
                    {
                        string text = string.Empty;
                        converter.ConvertToType(m_rowData, offset, m_header.Columns[c].Size, m_header.Columns[c].IECType, ref text);
                        row[c] = text;
                        offset += m_header.Columns[c].Size;
                    }
                    table.Rows.Add(row);
                }
                return table;
            }
        }

        #endregion
    }

    /// <summary>
    /// Header and column descriptors of a VBN table; see VBNFile for the layout.
    /// </summary>
    public class VBNHeader
    {
        #region Constants

        internal const int FixedSize = 6;
        private const byte m_multipleTablesFlag = 0x40;
        private const byte m_unpackedFlag = 0x80;

        #endregion

        #region Private members

        private byte m_version;
        private byte m_columnCount;
        private ushort m_rowSize;
        private ushort m_totalHeaderSize;
        private ushort m_rowCount;
        private List<VBNColumn> m_columns = new List<VBNColumn>();
        private static readonly Encoding m_encoding = Encoding.GetEncoding("ISO-8859-1");

        #endregion

        #region Public methods

        /// <summary>
        /// Builds a header for a known layout; version may carry the flag bits.
        /// </summary>
        public VBNHeader(byte version, ushort rowSize, List<VBNColumn> columns, byte columnCount, ushort rowCount)
        {
            m_version = version;
            m_rowSize = rowSize;
            m_columns = columns;
            m_columnCount = columnCount;
            m_rowCount = rowCount;
            m_totalHeaderSize = FixedSize;
            foreach (VBNColumn column in columns)
            {
                m_totalHeaderSize += (ushort)(m_encoding.GetByteCount(column.Name) + 5);
            }
        }

        /// <summary>
        /// Parses the 6-byte fixed header; the columns follow with AddColumns.
        /// </summary>
        public VBNHeader(byte[] fixedHeader, ushort rowCount)
        {
            m_version = fixedHeader[0];
            m_columnCount = fixedHeader[1];
            m_rowSize = (ushort)(fixedHeader[2] | (fixedHeader[3] << 8));
            m_totalHeaderSize = (ushort)(fixedHeader[4] | (fixedHeader[5] << 8));
            m_rowCount = rowCount;
        }

        /// <summary>
        /// Parses the TotalHeaderSize - 6 bytes of column descriptors that follow the fixed header.
        /// </summary>
        public void AddColumns(byte[] columnDescriptors)
        {
            int offset = 0;
            for (int c = 0; c < m_columnCount; c++)
            {
                int end = Array.IndexOf(columnDescriptors, (byte)0, offset);
                if (end < 0 || end + 5 > columnDescriptors.Length)
                    throw new ArgumentException("Column descriptor " + c + " is cut short.");
                VBNColumn column = new VBNColumn();
                column.Name = m_encoding.GetString(columnDescriptors, offset, end - offset);
                column.IECType = (ushort)(columnDescriptors[end + 1] | (columnDescriptors[end + 2] << 8));
                column.Size = (ushort)(columnDescriptors[end + 3] | (columnDescriptors[end + 4] << 8));
                m_columns.Add(column);
                offset = end + 5;
            }
        }

        #endregion

        #region Internal methods

        internal byte[] GetAsBinary()
        {
            byte[] image = new byte[m_totalHeaderSize];
            image[0] = m_version;
            image[1] = m_columnCount;
            image[2] = (byte)m_rowSize;
            image[3] = (byte)(m_rowSize >> 8);
            image[4] = (byte)m_totalHeaderSize;
            image[5] = (byte)(m_totalHeaderSize >> 8);
            int offset = FixedSize;
            foreach (VBNColumn column in m_columns)
            {
                offset += m_encoding.GetBytes(column.Name, 0, column.Name.Length, image, offset);
                image[offset] = 0;
                image[offset + 1] = (byte)column.IECType;
                image[offset + 2] = (byte)(column.IECType >> 8);
                image[offset + 3] = (byte)column.Size;
                image[offset + 4] = (byte)(column.Size >> 8);
                offset += 5;
            }
            return image;
        }

        #endregion

        #region Public properties

        public ushort TotalHeaderSize
        {
            get { return m_totalHeaderSize; }
        }

        public ushort RowCount
        {
            get { return m_rowCount; }
        }

        public ushort RowSize
        {
            get { return m_rowSize; }
        }

        public bool Unpacked
        {
            get { return (m_version & m_unpackedFlag) != 0; }
        }

        public bool MultipleTables
        {
            get { return (m_version & m_multipleTablesFlag) != 0; }
        }

        #endregion

        #region Internal properties

        internal List<VBNColumn> Columns
        {
            get { return m_columns; }
        }

        #endregion
    }

    /// <summary>
    /// One column of a VBN table.
    /// </summary>
    public class VBNColumn
    {
        #region Public properties

        public string Name { get; set; }

        public ushort IECType { get; set; }

        /// <summary>
        /// Byte width of the column in a row.
        /// </summary>
        public ushort Size { get; set; }

        #endregion
    }
}
