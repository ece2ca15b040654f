#region Using directives

using System;
using System.Collections.Generic;
using System.Xml;

using ICSharpCode.SharpZipLib.Zip;

#endregion

namespace FileHandler
{
    /// <summary>
    /// An application package read from a .vcx file, which is a zip holding:
    /// "Package.xml", the package description: a root element with one
    /// &lt;File Path="..." PathOnDrive="..." Attrib="..." Key="..." PreHook="..." PostHook="..."
    /// Action="..."/&gt; per file, Path being the entry name in the zip ('/' separated) and the
    /// others the VCXFile fields (absent attributes read as "");
    /// and the files it lists. Every listed file is read into the VCXFile tree under Root; of
    /// these, "LanguageLink.vdb" is the language link file (table ApplicationTexts with T, R,
    /// TEXTR, UNITTEXTR), "Tables/{number}.vbn" are the parameter tables (VBN images) and
    /// "Languages/{number}.vdb" the texts of each language (table TEXTS with Text).
    /// </summary>
    public class VCXPackage
    {
        #region Constants

        private const string m_descriptionName = "Package.xml";
        private const string m_linkFileName = "LanguageLink.vdb";
        private const string m_tablesFolder = "Tables/";
        private const string m_languagesFolder = "Languages/";

        #endregion

        #region Private members

        private VCXFolder m_root = new VCXFolder(string.Empty);
        private VDBFile m_linkFile = new VDBFile(new System.Data.DataSet());
        private List<DCTLanguage> m_languages = new List<DCTLanguage>();
        private List<DCTTable> m_tables = new List<DCTTable>();

        #endregion

        #region Public methods

        /// <summary>
        /// Reads the package; throws when it is not a zip, has no description or lacks a listed
        /// file.
        /// </summary>
        public VCXPackage(string vcxFilePath)
        {
            using (ZipFile zip = new ZipFile(vcxFilePath))
            {
                ZipEntry descriptionEntry = zip.GetEntry(m_descriptionName);
                if (descriptionEntry == null)
                    throw new ArgumentException(vcxFilePath + " has no " + m_descriptionName + ".");
                XmlDocument description = new XmlDocument();
                description.Load(zip.GetInputStream(descriptionEntry));
                foreach (XmlElement element in description.DocumentElement.SelectNodes("File"))
                {
                    string path = element.GetAttribute("Path");
                    ZipEntry entry = zip.GetEntry(path);
                    if (entry == null)
                        throw new ArgumentException(vcxFilePath + " has no file " + path + ".");
                    VCXFile file = new VCXFile(path, element.GetAttribute("PathOnDrive"),
                        element.GetAttribute("Attrib"), element.GetAttribute("Key"),
                        element.GetAttribute("PreHook"), element.GetAttribute("PostHook"),
                        element.GetAttribute("Action"), zip.GetInputStream(entry), (int)entry.Size);
                    GetFolder(path).AddElement(file);
                    AddDCTFile(path, file.Content);
                }
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The top folder of the package's file tree.
        /// </summary>
        public VCXFolder Root
        {
            get { return m_root; }
        }

        /// <summary>
        /// An empty file when the package has none.
        /// </summary>
        public VDBFile DCTLanguageLinkFile
        {
            get { return m_linkFile; }
        }

        public IEnumerable<DCTLanguage> DCTLanguages
        {
            get { return m_languages; }
        }

        public IEnumerable<DCTTable> DCTTables
        {
            get { return m_tables; }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns the folder that holds the given path, creating the folders on the way.
        /// </summary>
        private VCXFolder GetFolder(string path)
        {
            VCXFolder folder = m_root;
            string[] parts = path.Split('/');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string folderPath = string.Join("/", parts, 0, i + 1);
                VCXFolder next = null;
                foreach (VCXFileSystemElement child in folder.Children)
                {
                    if (child is VCXFolder && child.Path == folderPath)
                        next = (VCXFolder)child;
                }
                if (next == null)
                {
                    next = new VCXFolder(folderPath);
                    folder.AddElement(next);
                }
                folder = next;
            }
            return folder;
        }

        private void AddDCTFile(string path, byte[] content)
        {
            if (path == m_linkFileName)
            {
                m_linkFile = new VDBFile(content);
            }
            else if (path.StartsWith(m_tablesFolder) && path.EndsWith(".vbn"))
            {
                ushort number = ushort.Parse(System.IO.Path.GetFileNameWithoutExtension(path));
                m_tables.Add(new DCTTable(number, VBNFile.FromBinary(number, content)));
            }
            else if (path.StartsWith(m_languagesFolder) && path.EndsWith(".vdb"))
            {
                int number = int.Parse(System.IO.Path.GetFileNameWithoutExtension(path));
                m_languages.Add(new DCTLanguage(number, new VDBFile(content)));
            }
        }

        #endregion
    }

    /// <summary>
    /// A folder of the package tree; Path is its path inside the package.
    /// </summary>
    public class VCXFolder : VCXFileSystemElement
    {
        #region Public methods

        public VCXFolder(string pathInVCX)
        {
            m_pathInVCX = pathInVCX;
        }

        public override void AddElement(VCXFileSystemElement element)
        {
            element.Parent = this;
            m_children.Add(element);
        }

        #endregion
    }

    /// <summary>
    /// One parameter table of a VCX package.
    /// </summary>
    public class DCTTable
    {
        #region Private members

        private int m_tableNo;
        private VBNFile m_file;

        #endregion

        #region Public methods

        public DCTTable(int tableNo, VBNFile file)
        {
            m_tableNo = tableNo;
            m_file = file;
        }

        #endregion

        #region Public properties

        public int TableNo
        {
            get { return m_tableNo; }
        }

        public VBNFile VBNFile
        {
            get { return m_file; }
        }

        #endregion
    }

    /// <summary>
    /// The texts of one language of a VCX package; Number is the language code.
    /// </summary>
    public class DCTLanguage
    {
        #region Private members

        private int m_number;
        private VDBFile m_file;

        #endregion

        #region Public methods

        public DCTLanguage(int number, VDBFile file)
        {
            m_number = number;
            m_file = file;
        }

        #endregion

        #region Public properties

        public int Number
        {
            get { return m_number; }
        }

        public VDBFile File
        {
            get { return m_file; }
        }

        #endregion
    }
}
