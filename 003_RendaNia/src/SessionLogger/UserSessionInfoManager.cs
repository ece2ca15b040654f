/*
 * Keeps the list of session infos for the session folder and caches it in UserSessionInfos.xml
 * there. The constructor uses the cache only when its count matches the zip count it is given.
 * Otherwise, or when no cache exists, it rebuilds the list by reading UserSessionInfo.xml out of
 * each zip. Zips that cannot be read are left out, so Infos.Count can fall below the zip count;
 * UserSessionManager uses that gap to detect invalid zips.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using FileHandler;

namespace RendaNia.SessionLogger
{
    public class UserSessionInfoManager
    {
        private const string m_userSessionInfosFileName = "UserSessionInfos.xml";

        String m_sessionFilesLocation = string.Empty;
        String m_infosFilepath = string.Empty;

        public UserSessionInfoManager(String sessionFilesLocation, int currentSessionAmount)
        {
            m_sessionFilesLocation = sessionFilesLocation;
            m_infosFilepath = Path.Combine(m_sessionFilesLocation, m_userSessionInfosFileName);

            Infos = new List<UserSessionInfo>();
            if (File.Exists(m_infosFilepath))
            {
                LoadInfos();
                // If loading failed, Infos is still the empty list. That counts as a mismatch
                // unless there are no zips.
                if (Infos.Count != currentSessionAmount)
                    BuildInfos();
            }
            else
                BuildInfos();
        }

        private void LoadInfos()
        {
            // Any read or parse error is caught and ignored, which leaves Infos unchanged.
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<UserSessionInfo>));
                using (TextReader tr = new StreamReader(m_infosFilepath))
                {
                    Infos = (List<UserSessionInfo>)ser.Deserialize(tr);
                    tr.Close();
                }
            }
            catch (Exception ex)
            {
                String s = ex.Message;
            }
        }

        private void BuildInfos()
        {
            // The list is cleared first, then refilled from the zips. An exception on one zip
            // skips only that zip.
            Infos.Clear();
            List<FileInfo> Files = FileReadWrite.GetFiles(m_sessionFilesLocation, "*." + UserSession.FileExtension);
            foreach (FileInfo FI in Files)
            {
                try
                {
                    byte[] content = null;
                    Zip zip = new Zip();
                    zip.GetFileFromZip(FI.FullName, UserSessionInfo.UserSessionInfoFileName, out content);
                    Stream stream = FileReadWrite.ConvertByteArrayToStream(content);
                    XmlSerializer ser = new XmlSerializer(typeof(UserSessionInfo));
                    TextReader tr = new StreamReader(stream);
                    UserSessionInfo usi = (UserSessionInfo)ser.Deserialize(tr);
                    tr.Close();
                    stream.Close();
                    Infos.Add(usi);
                }
                catch (Exception ex)
                {
                    String s = ex.Message;
                }
            }
        }

        private String GetOldestFilepath()
        {
            // Sorts Infos in place by Timestamp. Index 0 throws when the list is empty.
            Infos.Sort();
            return Infos[0].Filepath;
        }

        public void SaveInfos()
        {
            // Rebuilds from the zips on disk before writing, so the cache matches the zips present
            // at save time, including a session zip just written.
            BuildInfos();
            lock (Infos)
            {
                try
                {
                    XmlSerializer ser = new XmlSerializer(typeof(List<UserSessionInfo>));
                    using (TextWriter tw = new StreamWriter(m_infosFilepath))
                    {
                        ser.Serialize(tw, Infos);
                        tw.Close();
                    }
                }
                catch (Exception ex)
                {
                    String s = ex.Message;
                }
            }
        }

        public void ReloadInfos()
        {
            BuildInfos();
        }

        public List<UserSessionInfo> Infos { get; set; }
        public String FilepathToOldestUserSession
        {
            get
            {
                return GetOldestFilepath();
            }
        }
    }
}
