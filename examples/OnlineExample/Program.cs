// Example: a new user connects to the shipped stand-in Mondeo drive over Ethernet
// (stubs/Communication/Devices/Mondeo.xml answers at 127.0.0.1:10001), identifies it, uploads the
// parameter tree, reads and writes one parameter, saves the tree as a parameter file and goes
// offline. Run: dotnet build examples/OnlineExample && mono examples/OnlineExample/bin/Debug/net48/OnlineExample.exe
using System;
using System.IO;
using DCTDomain;

namespace OnlineExample
{
    public static class Program
    {
        public static int Main()
        {
            // Tables loaded from the drive are kept in a package store; this example keeps it in a
            // folder of its own.
            string work = Path.Combine(Path.GetTempPath(), "DCTOnlineExample");
            // Directory.CreateDirectory leaves an existing folder as it is, so a second run reuses
            // the same work folder and the package store under it.
            Directory.CreateDirectory(work);
            RendaNia.VCX_VCG.PackageManager.StoreFolder = Path.Combine(work, "Packages");

            Drive drive = new Drive(DriveProperties.DriveType.Drive);
            drive.CommunicationSettings.Media = CommunicationSettings.CommunicationType.Ethernet;
            drive.CommunicationSettings.IP = "127.0.0.1";
            drive.CommunicationSettings.Port = "10001";
            // When no drive answers, the program exits with code 1 before it asks the drive
            // anything.
            if (!drive.CreateCommunication())
            {
                Console.WriteLine("No drive answers at 127.0.0.1:10001.");
                return 1;
            }

            TargetInfo info = drive.CheckDriveInformation();
            // The identification is kept in the settings before anything else is asked of the
            // drive, and the Model printed next is read from those same settings.
            drive.CommunicationSettings.Info = info;
            Console.WriteLine("Drive: " + info.DriveName + ", " + info.MCode + ", device type " + info.DeviceType + ", model " + drive.CommunicationSettings.Model);
            Console.WriteLine("Software package: " + info.MondeoVersionInfos.SWPackageID + " " + info.MondeoVersionInfos.SWPackageVersion
                + ", application: " + info.MondeoVersionInfos.ApplicationID + " " + info.MondeoVersionInfos.ApplicationRevision
                + ", serial number: " + info.MondeoVersionInfos.SerialNumber);

            drive.GoOnline();
            // wholeTree goes in by reference, so the upload can change it; starting it at true
            // asks for the whole tree and not only part of it.
            bool wholeTree = true;
            if (!drive.UploadTreeFromDrive(ref wholeTree, false))
            {
                Console.WriteLine("Upload failed.");
                // Goes offline before the early return so the link is not left online.
                drive.GoOffline();
                return 1;
            }
            Item maxFrequency = null;
            // Print walks the tree and leaves in maxFrequency the last item it meets with ID 102.
            Print(drive.RootGroup, "", ref maxFrequency);

            drive.ReadValue(maxFrequency, true);
            Console.WriteLine("Parameter " + maxFrequency.ItemID + " reads " + Value(maxFrequency));
            maxFrequency.SetValue("4500");
            byte status = 0;
            bool written = drive.WriteValue(maxFrequency, true, ref status);
            // Reading back after the write shows what the drive holds, whether or not it accepted
            // the 4500.
            drive.ReadValue(maxFrequency, false);
            Console.WriteLine("Write 4500: " + (written ? "OK" : "refused") + " (status " + status + "), reads back " + Value(maxFrequency));

            string file = Path.Combine(work, "parameters.xml");
            ItemXMLParser writer = new ItemXMLParser(ItemXMLParser.Mode.WRITE, info, ItemXMLParser.DocumentType.PARAM, "1.0");
            // Parse takes the tree together with the drive's conversion pair tables and SDT
            // formats, and it must run before WriteXML writes the file.
            writer.Parse(drive.RootGroup, drive.ConvPairTableStorage, drive.SDTFormatManager);
            writer.WriteXML(file);
            Console.WriteLine("Parameter file: " + file + " (" + new FileInfo(file).Length + " bytes)");

            drive.GoOffline();
            Console.WriteLine("Online: " + drive.IsOnline);
            // Lists every event stored during the run, including any logged while the drive went
            // offline.
            foreach (RendaNia.EventReporting.DCTEvent logged in RendaNia.EventReporting.EventStorage.Events)
                Console.WriteLine("Event: " + logged.ToString());
            return 0;
        }

        /// <summary>
        /// Prints the groups and items with their texts and values; finds parameter 102.
        /// </summary>
        private static void Print(ItemGroup group, string indent, ref Item maxFrequency)
        {
            // Recursion goes depth first: a group's bracketed Text comes first, then its children
            // indented two more spaces.
            foreach (Element element in group.Children)
            {
                if (element is ItemGroup)
                {
                    Console.WriteLine(indent + "[" + Attribute(element, "Text") + "]");
                    Print((ItemGroup)element, indent + "  ", ref maxFrequency);
                }
                else if (element is Item)
                {
                    Item item = (Item)element;
                    Console.WriteLine(indent + item.ItemID + " " + Attribute(item, "Text") + " = " + Value(item) + " " + Attribute(item, "UnitText"));
                    if (item.ItemID == 102)
                        maxFrequency = item;
                }
            }
        }

        private static string Value(Item item)
        {
            object value = null;
            // "?" stands in for any item whose GetValue returns false.
            return item.GetValue(ref value) ? Convert.ToString(value) : "?";
        }

        /// <summary>
        /// The text of a text attribute (its "Text" value).
        /// </summary>
        private static string Attribute(Element element, string name)
        {
            // The name is matched against the ItemAttribute children, and the value is taken from
            // that attribute's AttributeValue named "Text". For example, Attribute(item,
            // "UnitText") returns the Text value of the item's UnitText attribute.
            foreach (Element child in element.Children)
            {
                ItemAttribute attribute = child as ItemAttribute;
                if (attribute == null || attribute.Name != name)
                    continue;
                foreach (Element value in attribute.Children)
                {
                    if (value is AttributeValue && ((AttributeValue)value).Name == "Text")
                        return Convert.ToString(((AttributeValue)value).Value);
                }
            }
            // An element with no such attribute, or an attribute with no Text value, prints as an
            // empty string.
            return string.Empty;
        }
    }
}
