/*
 * Tests ItemXMLParser, which writes a parameter or fault tree, its conversion pairs and its target
 * info to XML, reads them back into a new drive and exports CSV. Dump flattens a tree into one
 * line per element, so the written and reread trees are compared whole, including values, indexes
 * and group flags. ParameterTree and FaultTree build inputs with separators and quotes in text,
 * byte arrays, null values, nested attribute values and uneven attribute sets. The last theory
 * feeds hand-made XML that the reader must refuse with a set message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommUtils;
using DCTDomain;
using Xunit;

namespace DCT.Tests
{
    public class ParameterFileTests
    {
        private static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "dct-pf-" + Guid.NewGuid() + extension);
        }

        private static ItemAttribute Attribute(Element parent, string name, object value)
        {
            // The attribute copies drive, module, table and row from its parent, so only the name
            // and value vary.
            ItemAttribute attribute = new ItemAttribute(parent.Drive, parent.Module, parent.Table, parent.Row, name);
            attribute.Value = value;
            parent.AddElement(attribute);
            return attribute;
        }

        private static string Text(object value)
        {
            // Byte arrays print as hex so equal content gives equal lines; Convert.ToString turns
            // null into an empty string.
            return value is byte[] ? BitConverter.ToString((byte[])value) : Convert.ToString(value);
        }

        /// <summary>
        /// The tree as lines "depth kind M/T/R name=value", in child order.
        /// </summary>
        private static void Dump(Element element, int depth, List<string> lines)
        {
            // The kind checks are separate ifs, so an element matching more than one kind gets the
            // fields of each.
            string line = depth + " " + element.GetType().Name + " " + element.Module + "/" + element.Table + "/" + element.Row;
            if (element is ItemGroup)
                line += " " + ((ItemGroup)element).DefaultName + " " + element.NoIndex + " " + ((ItemGroup)element).GroupLoadedFromDrive;
            if (element is Item)
                line += " " + ((Item)element).DefaultIndex + " type " + ((Item)element).Type;
            if (element is ItemAttribute)
                line += " " + ((ItemAttribute)element).Name + "=" + Text(((ItemAttribute)element).Value);
            if (element is AttributeValue)
                line += " " + ((AttributeValue)element).Name + "=" + Text(((AttributeValue)element).Value);
            lines.Add(line);
            // Children follow their parent depth-first, so child order is part of the comparison.
            foreach (Element child in element.Children)
                Dump(child, depth + 1, lines);
        }

        private static List<string> Dump(ItemGroup root)
        {
            List<string> lines = new List<string>();
            Dump(root, 0, lines);
            return lines;
        }

        private static ItemGroup ParameterTree(Drive drive)
        {
            ItemGroup root = new ItemGroup(drive, 0, 0, 0);
            root.DefaultName = "Parameters";
            root.NoIndex = true;
            ItemGroup basic = new ItemGroup(drive, 4, 100, 1);
            root.AddElement(basic);
            // The semicolon forces quoting in the Group column of the PARAM CSV, which shows this
            // menu text for every item of the group.
            Attribute(basic, "MenuText", "Basic; settings");
            Item speed = new Item(drive, 4, 101, 1);
            basic.AddElement(speed);
            Attribute(speed, "ID", "102");
            // The quotes come out doubled inside a quoted CSV field.
            Attribute(speed, "Text", "Max \"speed\"");
            // Var gets its own AttributeValue child, so the dump also checks nesting below an
            // attribute.
            Attribute(speed, "Var", 1500).AddElement(new AttributeValue(drive, 4, 80, 12, "Type", "4"));
            Attribute(speed, "UnitText", "rpm");
            Item raw = new Item(drive, 4, 101, 2);
            // raw has no ID, a byte-array Var and a null Min, which give an empty ID cell,
            // Byte[]:0AFF and an empty Min cell.
            raw.DefaultIndex = "9.9";
            basic.AddElement(raw);
            Attribute(raw, "Text", "Raw");
            Attribute(raw, "Var", new byte[] { 0x0A, 0xFF });
            Attribute(raw, "Min", null);
            ItemGroup io = new ItemGroup(drive, 4, 200, 2);
            // io has no items, so it adds no CSV line, but its false flag must survive the XML
            // round trip.
            io.GroupLoadedFromDrive = false;
            root.AddElement(io);
            return root;
        }

        private static ItemGroup FaultTree(Drive drive)
        {
            ItemGroup root = new ItemGroup(drive, 4, 90, 0);
            root.DefaultName = "History";
            Item first = new Item(drive, 4, 90, 1);
            root.AddElement(first);
            Attribute(first, "Code", "12");
            Attribute(first, "Text", "Overcurrent; phase U");
            Item second = new Item(drive, 4, 90, 2);
            root.AddElement(second);
            Attribute(second, "Code", "7");
            // The two items carry different attributes, so the FAULT CSV columns are the union in
            // first-seen order and missing cells stay empty.
            Attribute(second, "Time", "12:00");
            return root;
        }

        /// <summary>
        /// CSV columns are the fixed ones followed by attribute names in the order they first
        /// appear in the tree; every line ends in a bare newline.
        /// </summary>
        [Theory]
        [InlineData(ItemXMLParser.DocumentType.PARAM,
            "Group;Module;Table;Row;ID;Text;Var;UnitText;Min\n" +
            "\"Basic; settings\";4;101;1;102;\"Max \"\"speed\"\"\";1500;rpm;\n" +
            "\"Basic; settings\";4;101;2;;Raw;Byte[]:0AFF;;\n")]
        [InlineData(ItemXMLParser.DocumentType.FAULT,
            "Module;Table;Row;Code;Text;Time\n" +
            "4;90;1;12;\"Overcurrent; phase U\";\n" +
            "4;90;2;7;;12:00\n")]
        [InlineData(ItemXMLParser.DocumentType.MONITOR, null)]
        public void DocumentIsWrittenReopenedAndExportedAsCsv(ItemXMLParser.DocumentType type, string csv)
        {
            Drive drive = new Drive(DriveProperties.DriveType.File);
            // MONITOR uses the parameter tree too.
            ItemGroup root = type == ItemXMLParser.DocumentType.FAULT ? FaultTree(drive) : ParameterTree(drive);
            ConvPairTables tables = new ConvPairTables();
            ConvPairTable pairs = new ConvPairTable(4, 300);
            pairs.AddPair(0, "Off", "");
            // The third argument of AddPair is what GetVisibleLock returns below.
            pairs.AddPair(1, "On", "1");
            tables.AddConvPairTable(pairs);
            MondeoIdentification versions = new MondeoIdentification();
            versions.ApplicationID = "A1";
            versions.SWPackageVersion = "2.3";
            TargetInfo info = new TargetInfo(100, "Demo", "Brand", "Type", "M100", 1);
            info.VersionInfos = versions;
            string xml = TempFile(".xml"), csvPath = TempFile(".csv");

            // Parse collects the tree and tables before WriteXML, and the same writer later
            // produces the CSV.
            ItemXMLParser writer = new ItemXMLParser(ItemXMLParser.Mode.WRITE, info, type, "1.0");
            writer.Parse(root, tables, new SpecialDataTypeFormatManager(tables));
            writer.WriteXML(xml);
            Drive reader = new Drive(DriveProperties.DriveType.File);
            ItemGroup readRoot = null;
            ConvPairTables readTables = null;
            // The reader starts without target info or version; OpenXML fills readRoot and
            // readTables through ref and puts the info and version on the reader drive.
            new ItemXMLParser(ItemXMLParser.Mode.READ, null, type, null).OpenXML(xml, reader, ref readRoot, ref readTables);

            Assert.Equal(Dump(root), Dump(readRoot));
            ConvPairTable readPairs = readTables.GetConvPairTables().Single();
            string on = null;
            Assert.True(readPairs.GetText(1, ref on));
            Assert.Equal(new object[] { 4, 300, "On", "1" }, new object[] { readPairs.Module, readPairs.Table, on, readPairs.GetVisibleLock(1) });
            TargetInfo readInfo = reader.CommunicationSettings.Info;
            // DeviceType comes back as ushort; the application ID and package version travel
            // through VersionInfos and are read as MondeoVersionInfos.
            Assert.Equal(new object[] { 100, "Demo", "Brand", "Type", "M100", (ushort)1, "A1", "2.3" },
                new object[] { readInfo.DriveModelType, readInfo.DriveName, readInfo.Brand, readInfo.DriveType, readInfo.MCode, readInfo.DeviceType,
                    readInfo.MondeoVersionInfos.ApplicationID, readInfo.MondeoVersionInfos.SWPackageVersion });
            Assert.Equal("1.0", reader.DriveProperties.Version);
            if (csv == null)
            {
                Exception refused = Assert.Throws<Exception>(() => writer.WriteCSV(csvPath));
                Assert.Equal("Failed to write parameters to CSV-file. CSV format not supported.", refused.Message);
                // The refusal comes before any CSV file is created.
                Assert.False(File.Exists(csvPath));
            }
            else
            {
                writer.WriteCSV(csvPath);
                Assert.Equal(csv, File.ReadAllText(csvPath));
            }
        }

        /// <summary>
        /// The Colour case carries the wording Enum.Parse uses for an unknown name.
        /// </summary>
        [Theory]
        [InlineData("<ItemGroup/><ConvPairTables/>", "Target info was not found.")]
        [InlineData("<TargetInfo DriveModelType='10'/><ItemGroup/>", "ConvPairTables missing from the XML-document.")]
        [InlineData("<TargetInfo/><ItemGroup><Item/></ItemGroup><ConvPairTables/>", "Type and / or value node(s) missing from the Item children!")]
        [InlineData("<TargetInfo/><ItemGroup Module='x'/><ConvPairTables/>", "Failed to parse Module-index!")]
        [InlineData("<TargetInfo Colour='red'/><ItemGroup/><ConvPairTables/>", "Requested value 'Colour' was not found.")]
        [InlineData("<TargetInfo/><ItemGroup/><ConvPairTables/><SpecialDataTypeFormatData><Extra/></SpecialDataTypeFormatData>", "Unexpected node Extra found.")]
        public void OpenXmlRefusesFilesOutsideTheFormat(string body, string reason)
        {
            string path = TempFile(".xml");
            File.WriteAllText(path, "<ROOT>" + body + "</ROOT>");
            ItemGroup root = null;
            ConvPairTables tables = null;

            // Every failure arrives as a plain Exception whose message is the fixed prefix
            // followed by the cause.
            Exception refused = Assert.Throws<Exception>(() => new ItemXMLParser(ItemXMLParser.Mode.READ, null, ItemXMLParser.DocumentType.PARAM, null)
                .OpenXML(path, new Drive(DriveProperties.DriveType.File), ref root, ref tables));

            Assert.Equal("Failed to open and parse XML-file. " + reason, refused.Message);
        }
    }
}
