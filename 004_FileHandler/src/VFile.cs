#region Using directives

using System;

#endregion

namespace FileHandler
{
    /// <summary>
    /// Base of every file a package (VCG, VCX) or a session holds. A file can always be written
    /// out as bytes, so a package store can persist it without knowing its kind.
    /// </summary>
    public abstract class VFile
    {
        #region Public methods

        /// <summary>
        /// Returns the file as it is stored.
        /// </summary>
        public abstract byte[] GetAsBinary();

        #endregion
    }
}
