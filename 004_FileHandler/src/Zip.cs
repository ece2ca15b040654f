#region Using directives

using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;

#endregion

namespace FileHandler
{
    /// <summary>
    /// Creates and reads zip files.
    /// </summary>
    public class Zip
    {
        #region Public methods

        /// <summary>
        /// Zips every file under sourceFolder, entry names relative to it, replacing any existing
        /// zip.
        /// </summary>
        public bool CreateZip(string zipFilePath, string sourceFolder)
        {
            FastZip fastZip = new FastZip();
            fastZip.CreateZip(zipFilePath, sourceFolder, true, null);
            return true;
        }

        /// <summary>
        /// Reads one entry; throws when the zip cannot be read or has no such entry.
        /// </summary>
        public bool GetFileFromZip(string zipFilePath, string entryName, out byte[] content)
        {
            using (ZipFile zip = new ZipFile(zipFilePath))
            {
                ZipEntry entry = zip.GetEntry(entryName);
                if (entry == null)
                    throw new FileNotFoundException(entryName + " is not in " + zipFilePath + ".");
                using (Stream input = zip.GetInputStream(entry))
                {
                    MemoryStream output = new MemoryStream();
                    input.CopyTo(output);
                    content = output.ToArray();
                }
            }
            return true;
        }

        #endregion
    }
}
