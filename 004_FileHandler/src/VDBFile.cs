#region Using directives

using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

#endregion

namespace FileHandler
{
    /// <summary>
    /// A tabular file: a DataSet of named tables with named columns and string values.
    /// Byte format (all integers are 32-bit little-endian, every string is an integer byte count
    /// followed by that many UTF-8 bytes):
    /// "VDB" and the format version byte 1; the table count; per table its name, its column
    /// count, the column names, its row count and then the cells row by row, column by column.
    /// Cells are written as text (DBNull and null as ""), so they read back as strings. Anything
    /// else, including bytes left over at the end, is refused with an ArgumentException.
    /// </summary>
    public class VDBFile : VFile
    {
        #region Constants

        private static readonly byte[] m_magic = new byte[] { (byte)'V', (byte)'D', (byte)'B', 1 };

        #endregion

        #region Private members

        private DataSet m_content;

        #endregion

        #region Public methods

        /// <summary>
        /// Parses a file written by GetAsBinary.
        /// </summary>
        public VDBFile(byte[] binary)
        {
            try
            {
                m_content = Parse(binary);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Not a valid VDB file. " + e.Message, e);
            }
        }

        /// <summary>
        /// Wraps the given DataSet; it is kept by reference, not copied.
        /// </summary>
        public VDBFile(DataSet content)
        {
            m_content = content;
        }

        public override byte[] GetAsBinary()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(m_magic);
            writer.Write(m_content.Tables.Count);
            foreach (DataTable table in m_content.Tables)
            {
                WriteString(writer, table.TableName);
                writer.Write(table.Columns.Count);
                foreach (DataColumn column in table.Columns)
                {
                    WriteString(writer, column.ColumnName);
                }
                writer.Write(table.Rows.Count);
                foreach (DataRow row in table.Rows)
                {
                    foreach (DataColumn column in table.Columns)
                    {
                        WriteString(writer, Convert.ToString(row[column], CultureInfo.InvariantCulture));
                    }
                }
            }
            writer.Flush();
            return stream.ToArray();
        }

        #endregion

        #region Public properties

        public DataSet FileContent
        {
            get { return m_content; }
        }

        #endregion

        #region Private methods

        private static DataSet Parse(byte[] binary)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(binary));
            byte[] magic = reader.ReadBytes(m_magic.Length);
            for (int i = 0; i < m_magic.Length; i++)
            {
                if (magic.Length != m_magic.Length || magic[i] != m_magic[i])
                    throw new ArgumentException("Bad header.");
            }
            DataSet content = new DataSet();
            int tableCount = ReadCount(reader);
            for (int t = 0; t < tableCount; t++)
            {
                DataTable table = new DataTable(ReadString(reader));
                int columnCount = ReadCount(reader);
                for (int c = 0; c < columnCount; c++)
                {
                    table.Columns.Add(ReadString(reader));
                }
                int rowCount = ReadCount(reader);
                for (int r = 0; r < rowCount; r++)
                {
                    DataRow row = table.NewRow();
                    for (int c = 0; c < columnCount; c++)
                    {
                        row[c] = ReadString(reader);
                    }
                    table.Rows.Add(row);
                }
                content.Tables.Add(table);
            }
            if (reader.BaseStream.Position != reader.BaseStream.Length)
                throw new ArgumentException("Data after the last table.");
            return content;
        }

        private static int ReadCount(BinaryReader reader)
        {
            // A count or length can never exceed the bytes left, which keeps garbage from
            // allocating huge arrays.
            int count = reader.ReadInt32();
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new ArgumentException("Bad count " + count + ".");
            return count;
        }

        private static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(reader.ReadBytes(ReadCount(reader)));
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        #endregion
    }
}
