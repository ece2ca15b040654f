/*
 * Represents the contents of a VCX package as a tree of elements, with a separate record for
 * identification data. VCXFileSystemElement carries the parent link, the in-package path and the
 * child list. VCXFile is a leaf that stores a file's drive path, attributes, key, hooks, action
 * and content bytes. The content bytes are fetched from the given stream once, inside the
 * constructor. VCGIdentification keeps identification fields plus a list of module-to-folder pairs
 * searched linearly.
 */
#region Using directives

using System;
using System.IO;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using PELDEBEX.CommUtils.Common;


#endregion

namespace FileHandler
{
    #region VCX file Identifier

    public class VCGIdentification
    {
        
        #region Public members

        /// <summary>
        /// Pairs are not deduplicated, so if a module appears twice, both lookup methods act on the
        /// first matching entry in list order.
        /// </summary>
        public List<ModuleFolderPair> ModuleFolderList = new List<ModuleFolderPair>();
        /// <summary>
        /// Scans the list and stops at the first pair whose Module equals key; an empty list
        /// returns false.
        /// </summary>
        public bool ModuleFolderListContainsKey(MicroModuleType key)
        {
            foreach (ModuleFolderPair module in ModuleFolderList)
            {
                if (module.Module == key)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the Folder of the first matching pair, or null when nothing matches. A pair
        /// whose Folder is itself null also yields null, so only ModuleFolderListContainsKey tells
        /// the two cases apart.
        /// </summary>
        public string GetModuleFolderListValue(MicroModuleType key)
        {
            foreach (ModuleFolderPair module in ModuleFolderList)
            {
                if (module.Module == key)
                    return module.Folder;
            }
            return null;
        }
        public string MCode { get; set; }
        public ushort? DeviceType { get; set; }
        public byte[] MicroAppId { get; set; }
        public string ApplicationID { get; set; }
        public string ApplicationRevision { get; set; }
        public string APISWID { get; set; }
        public string APISWVersion { get; set; }
        public string FB1 { get; set; }
        public string FB2 { get; set; }
        public string FB3 { get; set; }
        public string FB4 { get; set; }
        public string FB5 { get; set; }
        public string SWPackageID { get; set; }
        public string SWPackageVersion { get; set; }
        public byte[] DefineVDB { get; set; }
        public string UUID { get; set; }

        #endregion

    }

    #endregion

    /// <summary>
    /// Composite base: subclasses decide in AddElement whether children are accepted. Parent is
    /// only a settable property, so whoever builds the tree must set it.
    /// </summary>
    public abstract class VCXFileSystemElement
    {
        #region Public methods

        public abstract void AddElement(VCXFileSystemElement element);

        #endregion

        #region Protected members

        /// <summary>
        /// Children returns this same list instance, so callers that modify it change the element's
        /// children directly.
        /// </summary>
        protected List<VCXFileSystemElement> m_children = new List<VCXFileSystemElement>();
        protected string m_pathInVCX = string.Empty;

        #endregion

        #region Private members

        private VCXFileSystemElement m_parent;

        #endregion

        #region Public properties

        public VCXFileSystemElement Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public string Path
        {
            get { return m_pathInVCX; }
            set { m_pathInVCX = value; }
        }

        public List<VCXFileSystemElement> Children
        {
            get { return m_children; }
        }
        #endregion
    }

    public class VCXFile : VCXFileSystemElement
    {
        #region Public methods

        public VCXFile(string pathInVCX, string pathOnDrive,
            string attrib, string key, string preHook, string postHook,
            string action, Stream content, int contentLength)
        {
            m_pathInVCX = pathInVCX;
            m_pathOnDrive = pathOnDrive;
            m_attrib = attrib;
            m_key = key;
            m_preHook = preHook;
            m_postHook = postHook;
            m_action = action;
            m_contentStream = content;
            m_contentLength = contentLength;
            // Must run after m_contentStream and m_contentLength are assigned, because
            // GetContentAsByteArray reads both.
            m_content = GetContentAsByteArray();
        }

        public override void AddElement(VCXFileSystemElement element)
        {
            // Leaves reject all children, so any AddElement call on a file throws.
            throw new Exception("Hey! Don't add anything to leaf!");
        }
        #endregion

        #region Public properties

        public string PathOnDrive
        {
            get { return m_pathOnDrive; }
        }

        public string Attrib
        {
            get { return m_attrib; }
        }

        public string Key
        {
            get { return m_key; }
        }

        public string PreHook
        {
            get { return m_preHook; }
        }

        public string PostHook
        {
            get { return m_postHook; }
        }

        public string Action
        {
            get { return m_action; }
        }
        
        /// <summary>
        /// Null when the file was built with contentLength 0.
        /// </summary>
        public byte[] Content
        {
            get { return m_content; }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns the cached array if one exists. Otherwise, a length of 0 returns null without
        /// touching the stream, while a length of, for example, 512 passes the stream and 512 to
        /// StreamConverter and caches the result.
        /// </summary>
        private byte[] GetContentAsByteArray()
        {
            if (m_content == null)
            {
                if (m_contentLength == 0)
                    return null;

                StreamConverter converter = new StreamConverter();
                m_content = converter.GetFileAsByteArray(m_contentStream, m_contentLength);
            }
            return m_content;
        }

        #endregion

        #region Private members

        private string m_pathOnDrive = string.Empty;
        private string m_attrib = string.Empty;
        private string m_key = string.Empty;
        private string m_preHook = string.Empty;
        private string m_postHook = string.Empty;
        private string m_action = string.Empty;
        private byte[] m_content;
        private Stream m_contentStream;
        private int m_contentLength;
        
        #endregion
    }
}
