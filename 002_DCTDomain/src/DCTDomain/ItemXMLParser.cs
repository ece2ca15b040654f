/*
 * Converts a tree of ItemGroup, Item, ItemAttribute and AttributeValue elements, plus
 * conversion-pair tables and special data type format data, to and from one XmlDocument held in
 * m_document. For writing, the constructor in WRITE mode seeds the document with a declaration and
 * a ROOT element carrying type, version, date and target info. Parse then appends the element
 * tree, a ConvPairTables section and a SpecialDataTypeFormatData section, and WriteXML saves the
 * result or WriteCSV passes it through an XSL style sheet. For reading, OpenXML loads a file into
 * the same document and walks it recursively to rebuild the tree, then reads the conversion
 * tables, then builds a format manager from them and stores it on the drive, whose reference
 * m_drive is set only by OpenXML. The public Add methods insert single nodes into an existing
 * document by finding the parent node through XPath on its Module, Table and Row attributes.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Reflection;
using System.Xml.Xsl;
using System.IO;
using System.Text;
using System.Collections.Generic;
using RendaNia.EventReporting;
using RendaNia;

namespace DCTDomain
{
    /// <summary>
    /// ItemXMLParser is class which reads and writes xml files that are used to
    /// store item data that is read from the drive with PVTool. 
    /// </summary>
    public class ItemXMLParser : ITreeFillListener
    {
        /// <summary>
        /// Defines the XML-documents that are supported by ItemXMLParser and by PowerTools.
        /// </summary>
        public enum DocumentType
        {
            /// <summary>
            /// The chosen value's name is written as the Type attribute of ROOT. WriteCSV accepts
            /// only PARAM, USER_SET and FAULT, and the reader matches the Type attribute but
            /// ignores its value, so files of any type open the same way.
            /// </summary>
            UNDEFINED,
            PARAM,
            FAULT,
            MONITOR,
            USER_SET
        }

		/// <summary>
		/// Because READ is zero, READ | WRITE equals WRITE. The constructor switches on the exact
		/// value, so only WRITE builds the document skeleton, and any other value leaves the
		/// document empty.
		/// </summary>
		[Flags]
		public enum Mode
		{
			READ = 0,
			WRITE = 1
		}

        /// <summary>
        /// Element and attribute names shared by the writers and the readers, so changing one
        /// changes both what is written and what is accepted. Several XPath strings below spell
        /// ItemGroup, Item and ConvPairTables literally instead of using these constants.
        /// m_identifierName, m_typeName and m_TMITypeName all hold "Type" but apply to different
        /// nodes: the ROOT attribute, the Item child element and the TypeMemberInfo attribute.
        /// </summary>
        private const string m_rootName = "ROOT";
        private const string m_targetInfoName = "TargetInfo";
        private const string m_identifierName = "Type";
        private const string m_versionName = "Version";
        private const string m_dateName = "Date";
        private const string m_itemGroupName = "ItemGroup";
        private const string m_itemAttributeName = "ItemAttribute";
        private const string m_itemName = "Item";
        private const string m_attributeValueName = "AttributeValue";
        private const string m_nameName = "Name";
        private const string m_typeName = "Type";
        private const string m_valueName = "Value";
        private const string m_sizeName = "Size";
        private const string m_convpairTableName = "ConvPairTable";
        private const string m_moduleName = "Module";
        private const string m_tableName = "Table";
        private const string m_rowName = "Row";
        private const string m_defaultName = "DefaultName";
        /// <summary>
        /// NoIndex and Loaded are written only on ItemGroup nodes and DefaultIndex only on Item
        /// nodes. On reading, each attribute falls back to false or an empty string when it is
        /// absent.
        /// </summary>
        private const string m_noIndex = "NoIndex";
        private const string m_defaultIndex = "DefaultIndex";
        private const string m_loaded = "Loaded";
        private const string m_convPairTablesName = "ConvPairTables";
        private const string m_convPairName = "ConvPair";
        private const string m_convPairTextName = "Text";
        private const string m_convPairVisibleLockName = "VisibleLock";
        /// <summary>
        /// Names for the SpecialDataTypeFormatData section. It holds a SpecialDataTypeFormatInfos
        /// list of entries, each with IECType and FormatString attributes and a TypeMemberInfos
        /// child, followed by a FormatTexts list and a FormatStrings list.
        /// </summary>
        private const string m_SDTFDName = "SpecialDataTypeFormatData";
        private const string m_SDTFIRootName = "SpecialDataTypeFormatInfos";
        private const string m_SDTFIName = "SpecialDataTypeFormatInfo";
        private const string m_SDTFIIECTypeName = "IECType";
        private const string m_SDTFIFormatStringName = "FormatString";
        private const string m_TMIRootName = "TypeMemberInfos";
        private const string m_TMIName = "TypeMemberInfo";
        private const string m_TMIOffsetName = "Offset";
        private const string m_TMITypeName = "Type";
        private const string m_TMITableSizeName = "TableSize";
        private const string m_TMINameName = "Name";
        private const string m_formatTextsRootName = "FormatTexts";
        private const string m_formatTextName = "FormatText";
        private const string m_formatStringsRootName = "FormatStrings";
        private const string m_formatStringName = "FormatString";

        /// <summary>
        /// Prefix that marks a Value text as hex-encoded bytes. For example, a byte[] { 0x0A, 0xFF
        /// } is written as "Byte[]:0AFF", and FindChildren turns that text back into the same two
        /// bytes.
        /// </summary>
        private const string m_byteArrayIdentifierName = "Byte[]:";

        /// <summary>
        /// Set once by the constructor. It is read only by WriteCSV, to pick the style sheet.
        /// </summary>
        private DocumentType m_documentType;
        /// <summary>
        /// Null until OpenXML assigns it. GetGeneralFileInfo, ProcessChildNodes and
        /// GetSpecialDataTypeFormats dereference it, so those methods work only during an OpenXML
        /// call.
        /// </summary>
        private Drive m_drive;
        /// <summary>
        /// The single document used for both directions. Writers append to it, and OpenXML replaces
        /// its content through Load.
        /// </summary>
        private XmlDocument m_document;
        /// <summary>
        /// Set to true when ProcessChildNodes meets a TargetInfo node. ParseDataFromXML checks it
        /// after the walk and throws when it is still false.
        /// </summary>
        private bool m_targetInfoFound;

        /// <summary>
        /// In READ mode the document stays empty until OpenXML loads a file, and targetInfo and
        /// version go unused. In WRITE mode the skeleton is built at once, so Parse is called
        /// afterwards on the same instance.
        /// </summary>
        public ItemXMLParser(Mode mode, TargetInfo targetInfo, DocumentType type, string version)
        {
            m_documentType = type;
            m_document = new XmlDocument();

            switch(mode)
            {
                case Mode.READ:
                    break;
                case Mode.WRITE:
                    InitializeXMLDocument(targetInfo, type, version);
                    break;
                default:
                    break;
            }
        }

        private void InitializeXMLDocument(TargetInfo targetInfo, DocumentType type, string version)
        {
            // The declaration is appended first because XmlDocument accepts an XmlDeclaration only
            // as the first child of the document.
            XmlNode xmlDec = m_document.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            m_document.AppendChild(xmlDec);

            XmlElement rootNode = m_document.CreateElement(m_rootName);
            rootNode.SetAttribute(m_identifierName, type.ToString());
            rootNode.SetAttribute(m_versionName, version);
            // Local time in 24-hour form with no time zone. On reading, GetGeneralFileInfo copies
            // this string unparsed into DriveProperties.Date.
            rootNode.SetAttribute(m_dateName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // The target info is added under rootNode before rootNode is attached to the document.
            // When reading, a file whose ROOT has no TargetInfo child fails the check in
            // ParseDataFromXML.
            TargetInfoXMLWrapper wrapper = new TargetInfoXMLWrapper();
            wrapper.AddTargetInfo(targetInfo, ref m_document, ref rootNode);

            m_document.AppendChild(rootNode);
        }

        /// <summary>
        /// Parse item data from the tree and convert them into XML-format.
        /// </summary>
        /// <param name="rootgroup">
        /// Root node of the parameter tree, that contains all the current items, which data will be saved.
        /// </param>
        public void Parse(ItemGroup rootgroup, CommUtils.ConvPairTables convPairTables, CommUtils.SpecialDataTypeFormatManager SDTFManager)
        {
            // Sections are appended under ROOT in a fixed order: the element tree, then
            // ConvPairTables, then SpecialDataTypeFormatData, so all three come after the target
            // info. In READ mode with nothing loaded, DocumentElement is null; the first append
            // then throws, and the exception is wrapped below.
            try
            {
                XmlElement parentNode = m_document.DocumentElement;
                // XAddGroup casts rootgroup to ItemGroup and recurses through all of its
                // descendants. It only appends to parentNode and never reassigns it.
                XAddGroup(ref parentNode, rootgroup);
                AddConvPairTables(convPairTables);
                AddSpecialDataTypeFormats(SDTFManager);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse data for the XML-document. " + ex.Message);
            }
        }

        /// <summary>
        /// Writes all data, stored in the document to an XML-file.
        /// </summary>
        /// <param name="filePath">
        /// Path to the file, where the data is written.
        /// </param>
        public void WriteXML(string filePath)
        {
            try
            {
                // The writer is closed even when Save throws. Any failure reaches the caller as a
                // plain Exception carrying only the original message.
                using (XmlTextWriter xmlWriter = new XmlTextWriter(filePath, Encoding.UTF8))
                {
                    // Indentation adds whitespace text between elements. XmlDocument.Load drops
                    // whitespace-only nodes by default because PreserveWhitespace is false, so the
                    // readers' ChildNodes loops see only the elements.
                    xmlWriter.Formatting = Formatting.Indented;
                    m_document.Save(xmlWriter);
                    xmlWriter.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to write parameters to XML-file. " + ex.Message);
            }
        }

        /// <summary>
        /// Writes all data, stored in the document to a CSV-file.
        /// </summary>
        /// <param name="filePath">
        /// Path to the file, where the data is written.
        /// </param>
        public void WriteCSV(string filePath)
        {
            try
            {
                string styleSheetName = string.Empty;
                // PARAM and USER_SET share one style sheet. UNDEFINED and MONITOR throw, and the
                // catch turns that into "Failed to write parameters to CSV-file. CSV format not
                // supported."
                switch (m_documentType)
                {
                    case DocumentType.PARAM:
                        // The leading backslash is needed because the name is appended directly to
                        // the directory path, which has no trailing separator.
                        styleSheetName = @"\ParameterCSVStyleSheet.xsl";
                        break;
					case DocumentType.USER_SET:
						styleSheetName = @"\ParameterCSVStyleSheet.xsl";
						break;
					case DocumentType.FAULT:
                        styleSheetName = @"\FaultCSVStyleSheet.xsl";
                        break;
                    default:
                        throw new Exception("CSV format not supported.");
                }

                // The false argument turns off debug information for the compiled style sheet.
                XslCompiledTransform xslTransform = new XslCompiledTransform(false);
                string styleSheetPath = string.Empty;
                // CodeBase is a URI, so its local path is taken; unlike Location it names the
                // original folder, not a shadow copy. The style sheet is loaded from the folder of
                // the executing assembly, not from the working directory.
                styleSheetPath += Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                styleSheetPath += styleSheetName;
                // The style sheet is loaded and compiled before the output StreamWriter is opened.
                // A missing or invalid sheet therefore fails before any output file is created.
                xslTransform.Load(styleSheetPath);
                // The StreamWriter is closed explicitly so that the buffered data is written to the
                // file, and by the using block when the transform throws.
                using (TextWriter writer = new StreamWriter(filePath))
                {

                    // Create a MemoryStream and Save the Xml data
                    MemoryStream mStream = new MemoryStream();
                    // The transform reads from an XmlReader, so the in-memory document is first
                    // serialized into a stream. Position is reset to 0 so the reader starts at the
                    // beginning rather than at the end of what was just written.
                    m_document.Save(mStream);
                    mStream.Position = 0;

                    XmlTextReader xmlReader = new XmlTextReader(mStream);
                    // A null argument list passes no parameters to the style sheet, and the
                    // transform output goes straight to the CSV file.
                    xslTransform.Transform(xmlReader, null, writer);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to write parameters to CSV-file. " + ex.Message);
            }
        }

        /// <summary>
        /// Open XML-file and fills data to trees and tables.
        /// </summary>
        /// <param name="filePath">
        /// Path to the XML-file that is going to be opened.
        /// </param>
        /// <param name="drive">
        /// Reference to the drive, where the parameter data is going to be saved.
        /// </param>
        /// <param name="rootGroup">
        /// Reference to parameter tree, where the opened parameters are added.
        /// </param>
        public void OpenXML(string filePath, Drive drive, ref ItemGroup rootGroup, ref CommUtils.ConvPairTables convPairTables)
        {
            // The drive is assigned before the try block, so it stays set even when loading fails.
            // The later steps write into this drive's properties, communication settings and
            // SDTFormatManager.
            m_drive = drive;

            try
            {
                // Open XML-file.
                m_document.XmlResolver = null;
                m_document.Load(filePath);
                // SDTFormatManager is assigned only when the whole parse succeeds. Version, date
                // and target info are copied onto the drive during the walk, so a failure in a
                // later step can leave those already changed.
                m_drive.SDTFormatManager = ParseDataFromXML(ref rootGroup, ref convPairTables);            
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to open and parse XML-file. " + ex.Message);
            }
        }

        private XmlNode FindParentGroupNode(ItemGroup parent)
        {
            // Finds the first ItemGroup anywhere in the document whose three attributes match as
            // text. For example, Module 2, Table 5, Row 0 gives //ItemGroup[@Module='2' and
            // @Table='5' and @Row='0']. The result is null when nothing matches.
            string xPath = "//ItemGroup[@" + m_moduleName + "='" + parent.Module.ToString() 
                + "' and @" + m_tableName + "='" + parent.Table.ToString() 
                + "' and @" + m_rowName + "='" + parent.Row.ToString() + "']";
            return m_document.SelectSingleNode(xPath);
        }

        /// <summary>
        /// Event handler for the validation of XML-schema.
        /// </summary>
        /// <param name="sender">
        /// Sender of the event
        /// </param>
        /// <param name="args">
        /// Arguments of the event.
        /// </param>
        public void SchemaValidationEventHandler(object sender, ValidationEventArgs args)
        {
            // Warnings and errors both throw, because args.Severity is not checked. The exception
            // surfaces from whichever validating call raised the event.
            throw new Exception("Document is not valid. Message: " + args.Message);
        }

        /// <summary>
        /// The steps run in order: header attributes, then the recursive tree walk (which also
        /// handles TargetInfo), then the conversion tables, then the format manager. A ROOT with no
        /// children skips every reading step and then fails the target info check, unless a
        /// TargetInfo node was met earlier on this instance.
        /// </summary>
        private CommUtils.SpecialDataTypeFormatManager ParseDataFromXML(ref ItemGroup rootGroup, ref CommUtils.ConvPairTables convPairTables)
        {
            CommUtils.SpecialDataTypeFormatManager SDTFManager = null;
            XmlNode node = m_document.DocumentElement;
            GetGeneralFileInfo(node);
            if (node.HasChildNodes)
            {
                ProcessChildNodes(null, node, ref rootGroup);
                GetConvPairTables(node, ref convPairTables);
                // The format manager is built from convPairTables, so GetConvPairTables must run
                // first. GetConvPairTables throws when its section is missing, so such a file
                // never reaches this step.
                SDTFManager = GetSpecialDataTypeFormats(node, convPairTables);
            }
            if (!m_targetInfoFound)
            {
                throw new Exception("Target info was not found.");
            }
            return SDTFManager;
        }

        private void GetGeneralFileInfo(XmlNode rootNode)
        {
            try
            {
                // The Type attribute is matched and ignored. Version and Date are copied as raw
                // strings onto the drive properties, and any other attribute is skipped.
                foreach (XmlAttribute nodeAttribute in rootNode.Attributes)
                {
                    switch (nodeAttribute.Name)
                    {
                        case m_identifierName:
                            break;
                        case m_versionName:
                            m_drive.DriveProperties.Version = nodeAttribute.Value;
                            break;
                        case m_dateName:
                            m_drive.DriveProperties.Date = nodeAttribute.Value;
                            break;
                    }
                }
            }
            catch(Exception ex)
            {
                throw new Exception("Failed to get general file info. " + ex.Message);
            }
        }

        /// <summary>
        /// Depth-first walk that mirrors the XML tree into Element objects. parent is the Element
        /// built for the XML parent node. It is null for nodes directly under ROOT or TargetInfo
        /// and for nodes whose XML parent produced no Element, such as an AttributeValue. Index
        /// locals start at 0, so a missing Module, Table or Row attribute reads as 0.
        /// </summary>
        private void ProcessChildNodes(Element parent, XmlNode node, ref ItemGroup rootGroup)
        {
            int module = 0;
            int table = 0;
            int row = 0;
            string name = string.Empty;
            int type = 0;
            int size = 0;
            object value = null;
            ItemGroup group;
            ItemAttribute attribute;
            Item item;
            AttributeValue attributeValue;
            Element nodeElement = null;

            string nodeName = node.Name;
            if (!nodeName.Equals(m_rootName))
            {
                // Every node except ROOT has its Module, Table and Row attributes parsed,
                // TargetInfo included. A non-integer value throws even when the node itself would
                // ignore the indices.
                GetMTRFromAttributes(node.Attributes, ref module, ref table, ref row);
            }
            switch (nodeName)
            {
                case m_rootName:
                    break;
                case m_targetInfoName:
                    TargetInfoXMLWrapper wrapper = new TargetInfoXMLWrapper();
                    TargetInfo targetInfo = wrapper.GetTargetInfo(node);
                    // The target info read from the file replaces the drive's communication info.
                    m_drive.CommunicationSettings.Info = targetInfo;
                    m_targetInfoFound = true;
                    break;
                // A group with a null parent becomes rootGroup. If ROOT holds several top-level
                // groups, each one overwrites rootGroup, so the last one is returned.
                case m_itemGroupName:
                    group = new ItemGroup(m_drive, module, table, row);
                    group.DefaultName = GetDefaultName(node.Attributes);
                    group.NoIndex = GetNoIndex(node.Attributes);
                    group.GroupLoadedFromDrive = GetLoaded(node.Attributes);
                    nodeElement = group;
                    if (parent == null)
                    {
                        rootGroup = group;
                    }
                    else
                    {
                        AddChildToParent(ref parent, group);
                    }
                    break;
                case m_itemAttributeName:
                    if (node.HasChildNodes)
                    {
                        // When a Value child is present, it is either a string or a byte[]. An
                        // empty string leaves attribute.Value at whatever the constructor set. A
                        // byte[] is always assigned, because its ToString text is not empty.
                        FindChildren(node.ChildNodes, ref name, ref type, ref size, ref value);
                        attribute = new ItemAttribute(m_drive, module, table, row, name);
                        if (value.ToString() != string.Empty)
                        {
                            attribute.Value = value;
                        }
                        nodeElement = attribute;
                        AddChildToParent(ref parent, attribute);
                    }
                    else
                    {
                        // A node with no children at all is rejected. A node that has children but
                        // lacks a Name child still passes, and its name stays empty.
                        throw new Exception("Name node missing from the ItemAttribute children!");
                    }
                    break;
                case m_itemName:
                    if (node.HasChildNodes)
                    {
                        item = new Item(m_drive, module, table, row);
                        // An absent DefaultIndex attribute yields an empty string, which matches
                        // how XAddItem omits the attribute when it is empty.
                        item.DefaultIndex = GetDefaultIndex(node.Attributes);
                        // The Item's children are scanned here, so a Type text that is not an
                        // integer throws. The parsed type is not passed to the Item.
                        FindChildren(node.ChildNodes, ref name, ref type, ref size, ref value);
                        nodeElement = item;
                        AddChildToParent(ref parent, item);
                    }
                    else
                    {
                        throw new Exception("Type and / or value node(s) missing from the Item children!");
                    }
                    break;
                case m_attributeValueName:
                    if (node.HasChildNodes)
                    {
                        FindChildren(node.ChildNodes, ref name, ref type, ref size, ref value);
                        // The AttributeValue receives the Value text as a string, or a byte[] when
                        // the text carries the byte prefix. The value is null when there is no
                        // Value child.
                        attributeValue = new AttributeValue(m_drive, module, table, row, name, value);
                        AddChildToParent(ref parent, attributeValue);
                    }
                    else
                    {
                        throw new Exception("Name, type, size and / or value node(s) missing from the Item children!");
                    }
                    break;
                // Unknown node names create nothing, and nodeElement stays null for them.
                default:
                    break;
            }
            if (node.HasChildNodes)
            {
                // Only the local parameter changes here, so the caller's parent is unaffected.
                // Children of ROOT and TargetInfo receive null, because no Element was built for
                // those nodes.
                parent = nodeElement;
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    // Only the four tree element names and TargetInfo are visited. Name, Type,
                    // Size and Value leaf elements, ConvPairTables and SpecialDataTypeFormatData
                    // are skipped here and read elsewhere.
                    if ((IsElement(childNode)) || (childNode.Name.Equals(m_targetInfoName)))
                    {
                        ProcessChildNodes(parent, childNode, ref rootGroup);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for ItemGroup, Item, ItemAttribute and AttributeValue. TargetInfo is
        /// admitted separately by the caller.
        /// </summary>
        private bool IsElement(XmlNode node)
        {
            switch (node.Name)
            {
                case m_itemGroupName: return true;
                case m_itemName: return true;
                case m_itemAttributeName: return true;
                case m_attributeValueName: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Scans direct children only. If a child name repeats, the later one wins, and a missing
        /// child leaves the caller's value untouched. Other child names are ignored.
        /// </summary>
        private void FindChildren(XmlNodeList children, ref string name, ref int type, ref int size, ref object value)
        {
            foreach (XmlNode node in children)
            {
                switch (node.Name)
                {
                    case m_nameName:
                        name = node.InnerText;
                        break;
                    case m_typeName:
                        if (!int.TryParse(node.InnerText, out type))
                        {
                            throw new Exception("Failed to parse type value!");
                        }
                        break;
                    case m_sizeName:
                        if (!int.TryParse(node.InnerText, out size))
                        {
                            throw new Exception("Failed to parse size value!");
                        }
                        break;
                    case m_valueName:
                        // The prefix is searched anywhere in the text, and Replace removes every
                        // occurrence. For example, "Byte[]:0AFF" becomes "0AFF", with length 4,
                        // which decodes to two bytes, 0x0A and 0xFF. With an odd length such as
                        // "0AF", the last digit is dropped because of the integer division. A
                        // non-hex pair makes Byte.Parse throw a FormatException.
                        if (node.InnerText.Contains(m_byteArrayIdentifierName))
                        {
                            string valueString = node.InnerText.Replace(m_byteArrayIdentifierName, "");
                            byte[] decodedBytes = new byte[valueString.Length / 2];
                            for (int i = 0; i < decodedBytes.Length; i++)
                            {
                                decodedBytes[i] = Byte.Parse(valueString.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                            }
                            value = decodedBytes;
                        }
                        else
                        {
                            // Any other text, including numbers, is kept as a string. Converting
                            // it is left to the element that receives it.
                            value = node.InnerText;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of parent. When parent is null or of another type, the
        /// child is not attached to anything, although its own children are still visited with the
        /// child as their parent.
        /// </summary>
        private void AddChildToParent(ref Element parent, Element child)
        {
            if (parent is ItemGroup)
            {
                (parent as ItemGroup).AddElement(child);
            }
            else if (parent is Item)
            {
                (parent as Item).AddElement(child);
            }
            else if (parent is ItemAttribute)
            {
                (parent as ItemAttribute).AddElement(child);
            }
            else if (parent is AttributeValue)
            {
                (parent as AttributeValue).AddElement(child);
            }
        }

        /// <summary>
        /// Only attributes that are present change the ref values, so callers pre-set them to 0.
        /// ConvPairTable nodes carry no Row attribute, so row stays 0 for them. Negative integers
        /// parse and are accepted.
        /// </summary>
        private void GetMTRFromAttributes(XmlAttributeCollection attributes, ref int module, ref int table, ref int row)
        {
            foreach (XmlAttribute nodeAttribute in attributes)
            {
                switch (nodeAttribute.Name)
                {
                    case m_moduleName:
                        if (!int.TryParse(nodeAttribute.Value, out module))
                        {
                            throw new Exception("Failed to parse Module-index!");
                        }
                        break;
                    case m_tableName:
                        if (!int.TryParse(nodeAttribute.Value, out table))
                        {
                            throw new Exception("Failed to parse Table-index!");
                        }
                        break;
                    case m_rowName:
                        if (!int.TryParse(nodeAttribute.Value, out row))
                        {
                            throw new Exception("Failed to parse Row-index!");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Attribute names are unique within an element, so the first match is the only one. The
        /// result is an empty string when the attribute is absent.
        /// </summary>
        private string GetDefaultName(XmlAttributeCollection attributes)
        {
            foreach (XmlAttribute nodeAttribute in attributes)
            {
                switch (nodeAttribute.Name)
                {
                    case m_defaultName:
                        return nodeAttribute.Value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any letter case, ignoring surrounding
        /// whitespace. Text such as "1" or "yes" gives false. XAddGroup writes bool.ToString, so
        /// "True" and "False" read back exactly.
        /// </summary>
        private bool GetNoIndex(XmlAttributeCollection attributes)
        {
            foreach (XmlAttribute nodeAttribute in attributes)
            {
                switch (nodeAttribute.Name)
                {
                    case m_noIndex:
                        bool noIndex = false;
						if (bool.TryParse(nodeAttribute.Value, out noIndex)) { return noIndex; }
						else { return false; }
                }
            }
            return false;
        }

        /// <summary>
        /// Same rules as GetNoIndex, applied to the Loaded attribute that XAddGroup writes from
        /// GroupLoadedFromDrive.
        /// </summary>
        private bool GetLoaded(XmlAttributeCollection attributes)
        {
            foreach (XmlAttribute nodeAttribute in attributes)
            {
                switch (nodeAttribute.Name)
                {
                    case m_loaded:
                        bool loaded = false;
						if (bool.TryParse(nodeAttribute.Value, out loaded)) { return loaded; }
						else { return false; }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the raw text, or an empty string when the attribute is absent.
        /// </summary>
        private string GetDefaultIndex(XmlAttributeCollection attributes)
        {
            foreach (XmlAttribute nodeAttribute in attributes)
            {
                switch (nodeAttribute.Name)
                {
                    case m_defaultIndex:
                        return nodeAttribute.Value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Works with XAddItem, XAddGroup and XAddAttribute, which call back into this method, to
        /// write the subtree depth-first in the order of Children. Children of any other type are
        /// skipped. XAddAttributeValue does not recurse.
        /// </summary>
        public void XAddElements(ref XmlElement parentNode, Element parent)
        {
            foreach (Element element in parent.Children)
            {
                if (element is Item)
                {
                    XAddItem(ref parentNode, element);
                }
                else if (element is ItemGroup)
                {
                    XAddGroup(ref parentNode, element);
                }
                else if (element is ItemAttribute)
                {
                    XAddAttribute(ref parentNode, element);
                }
                else if (element is AttributeValue)
                {
                    XAddAttributeValue(ref parentNode, element);
                }
            }
        }

        /// <summary>
        /// Item nodes get no Name or Value child. The Type child is still needed, because
        /// ProcessChildNodes rejects an Item node that has no children.
        /// </summary>
        public void XAddItem(ref XmlElement parentNode, Element element)
        {
            Item item = element as Item;

            XmlElement itemNode = m_document.CreateElement(m_itemName);

            XmlElement itemTypeNode = m_document.CreateElement(m_typeName);
            XmlText itemType = m_document.CreateTextNode(item.Type.ToString());
            itemTypeNode.AppendChild(itemType);
            itemNode.AppendChild(itemTypeNode);

            itemNode.SetAttribute(m_moduleName, item.Module.ToString());
            itemNode.SetAttribute(m_tableName, item.Table.ToString());
            itemNode.SetAttribute(m_rowName, item.Row.ToString());
            // DefaultIndex is omitted when empty. Reading an Item without the attribute also gives
            // an empty string, so both cases round-trip the same way.
            if (item.DefaultIndex != string.Empty)
            {
                itemNode.SetAttribute(m_defaultIndex, item.DefaultIndex);
            }

            // Children are appended after the Type element, so Type is always the first child of
            // an Item node.
            XAddElements(ref itemNode, element);

            parentNode.AppendChild(itemNode);
        }

        /// <summary>
        /// All six attributes are always written. NoIndex and Loaded come out as "True" or "False",
        /// which GetNoIndex and GetLoaded parse back.
        /// </summary>
        public void XAddGroup(ref XmlElement parentNode, Element element)
        {
            ItemGroup group = element as ItemGroup;

            XmlElement groupNode = m_document.CreateElement(m_itemGroupName);
            groupNode.SetAttribute(m_moduleName, group.Module.ToString());
            groupNode.SetAttribute(m_tableName, group.Table.ToString());
            groupNode.SetAttribute(m_rowName, group.Row.ToString());
            groupNode.SetAttribute(m_defaultName, group.DefaultName);
            groupNode.SetAttribute(m_noIndex, group.NoIndex.ToString());
            groupNode.SetAttribute(m_loaded, group.GroupLoadedFromDrive.ToString());

            XAddElements(ref groupNode, element);

            parentNode.AppendChild(groupNode);
        }

        public void XAddAttribute(ref XmlElement parentNode, Element element)
        {
            ItemAttribute attribute = element as ItemAttribute;

            XmlElement attributeNode = m_document.CreateElement(m_itemAttributeName);
            XmlElement attributeName = m_document.CreateElement(m_nameName);
            XmlText nameText = m_document.CreateTextNode(attribute.Name);
            attributeName.AppendChild(nameText);
            attributeNode.AppendChild(attributeName);

            XmlElement attributeValue = m_document.CreateElement(m_valueName);
            string valueString = string.Empty;
            // A null value gives an empty Value text. The reader then leaves the attribute's Value
            // unset.
            if (attribute.Value != null)
            {
                if (attribute.Value is byte[])
                {
                    // Bytes become the prefix followed by two uppercase hex digits per byte. For
                    // example, { 0x01, 0xAB } becomes "Byte[]:01AB". The fixed width of two
                    // characters is what lets FindChildren split the text into pairs.
                    valueString += m_byteArrayIdentifierName;
                    byte[] data = attribute.Value as byte[];
                    for (int i = 0; i < data.Length; i++)
                    {
                        valueString += data[i].ToString("X2");
                    }
                }
                else
                {
                    valueString = attribute.Value.ToString();
                    double valueOut = 0;
                    decimal integerOut = 0;
                    // A value that parses as a double is rewritten through double.ToString, using
                    // the current culture for both steps. For example "1.50" is stored as "1.5".
                    // Integers go through decimal instead, so 64-bit values keep every digit.
                    // Text that does not parse as a number is stored unchanged.
                    if (decimal.TryParse(valueString, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out integerOut))
                    {
                        valueString = integerOut.ToString();
                    }
                    else if (double.TryParse(valueString, out valueOut))
                    {
                        valueString = valueOut.ToString();
                    }
                }
            }
            XmlText valueText = m_document.CreateTextNode(valueString);
            attributeValue.AppendChild(valueText);
            attributeNode.AppendChild(attributeValue);

            // The index attributes are set after the child elements are built. Attribute order
            // does not affect reading.
            attributeNode.SetAttribute(m_moduleName, attribute.Module.ToString());
            attributeNode.SetAttribute(m_tableName, attribute.Table.ToString());
            attributeNode.SetAttribute(m_rowName, attribute.Row.ToString());

            XAddElements(ref attributeNode, element);

            parentNode.AppendChild(attributeNode);
        }

        /// <summary>
        /// The value is not treated as bytes or numbers here. Value.ToString is written as is, so
        /// it reads back as a string.
        /// </summary>
        public void XAddAttributeValue(ref XmlElement parentNode, Element element)
        {
            AttributeValue attributeValue = element as AttributeValue;

            XmlElement valueNode = m_document.CreateElement(m_attributeValueName);

            XmlElement valueName = m_document.CreateElement(m_nameName);
            XmlText nameText = m_document.CreateTextNode(attributeValue.Name);
            valueName.AppendChild(nameText);
            valueNode.AppendChild(valueName);

            XmlElement valueValue = m_document.CreateElement(m_valueName);
            XmlText valueText = m_document.CreateTextNode(attributeValue.Value.ToString());
            valueValue.AppendChild(valueText);
            valueNode.AppendChild(valueValue);

            valueNode.SetAttribute(m_moduleName, attributeValue.Module.ToString());
            valueNode.SetAttribute(m_tableName, attributeValue.Table.ToString());
            valueNode.SetAttribute(m_rowName, attributeValue.Row.ToString());

            parentNode.AppendChild(valueNode);
        }

        /// <summary>
        /// Writes only the three index attributes. Unlike XAddGroup, no DefaultName, NoIndex or
        /// Loaded is written, so reading this node back yields an empty name and two false flags. A
        /// non-null parent must already be in the document, and a null parent puts the group
        /// directly under ROOT.
        /// </summary>
        public void AddItemGroup(ItemGroup parent, ItemGroup group)
        {
            XmlElement newNode = m_document.CreateElement(m_itemGroupName);
            newNode.SetAttribute(m_moduleName, group.Module.ToString());
            newNode.SetAttribute(m_tableName, group.Table.ToString());
            newNode.SetAttribute(m_rowName, group.Row.ToString());

            XmlNode parentNode;
            if (parent != null)
            {
                parentNode = FindParentGroupNode(parent);
            }
            else
            {
                parentNode = m_document.DocumentElement;
            }
            parentNode.AppendChild(newNode);
        }

        public void AddItem(ItemGroup parent, Item item)
        {
            // Same lookup as FindParentGroupNode, written out here. When no group matches,
            // parentNode is null and the final AppendChild throws.
            string xPath = "//ItemGroup[@" + m_moduleName + "='" + parent.Module.ToString()
                        + "' and @" + m_tableName + "='" + parent.Table.ToString()
                        + "' and @" + m_rowName + "='" + parent.Row.ToString() + "']";
            XmlNode parentNode = m_document.SelectSingleNode(xPath);

            // Only the Type child and the index attributes are written, and DefaultIndex is not.
            XmlElement newNode = m_document.CreateElement(m_itemName);

            XmlElement newType = m_document.CreateElement(m_typeName);
            XmlText newTypeValue = m_document.CreateTextNode(item.Type.ToString());
            newType.AppendChild(newTypeValue);
            newNode.AppendChild(newType);

            newNode.SetAttribute(m_moduleName, item.Module.ToString());
            newNode.SetAttribute(m_tableName, item.Table.ToString());
            newNode.SetAttribute(m_rowName, item.Row.ToString());

            parentNode.AppendChild(newNode);
        }

        /// <summary>
        /// Unlike XAddAttribute, the value is written through plain ToString with no byte prefix or
        /// number rewriting. A byte[] value is therefore stored as the text "System.Byte[]".
        /// </summary>
        public void AddAttribute(ItemGroup parent, ItemAttribute attribute)
        {
            string xPath = "//ItemGroup[@" + m_moduleName + "='" + parent.Module.ToString()
                        + "' and @" + m_tableName + "='" + parent.Table.ToString() 
                        + "' and @" + m_rowName + "='" + parent.Row.ToString() + "']";
            XmlNode parentNode = m_document.SelectSingleNode(xPath);

            XmlElement newNode = m_document.CreateElement(m_itemAttributeName);

            XmlElement newName = m_document.CreateElement(m_nameName);
            XmlText newNameValue = m_document.CreateTextNode(attribute.Name);
            newName.AppendChild(newNameValue);
            newNode.AppendChild(newName);

            XmlElement newValue = m_document.CreateElement(m_valueName);
            string valueString = string.Empty;
            if (attribute.Value != null)
            {
                valueString = attribute.Value.ToString();
            }
            XmlText newValueValue = m_document.CreateTextNode(valueString);
            newValue.AppendChild(newValueValue);
            newNode.AppendChild(newValue);

            newNode.SetAttribute(m_moduleName, attribute.Module.ToString());
            newNode.SetAttribute(m_tableName, attribute.Table.ToString());
            newNode.SetAttribute(m_rowName, attribute.Row.ToString());

            parentNode.AppendChild(newNode);
        }

        public void AddAttribute(Item parent, ItemAttribute attribute)
        {
            // Matches the first Item anywhere in the document with these indices, not only Items
            // inside a particular group.
            string xPath = "//Item[@" + m_moduleName + "='" + parent.Module.ToString()
                        + "' and @" + m_tableName + "='" + parent.Table.ToString() 
                        + "' and @" + m_rowName + "='" + parent.Row.ToString() + "']";
            XmlNode parentNode = m_document.SelectSingleNode(xPath);

            XmlElement newNode = m_document.CreateElement(m_itemAttributeName);

            XmlElement newName = m_document.CreateElement(m_nameName);
            XmlText newNameValue = m_document.CreateTextNode(attribute.Name);
            newName.AppendChild(newNameValue);
            newNode.AppendChild(newName);

            XmlElement newValue = m_document.CreateElement(m_valueName);
            string valueString = string.Empty;
            if (attribute.Value != null)
            {
                valueString = attribute.Value.ToString();
            }
            XmlText newValueValue = m_document.CreateTextNode(valueString);
            newValue.AppendChild(newValueValue);
            newNode.AppendChild(newValue);

            newNode.SetAttribute(m_moduleName, attribute.Module.ToString());
            newNode.SetAttribute(m_tableName, attribute.Table.ToString());
            newNode.SetAttribute(m_rowName, attribute.Row.ToString());

            parentNode.AppendChild(newNode);
        }

        /// <summary>
        /// Locates the target ItemAttribute through its parent element and its own indices and
        /// Name. When parent.Parent is neither an ItemGroup nor an Item, the element name stays
        /// empty, and the resulting expression starting with "//[" is not valid XPath.
        /// </summary>
        public void AddAttributeValue(ItemAttribute parent, AttributeValue attributeValue)
        {
            string parentNodeName = string.Empty;
            if (parent.Parent is ItemGroup)
            {
                parentNodeName = m_itemGroupName;
            }
            if (parent.Parent is Item)
            {
                parentNodeName = m_itemName;
            }

            // Example: an ItemGroup at 1/2/3 holding attribute Gain at 1/2/4 gives
            // //ItemGroup[@Module='1' and @Table='2' and @Row='3']/ItemAttribute[@Module='1' and
            // @Table='2' and @Row='4' and Name='Gain']. A name containing an apostrophe, such as
            // it's, is quoted with double quotes instead.
            string xPath = "//" + parentNodeName + "[@" + m_moduleName + "='" + parent.Parent.Module.ToString()
                        + "' and @" + m_tableName + "='" + parent.Parent.Table.ToString() 
                        + "' and @" + m_rowName + "='" + parent.Parent.Row.ToString() + "']"
                        + "/" + m_itemAttributeName + "[@" + m_moduleName + "='" + parent.Module.ToString()
                        + "' and @" + m_tableName + "='" + parent.Table.ToString() 
                        + "' and @" + m_rowName + "='" + parent.Row.ToString()
                        + "' and " + m_nameName + "=" + (parent.Name.Contains("'") ? "\"" + parent.Name + "\"" : "'" + parent.Name + "'") + "]";
            XmlNode parentNode = m_document.SelectSingleNode(xPath);

            XmlElement newNode = m_document.CreateElement(m_attributeValueName);

            XmlElement newName = m_document.CreateElement(m_nameName);
            XmlText newNameValue = m_document.CreateTextNode(attributeValue.Name);
            newName.AppendChild(newNameValue);
            newNode.AppendChild(newName);

            XmlElement newValue = m_document.CreateElement(m_valueName);
            XmlText newValueValue = m_document.CreateTextNode(attributeValue.Value.ToString());
            newValue.AppendChild(newValueValue);
            newNode.AppendChild(newValue);

            newNode.SetAttribute(m_moduleName, attributeValue.Module.ToString());
            newNode.SetAttribute(m_tableName, attributeValue.Table.ToString());
            newNode.SetAttribute(m_rowName, attributeValue.Row.ToString());

            parentNode.AppendChild(newNode);
        }

        /// <summary>
        /// Each table becomes a ConvPairTable element with Module and Table attributes and no Row
        /// attribute. Each value becomes a ConvPair element with Text, Value and VisibleLock
        /// children.
        /// </summary>
        private void AddConvPairTables(CommUtils.ConvPairTables convPairTables)
        {
            XmlNode docRoot = m_document.DocumentElement;
            XmlElement CPTables = m_document.CreateElement(m_convPairTablesName);
            docRoot.AppendChild(CPTables);

            // The section is found again by XPath. This returns the first ConvPairTables in the
            // document, which is the one just appended as long as the document holds only one.
            string xPath = "//" + m_convPairTablesName;
            XmlNode parentNode = m_document.SelectSingleNode(xPath);

            foreach (CommUtils.ConvPairTable tableToSave in convPairTables.GetConvPairTables())
            {
                XmlElement newTable = m_document.CreateElement(m_convpairTableName);
                newTable.SetAttribute(m_moduleName, tableToSave.Module.ToString());
                newTable.SetAttribute(m_tableName, tableToSave.Table.ToString());

                foreach (int pairValue in tableToSave.GetValues())
                {
                    string valueText = string.Empty;
                    // Values for which GetText returns false are left out of the file.
                    if (tableToSave.GetText(pairValue, ref valueText))
                    {
                        XmlElement newPair = m_document.CreateElement(m_convPairName);

                        XmlElement pairText = m_document.CreateElement(m_convPairTextName);
                        XmlText pairTextText = m_document.CreateTextNode(valueText);
                        pairText.AppendChild(pairTextText);
                        newPair.AppendChild(pairText);

                        XmlElement pairValueEl = m_document.CreateElement(m_valueName);
                        XmlText pairValueText = m_document.CreateTextNode(pairValue.ToString());
                        pairValueEl.AppendChild(pairValueText);
                        newPair.AppendChild(pairValueEl);

                        XmlElement pairLockValue = m_document.CreateElement(m_convPairVisibleLockName);
                        XmlText pairLockValueText = m_document.CreateTextNode(tableToSave.GetVisibleLock(pairValue));
                        pairLockValue.AppendChild(pairLockValueText);
                        newPair.AppendChild(pairLockValue);

                        newTable.AppendChild(newPair);
                    }
                }
                parentNode.AppendChild(newTable);
            }
        }

        private void GetConvPairTables(XmlNode node, ref CommUtils.ConvPairTables convPairTables)
        {
            // Searches the whole document and takes the first match. A missing section throws, so
            // a file without ConvPairTables cannot be opened. The caller's convPairTables
            // reference is replaced with a new object.
            string xPath = "//ConvPairTables";
            XmlNode parentNode = m_document.SelectSingleNode(xPath);
            if (parentNode != null)
            {
                convPairTables = new CommUtils.ConvPairTables();
                // Every child is treated as a table, whatever its name. Module and Table are
                // parsed as integers, and Row is read but not used.
                foreach (XmlNode tableNode in parentNode.ChildNodes)
                {
                    int module = 0;
                    int table = 0;
                    int row = 0;
                    GetMTRFromAttributes(tableNode.Attributes, ref module, ref table, ref row);
                    CommUtils.ConvPairTable newtable = new CommUtils.ConvPairTable(module, table);

                    foreach (XmlNode pairNode in tableNode.ChildNodes)
                    {
                        string pairText = string.Empty;
                        string pairVisibleLock = string.Empty;
                        int pairValue = 0;
                        // Children are matched by name. A pair without a Value child gets value 0,
                        // and one without Text or VisibleLock gets an empty string.
                        foreach (XmlNode pairChildNode in pairNode.ChildNodes)
                        {
                            if (pairChildNode.Name.Equals(m_convPairTextName))
                            {
                                pairText = pairChildNode.InnerText;
                            }
                            else if (pairChildNode.Name.Equals(m_valueName))
                            {
                                // Convert.ToInt32 throws a FormatException on non-numeric text and
                                // an OverflowException outside the Int32 range. OpenXML wraps
                                // either one.
                                pairValue = Convert.ToInt32(pairChildNode.InnerText);
                            }
                            else if (pairChildNode.Name.Equals(m_convPairVisibleLockName))
                            {
                                pairVisibleLock = pairChildNode.InnerText;
                            }
                        }
                        newtable.AddPair(pairValue, pairText, pairVisibleLock);
                    }
                    convPairTables.AddConvPairTable(newtable);
                }
            }
            else
            {
                throw new Exception("ConvPairTables missing from the XML-document.");
            }
        }

        /// <summary>
        /// Writes the manager's format infos, then FormatTexts, then FormatStrings, all under one
        /// SpecialDataTypeFormatData element appended to ROOT. The reader accepts these three
        /// sections in any order but rejects any other child name.
        /// </summary>
        private void AddSpecialDataTypeFormats(CommUtils.SpecialDataTypeFormatManager SDTFManager)
        {
            string xPath = string.Empty;
            XmlNode parentNode = null;
            XmlNode docRoot = m_document.DocumentElement;

            XmlElement SDTFDataElement = m_document.CreateElement(m_SDTFDName);
            docRoot.AppendChild(SDTFDataElement);

            xPath = "//" + m_SDTFDName;
            XmlNode SDTFDataRoot = m_document.SelectSingleNode(xPath);

            XmlElement SDTFInfosElement = m_document.CreateElement(m_SDTFIRootName);
            SDTFDataRoot.AppendChild(SDTFInfosElement);

            xPath = "//" + m_SDTFIRootName;
            parentNode = m_document.SelectSingleNode(xPath);

            // Each info becomes an element with IECType and FormatString attributes and exactly
            // one TypeMemberInfos child, written even when there are no members. GetSDTFIsFromXML
            // requires that child to come first.
            foreach (CommUtils.SpecialDataTypeFormatInfo SDTFInfo in SDTFManager.SpecialDataTypeDefaultFormatInformation)
            {
                XmlElement sdtfiElement = m_document.CreateElement(m_SDTFIName);
                sdtfiElement.SetAttribute(m_SDTFIIECTypeName, SDTFInfo.IECType.ToString());
                sdtfiElement.SetAttribute(m_SDTFIFormatStringName, SDTFInfo.FormatString);

                XmlElement tminfosElement = m_document.CreateElement(m_TMIRootName);

                foreach (CommUtils.TypeMemberInfo TMInfo in SDTFInfo.Members)
                {
                    XmlElement tminfoElement = m_document.CreateElement(m_TMIName);
                    // Each member is stored as four attributes, Offset, Type, TableSize and Name,
                    // which GetSDTFIsFromXML reads back by name. Offset, Type and TableSize must
                    // parse as Int32.
                    tminfoElement.SetAttribute(m_TMIOffsetName, TMInfo.Offset.ToString());
                    tminfoElement.SetAttribute(m_TMITypeName, TMInfo.Type.ToString());
                    tminfoElement.SetAttribute(m_TMITableSizeName, TMInfo.TableSize.ToString());
                    tminfoElement.SetAttribute(m_TMINameName, TMInfo.MemberName);
                    tminfosElement.AppendChild(tminfoElement);
                }
                sdtfiElement.AppendChild(tminfosElement);

                parentNode.AppendChild(sdtfiElement);
            }

            {
                XmlElement formatTextsElement = m_document.CreateElement(m_formatTextsRootName);
                SDTFDataElement.AppendChild(formatTextsElement);

                xPath = "//" + m_formatTextsRootName;
                // This XPath returns the first FormatTexts in the document, which is the one just
                // created as long as Parse has run only once on this document.
                parentNode = m_document.SelectSingleNode(xPath);
                foreach (CommUtils.FormatterText fTextElem in SDTFManager.FormatterTexts)
                {
                    XmlElement formatTextElement = m_document.CreateElement(m_formatTextName);
                    formatTextElement.SetAttribute(m_moduleName, fTextElem.Module.ToString());
                    formatTextElement.SetAttribute(m_tableName, fTextElem.Table.ToString());
                    formatTextElement.SetAttribute(m_rowName, fTextElem.Row.ToString());
                    // Each text is stored as Module, Table and Row attributes plus a Value
                    // attribute. GetFormatTextsFromXML parses the three indices as integers and
                    // keeps Value as text.
                    formatTextElement.SetAttribute(m_valueName, fTextElem.Value);
                    parentNode.AppendChild(formatTextElement);
                }

                {
                    XmlElement formatStringsElement = m_document.CreateElement(m_formatStringsRootName);
                    SDTFDataElement.AppendChild(formatStringsElement);

                    xPath = "//" + m_formatStringsRootName;
                    parentNode = m_document.SelectSingleNode(xPath);
                    foreach (CommUtils.FormatterString fStringElem in SDTFManager.FormatterStrings)
                    {
                        XmlElement formatStringElement = m_document.CreateElement(m_formatStringName);
                        formatStringElement.SetAttribute(m_moduleName, fStringElem.Module.ToString());
                        formatStringElement.SetAttribute(m_tableName, fStringElem.Table.ToString());
                        formatStringElement.SetAttribute(m_rowName, fStringElem.Row.ToString());
                        // Same layout as the format texts, read back by GetFormatStringsFromXML.
                        formatStringElement.SetAttribute(m_valueName, fStringElem.Value);
                        parentNode.AppendChild(formatStringElement);
                    }
                }
            }
        }

        private CommUtils.SpecialDataTypeFormatManager GetSpecialDataTypeFormats(XmlNode node, CommUtils.ConvPairTables CPTables)
        {
            // The manager is built from the conversion tables before its section is examined, so
            // callers get a manager even when the file has none.
            CommUtils.SpecialDataTypeFormatManager SDTFManager = new CommUtils.SpecialDataTypeFormatManager(CPTables);
            string xPath = "//"+ m_SDTFDName;
            XmlNode SDTFDataNode = m_document.SelectSingleNode(xPath);
            if (SDTFDataNode != null)
            {
                foreach (XmlNode SDTFDataRootNode in SDTFDataNode.ChildNodes)
                {
                    if (SDTFDataRootNode.Name.Equals(m_SDTFIRootName))
                    {
                        GetSDTFIsFromXML(SDTFDataRootNode, ref SDTFManager);
                    }
                    else if (SDTFDataRootNode.Name.Equals(m_formatTextsRootName))
                    {
                        GetFormatTextsFromXML(SDTFDataRootNode, ref SDTFManager);
                    }
                    else if (SDTFDataRootNode.Name.Equals(m_formatStringsRootName))
                    {
                        GetFormatStringsFromXML(SDTFDataRootNode, ref SDTFManager);
                    }
                    else
                    {
                        // The check is on the node name, so a comment node inside the section,
                        // whose name is "#comment", also triggers this exception.
                        throw new Exception("Unexpected node " + SDTFDataRootNode.Name + " found.");
                    }
                }
            }
            else
            {
                // A missing section logs an error event under the drive's name, using event
                // definition text looked up by key, and does not throw. The empty manager is still
                // returned and stored on the drive.
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("ITEM2"), m_drive.DriveName, DCTEvent.EventType.Error));
            }
            return SDTFManager;
        }

        private void GetSDTFIsFromXML(XmlNode node, ref CommUtils.SpecialDataTypeFormatManager SDTFManager)
        {
            foreach (XmlNode SDTFINode in node.ChildNodes)
            {
                int iecType = 0;
                // Attributes[name] is null when the attribute is missing, so a missing IECType
                // raises a NullReferenceException, which OpenXML wraps like any other failure. The
                // same holds for the member attributes and FormatString below.
                if (!Int32.TryParse(SDTFINode.Attributes[m_SDTFIIECTypeName].Value, out iecType))
                {
                    throw new Exception("Failed to parse IEC type.");
                }
                List<CommUtils.TypeMemberInfo> membersList = new List<CommUtils.TypeMemberInfo>();
                // TypeMemberInfos must be the first child. An info with no children, or with
                // another element first, is rejected.
                if (SDTFINode.HasChildNodes && SDTFINode.ChildNodes[0].Name.Equals(m_TMIRootName))
                {
                    foreach (XmlNode memberNode in SDTFINode.ChildNodes[0].ChildNodes)
                    {
                        string valueString = string.Empty;
                        int offset = 0;
                        valueString = memberNode.Attributes[m_TMIOffsetName].Value;
                        if (!Int32.TryParse(valueString, out offset))
                        {
                            throw new Exception("Failed to parse offset from the value " + valueString + ".");
                        }
                        int type = 0;
                        valueString = memberNode.Attributes[m_TMITypeName].Value;
                        if (!Int32.TryParse(valueString, out type))
                        {
                            throw new Exception("Failed to parse type from the value " + valueString + ".");
                        }
                        int tableSize = 0;
                        valueString = memberNode.Attributes[m_TMITableSizeName].Value;
                        if (!Int32.TryParse(valueString, out tableSize))
                        {
                            throw new Exception("Failed to parse table size from the value " + valueString + ".");
                        }
                        string memberName = memberNode.Attributes[m_TMINameName].Value;

                        CommUtils.TypeMemberInfo memberInfo = new CommUtils.TypeMemberInfo(offset, type, tableSize, memberName);
                        membersList.Add(memberInfo);
                    }
                }
                else
                {
                    throw new Exception("Type member infos are missing.");
                }
                string formatString = SDTFINode.Attributes[m_SDTFIFormatStringName].Value;
                // The info keeps a reference to the manager and is added to the manager's existing
                // list. Format texts and strings, by contrast, replace their lists wholesale.
                CommUtils.SpecialDataTypeFormatInfo format = new CommUtils.SpecialDataTypeFormatInfo(iecType, membersList, formatString, SDTFManager);
                SDTFManager.SpecialDataTypeDefaultFormatInformation.Add(format);
            }
        }

        /// <summary>
        /// Builds a new list and assigns it only after every node has parsed. If the file held two
        /// FormatTexts sections, the later one would replace the earlier. For example, Module="3"
        /// Table="1" Row="7" Value="rpm" gives FormatterText(3, 1, 7, "rpm").
        /// </summary>
        private void GetFormatTextsFromXML(XmlNode node, ref CommUtils.SpecialDataTypeFormatManager SDTFManager)
        {
            List<CommUtils.FormatterText> formatTextsList = new List<CommUtils.FormatterText>();
            foreach (XmlNode formatTextNode in node.ChildNodes)
            {
                string valueString = string.Empty;
                int module = 0;
                valueString = formatTextNode.Attributes[m_moduleName].Value;
                if (!Int32.TryParse(valueString, out module))
                {
                    throw new Exception("Failed to parse module from the value " + valueString + ".");
                }
                int table = 0;
                valueString = formatTextNode.Attributes[m_tableName].Value;
                if (!Int32.TryParse(valueString, out table))
                {
                    throw new Exception("Failed to parse table from the value " + valueString + ".");
                }
                int row = 0;
                valueString = formatTextNode.Attributes[m_rowName].Value;
                if (!Int32.TryParse(valueString, out row))
                {
                    throw new Exception("Failed to parse row from the value " + valueString + ".");
                }
                string formatText = formatTextNode.Attributes[m_valueName].Value;
                CommUtils.FormatterText textElem = new CommUtils.FormatterText(module, table, row, formatText);
                formatTextsList.Add(textElem);
            }
            // The assignment replaces any texts the manager already held.
            SDTFManager.FormatterTexts = formatTextsList;
        }

        /// <summary>
        /// Same pattern as GetFormatTextsFromXML, filling FormatterStrings from FormatString nodes.
        /// Any index that is not an integer throws with the offending text in the message.
        /// </summary>
        private void GetFormatStringsFromXML(XmlNode node, ref CommUtils.SpecialDataTypeFormatManager SDTFManager)
        {
            List<CommUtils.FormatterString> formatStringsList = new List<CommUtils.FormatterString>();
            foreach (XmlNode formatStringNode in node.ChildNodes)
            {
                string valueString = string.Empty;
                int module = 0;
                valueString = formatStringNode.Attributes[m_moduleName].Value;
                if (!Int32.TryParse(valueString, out module))
                {
                    throw new Exception("Failed to parse module from the value " + valueString + ".");
                }
                int table = 0;
                valueString = formatStringNode.Attributes[m_tableName].Value;
                if (!Int32.TryParse(valueString, out table))
                {
                    throw new Exception("Failed to parse table from the value " + valueString + ".");
                }
                int row = 0;
                valueString = formatStringNode.Attributes[m_rowName].Value;
                if (!Int32.TryParse(valueString, out row))
                {
                    throw new Exception("Failed to parse row from the value " + valueString + ".");
                }
                string formatString = formatStringNode.Attributes[m_valueName].Value;
                CommUtils.FormatterString stringElem = new CommUtils.FormatterString(module, table, row, formatString);
                formatStringsList.Add(stringElem);
            }
            // Assigned only after the whole list has parsed, replacing the manager's previous
            // strings.
            SDTFManager.FormatterStrings = formatStringsList;
        }
    }
}
