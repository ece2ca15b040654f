// Stand-in drive, micro side (not the maker's code): the memory image and the variables of a
// micro drive, built from its device file, that the EMI replacement's micro requests
// (ReadMemoryImage, ReadVariable, WriteVariable, ReadSystemVariable) are answered from.
// Placeholder: a drive whose device file describes no micro memory answers none of them.
using System;
using System.Xml;

namespace StandIn
{
    /// <summary>
    /// The micro memory of one stand-in drive. StandInDrive makes one per drive from the device
    /// file's root element; the EMI replacement calls it under the drive's lock, once per request.
    /// </summary>
    internal sealed partial class MicroMemory
    {
        private StandInDrive m_drive;

        /// <summary>
        /// drive: the stand-in drive it belongs to; device: the root element (Device) of its
        /// device file.
        /// </summary>
        internal MicroMemory(StandInDrive drive, XmlElement device)
        {
            m_drive = drive;
        }

        /// <summary>
        /// Up to length bytes of memory at address (memoryType 2 flash, 3 RAM, 8 EEPROM), each
        /// 16-bit word byte-swapped, as MicroCommunicationHandler reads them.
        /// </summary>
        internal bool ReadMemoryImage(byte requestType, uint address, byte length, byte memoryType, ref byte[] data)
        {
            return false;
        }

        /// <summary>
        /// A variable in drive byte order: module 0 a system variable by ID, module 1 a parameter
        /// by ID; iecType gets its IEC type.
        /// </summary>
        internal bool ReadVariable(byte module, ushort id, byte sub, ref byte iecType, ref byte[] data)
        {
            return false;
        }

        /// <summary>
        /// Writes a variable given in drive byte order ((0, 23) resets the active faults; (1, ID)
        /// a parameter).
        /// </summary>
        internal bool WriteVariable(byte module, ushort id, byte[] data)
        {
            return false;
        }

        internal bool ReadSystemVariable(ushort id, ref byte iecType, ref byte[] data)
        {
            return false;
        }
    }
}
