/*
 * Builds a minimal .vcx archive on disk and reads it back through VCXCommunicationHandler and
 * MicroTextProvider. The package is a zipped folder whose Package.xml lists its files. It holds a
 * LanguageLink.vdb that maps a table row to text rows, one binary table in Tables/120.vbn, and one
 * text table per language. The test checks the binary table's column names and row values and the
 * errors for a missing row or table. It also checks that texts and unit texts switch when
 * LanguageNumber changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DCTDomain;
using FileHandler;
using Xunit;

namespace DCT.Tests
{
    public class VCXTablesTests
    {
        private static byte[] Vdb(string name, string[] columns, params string[][] rows)
        {
            DataSet content = new DataSet();
            DataTable table = content.Tables.Add(name);
            foreach (string column in columns)
                table.Columns.Add(column);
            foreach (string[] row in rows)
                table.Rows.Add(row);
            // Each DataSet is turned into its binary VDB form through VDBFile, which is the form
            // stored in the archive.
            return new VDBFile(content).GetAsBinary();
        }

        private static VBNColumn Column(string name, ushort type, ushort size)
        {
            return new VBNColumn { Name = name, IECType = type, Size = size };
        }

        /// <summary>
        /// A .vcx as VCXPackage documents it: Package.xml, LanguageLink.vdb, Tables/120.vbn
        /// (Var UINT, Text STRING[4]; two rows) and the texts of languages 100 and 101.
        /// </summary>
        private static VCXPackage Package()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dct-vcx-" + Guid.NewGuid());
            // Each link row names table T, row R, text row TEXTR and unit text row UNITTEXTR. In
            // table 120, row 1 points at text 2 and unit text 1, and row 2 points at text 3 and
            // unit text 0.
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
            {
                { "LanguageLink.vdb", Vdb("ApplicationTexts", new[] { "T", "R", "TEXTR", "UNITTEXTR" },
                    new[] { "120", "1", "2", "1" }, new[] { "120", "2", "3", "0" }) },
                { "Languages/100.vdb", Vdb("TEXTS", new[] { "Text" }, new[] { "rpm" }, new[] { "Speed" }, new[] { "Ramp" }) },
                { "Languages/101.vdb", Vdb("TEXTS", new[] { "Text" }, new[] { "U/min" }, new[] { "Drehzahl" }) },
                { "Tables/120.vbn", new VBNFile(120, new VBNHeader(1, 6, new List<VBNColumn> { Column("Var", 6, 2), Column("Text", 9, 4) }, 2, 2),
                    new byte[] { 0x02, 0x01, (byte)'a', (byte)'b', 0, 0, 0x07, 0x00, (byte)'c', 0, 0, 0 }).GetAsBinary() },
            };
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                // Entries with sub-paths such as Languages/100.vdb need their folder created
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.Key)));
                File.WriteAllBytes(Path.Combine(folder, file.Key), file.Value);
            }
            // Package.xml lists every file path written above.
            File.WriteAllText(Path.Combine(folder, "Package.xml"),
                "<Package>" + string.Concat(files.Keys.Select(k => "<File Path=\"" + k + "\"/>")) + "</Package>");
            // The archive is written next to the folder with a .vcx extension and opened from
            // there.
            new Zip().CreateZip(folder + ".vcx", folder);
            return new VCXPackage(folder + ".vcx");
        }

        [Fact]
        public void PackageServesTablesRowsAndTextsInTwoLanguages()
        {
            VCXPackage package = Package();
            VCXCommunicationHandler handler = new VCXCommunicationHandler(package);
            MicroTextProvider texts = new MicroTextProvider(package, 100);

            DataTable table = handler.GetDataTable(4, 120, true, Guid.Empty);
            Assert.Equal(new[] { "Var", "Text" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Rows are numbered from 1: row 2 is the second of the two rows, and its values come
            // back as strings.
            Assert.Equal(new object[] { "7", "c" }, handler.GetDataTableRow(4, 120, 2, true, Guid.Empty).ItemArray);
            Assert.Equal("Row number 3 not found. Table, module ID 4, table ID 120 rowcount is 2.",
                Assert.Throws<Exception>(() => handler.GetDataTableRow(4, 120, 3, true, Guid.Empty)).Message);
            Assert.Equal("Table, module ID 4, table ID 121 could not be found!",
                Assert.Throws<Exception>(() => handler.GetDataTable(4, 121, true, Guid.Empty, false)).Message);

            // In language 100, row 1 links to text 2 "Speed" and unit text 1 "rpm". Row 2 links to
            // text 3 "Ramp", and its unit text 0 gives an empty string.
            Assert.Equal(new[] { "Speed", "rpm", "Ramp", "" }, new[] { texts.GetText(120, 1), texts.GetUnitText(120, 1), texts.GetText(120, 2), texts.GetUnitText(120, 2) });
            texts.LanguageNumber = 101;
            // Language 101 has only two texts, so row 2's text 3 is not found and comes back
            // empty.
            Assert.Equal(new[] { "Drehzahl", "U/min", "" }, new[] { texts.GetText(120, 1), texts.GetUnitText(120, 1), texts.GetText(120, 2) });
        }
    }
}
