using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using FileHandler;

namespace RendaNia.VCX_VCG
{
    /// <summary>
    /// The package store: a folder holding one folder per package. A package folder holds
    /// Identification.xml and one folder per VCG folder, in which each file lies under its VCG
    /// name with the extension .vbn or .vdb, as GetAsBinary writes it. A VBN file's name is its ID,
    /// as every caller names them.
    /// </summary>
    public static class PackageManager
    {
        private const String m_identificationFileName = "Identification.xml";
        private const String m_vbnExtension = ".vbn";
        private const String m_vdbExtension = ".vdb";

        private static String m_storeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DCT", "Packages");
        private static object m_lock = new object();

        /// <summary>
        /// Writes the package to its folder, a new one for a package never saved. A package read
        /// from the store is written only when PackageChanged is set. Files already in the folder
        /// stay unless overwritten, so packages read twice from the same folder add up.
        /// </summary>
        public static void SavePackage(PackageWrapper package)
        {
            lock (m_lock)
            {
                if (package.Location != null && !package.PackageChanged)
                    return;
                if (package.Location == null)
                    package.Location = Path.Combine(m_storeFolder, Guid.NewGuid().ToString("N"));

                Directory.CreateDirectory(package.Location);
                WriteIdentification(package.VCGFile.IdentificationInfo, Path.Combine(package.Location, m_identificationFileName));
                foreach (Tuple<String, String, VFile> file in package.VCGFile.Files)
                {
                    String folder = Path.Combine(package.Location, file.Item1);
                    Directory.CreateDirectory(folder);
                    String extension = file.Item3 is VBNFile ? m_vbnExtension : m_vdbExtension;
                    File.WriteAllBytes(Path.Combine(folder, file.Item2 + extension), file.Item3.GetAsBinary());
                }
                package.PackageChanged = false;
            }
        }

        /// <summary>
        /// Returns the first stored package that matches, read from disk, or null.
        /// </summary>
        public static PackageWrapper FindPackage(DriveFileInfo info)
        {
            lock (m_lock)
            {
                if (!Directory.Exists(m_storeFolder))
                    return null;
                foreach (String location in Directory.GetDirectories(m_storeFolder))
                {
                    String identificationPath = Path.Combine(location, m_identificationFileName);
                    if (!File.Exists(identificationPath))
                        continue;
                    VCGIdentification stored = ReadIdentification(identificationPath);
                    if (Matches(info.Identification, stored))
                        return ReadPackage(location, stored);
                }
                return null;
            }
        }

        /// <summary>
        /// Every field the lookup sets must equal the stored one; the fields it leaves null are not
        /// compared. MCode and DeviceType name only the kind of drive, so a lookup must also set
        /// one of the version fields, or it matches nothing.
        /// </summary>
        private static bool Matches(VCGIdentification lookup, VCGIdentification stored)
        {
            bool versionCompared = false;
            foreach (PropertyInfo property in typeof(VCGIdentification).GetProperties())
            {
                object wanted = property.GetValue(lookup, null);
                if (wanted == null)
                    continue;
                object found = property.GetValue(stored, null);
                if (wanted is byte[])
                {
                    if (found == null || !((byte[])wanted).SequenceEqual((byte[])found))
                        return false;
                }
                else if (!wanted.Equals(found))
                    return false;
                if (property.Name != "MCode" && property.Name != "DeviceType")
                    versionCompared = true;
            }
            return versionCompared;
        }

        /// <summary>
        /// One element per field that is not null (byte arrays in Base64), then one ModuleFolder
        /// element per module folder pair.
        /// </summary>
        private static void WriteIdentification(VCGIdentification identification, String path)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartElement("VCGIdentification");
                foreach (PropertyInfo property in typeof(VCGIdentification).GetProperties())
                {
                    object value = property.GetValue(identification, null);
                    if (value == null)
                        continue;
                    writer.WriteElementString(property.Name, value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                foreach (ModuleFolderPair pair in identification.ModuleFolderList)
                {
                    writer.WriteStartElement("ModuleFolder");
                    writer.WriteAttributeString("Module", pair.Module.ToString());
                    writer.WriteAttributeString("Folder", pair.Folder);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static VCGIdentification ReadIdentification(String path)
        {
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.Load(path);
            VCGIdentification identification = new VCGIdentification();
            foreach (XmlElement element in document.DocumentElement.SelectNodes("*"))
            {
                if (element.Name == "ModuleFolder")
                {
                    MicroModuleType module = (MicroModuleType)Enum.Parse(typeof(MicroModuleType), element.GetAttribute("Module"));
                    identification.ModuleFolderList.Add(new ModuleFolderPair(module, element.GetAttribute("Folder")));
                    continue;
                }
                PropertyInfo property = typeof(VCGIdentification).GetProperty(element.Name);
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type == typeof(byte[]))
                    property.SetValue(identification, Convert.FromBase64String(element.InnerText), null);
                else
                    property.SetValue(identification, Convert.ChangeType(element.InnerText, type, CultureInfo.InvariantCulture), null);
            }
            return identification;
        }

        private static PackageWrapper ReadPackage(String location, VCGIdentification identification)
        {
            PackageWrapper package = new PackageWrapper();
            package.VCGFile = new VCG(identification);
            package.Location = location;
            foreach (String folder in Directory.GetDirectories(location))
            {
                foreach (String path in Directory.GetFiles(folder))
                {
                    String name = Path.GetFileNameWithoutExtension(path);
                    byte[] content = File.ReadAllBytes(path);
                    VFile file;
                    if (Path.GetExtension(path) == m_vbnExtension)
                        file = VBNFile.FromBinary(ushort.Parse(name), content);
                    else
                        file = new VDBFile(content);
                    package.VCGFile.AddFile(Path.GetFileName(folder), name, file);
                }
            }
            return package;
        }

        /// <summary>
        /// Folder of the store; by default DCT\Packages under the user's application data.
        /// </summary>
        public static String StoreFolder
        {
            get { return m_storeFolder; }
            set { m_storeFolder = value; }
        }
    }
}
