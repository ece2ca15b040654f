// Stand-in drive, micro side (not the maker's code, not a rebuild of a drive): the memory image
// and the variables of a micro drive, built from the Micro element of its device file, that the
// EMI replacement's micro requests (ReadMemoryImage, ReadVariable, WriteVariable,
// ReadSystemVariable) are answered from. Writes change the RAM (and EEPROM) bytes in memory.
//
// Device file format (child of Device; numbers decimal or 0x hexadecimal):
//
//   <Micro ModuleList="0x2000" FlashSize="0x10000" RamSize="0x4000" EepromSize="0x400">
//     <Module Number="4" TableList="0x1000" FlashHeader="0x300" HeaderVersion="4">
//       <Table Id="91" Version="1">               <!-- a VBN table; Id is its table list ID (0-255) -->
//         <Column Name="Letter" Type="5"/>         <!-- IEC type; Size defaults to the type's size -->
//         <Column Name="Text" Type="9" Size="8"/>   <!-- STRING: Size bytes, zero padded -->
//         <Row Letter="P" Text="..."/>              <!-- cells by column name; missing: 0 or "" -->
//       </Table>
//     </Module>
//     <Variables>
//       <Variable Module="4" Row="1" Id="101" Type="6" Address="0x2100" Value="0" Eeprom="0x10"/>
//       <Variable System="629" Type="6" Address="0x2200" Value="44"/>
//     </Variables>
//   </Micro>
//
// - Memory: flash (memory type 2), RAM (3) and EEPROM (8), each of the given size in bytes
//   (default 0x10000); unwritten flash reads 0xFF, RAM and EEPROM 0. The layout is checked: two
//   things placed on the same bytes, or outside their memory, are a device file error; so is a
//   5-byte table list entry or flash header that would need an address above 0xFFFF.
// - Modules, in module list order (DCT maps entry 0 to module 4 APPL, 1 to 70 API, 2 to 45 FB):
//   the module list (RAM at ModuleList) holds per module [table list address u24][table count
//   u16], little-endian. Each module's table list (flash at TableList) has one 6-byte entry per
//   table, [ID][address u24][row count u16], and the tables follow it, each an even address: the
//   VBN image, i.e. [version][column count][row size u16][header size u16] (little-endian), per
//   column its name, 0, [IEC type u16][size u16], then the rows back to back with each value
//   little-endian. A module with FlashHeader has the 20-byte flash header there: [version u16]
//   [header size 20][0][software start u32][special task start u32][table list address u16]
//   [table list size in bytes u16][ACI task start u32]; with HeaderVersion 5 (the default) it
//   points at the 6-byte table list, otherwise at a 5-byte one ([ID][address u16][row count u16])
//   laid out after the tables.
// - Cells: a one-letter cell of a SINT/USINT column is that character's code (Letter="P"); 0x
//   hexadecimal is taken in integer columns.
// - Variables live in RAM at Address (size of their Type, or Size for a STRING), value in the
//   converter's byte order (little-endian, as GetVarValueFromMicro reads them). Module and Row make
//   the variable row Row of that module's var table 80 (columns Type, Address; rows without a
//   variable are 0, 0), which is added to the module's tables. Id makes it a parameter read and
//   written by ID (ReadVariable/WriteVariable module 1), System a system variable (module 0, and
//   ReadSystemVariable). Eeprom keeps a copy of the value at that EEPROM address.
// - ReadMemoryImage answers up to the asked length (an even count, less at the end of the
//   memory) with each 16-bit word byte-swapped; an address outside the memory is refused.
//   ReadVariable answers the value in drive byte order (reversed; the callers swap it back) and
//   its IEC type. WriteVariable takes the value in drive byte order; it is refused for
//   an unknown variable, a value of another size, or a parameter value outside the Min or Max of
//   a table row with its ID: a literal (no MinTable/MaxTable column, or 255 in it) or, with 80
//   in it, the variable at that row of the module's var table.
// - System variables 629 (status word; bit 1024 fault, kept set while 383 is not 0), 21 (active
//   fault), 383 (active fault code) and 23 (fault reset: writing a non-zero value clears 21 and
//   383 and reads back 0) act as DriveCommunication and Drive.GetMotorStatus use them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CommUtils;

namespace StandIn
{
    /// <summary>
    /// The micro memory of one stand-in drive. StandInDrive makes one per drive from the device
    /// file's root element; the EMI replacement calls it under the drive's lock, once per request.
    /// </summary>
    internal sealed partial class MicroMemory
    {
        #region Types
        /// <summary>
        /// A variable in RAM: its var table row (module, row), parameter ID and system ID (-1 when
        /// none), IEC type, size, RAM address, EEPROM copy address (null when none) and the
        /// device file's value.
        /// </summary>
        private sealed class MicroVariable
        {
            internal int Module;
            internal int Row;
            internal int ID = -1;
            internal int System = -1;
            internal int Type;
            internal int Size;
            internal uint Address;
            internal uint? Eeprom;
            internal string Value;
        }

        /// <summary>
        /// One module: its number, table list and flash header addresses and its tables.
        /// </summary>
        private sealed class MicroModule
        {
            internal int Number;
            internal uint TableList;
            internal uint? FlashHeader;
            internal int HeaderVersion;
            internal List<StandInDrive.Table> Tables = new List<StandInDrive.Table>();
            internal Dictionary<int, byte> Versions = new Dictionary<int, byte>();
        }
        #endregion

        #region Constants
        private const byte m_flashType = 2;
        private const byte m_ramType = 3;
        private const byte m_eepromType = 8;
        private const int m_defaultSize = 0x10000;
        private const int m_stringType = 9;

        private const int m_varTable = 80;
        private const int m_literalLimit = 255;
        private const int m_flashHeaderSize = 20;
        private const int m_wideEntryVersion = 5;

        /// <summary>
        /// System variables as DriveCommunication and Drive.GetMotorStatus use them.
        /// </summary>
        private const int m_statusID = 629;
        private const int m_activeFaultID = 21;
        private const int m_activeFaultCodeID = 383;
        private const int m_faultResetID = 23;
        private const uint m_statusFault = 1024;
        #endregion

        #region Fields
        private static readonly IECTypeConverter m_converter = new IECTypeConverter();

        private Dictionary<byte, byte[]> m_memories = new Dictionary<byte, byte[]>();
        private List<MicroModule> m_modules = new List<MicroModule>();
        private List<MicroVariable> m_variables = new List<MicroVariable>();
        private List<KeyValuePair<string, uint[]>> m_placed = new List<KeyValuePair<string, uint[]>>();
        #endregion

        /// <summary>
        /// drive: the stand-in drive it belongs to; device: the root element (Device) of its
        /// device file. A device file without a Micro element gives a drive with no micro memory.
        /// </summary>
        internal MicroMemory(StandInDrive drive, XmlElement device)
        {
            XmlElement micro = (XmlElement)device.SelectSingleNode("Micro");
            if (micro == null)
                return;
            m_memories[m_flashType] = NewMemory(micro, "FlashSize", 0xFF);
            m_memories[m_ramType] = NewMemory(micro, "RamSize", 0);
            m_memories[m_eepromType] = NewMemory(micro, "EepromSize", 0);
            foreach (XmlElement element in micro.SelectNodes("Module"))
                m_modules.Add(ReadModule(element));
            foreach (XmlElement element in micro.SelectNodes("Variables/Variable"))
                m_variables.Add(ParseVariable(element));
            AddVarTables();
            Layout((uint)StandInDrive.Number(micro, "ModuleList"));
            UpdateStatus();
        }

        #region Requests
        /// <summary>
        /// Up to length bytes of memory at address (memoryType 2 flash, 3 RAM, 8 EEPROM), each
        /// 16-bit word byte-swapped, as MicroCommunicationHandler reads them.
        /// </summary>
        internal bool ReadMemoryImage(byte requestType, uint address, byte length, byte memoryType, ref byte[] data)
        {
            byte[] memory;
            if (!m_memories.TryGetValue(memoryType, out memory) || address >= memory.Length)
                return false;
            int count = (int)Math.Min(length, memory.Length - address) & ~1;
            byte[] reply = new byte[count];
            for (int i = 0; i < count; i += 2)
            {
                reply[i] = memory[address + i + 1];
                reply[i + 1] = memory[address + i];
            }
            data = reply;
            return true;
        }

        /// <summary>
        /// A variable in drive byte order: module 0 a system variable by ID, module 1 a parameter
        /// by ID; iecType gets its IEC type.
        /// </summary>
        internal bool ReadVariable(byte module, ushort id, byte sub, ref byte iecType, ref byte[] data)
        {
            MicroVariable variable = Find(module, id);
            if (variable == null)
                return false;
            iecType = (byte)variable.Type;
            data = Reverse(Read(variable));
            return true;
        }

        /// <summary>
        /// Writes a variable given in drive byte order ((0, 23) resets the active faults; (1, ID)
        /// a parameter). False for an unknown variable, a value of another size or a parameter
        /// value outside its limits.
        /// </summary>
        internal bool WriteVariable(byte module, ushort id, byte[] data)
        {
            MicroVariable variable = Find(module, id);
            if (variable == null || data == null || data.Length != variable.Size)
                return false;
            byte[] value = Reverse(data);
            if (module == 1 && !WithinLimits(variable, value))
                return false;
            Store(variable, value);
            if (module == 0 && id == m_faultResetID && Number(value) != 0)
            {
                foreach (int cleared in new int[] { m_activeFaultID, m_activeFaultCodeID, m_faultResetID })
                {
                    MicroVariable fault = Find(0, (ushort)cleared);
                    if (fault != null)
                        Store(fault, new byte[fault.Size]);
                }
            }
            UpdateStatus();
            return true;
        }

        /// <summary>
        /// A system variable in drive byte order, as ReadVariable module 0.
        /// </summary>
        internal bool ReadSystemVariable(ushort id, ref byte iecType, ref byte[] data)
        {
            return ReadVariable(0, id, 0, ref iecType, ref data);
        }
        #endregion

        #region Variables
        private MicroVariable Find(byte module, ushort id)
        {
            if (module > 1)
                return null;
            return m_variables.Find(delegate(MicroVariable v) { return (module == 0 ? v.System : v.ID) == id; });
        }

        private byte[] Read(MicroVariable variable)
        {
            byte[] value = new byte[variable.Size];
            Array.Copy(m_memories[m_ramType], variable.Address, value, 0, value.Length);
            return value;
        }

        private void Store(MicroVariable variable, byte[] value)
        {
            value.CopyTo(m_memories[m_ramType], variable.Address);
            if (variable.Eeprom != null)
                value.CopyTo(m_memories[m_eepromType], variable.Eeprom.Value);
        }

        /// <summary>
        /// Keeps the status word's fault bit set while an active fault code is not 0.
        /// </summary>
        private void UpdateStatus()
        {
            MicroVariable status = Find(0, m_statusID);
            MicroVariable code = Find(0, m_activeFaultCodeID);
            if (status == null || code == null)
                return;
            ulong word = Number(Read(status)) & ~(ulong)m_statusFault;
            if (Number(Read(code)) != 0)
                word |= m_statusFault;
            byte[] value = new byte[status.Size];
            for (int i = 0; i < value.Length; i++, word >>= 8)
                value[i] = (byte)word;
            Store(status, value);
        }

        /// <summary>
        /// False when the value is below the Min or above the Max of a table row with the
        /// variable's ID.
        /// </summary>
        private bool WithinLimits(MicroVariable variable, byte[] value)
        {
            double number = NumericValue(value, variable.Type);
            foreach (MicroModule module in m_modules)
            {
                foreach (StandInDrive.Table table in module.Tables)
                {
                    for (int row = 1; table.IndexOf("ID") >= 0 && row <= table.Rows.Count; row++)
                    {
                        if (table.Cell(row, "ID") != variable.ID.ToString(CultureInfo.InvariantCulture))
                            continue;
                        double? min = Limit(module, table, row, "Min");
                        double? max = Limit(module, table, row, "Max");
                        if ((min != null && number < min) || (max != null && number > max))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The limit in column of a table row: the literal cell, or with 80 in column + "Table"
        /// the value of that var table row's variable; null when there is none.
        /// </summary>
        private double? Limit(MicroModule module, StandInDrive.Table table, int row, string column)
        {
            string cell = table.Cell(row, column);
            if (cell == null)
                return null;
            string link = table.Cell(row, column + "Table");
            if (link == null || link == m_literalLimit.ToString(CultureInfo.InvariantCulture))
                return double.Parse(cell, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (link != m_varTable.ToString(CultureInfo.InvariantCulture))
                return null;
            int varRow = int.Parse(cell, CultureInfo.InvariantCulture);
            MicroVariable linked = m_variables.Find(delegate(MicroVariable v) { return v.Module == module.Number && v.Row == varRow; });
            return linked == null ? (double?)null : NumericValue(Read(linked), linked.Type);
        }

        private static double NumericValue(byte[] value, int type)
        {
            string text = string.Empty;
            double number;
            if (!m_converter.ConvertToType(value, type, ref text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                return 0;
            return number;
        }

        /// <summary>
        /// A little-endian value as an unsigned number.
        /// </summary>
        private static ulong Number(byte[] value)
        {
            ulong number = 0;
            for (int i = value.Length - 1; i >= 0; i--)
                number = (number << 8) | value[i];
            return number;
        }

        private static byte[] Reverse(byte[] data)
        {
            byte[] reversed = (byte[])data.Clone();
            Array.Reverse(reversed);
            return reversed;
        }
        #endregion
    }
}
