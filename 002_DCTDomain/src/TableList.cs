/*
 * Parses a table list from raw bytes into fixed-size entries and records the list's base address.
 * The entry size, 5 or 6, is passed in by the caller. TableListEntry decodes an ID, an address and
 * a row count, using a 16-bit address for 5-byte entries and a 24-bit address for 6-byte entries.
 */
using System;
using System.Collections.Generic;

internal class TableList
{
    private List<TableListEntry> m_tableListEntries = new List<TableListEntry>();
    private byte m_tableListEntrySize = 5;

    public TableList(byte[] data, byte entrySize, uint baseAddress) 
    {
        BaseAddress = baseAddress;
        int offset = 0;
        m_tableListEntrySize = entrySize;        

        // The length must be a multiple of the entry size: 30 bytes with size 6 give five entries,
        // and an empty array gives none.
        if (data.Length % m_tableListEntrySize != 0)
        {
            throw new Exception("Invalid TableList size!");
        }

        byte[] singleEntryHolder = new byte[m_tableListEntrySize];
        while (offset < data.Length)
        {
            // Each entry decodes into its own fields, so reusing this buffer does not change
            // earlier entries.
            Array.Copy(data, offset, singleEntryHolder, 0, singleEntryHolder.Length);

            TableListEntry entry = new TableListEntry(singleEntryHolder);
            Console.WriteLine("ENTRY " + entry.ID + ", row count " + entry.RowCount + ", address " + entry.Address.ToString("X2"));
            m_tableListEntries.Add(entry);
            offset += m_tableListEntrySize;
        }
    }

    public List<TableListEntry> TableListEntries
    {
        get { return m_tableListEntries; }
    }

    public uint BaseAddress { get; private set; }
}

internal class TableListEntry
{
    private byte m_ID;
    private uint m_address;
    private ushort m_rowCount;

    public TableListEntry(byte[] data) 
    {
        // An array that is neither 5 nor 6 bytes long leaves ID, address and row count all zero.
        if (data.Length == 5)
        {
            m_ID = data[0];
            // In the 5-byte layout, byte 0 is the ID, bytes 1 and 2 are a little-endian address,
            // and bytes 3 and 4 are the row count.
            m_address = (ushort)((uint)data[2] << 8);
            m_address += (uint)data[1];
            m_rowCount = (ushort)(data[4] << 8);
            m_rowCount += (ushort)(data[3]);
        }
        //FOR 5 AND 6
        if (data.Length == 6)
        {
            m_ID = data[0];
            // In the 6-byte layout, bytes 1 to 3 form the address, so 0x00, 0x20, 0x01 give
            // 0x012000; the row count moves to bytes 4 and 5.
            m_address = (uint)data[3] << 16;
            m_address += (uint)data[2] << 8;
            m_address += (uint)data[1];
            m_rowCount = (ushort)(data[5] << 8);
            m_rowCount += (ushort)(data[4]);
        }
        //FOR 5 AND 6        
    }

    public byte ID
    {
        get { return m_ID; }
    }

    public uint Address
    {
        get { return m_address; }
    }

    public ushort RowCount
    {
        get { return m_rowCount; }
    }
}
