/*
 * Static front end for session logging. StartNewSession prepares a "Sessions" folder under the
 * given application data folder and builds the UserSessionManager; the add and save calls then
 * forward to that manager. MaxSessionAmount must be set before StartNewSession, because it is
 * passed to the manager only at that point. Calls made before starting do nothing. Adding files
 * also does nothing while MaxSessionAmount is zero, since no current session exists in that case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FileHandler;
using System.Xml.Serialization;

namespace RendaNia.SessionLogger
{
    public static class SessionLogger
    {
        private static bool m_started = false;
        private static String m_sessionFilesLocation = string.Empty;
        private static UserSessionManager m_USM = null;

        /// <summary>
        /// Returns false until StartNewSession has run. When checkMaxSessionAmount is set, it also
        /// returns false while MaxSessionAmount is 0.
        /// </summary>
        private static bool CanContinue(bool checkMaxSessionAmount)
        {
            if (m_started == false)
                return false;
            if (checkMaxSessionAmount)
            {
                if (MaxSessionAmount == 0)
                    return false;
            }
            return true;
        }

        public static ushort MaxSessionAmount { get; set; } 
        
        public static void StartNewSession(String applicationDataFolder)
        {
            m_sessionFilesLocation = Path.Combine(applicationDataFolder, "Sessions");
            if (Directory.Exists(m_sessionFilesLocation) == false)
                Directory.CreateDirectory(m_sessionFilesLocation);
            // The manager copies MaxSessionAmount here, so changing the property later does not
            // change the manager's limit.
            m_USM = new UserSessionManager(m_sessionFilesLocation, MaxSessionAmount);
            m_started = true;
        }

        public static String CurrentSessionFolderPath
        {
            get 
            {
                // Returns an empty string when there is no current session, as happens when
                // MaxSessionAmount was 0 at start.
                if (m_USM.CurrentUserSession != null)
                    return m_USM.CurrentUserSession.FolderPath;
                return string.Empty;
            }
        }
       
        public static void SaveCurrentSession()
        {
            // Saving passes only the started check, so with a limit of 0 the manager still
            // rewrites its info cache.
            if (CanContinue(false))
                m_USM.SaveCurrentSession();
        }

        public static void AddFileToSession(String sourceFilePath)
        {
            if (CanContinue(true))
                m_USM.CurrentUserSession.AddFile(sourceFilePath, Path.GetFileName(sourceFilePath));
        }

        public static void AddFileToSession(String sourceFilePath, String destinationFilename)
        {
            if (CanContinue(true))
                m_USM.CurrentUserSession.AddFile(sourceFilePath, destinationFilename);
        }

        public static List<FileInfo> SessionFiles
        {
            get
            {
                // Lists every file in the Sessions folder with the session zip extension.
                return FileReadWrite.GetFiles(m_sessionFilesLocation, "*." + UserSession.FileExtension);
            }
        }
    }
}
