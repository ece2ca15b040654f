/*
 * Describes one drive tab's source: a live drive, a file or a user set, together with the file
 * kind and path, version and date text, and file attributes. FileName is derived from FilePath and
 * ReadOnly from Attributes. Setting FileModified raises UpdateDriveTabHeaderEvent so that
 * listeners can refresh the tab header.
 */
using System;

namespace DCTDomain
{

    [Serializable]
    public class DriveProperties
    {
        public enum DriveType
        {
            Undefined,
            Drive,
            File,
            UserSet
        }

        public enum FileType
        {
            Undefined,
            Dpd_Parameter,
            Dfv_UserSet,
            Dmd_Monitor,
            Dfd_Fault,
            Vdl_Datalogger,
        }

        public event UpdateDriveTabHeaderEventDelegate UpdateDriveTabHeaderEvent;

        private DriveType m_driveType;
        private FileType m_fileType;
        private CommunicationSettings m_commSettings;
        private string m_version = string.Empty;
        private string m_date = string.Empty;
        private bool m_fileModified = false;
        string _filePath = string.Empty;

        public DriveProperties(DriveType type, CommunicationSettings commSettings)
        {
            m_driveType = type;
            m_commSettings = commSettings;
        }

        /// <summary>
        /// Returns the text after the last backslash, or the whole path when there is none.
        /// Example: "C:\data\a.dpd" has its last backslash at index 7, which gives Substring(8, 5)
        /// = "a.dpd". A trailing backslash gives an empty string, and forward slashes are not
        /// treated as separators.
        /// </summary>
        string ExtractFileNameFromThePath(string filePath)
        {
            //Extracting FileName from the FilePath:
            int startIndex = filePath.LastIndexOf("\\");
            if (startIndex == -1)
            {
                return filePath;
            }
            return filePath.Substring(startIndex + 1, filePath.Length - (startIndex + 1));
        }

        public string Version
        {
            get
            {
                return m_version;
            }
            set
            {
                m_version = value;
            }
        }

        public string Date
        {
            get
            {
                return m_date;
            }
            set
            {
                m_date = value;
            }
        }

        public string FilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }

        //This parameter is readonly and "calculated" from the FilePath.
        public string FileName
        {
            get
            {
                string fileName = string.Empty;
                // FilePath must not be null here, since Equals is called on it. An empty path
                // yields an empty name.
                if (!FilePath.Equals(string.Empty))
                {
                    fileName = ExtractFileNameFromThePath(FilePath);
                }
                return fileName;
            }
        }

        public DriveType Type
        {
            get
            {
                return m_driveType;
            }
            set
            {
                m_driveType = value;
            }
        }

        public FileType TypeOfFile
        {
            get
            {
                return m_fileType;
            }
            set
            {
                m_fileType = value;
            }
        }

        /// <summary>
        /// Defaults to no flags, so ReadOnly stays false until attributes are assigned.
        /// </summary>
        public System.IO.FileAttributes Attributes { get; set; }

        public bool ReadOnly
        {
            get
            {
                // A bitwise test of the ReadOnly flag alone, so other attributes set at the same
                // time do not affect it.
                return ( Attributes & System.IO.FileAttributes.ReadOnly ) == System.IO.FileAttributes.ReadOnly;
            }
        }

        public bool FileModified
        {
            get
            {
                return m_fileModified;
            }
            // The event is raised on every assignment, even when the value is unchanged.
            set
            {
                m_fileModified = value;

                if(UpdateDriveTabHeaderEvent != null)
                {
                    UpdateDriveTabHeaderEvent();
                }
            }
        }
    }
}
