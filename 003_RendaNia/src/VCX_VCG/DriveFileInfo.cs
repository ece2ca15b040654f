using System;
using FileHandler;

namespace RendaNia.VCX_VCG
{
    /// <summary>
    /// What a drive tells of its software, used as the key to find its package in the store.
    /// </summary>
    public class DriveFileInfo
    {
        private VCGIdentification m_identification = new VCGIdentification();

        /// <summary>
        /// Never null; the fields left null are not part of the lookup.
        /// </summary>
        public VCGIdentification Identification
        {
            get { return m_identification; }
        }
    }
}
