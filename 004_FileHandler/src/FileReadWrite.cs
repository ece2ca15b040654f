#region Using directives

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace FileHandler
{
    /// <summary>
    /// File system helpers.
    /// </summary>
    public static class FileReadWrite
    {
        #region Public methods

        /// <summary>
        /// Files directly in the folder that match the pattern, e.g. "*.zip".
        /// </summary>
        public static List<FileInfo> GetFiles(string folder, string searchPattern)
        {
            return new List<FileInfo>(new DirectoryInfo(folder).GetFiles(searchPattern, SearchOption.TopDirectoryOnly));
        }

        /// <summary>
        /// Folders directly in the folder.
        /// </summary>
        public static List<DirectoryInfo> GetFolders(string folder)
        {
            return new List<DirectoryInfo>(new DirectoryInfo(folder).GetDirectories("*", SearchOption.TopDirectoryOnly));
        }

        /// <summary>
        /// A readable stream over the bytes, at position 0.
        /// </summary>
        public static Stream ConvertByteArrayToStream(byte[] data)
        {
            return new MemoryStream(data);
        }

        #endregion
    }
}
