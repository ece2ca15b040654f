/*
 * Exercises the file layer end to end: VDB data sets are turned into bytes and parsed back,
 * malformed VDB bytes are refused, and a VCX package is built on disk from VDB, VBN and plain
 * files, zipped and reopened. MakePackage lays out the folder and its Package.xml listing. The
 * package test then checks the file tree, the per-file attributes, and the language and table
 * objects the reader derives from file names and contents. Each run works in its own GUID-named
 * temporary folder, so runs never share files.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using FileHandler;
using Xunit;

namespace DCT.Tests
{
    public class FileHandlerTests
    {
        // Table 79 as it lies in micro memory: flags Unpacked, columns ID (INT, 2) and V (STRING, 6),
        // row size 8, header 6 + 7 + 6 = 19 bytes, then two rows.
        private static readonly byte[] m_table79 =
        {
            0x81, 2, 8, 0, 19, 0,
            (byte)'I', (byte)'D', 0, 3, 0, 2, 0,
            (byte)'V', 0, 9, 0, 6, 0,
            0xFF, 0xFF, (byte)'d', (byte)'a', (byte)'t', (byte)'e', 0, 0,
            0x2A, 0x00, (byte)'x', 0, 0, 0, 0, 0
        };

        private static string TempFolder()
        {
            // The GUID makes every folder name unique, so repeated or parallel runs cannot meet
            // each other's files.
            string folder = Path.Combine(Path.GetTempPath(), "dct-fh-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string[][] Rows(DataTable table)
        {
            // Casts every cell to string, which works only because tables read back from VDB and
            // VBN hold strings; a cell of any other type, DBNull included, would throw
            // InvalidCastException.
            return table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => (string)v).ToArray()).ToArray();
        }

        [Fact]
        public void VdbRoundTripKeepsTablesColumnsAndRowOrderAsStrings()
        {
            DataSet content = new DataSet();
            DataTable first = content.Tables.Add("DL_SIGNALS");
            first.Columns.Add("Signal");
            // Count is typed int, yet after the round trip it comes back as the strings "3" and
            // "1".
            first.Columns.Add("Count", typeof(int));
            first.Rows.Add("Speed", 3);
            // The umlaut and the newline check that text passes through the byte form unchanged,
            // and the DBNull cell must come back as an empty string.
            first.Rows.Add("Äpfel\n", DBNull.Value);
            first.Rows.Add("Torque", 1);
            // TEXTS has a column but no rows, so the round trip must keep an empty table together
            // with its name.
            DataTable second = content.Tables.Add("TEXTS");
            second.Columns.Add("Text");

            // The inner VDBFile writes the bytes and the outer one parses them, so only what the
            // binary form carries reaches read.
            DataSet read = new VDBFile(new VDBFile(content).GetAsBinary()).FileContent;

            Assert.Equal(new[] { "DL_SIGNALS", "TEXTS" }, read.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(new[] { "Signal", "Count" }, read.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { new[] { "Speed", "3" }, new[] { "Äpfel\n", "" }, new[] { "Torque", "1" } }, Rows(read.Tables[0]));
            Assert.Empty(read.Tables["TEXTS"].Rows);
        }

        /// <summary>
        /// The last case is the eight-byte file with no tables plus one extra byte, so trailing
        /// data is refused rather than ignored.
        /// </summary>
        [Theory]
        [InlineData("56-44-43-01-00-00-00-00")]                   // wrong magic
        [InlineData("56-44-42-01-01-00-00-00")]                   // table promised, none there
        [InlineData("56-44-42-01-01-00-00-00-FF-FF-FF-7F")]       // name longer than the data
        [InlineData("56-44-42-01-00-00-00-00-00")]                // a byte after the last table
        public void VdbRefusesBytesThatAreNotAVdbFile(string hex)
        {
            byte[] bytes = hex.Split('-').Select(h => Convert.ToByte(h, 16)).ToArray();

            // Assert.Throws matches the exact type, so the constructor must throw
            // ArgumentException itself, not a subclass, and must not return partial content.
            Assert.Throws<ArgumentException>(() => new VDBFile(bytes));
        }

        private static string MakePackage()
        {
            string folder = TempFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Tables"));
            Directory.CreateDirectory(Path.Combine(folder, "Languages"));
            Directory.CreateDirectory(Path.Combine(folder, "Docs"));

            DataSet link = new DataSet();
            DataTable texts = link.Tables.Add("ApplicationTexts");
            texts.Columns.Add("T"); texts.Columns.Add("R"); texts.Columns.Add("TEXTR"); texts.Columns.Add("UNITTEXTR");
            texts.Rows.Add("79", "1", "2", "1");
            File.WriteAllBytes(Path.Combine(folder, "LanguageLink.vdb"), new VDBFile(link).GetAsBinary());

            DataSet english = new DataSet();
            english.Tables.Add("TEXTS").Columns.Add("Text");
            english.Tables[0].Rows.Add("rpm");
            english.Tables[0].Rows.Add("Speed");
            File.WriteAllBytes(Path.Combine(folder, "Languages", "100.vdb"), new VDBFile(english).GetAsBinary());
            File.WriteAllBytes(Path.Combine(folder, "Tables", "79.vbn"), m_table79);
            File.WriteAllText(Path.Combine(folder, "Docs", "readme.txt"), "hello");

            // Only the 79.vbn entry carries drive path, attribute, key, hooks and action; the
            // order of the entries sets the order of Root.Children, which is not alphabetical
            // here.
            File.WriteAllText(Path.Combine(folder, "Package.xml"),
                "<Package>" +
                "<File Path=\"LanguageLink.vdb\"/>" +
                "<File Path=\"Languages/100.vdb\"/>" +
                "<File Path=\"Tables/79.vbn\" PathOnDrive=\"/flash0/t79\" Attrib=\"r\" Key=\"k\" PreHook=\"a\" PostHook=\"b\" Action=\"copy\"/>" +
                "<File Path=\"Docs/readme.txt\"/>" +
                "</Package>");
            // The archive is a sibling of the folder, not inside it, so CreateZip does not pack
            // the archive into itself.
            string vcx = folder + ".vcx";
            new Zip().CreateZip(vcx, folder);
            return vcx;
        }

        [Fact]
        public void VcxPackageIsReadIntoItsFileTreeTablesAndLanguages()
        {
            VCXPackage package = new VCXPackage(MakePackage());

            // The root holds the top-level file and one node per subfolder, in the order the
            // folders first appear in Package.xml.
            Assert.Equal(new[] { "LanguageLink.vdb", "Languages", "Tables", "Docs" }, package.Root.Children.Select(c => c.Path));
            // Children[2] is the Tables folder; its only child is the node for 79.vbn.
            VCXFile table = (VCXFile)package.Root.Children[2].Children.Single();
            Assert.Equal(new[] { "Tables/79.vbn", "/flash0/t79", "r", "k", "a", "b", "copy" },
                new[] { table.Path, table.PathOnDrive, table.Attrib, table.Key, table.PreHook, table.PostHook, table.Action });
            // Parent links run from file to folder to root, and that root is the very object the
            // package exposes.
            Assert.Same(package.Root, table.Parent.Parent);
            // readme.txt is neither VDB nor VBN, yet its raw bytes are kept as Content.
            Assert.Equal("hello", Encoding.ASCII.GetString(((VCXFile)package.Root.Children[3].Children[0]).Content));

            Assert.Equal("2", package.DCTLanguageLinkFile.FileContent.Tables["ApplicationTexts"].Rows[0]["TEXTR"]);
            DCTLanguage language = package.DCTLanguages.Single();
            // The number 100 comes from the file name Languages/100.vdb.
            Assert.Equal(100, language.Number);
            Assert.Equal("Speed", language.File.FileContent.Tables["TEXTS"].Rows[1]["Text"]);
            DCTTable dctTable = package.DCTTables.Single();
            // TableNo 79 comes from the file name Tables/79.vbn.
            Assert.Equal(79, dctTable.TableNo);
            // From m_table79: ID bytes 0xFF 0xFF read as -1 and 0x2A 0x00 as 42, so INT is signed
            // and little-endian, and the six-byte strings lose their trailing zero padding.
            Assert.Equal(new[] { new[] { "-1", "date" }, new[] { "42", "x" } }, Rows(dctTable.VBNFile.AsDataTable));
        }
    }
}
