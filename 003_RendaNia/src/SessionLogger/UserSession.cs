/*
 * Holds one logging session. The constructor creates a fresh folder, and AddFile copies files into
 * it. Save writes the info XML into that folder, zips the folder into a file of the same name with
 * a .zip extension beside it, and deletes the folder once zipping succeeds. The folder no longer
 * exists after Save, so every AddFile call must come before Save.
 */
using FileHandler;
using System;
using System.IO;
using System.Xml.Serialization;

namespace RendaNia.SessionLogger
{
    public class UserSession
    {
        private const string m_userSessionFileName = "Session";
        private const string m_userSessionDateTimeFormat = "yyyy-MM-dd HH-mm-ss";

        UserSessionInfo m_USI;

        String m_filename = string.Empty;
        String m_filepath = string.Empty;
        String m_folderpath = string.Empty;

        public UserSession(String sessionFilesLocation)
        {
            DateTime dateTime = DateTime.Now;
            // The name splits on spaces into four parts: prefix, date, time and GUID.
            // UserSessionManager.CleanUp relies on that split to read a folder's age back. The
            // time uses hyphens, so the name is also valid as a path.
            m_filename = m_userSessionFileName + " " + dateTime.ToString(m_userSessionDateTimeFormat) + " " + Guid.NewGuid().ToString();
            m_filepath = Path.Combine(sessionFilesLocation, m_filename + "." + FileExtension);
            m_folderpath = Path.Combine(sessionFilesLocation, m_filename);
            // An existing folder of the same name is removed together with its contents, then
            // recreated empty.
            if (Directory.Exists(m_folderpath))
                Directory.Delete(m_folderpath, true);
            Directory.CreateDirectory(m_folderpath);
            m_USI = new UserSessionInfo(m_filepath, dateTime);
        }

        public void AddFile(String sourceFilePath, String destinationFilename)
        {
            // File.Copy is called without overwrite, so it throws if destinationFilename already
            // exists in the session folder.
            File.Copy(sourceFilePath, Path.Combine(m_folderpath, destinationFilename));
        }

        public void Save()
        {
            m_USI.Save();
            Zip zip = new Zip();
            // If zipping fails, the folder is kept and an exception is thrown.
            if (zip.CreateZip(m_filepath, m_folderpath) == true)
                Directory.Delete(m_folderpath, true);
            else
                throw new Exception("Failed to zip files.");
        }

        public static String FileExtension
        {
            get { return "zip"; }
        }

        public static String DateTimeFormat
        {
            get { return m_userSessionDateTimeFormat; }
        }

        public String FolderPath
        {
            get { return m_folderpath; }
        }
    }
}
