/*
 * Applies the session limit to the session folder. The constructor deletes stale or unrecognised
 * folders, counts the zips, opens a new UserSession when the limit is above zero, builds the info
 * manager, drops zips without readable info, and deletes the oldest zips until the count fits the
 * limit. SaveCurrentSession frees one slot when the count has reached the limit, zips the current
 * session and refreshes the info cache. GetCurrentUserSessions refreshes the zip list, its count
 * and the infos together, so they stay in step after each deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileHandler;

namespace RendaNia.SessionLogger
{
    public class UserSessionManager
    {
        /// <summary>
        /// CleanUp keeps session folders that are fewer than this many whole days old.
        /// </summary>
        private const int m_preservationDays = 3;
        private ushort m_maxUserSessionAmount;
        private ushort m_currentUserSessionAmount;
        private List<FileInfo> m_currentUserSessions;
        private UserSession m_currentUserSession;
        private UserSessionInfoManager m_USIM;
        String m_sessionFilesLocation = string.Empty;

        public UserSessionManager(String sessionFilesLocation, ushort maxSessionAmount)
        {
            m_sessionFilesLocation = sessionFilesLocation;
            m_maxUserSessionAmount = maxSessionAmount;
            // CleanUp runs before the new UserSession folder is created, so the new folder never
            // appears in its list.
            CleanUp();
            GetCurrentUserSessions();
            if (m_maxUserSessionAmount > 0)
                m_currentUserSession = new UserSession(sessionFilesLocation);
            // m_USIM is still null at the first GetCurrentUserSessions call, so that call skips
            // the reload; the info manager builds its own list here instead.
            m_USIM = new UserSessionInfoManager(sessionFilesLocation, m_currentUserSessionAmount);
            // Fewer infos than zips means some zips lack a readable info file; those are deleted
            // and the zips counted again before the limit is applied.
            if (m_USIM.Infos.Count != m_currentUserSessionAmount)
            {
                InvalidZipCleanUp(sessionFilesLocation); // Clean up in case invalid zips exist.
                GetCurrentUserSessions();
            }
            DeleteRedundantUserSessions();
        }

        private void InvalidZipCleanUp(String sessionFileLocation)
        {
            List<FileInfo> Files = FileReadWrite.GetFiles(sessionFileLocation, "*." + UserSession.FileExtension);
            foreach (FileInfo FI in Files)
            {
                try
                {
                    byte[] content = null;
                    Zip zip = new Zip();
                    // Only whether this call throws matters; the extracted content is not used.
                    zip.GetFileFromZip(FI.FullName, UserSessionInfo.UserSessionInfoFileName, out content);
                }
                catch (Exception ex)
                {
                    try
                    {
                        File.Delete(FI.FullName);
                    }
                    catch (Exception ex2) { }
                }
            }
        }

        private void CleanUp()
        {
            List<DirectoryInfo> Directories = FileReadWrite.GetFolders(m_sessionFilesLocation);
            if (Directories.Count == 0)
                return;
            foreach (DirectoryInfo DI in Directories)
            {
                // Takes the last path segment as the folder name.
                int substringStart = DI.FullName.LastIndexOf(Path.DirectorySeparatorChar) + 1;
                String dir = DI.FullName.Substring(substringStart, DI.FullName.Length - substringStart);
                String[] dirParts = dir.Split(' ');
                // A folder is deleted if its name does not split into four parts or its date and
                // time do not parse. Example: a folder 5 days old gives timeSpan.Days 5, which is
                // not below 3, so it is deleted. One 2 days 23 hours old gives 2 and is kept.
                if (dirParts.Length == 4)
                {
                    String dirTimestampText = dirParts[1] + " " + dirParts[2];
                    DateTime current = DateTime.Now;
                    DateTime dirTimestamp;
                    if (DateTime.TryParseExact(dirTimestampText, UserSession.DateTimeFormat, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dirTimestamp))
                    {
                        TimeSpan timeSpan = current - dirTimestamp;
                        if (timeSpan.Days < m_preservationDays)
                            continue;
                    }
                }
                try
                {
                    Directory.Delete(DI.FullName, true);
                }
                catch (Exception ex)
                {
                    String s = ex.Message;
                }
            }
        }

        private void GetCurrentUserSessions()
        {
            m_currentUserSessions = FileReadWrite.GetFiles(m_sessionFilesLocation, "*." + UserSession.FileExtension);
            m_currentUserSessionAmount = Convert.ToUInt16(m_currentUserSessions.Count);
            // ReloadInfos rebuilds the info list from the zips that were just listed.
            if (m_USIM != null)
                m_USIM.ReloadInfos();
        }

        private void DeleteOldestUserSession()
        {
            // Deletes the zip whose info has the earliest Timestamp, then recounts.
            File.Delete(m_USIM.FilepathToOldestUserSession);
            GetCurrentUserSessions();
        }

        private void DeleteRedundantUserSessions()
        {
            // Each pass removes one zip and refreshes the count, until the count is no greater
            // than the limit.
            while (m_currentUserSessionAmount > m_maxUserSessionAmount)
                DeleteOldestUserSession();
        }

        public void SaveCurrentSession()
        {
            if (m_maxUserSessionAmount > 0)
            {
                // Handles only the count equal to the limit. Example: with a limit of 5 and 5
                // zips, the oldest is deleted, leaving 4, and the save brings the count back to 5.
                if (m_currentUserSessionAmount == m_maxUserSessionAmount)
                    DeleteOldestUserSession();
                m_currentUserSession.Save();
            }
            m_USIM.SaveInfos();
        }

        public UserSession CurrentUserSession
        {
            get
            {
                return m_currentUserSession;
            }
        }
    }
}
