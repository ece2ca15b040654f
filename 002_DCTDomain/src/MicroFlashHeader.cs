/*
 * Decodes a flash header from at least 20 little-endian bytes into read-only fields: a 16-bit
 * version, a one-byte header size, three 32-bit start addresses, and a 16-bit table list address
 * and size.
 */
using System;

internal class MicroFlashHeader
{
    private ushort m_version = 0;
    private byte m_headerSize;
    private uint m_softwareStart = 0;
    private uint m_specialTaskStart = 0;

    private ushort m_tableListAddress = 0;
    private ushort m_tableListSize = 0;

    private uint m_aciTaskStart = 0;

    private byte m_MicroFlashHeaderSize = 20;

    public MicroFlashHeader(byte[] data)
    {
        // Longer arrays are accepted and any bytes past the twentieth are ignored; byte 3 is never
        // read.
        if (data.Length < m_MicroFlashHeaderSize)
        {
            throw new Exception("Invalid Flash header size!");
        }

        // The low byte comes first, so data[0]=0x05 and data[1]=0x00 give version 5.
        m_version += (ushort)(data[1] << 8);
        m_version += (ushort)(data[0]);

        m_headerSize = data[2];

        m_softwareStart += (uint)data[7] << 24;
        m_softwareStart += (uint)data[6] << 16;
        m_softwareStart += (uint)data[5] << 8;
        m_softwareStart += (uint)data[4];

        m_specialTaskStart += (uint)data[11] << 24;
        m_specialTaskStart += (uint)data[10] << 16;
        m_specialTaskStart += (uint)data[9] << 8;
        m_specialTaskStart += (uint)data[8];

               
        // The table list address uses only bytes 12 and 13, so it cannot hold values above 0xFFFF.
        m_tableListAddress += (ushort)(data[13] << 8);
        m_tableListAddress += (ushort)(data[12]);
        m_tableListSize += (ushort)(data[15] << 8);
        m_tableListSize += (ushort)(data[14]);

        m_aciTaskStart += (uint)data[19] << 24;
        m_aciTaskStart += (uint)data[18] << 16;
        m_aciTaskStart += (uint)data[17] << 8;
        m_aciTaskStart += (uint)data[16];
    }

    public ushort Version
    {
        get { return m_version; }
    }

    public byte HeaderSize
    {
        get { return m_headerSize; }
    }

    public uint SoftwareStartAddress
    {
        get { return m_softwareStart; }
    }

    public uint SpecialTaskStartAddress
    {
        get { return m_specialTaskStart; }
    }

    public ushort TableListHeaderSize
    {
        get { return m_tableListSize; }
    }

    public ushort TableListHeaderAddress
    {
        get { return m_tableListAddress; }
    }

    public uint AciTaskStartAddress
    {
        get { return m_aciTaskStart; }
    }
}
