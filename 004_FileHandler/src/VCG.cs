#region Using directives

using System;
using System.Collections.Generic;

#endregion

namespace FileHandler
{
    /// <summary>
    /// Which micro module a table list belongs to: application, API system software or fieldbus.
    /// </summary>
    public enum MicroModuleType
    {
        UNDEFINED,
        APPL,
        API,
        FB
    }

    /// <summary>
    /// Maps a micro module to the VCG folder (its table list base address as text) under which its
    /// tables are stored.
    /// </summary>
    public class ModuleFolderPair
    {
        #region Private members

        private MicroModuleType m_module;
        private string m_folder;

        #endregion

        #region Public methods

        public ModuleFolderPair(MicroModuleType module, string folder)
        {
            m_module = module;
            m_folder = folder;
        }

        #endregion

        #region Public properties

        public MicroModuleType Module
        {
            get { return m_module; }
        }

        public string Folder
        {
            get { return m_folder; }
        }

        #endregion
    }

    /// <summary>
    /// The per-drive-version cache package: files kept by folder and name, plus the
    /// identification of the drive version they belong to.
    /// </summary>
    public class VCG
    {
        #region Private members

        private VCGIdentification m_identification;
        private Dictionary<string, Dictionary<string, VFile>> m_folders = new Dictionary<string, Dictionary<string, VFile>>();

        #endregion

        #region Public methods

        public VCG(VCGIdentification identification)
        {
            m_identification = identification;
        }

        /// <summary>
        /// Adds the file, replacing any file already under the same folder and name.
        /// </summary>
        public void AddFile(string folder, string name, VFile file)
        {
            if (!m_folders.ContainsKey(folder))
                m_folders.Add(folder, new Dictionary<string, VFile>());
            m_folders[folder][name] = file;
        }

        /// <summary>
        /// Returns null when there is no such file.
        /// </summary>
        public VFile GetFile(string folder, string name)
        {
            VFile file = null;
            Dictionary<string, VFile> files;
            if (m_folders.TryGetValue(folder, out files))
                files.TryGetValue(name, out file);
            return file;
        }

        #endregion

        #region Public properties

        public VCGIdentification IdentificationInfo
        {
            get { return m_identification; }
        }

        public int FileCount
        {
            get
            {
                int count = 0;
                foreach (Dictionary<string, VFile> files in m_folders.Values)
                    count += files.Count;
                return count;
            }
        }

        /// <summary>
        /// Every file with its folder and name, for a package store to save.
        /// </summary>
        public IEnumerable<Tuple<string, string, VFile>> Files
        {
            get
            {
                List<Tuple<string, string, VFile>> list = new List<Tuple<string, string, VFile>>();
                foreach (KeyValuePair<string, Dictionary<string, VFile>> folder in m_folders)
                {
                    foreach (KeyValuePair<string, VFile> file in folder.Value)
                        list.Add(Tuple.Create(folder.Key, file.Key, file.Value));
                }
                return list;
            }
        }

        #endregion
    }
}
