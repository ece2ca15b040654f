// Stand-in drive, micro side (not the maker's code): reads the Micro element of a device file and
// lays out the micro memory image from it (format: the top of MicroMemory.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace StandIn
{
    internal sealed partial class MicroMemory
    {
        #region Reading the device file
        private static byte[] NewMemory(XmlElement micro, string sizeAttribute, byte fill)
        {
            long size = micro.HasAttribute(sizeAttribute) ? StandInDrive.Number(micro, sizeAttribute) : m_defaultSize;
            byte[] memory = new byte[size];
            for (int i = 0; i < memory.Length; i++)
                memory[i] = fill;
            return memory;
        }

        private static MicroModule ReadModule(XmlElement element)
        {
            MicroModule module = new MicroModule();
            module.Number = (int)StandInDrive.Number(element, "Number");
            module.TableList = (uint)StandInDrive.Number(element, "TableList");
            if (element.HasAttribute("FlashHeader"))
                module.FlashHeader = (uint)StandInDrive.Number(element, "FlashHeader");
            module.HeaderVersion = element.HasAttribute("HeaderVersion") ? (int)StandInDrive.Number(element, "HeaderVersion") : m_wideEntryVersion;
            foreach (XmlElement tableElement in element.SelectNodes("Table"))
            {
                StandInDrive.Table table = new StandInDrive.Table();
                table.Module = module.Number;
                table.Number = (int)StandInDrive.Number(tableElement, "Id");
                module.Versions[table.Number] = tableElement.HasAttribute("Version") ? (byte)StandInDrive.Number(tableElement, "Version") : (byte)1;
                foreach (XmlElement columnElement in tableElement.SelectNodes("Column"))
                {
                    StandInDrive.Column column = new StandInDrive.Column();
                    column.Name = columnElement.GetAttribute("Name");
                    column.Type = (int)StandInDrive.Number(columnElement, "Type");
                    column.Size = columnElement.HasAttribute("Size") ? (int)StandInDrive.Number(columnElement, "Size") : m_converter.GetIECSize(column.Type);
                    table.Columns.Add(column);
                }
                foreach (XmlElement rowElement in tableElement.SelectNodes("Row"))
                {
                    string[] cells = new string[table.Columns.Count];
                    for (int i = 0; i < cells.Length; i++)
                        cells[i] = CellText(rowElement.GetAttribute(table.Columns[i].Name), table.Columns[i].Type);
                    table.Rows.Add(cells);
                }
                module.Tables.Add(table);
            }
            return module;
        }

        private static MicroVariable ParseVariable(XmlElement element)
        {
            MicroVariable variable = new MicroVariable();
            variable.Module = (int)StandInDrive.Number(element, "Module");
            variable.Row = (int)StandInDrive.Number(element, "Row");
            if (element.HasAttribute("Id"))
                variable.ID = (int)StandInDrive.Number(element, "Id");
            if (element.HasAttribute("System"))
                variable.System = (int)StandInDrive.Number(element, "System");
            variable.Type = (int)StandInDrive.Number(element, "Type");
            variable.Size = variable.Type == m_stringType ? (int)StandInDrive.Number(element, "Size") : m_converter.GetIECSize(variable.Type);
            variable.Address = (uint)StandInDrive.Number(element, "Address");
            variable.Value = CellText(element.GetAttribute("Value"), variable.Type);
            if (element.HasAttribute("Eeprom"))
                variable.Eeprom = (uint)StandInDrive.Number(element, "Eeprom");
            return variable;
        }

        /// <summary>
        /// A cell as the converter takes it: a one-letter SINT/USINT cell as its character code,
        /// 0x hexadecimal in an integer column as decimal, a missing number as 0.
        /// </summary>
        private static string CellText(string text, int type)
        {
            if (type == m_stringType)
                return text;
            if (text.Length == 0)
                return "0";
            if ((type == 2 || type == 5) && text.Length == 1 && !char.IsDigit(text[0]))
                return ((int)text[0]).ToString(CultureInfo.InvariantCulture);
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            return text;
        }

        /// <summary>
        /// Adds to each module with variables its var table 80: per row Type and Address.
        /// </summary>
        private void AddVarTables()
        {
            foreach (MicroModule module in m_modules)
            {
                StandInDrive.Table varTable = new StandInDrive.Table();
                varTable.Module = module.Number;
                varTable.Number = m_varTable;
                varTable.Columns.Add(new StandInDrive.Column { Name = "Type", Type = 6, Size = 2 });
                varTable.Columns.Add(new StandInDrive.Column { Name = "Address", Type = 6, Size = 2 });
                foreach (MicroVariable variable in m_variables)
                {
                    if (variable.Module != module.Number || variable.Row < 1)
                        continue;
                    while (varTable.Rows.Count < variable.Row)
                        varTable.Rows.Add(new string[] { "0", "0" });
                    varTable.Rows[variable.Row - 1] = new string[] { variable.Type.ToString(CultureInfo.InvariantCulture), variable.Address.ToString(CultureInfo.InvariantCulture) };
                }
                if (varTable.Rows.Count > 0)
                {
                    module.Tables.Add(varTable);
                    module.Versions[m_varTable] = 1;
                }
            }
        }
        #endregion

        #region Layout
        /// <summary>
        /// Places the module list and the variables in RAM (with their EEPROM copies), and each
        /// module's table list, tables and flash header in flash.
        /// </summary>
        private void Layout(uint moduleList)
        {
            List<byte> entries = new List<byte>();
            foreach (MicroModule module in m_modules)
            {
                List<byte[]> images = new List<byte[]>();
                foreach (StandInDrive.Table table in module.Tables)
                    images.Add(Image(table, module.Versions[table.Number]));
                uint address = Even(module.TableList + (uint)(6 * images.Count));
                List<byte> wide = new List<byte>();
                List<byte> narrow = new List<byte>();
                for (int i = 0; i < images.Count; i++)
                {
                    StandInDrive.Table table = module.Tables[i];
                    Place(m_flashType, address, images[i], "M" + module.Number + " table " + table.Number);
                    wide.Add((byte)table.Number);
                    AddLittleEndian(wide, address, 3);
                    AddLittleEndian(wide, (uint)table.Rows.Count, 2);
                    narrow.Add((byte)table.Number);
                    AddLittleEndian(narrow, Narrow(address, "M" + module.Number + " table " + table.Number), 2);
                    AddLittleEndian(narrow, (uint)table.Rows.Count, 2);
                    address = Even(address + (uint)images[i].Length);
                }
                Place(m_flashType, module.TableList, wide.ToArray(), "M" + module.Number + " table list");
                AddLittleEndian(entries, module.TableList, 3);
                AddLittleEndian(entries, (uint)module.Tables.Count, 2);
                if (module.FlashHeader == null)
                    continue;
                uint list = module.TableList;
                uint listSize = (uint)wide.Count;
                if (module.HeaderVersion != m_wideEntryVersion)
                {
                    list = address;
                    listSize = (uint)narrow.Count;
                    Place(m_flashType, list, narrow.ToArray(), "M" + module.Number + " 5-byte table list");
                }
                List<byte> header = new List<byte>();
                AddLittleEndian(header, (uint)module.HeaderVersion, 2);
                header.Add(m_flashHeaderSize);
                header.Add(0);
                AddLittleEndian(header, 0, 8);
                AddLittleEndian(header, Narrow(list, "M" + module.Number + " table list"), 2);
                AddLittleEndian(header, listSize, 2);
                AddLittleEndian(header, 0, 4);
                Place(m_flashType, module.FlashHeader.Value, header.ToArray(), "M" + module.Number + " flash header");
            }
            Place(m_ramType, moduleList, entries.ToArray(), "module list");
            foreach (MicroVariable variable in m_variables)
            {
                string name = "variable at 0x" + variable.Address.ToString("X", CultureInfo.InvariantCulture);
                byte[] value = StandInDrive.Encode(variable.Value, variable.Type, variable.Size);
                Place(m_ramType, variable.Address, value, name);
                if (variable.Eeprom != null)
                    Place(m_eepromType, variable.Eeprom.Value, value, "EEPROM copy of the " + name);
            }
        }

        /// <summary>
        /// The VBN image of a table: fixed header, column descriptors, rows (values little-endian).
        /// </summary>
        private static byte[] Image(StandInDrive.Table table, byte version)
        {
            List<byte> descriptors = new List<byte>();
            int rowSize = 0;
            foreach (StandInDrive.Column column in table.Columns)
            {
                descriptors.AddRange(Encoding.GetEncoding("ISO-8859-1").GetBytes(column.Name));
                descriptors.Add(0);
                AddLittleEndian(descriptors, (uint)column.Type, 2);
                AddLittleEndian(descriptors, (uint)column.Size, 2);
                rowSize += column.Size;
            }
            List<byte> image = new List<byte>();
            image.Add(version);
            image.Add((byte)table.Columns.Count);
            AddLittleEndian(image, (uint)rowSize, 2);
            AddLittleEndian(image, (uint)(6 + descriptors.Count), 2);
            image.AddRange(descriptors);
            foreach (string[] row in table.Rows)
            {
                for (int i = 0; i < row.Length; i++)
                    image.AddRange(StandInDrive.Encode(row[i], table.Columns[i].Type, table.Columns[i].Size));
            }
            return image.ToArray();
        }

        /// <summary>
        /// Writes bytes into a memory; a device file error when they lie outside it or on bytes
        /// already placed.
        /// </summary>
        private void Place(byte memoryType, uint address, byte[] bytes, string what)
        {
            byte[] memory = m_memories[memoryType];
            uint end = address + (uint)bytes.Length;
            if (end > memory.Length)
                throw new FormatException("Device file: the " + what + " lies outside the micro memory.");
            foreach (KeyValuePair<string, uint[]> placed in m_placed)
            {
                if (placed.Value[0] == memoryType && address < placed.Value[2] && placed.Value[1] < end)
                    throw new FormatException("Device file: the " + what + " overlaps the " + placed.Key + ".");
            }
            m_placed.Add(new KeyValuePair<string, uint[]>(what, new uint[] { memoryType, address, end }));
            bytes.CopyTo(memory, address);
        }

        private static uint Narrow(uint address, string what)
        {
            if (address > ushort.MaxValue)
                throw new FormatException("Device file: the " + what + " lies above 0xFFFF, where a 16-bit address cannot reach it.");
            return address;
        }

        private static uint Even(uint address)
        {
            return (address + 1) & ~1u;
        }

        private static void AddLittleEndian(List<byte> data, uint value, int count)
        {
            for (int i = 0; i < count; i++, value >>= 8)
                data.Add((byte)value);
        }
        #endregion
    }
}
