/*
 * Tests parsing of micro memory structures and the file-backed memory used for debugging. A
 * 0x500-byte image holds a flash header, a table list and a module list, which are read through
 * MicroFileMemoryDebug and parsed by MicroFlashHeader, TableList and ModuleList. Further tests
 * cover the parsers' size checks, range checks on file reads and writes, the ordering of
 * SortableIndex, and row replacement in MTRStorage. Multi-byte numbers in the image are
 * little-endian throughout, as the asserted values show.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DCTDomain;
using Xunit;

namespace DCT.Tests
{
    public class MicroStructuresTests
    {
        private static byte[] Bytes(string hex)
        {
            return hex.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        /// <summary>
        /// 0x500 bytes of micro memory: the flash header at 0x300 (version 5, table list at 0x320,
        /// 12 bytes), the table list at 0x320 (two 6-byte entries) and the module list at 0x400.
        /// </summary>
        private static string MemoryFile()
        {
            // All other bytes stay zero, so the 0xEE checks below can tell whether a filled buffer
            // ever reached the file.
            byte[] memory = new byte[0x500];
            Bytes("05-00-14-00-00-10-00-00-00-20-00-00-20-03-0C-00-00-30-00-00").CopyTo(memory, 0x300);
            Bytes("78-00-04-01-02-00-4F-80-04-01-03-00").CopyTo(memory, 0x320);
            Bytes("20-03-00-02-00-20-6D-00-05-00-45-23-01-02-01").CopyTo(memory, 0x400);
            string path = Path.Combine(Path.GetTempPath(), "dct-mem-" + Guid.NewGuid() + ".bin");
            File.WriteAllBytes(path, memory);
            return path;
        }

        private static object[] Entry(TableListEntry entry)
        {
            return new object[] { entry.ID, entry.Address, entry.RowCount };
        }

        [Fact]
        public void MemoryImageParsesIntoHeaderTableListAndModuleList()
        {
            string path = MemoryFile();
            MicroFileMemoryDebug memory = new MicroFileMemoryDebug(path);
            byte[] data = new byte[20];

            // The 20-byte buffer is reused for every later read, so each parse takes only the
            // bytes just read.
            memory.read(0x300, 20, data);
            MicroFlashHeader header = new MicroFlashHeader(data);
            // Four-byte addresses read least significant byte first: 00-10-00-00 gives 0x1000 and
            // 00-30-00-00 gives 0x3000.
            Assert.Equal(new object[] { (ushort)5, (byte)20, 0x1000u, 0x2000u, (ushort)0x320, (ushort)12, 0x3000u },
                new object[] { header.Version, header.HeaderSize, header.SoftwareStartAddress, header.SpecialTaskStartAddress,
                    header.TableListHeaderAddress, header.TableListHeaderSize, header.AciTaskStartAddress });
            memory.read(header.TableListHeaderAddress, header.TableListHeaderSize, data);
            // TableList checks the data length, so the buffer is cut to the 12 list bytes before
            // parsing.
            TableList tables = new TableList(data.Take(header.TableListHeaderSize).ToArray(), 6, header.TableListHeaderAddress);
            // A six-byte entry is ID, a three-byte address and a two-byte row count: 78, then
            // 00-04-01 gives 0x10400, then 02-00 gives 2.
            Assert.Equal(new object[] { (byte)0x78, 0x10400u, (ushort)2 }, Entry(tables.TableListEntries[0]));
            Assert.Equal(new object[] { (byte)0x4F, 0x10480u, (ushort)3 }, Entry(tables.TableListEntries[1]));
            memory.read(0x400, 15, data);
            // The 15 bytes are three five-byte entries of a three-byte address and a two-byte
            // table count; the last, 45-23-01 and 02-01, gives 0x12345 and 0x102.
            ModuleList modules = new ModuleList(data.Take(15).ToArray());
            Assert.Equal(new[] { 0x320u, 0x6D20u, 0x12345u }, modules.ModuleListEntries.Select(e => e.Address));
            Assert.Equal(new[] { (ushort)2, (ushort)5, (ushort)0x102 }, modules.ModuleListEntries.Select(e => e.TableCount));

            // Overwrites the row-count bytes of the first table-list entry, at 0x320 + 4, and then
            // re-parses only that entry.
            memory.write(0x324, 2, new byte[] { 9, 0 });
            memory.read(0x320, 6, data);
            Assert.Equal(new object[] { (byte)0x78, 0x10400u, (ushort)9 }, Entry(new TableList(data.Take(6).ToArray(), 6, 0x320).TableListEntries[0]));
            // The write changes the file in place; its length stays 0x500.
            Assert.Equal(0x500, new FileInfo(path).Length);
        }

        [Fact]
        public void FiveByteTableListEntriesHoldASixteenBitAddress()
        {
            // With entry size 5 the address is only two bytes: 34-12 gives 0x1234, and the count
            // 00-01 gives 0x100.
            TableList tables = new TableList(Bytes("78-34-12-02-00-4F-00-80-00-01"), 5, 0x320);

            Assert.Equal(new object[] { (byte)0x78, 0x1234u, (ushort)2 }, Entry(tables.TableListEntries[0]));
            Assert.Equal(new object[] { (byte)0x4F, 0x8000u, (ushort)0x100 }, Entry(tables.TableListEntries[1]));
        }

        [Theory]
        [InlineData("module", 14, "Invalid ModuleList size!")]
        [InlineData("table", 11, "Invalid TableList size!")]
        [InlineData("header", 19, "Invalid Flash header size!")]
        public void StructuresRefuseDataOfTheWrongSize(string structure, int length, string message)
        {
            // Each length is one short of a size accepted above: 15 for the module list, 12 for
            // two six-byte entries, 20 for the header.
            byte[] data = new byte[length];
            Action parse = structure == "module" ? () => new ModuleList(data)
                : structure == "table" ? () => new TableList(data, 6, 0) : (Action)(() => new MicroFlashHeader(data));

            // Assert.Throws matches the exact type, so the parsers throw a plain Exception, not a
            // subclass.
            Assert.Equal(message, Assert.Throws<Exception>(parse).Message);
        }

        /// <summary>
        /// 0x4F0 + 0x20 and 0x4FF + 2 both run past the 0x500-byte file; length 4 with a two-byte
        /// buffer exceeds the buffer.
        /// </summary>
        [Theory]
        [InlineData(false, 0x4F0u, 0x20u, 0x20, "Failed to read from file. Index out of memory range.")]
        [InlineData(false, 0u, 4u, 2, "Failed to read from file. Length size bigger than actual data size.")]
        [InlineData(true, 0x4FFu, 2u, 2, "Failed to write into file. Index out of memory range.")]
        [InlineData(true, 0u, 4u, 2, "Failed to write into file. Length size bigger than actual data size.")]
        public void MemoryFileRefusesAccessOutsideItOrTheBuffer(bool write, uint address, uint length, int dataLength, string message)
        {
            string path = MemoryFile();
            MicroFileMemoryDebug memory = new MicroFileMemoryDebug(path);
            // 0xEE never occurs in the image, so any byte written despite the refusal would show
            // up in the file.
            byte[] data = Enumerable.Repeat((byte)0xEE, dataLength).ToArray();

            Exception refused = Assert.Throws<Exception>(() =>
            {
                if (write) memory.write(address, length, data); else memory.read(address, length, data);
            });

            Assert.Equal(message, refused.Message);
            Assert.DoesNotContain((byte)0xEE, File.ReadAllBytes(path));
        }

        [Fact]
        public void SortableIndexesOrderByNumericParts()
        {
            List<SortableIndex> indexes = new[] { "1.10", "2", "1.9", "1", "1.2.1" }.Select(i => new SortableIndex(i)).ToList();

            indexes.Sort();

            // Parts compare as numbers, so 1.9 comes before 1.10, and 1 comes before 1.2.1.
            Assert.Equal(new[] { "1", "1.2.1", "1.9", "1.10", "2" }, indexes.Select(i => i.Index));
        }

        [Theory]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("1.x", "0", 0)]
        [InlineData("", "0.1", -1)]
        public void SortableIndexPadsWithZerosAndReadsBadTextAsZero(string first, string second, int order)
        {
            // Missing parts count as zero, so 1.2 equals 1.2.0; 1.x equals 0, so unparsable text
            // counts as zero as a whole, not part by part; the empty index is below 0.1, and the
            // result is exactly -1.
            Assert.Equal(order, new SortableIndex(first).CompareTo(new SortableIndex(second)));
        }

        [Fact]
        public void SetRowReplacesTheRowStoredUnderTheSameAddress()
        {
            DataTable two = new DataTable();
            two.Columns.Add("A");
            two.Columns.Add("B");
            DataTable three = two.Clone();
            // The clone copies A and B, so three has one more column than two.
            three.Columns.Add("C");
            MTRStorage storage = new MTRStorage();
            storage.SetRow(1, 2, 3, two.Rows.Add("a", "b"));
            // The same three numbers as the row above, so this row replaces the two-column row
            // instead of adding one.
            storage.SetRow(1, 2, 3, three.Rows.Add("a", "b", "c"));
            storage.SetRow(1, 3, 1, two.Rows.Add("d", "e"));
            // DEBUGCount prints to the console; Console.Out is process-wide, so it is redirected
            // only around the call and restored in finally even if the call throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                storage.DEBUGCount();
            }
            finally
            {
                Console.SetOut(console);
            }

            // Two rows remain because of the replacement, one module because the first number is
            // always 1, and five columns: the replacing row's three plus two.
            Assert.Contains("MTR storage contains 2 rows, 2 tables, 1 modules, 5 table columns.", output.ToString());
        }
    }
}
