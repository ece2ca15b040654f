/*
 * Splits a raw byte array into fixed 5-byte module entries. Each entry holds a 24-bit
 * little-endian address and a 16-bit table count, and each is written to the console as it is
 * parsed.
 */
using System;
using System.Collections.Generic;

public class ModuleList
{
    private List<ModuleListEntry> m_moduleListEntries = new List<ModuleListEntry>();
    private byte m_moduleListEntrySize = 5;

    public ModuleList(byte[] data)
    {
        int offset = 0;

        // The length must be a multiple of 5: 15 bytes give three entries, 12 bytes throw, and an
        // empty array gives an empty list.
        if (data.Length % m_moduleListEntrySize != 0)
        {
            throw new Exception("Invalid ModuleList size!");
        }

        // One buffer is reused for every entry, which works because ModuleListEntry copies the
        // values into its own fields.
        byte[] singleEntryHolder = new byte[m_moduleListEntrySize];
        while (offset < data.Length)
        {
            Array.Copy(data, offset, singleEntryHolder, 0, singleEntryHolder.Length);

            ModuleListEntry entry = new ModuleListEntry(singleEntryHolder);
            m_moduleListEntries.Add(entry);
            Console.WriteLine("ENTRY " + (m_moduleListEntries.IndexOf(entry) + 1) + ", table count " + entry.TableCount + ", address " + entry.Address.ToString("X2"));
            offset += m_moduleListEntrySize;
        }
    }

    public List<ModuleListEntry> ModuleListEntries
    {
        get { return m_moduleListEntries; }
    }
}

public class ModuleListEntry
{
    private uint m_address;
    private ushort m_tableCount;

    public ModuleListEntry(byte[] data)
    {
        // Bytes 0x00, 0x10, 0x02 decode to address 0x021000.
        m_address = (uint)data[2] << 16;
        m_address += (uint)data[1] << 8;
        m_address += (uint)data[0];

        m_tableCount = (ushort)(data[4] << 8);
        m_tableCount += (ushort)data[3];
    }

    public uint Address
    {
        get { return m_address; }
    }

    public ushort TableCount
    {
        get { return m_tableCount; }
    }
}
