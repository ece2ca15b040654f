/*
 * Keeps a drive's identification fields as IdentificationValue entries in a string-keyed
 * dictionary. Each entry pairs the text value with a language ID and a flag saying whether it
 * counts in comparisons. MondeoIdentification and MicroIdentification expose string properties
 * whose getters read through GetInfo and whose setters write through SetInfo under the property's
 * own name. Compare decides whether two records match on their comparable entries, and ToString
 * lists every entry. Unset properties read as empty strings because GetInfo returns a placeholder
 * for missing keys.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using RendaNia;

namespace DCTDomain
{
    public abstract class DriveIdentification
    {
        /// <summary>
        /// Public, and also the object Compare and ToString lock on.
        /// </summary>
        public Dictionary<string, IdentificationValue> Infos = new Dictionary<string, IdentificationValue>();

        /// <summary>
        /// Taken before the two records' locks, so that comparisons in both directions cannot
        /// deadlock.
        /// </summary>
        private static readonly object m_compareLock = new object();

        /// <summary>
        /// A missing key yields a new empty, non-comparable value that is not stored, so reading an
        /// unset property adds no entry and leaves Count unchanged.
        /// </summary>
        public IdentificationValue GetInfo(string key)
        {
            if (Infos.ContainsKey(key))
            {
                return Infos[key];
            }
            else
            {
                //Will only happen if Micro didn't support some piece of info
                return new IdentificationValue(string.Empty, string.Empty, false);
            }
        }

        /// <summary>
        /// Adds the key or replaces its value, so each key appears once and Count grows only for
        /// new keys.
        /// </summary>
        protected void SetInfo(string key, IdentificationValue info)
        {
            if (Infos.ContainsKey(key))
            {
                Infos[key] = info;
            }
            else
            {
                Infos.Add(key, info);
            }
        }

        /// <summary>
        /// Needs equal entry counts, then checks each key of this record whose own entry is
        /// comparable against the other record's value. The other record's flag is not consulted,
        /// and a key the other lacks is compared with an empty string. Example: two Mondeo records
        /// with the same keys that differ only in CurrentApplicationNumber, which is stored as
        /// non-comparable, compare equal, while a different SerialNumber gives false.
        /// </summary>
        public bool Compare(DriveIdentification info)
        {
            // Locks are taken this record first, then the other, under one shared lock, so two
            // threads comparing A with B and B with A at once do not deadlock.
            lock (m_compareLock)
            lock (Infos)
            {
                lock (info.Infos)
                {
                    if (Infos.Count == info.Infos.Count)
                    {
                        foreach (string key in Infos.Keys)
                        {
                            if(GetInfo(key).Comparable && !GetInfo(key).Value.Equals(info.GetInfo(key).Value))
                            {
                                return false;
                            }
                        }
                        return true; //Values where not different, this template is ok to be used for device in question
                    }
                    else
                    {
                        return false; //Identification container sizes where different. Obvosiuly not the same type of drive.
                    }
                }
            }
        }

        /// <summary>
        /// Starts with the runtime type name, then adds one line per entry with its value and
        /// comparable flag, in dictionary enumeration order.
        /// </summary>
        public override string ToString()
        {
            string returnValue = GetType() + Environment.NewLine;
            lock (Infos)
            {
                foreach (string key in Infos.Keys)
                {
                    returnValue += (key + ", Value:" + GetInfo(key).Value + ", Comparable:" + GetInfo(key).Comparable + Environment.NewLine);
                }
            }
            return returnValue;
        }
    }

    public class MondeoIdentification : DriveIdentification
    {
        /// <summary>
        /// Stored outside Infos, so it takes no part in Compare or ToString.
        /// </summary>
        public byte[] DefineVDB { get; set; }

        public string SWPackageID { get { return GetInfo("SWPackageID").Value; } set { SetInfo("SWPackageID", new IdentificationValue(value, "lang_text_dct_0122", true)); } }
        public string SWPackageVersion { get { return GetInfo("SWPackageVersion").Value; } set { SetInfo("SWPackageVersion", new IdentificationValue(value, "lang_text_dct_0123", true)); } }
        public string SWPackageRC { get { return GetInfo("SWPackageRC").Value; } set { SetInfo("SWPackageRC", new IdentificationValue(value, "lang_text_dct_0124", true)); } }
        public string SWPackageName { get { return GetInfo("SWPackageName").Value; } set { SetInfo("SWPackageName", new IdentificationValue(value, "lang_text_dct_0125", true)); } }
        public string ApplicationID { get { return GetInfo("ApplicationID").Value; } set { SetInfo("ApplicationID", new IdentificationValue(value, "lang_text_dct_0130", true)); } }
        public string ApplicationRevision { get { return GetInfo("ApplicationRevision").Value; } set { SetInfo("ApplicationRevision", new IdentificationValue(value, "lang_text_dct_0131", true)); } }
        public string UUID { get { return GetInfo("UUID").Value; } set { SetInfo("UUID", new IdentificationValue(value, "lang_text_dct_0342", true)); } }
        public string Info { get { return GetInfo("Info").Value; } set { SetInfo("Info", new IdentificationValue(value, "lang_text_dct_0343", true)); } }
        public string Date { get { return GetInfo("Date").Value; } set { SetInfo("Date", new IdentificationValue(value, "lang_text_dct_0344", true)); } }
        public string CompiledBy { get { return GetInfo("CompiledBy").Value; } set { SetInfo("CompiledBy", new IdentificationValue(value, "lang_text_dct_0345", true)); } }
        /// <summary>
        /// In this class, this entry and CurrentLanguageNumber are the only ones stored with no
        /// language ID and as non-comparable, so Compare ignores them.
        /// </summary>
        public string CurrentApplicationNumber { get { return GetInfo("CurrentApplicationNumber").Value; } set { SetInfo("CurrentApplicationNumber", new IdentificationValue(value, "", false)); } }
        public string CurrentLanguageNumber { get { return GetInfo("CurrentLanguageNumber").Value; } set { SetInfo("CurrentLanguageNumber", new IdentificationValue(value, "", false)); } }
        public string SerialNumber { get { return GetInfo("SerialNumber").Value; } set { SetInfo("SerialNumber", new IdentificationValue(value, "lang_text_dct_0317", true)); } }
    }

    public class MicroIdentification : DriveIdentification
    {
        /// <summary>
        /// Like DefineVDB, this is kept outside Infos and so is ignored by Compare and ToString.
        /// </summary>
        public byte[] MicroAppId { get; set; }

        public string MCASWID { get { return GetInfo("MCASWID").Value; } set { SetInfo("MCASWID", new IdentificationValue(value, "lang_text_dct_0340", true)); } }
        public string MCASWVersion { get { return GetInfo("MCASWVersion").Value; } set { SetInfo("MCASWVersion", new IdentificationValue(value, "lang_text_dct_0341", true)); } }
        public string APISWID { get { return GetInfo("APISWID").Value; } set { SetInfo("APISWID", new IdentificationValue(value, "lang_text_dct_0338", true)); } }
        public string APISWVersion { get { return GetInfo("APISWVersion").Value; } set { SetInfo("APISWVersion", new IdentificationValue(value, "lang_text_dct_0126", true)); } }
        public string PowerSWID { get { return GetInfo("PowerSWID").Value; } set { SetInfo("PowerSWID", new IdentificationValue(value, "lang_text_dct_0339", true)); } }
        public string PowerSWVersion { get { return GetInfo("PowerSWVersion").Value; } set { SetInfo("PowerSWVersion", new IdentificationValue(value, "lang_text_dct_0128", true)); } }
        public string ApplicationID { get { return GetInfo("ApplicationID").Value; } set { SetInfo("ApplicationID", new IdentificationValue(value, "lang_text_dct_0130", true)); } }
        public string ApplicationRevision { get { return GetInfo("ApplicationRevision").Value; } set { SetInfo("ApplicationRevision", new IdentificationValue(value, "lang_text_dct_0131", true)); } }
        public string APIFirmwareInterface { get { return GetInfo("APIFirmwareInterface").Value; } set { SetInfo("APIFirmwareInterface", new IdentificationValue(value, "lang_text_dct_0127", true)); } }
        public string Date { get { return GetInfo("Date").Value; } set { SetInfo("Date", new IdentificationValue(value, "lang_text_dct_0344", true)); } }
        public string Time { get { return GetInfo("Time").Value; } set { SetInfo("Time", new IdentificationValue(value, "lang_text_dct_0346", true)); } }
        /// <summary>
        /// The five FB entries share one language ID, but each is stored under its own key and each
        /// is comparable.
        /// </summary>
        public string FB1 { get { return GetInfo("FB1").Value; } set { SetInfo("FB1", new IdentificationValue(value, "lang_text_dct_FB_TODO", true)); } }
        public string FB2 { get { return GetInfo("FB2").Value; } set { SetInfo("FB2", new IdentificationValue(value, "lang_text_dct_FB_TODO", true)); } }
        public string FB3 { get { return GetInfo("FB3").Value; } set { SetInfo("FB3", new IdentificationValue(value, "lang_text_dct_FB_TODO", true)); } }
        public string FB4 { get { return GetInfo("FB4").Value; } set { SetInfo("FB4", new IdentificationValue(value, "lang_text_dct_FB_TODO", true)); } }
        public string FB5 { get { return GetInfo("FB5").Value; } set { SetInfo("FB5", new IdentificationValue(value, "lang_text_dct_FB_TODO", true)); } }
    }

    /// <summary>
    /// Immutable once built, because all three properties have private setters, so changing an
    /// entry means replacing it through SetInfo.
    /// </summary>
    public class IdentificationValue
    {
        public string Value { get; private set; }
        public string LanguageID { get; private set; }
        public bool Comparable { get; private set; }

        public IdentificationValue(string value, string languageID, bool comparable)
        {
            Value = value;
            LanguageID = languageID;
            Comparable = comparable;
        }
    }
}
