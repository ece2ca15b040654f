/*
 * Describes one session by its zip path and start time. Save writes it as XML, and it is read back
 * with XmlSerializer, which needs the public parameterless constructor and the settable
 * properties. CompareTo orders infos by Timestamp, so a sorted list starts with the oldest
 * session.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using FileHandler;

namespace RendaNia.SessionLogger
{
    public class UserSessionInfo : IComparable
    {
        public UserSessionInfo() { }
        public UserSessionInfo(String filepath, DateTime dateTime)
        {
            Filepath = filepath;
            Timestamp = dateTime;
        }

        public void Save()
        {
            // Finds the session folder by dropping the extension from the zip path:
            // "Sessions\Session X.zip" gives "Sessions\Session X\UserSessionInfo.xml". This must
            // run before the folder is zipped and deleted.
            String infoFilepath = Path.Combine(Path.Combine(Path.GetDirectoryName(Filepath), Path.GetFileNameWithoutExtension(Filepath)), UserSessionInfoFileName);
            XmlSerializer ser = new XmlSerializer(typeof(UserSessionInfo));
            TextWriter tw = new StreamWriter(infoFilepath);
            ser.Serialize(tw, this);
            tw.Close();
        }

        public int CompareTo(object obj)
        {
            // Any argument that is not a UserSessionInfo, null included, throws ArgumentException.
            if (obj is UserSessionInfo)
            {
                UserSessionInfo usi = (UserSessionInfo)obj;
                return Timestamp.CompareTo(usi.Timestamp);
            }
            else
                throw new ArgumentException("Object is not of type UserSessionInfo.");

        }

        public String Filepath { get; set; }
        public DateTime Timestamp { get; set; }
        public static String UserSessionInfoFileName 
        {
            get
            {
                return "UserSessionInfo.xml";
            }
        }
    }
}
