using System;
using FileHandler;

namespace RendaNia.VCX_VCG
{
    /// <summary>
    /// One VCG package of the package store, with a flag telling that its files changed since it
    /// was read or saved.
    /// </summary>
    public class PackageWrapper
    {
        private VCG m_vcgFile;
        private bool m_packageChanged;
        private String m_location;

        public VCG VCGFile
        {
            get { return m_vcgFile; }
            set { m_vcgFile = value; }
        }

        public bool PackageChanged
        {
            get { return m_packageChanged; }
            set { m_packageChanged = value; }
        }

        /// <summary>
        /// Folder of the package in the store; null until the package is first saved.
        /// </summary>
        internal String Location
        {
            get { return m_location; }
            set { m_location = value; }
        }
    }
}
