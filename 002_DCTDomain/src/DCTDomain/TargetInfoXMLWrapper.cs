/*
 * Converts TargetInfo objects to and from a single TargetInfo XML element whose attribute names
 * are the NodeNames members. Two writers produce the same attributes, one through an XmlDocument
 * and one through a streaming XmlTextWriter; two readers either load a file or take a node and
 * rebuild a TargetInfo. On every path DriveModelType picks the version fields: the Mondeo value
 * 100 uses SWPackageID and SWPackageVersion, and any other value uses APISWID and APISWVersion.
 * Reading fills both identifications while scanning attributes and picks one only at the end, so
 * attribute order does not matter.
 */
using System;

using System.Xml;

namespace DCTDomain
{
    public class TargetInfoXMLWrapper
    {
        public TargetInfoXMLWrapper()
        {

        }

        /// <summary>
        /// Creates the element from xmlDocument and appends it under xmlElement, so xmlElement must
        /// belong to that same document or AppendChild throws.
        /// </summary>
        public void AddTargetInfo(TargetInfo targetInfo, ref XmlDocument xmlDocument, ref XmlElement xmlElement)
        {
            XmlElement e = xmlDocument.CreateElement(NodeNames.TargetInfo.ToString());

            e.SetAttribute(NodeNames.DriveModelType.ToString(), targetInfo.DriveModelType.ToString());
            e.SetAttribute(NodeNames.DriveName.ToString(), targetInfo.DriveName);
            e.SetAttribute(NodeNames.Brand.ToString(), targetInfo.Brand);
            e.SetAttribute(NodeNames.DriveType.ToString(), targetInfo.DriveType);
            e.SetAttribute(NodeNames.MCode.ToString(), targetInfo.MCode);
            e.SetAttribute(NodeNames.DeviceType.ToString(), targetInfo.DeviceType.ToString());


            // Example: DriveModelType 20 writes APISWID and APISWVersion from MicroVersionInfos,
            // while 100 writes SWPackageID and SWPackageVersion from MondeoVersionInfos;
            // ApplicationID and ApplicationRevision are written in both branches.
            if (targetInfo.DriveModelType != (ushort)DriveModel.Mondeo)
            {
                e.SetAttribute(NodeNames.ApplicationID.ToString(), targetInfo.MicroVersionInfos.ApplicationID);
                e.SetAttribute(NodeNames.ApplicationRevision.ToString(), targetInfo.MicroVersionInfos.ApplicationRevision);
                e.SetAttribute(NodeNames.APISWID.ToString(), targetInfo.MicroVersionInfos.APISWID);
                e.SetAttribute(NodeNames.APISWVersion.ToString(), targetInfo.MicroVersionInfos.APISWVersion);
            }
            else
            {
                e.SetAttribute(NodeNames.ApplicationID.ToString(), targetInfo.MondeoVersionInfos.ApplicationID);
                e.SetAttribute(NodeNames.ApplicationRevision.ToString(), targetInfo.MondeoVersionInfos.ApplicationRevision);
                e.SetAttribute(NodeNames.SWPackageID.ToString(), targetInfo.MondeoVersionInfos.SWPackageID);
                e.SetAttribute(NodeNames.SWPackageVersion.ToString(), targetInfo.MondeoVersionInfos.SWPackageVersion);
            }

            xmlElement.AppendChild(e);
        }

        /// <summary>
        /// Streams the same attributes as the XmlDocument overload at the writer's current
        /// position; the literal element name equals NodeNames.TargetInfo, which the readers search
        /// for.
        /// </summary>
        public void AddTargetInfo(TargetInfo targetInfo, ref XmlTextWriter writer)
        {
            writer.WriteStartElement("TargetInfo");
            writer.WriteAttributeString(NodeNames.DriveModelType.ToString(), targetInfo.DriveModelType.ToString());
            writer.WriteAttributeString(NodeNames.DriveName.ToString(), targetInfo.DriveName);
            writer.WriteAttributeString(NodeNames.Brand.ToString(), targetInfo.Brand);
            writer.WriteAttributeString(NodeNames.DriveType.ToString(), targetInfo.DriveType);
            writer.WriteAttributeString(NodeNames.MCode.ToString(), targetInfo.MCode);
            writer.WriteAttributeString(NodeNames.DeviceType.ToString(), targetInfo.DeviceType.ToString());

            if (targetInfo.DriveModelType != (ushort)DriveModel.Mondeo)
            {
                writer.WriteAttributeString(NodeNames.ApplicationID.ToString(), targetInfo.MicroVersionInfos.ApplicationID);
                writer.WriteAttributeString(NodeNames.ApplicationRevision.ToString(), targetInfo.MicroVersionInfos.ApplicationRevision);
                writer.WriteAttributeString(NodeNames.APISWID.ToString(), targetInfo.MicroVersionInfos.APISWID);
                writer.WriteAttributeString(NodeNames.APISWVersion.ToString(), targetInfo.MicroVersionInfos.APISWVersion);
            }
            else
            {
                writer.WriteAttributeString(NodeNames.ApplicationID.ToString(), targetInfo.MondeoVersionInfos.ApplicationID);
                writer.WriteAttributeString(NodeNames.ApplicationRevision.ToString(), targetInfo.MondeoVersionInfos.ApplicationRevision);
                writer.WriteAttributeString(NodeNames.SWPackageID.ToString(), targetInfo.MondeoVersionInfos.SWPackageID);
                writer.WriteAttributeString(NodeNames.SWPackageVersion.ToString(), targetInfo.MondeoVersionInfos.SWPackageVersion);
            }
            
            // Closes only the TargetInfo element opened above; the caller still owns the writer
            // and any enclosing elements.
            writer.WriteEndElement(); 
        }

        public TargetInfo GetTargetInfo(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources such as a DTD referenced by the file are not
            // fetched while loading.
            doc.XmlResolver = null;

            doc.Load(filePath);

            // Takes the first TargetInfo element anywhere in the document, in document order; any
            // later ones are ignored, and a file without one yields null.
            XmlNode node = doc.SelectSingleNode("//TargetInfo");

            if (node == null)
            {
                return null;
            }

            return GetTargetInfo(node);
        }

        /// <summary>
        /// Rebuilds a TargetInfo from the attributes of the given node; nested child elements are
        /// not read.
        /// </summary>
        public TargetInfo GetTargetInfo(XmlNode node)
        {
            TargetInfo targetInfo = new TargetInfo();
            MicroIdentification microID = new MicroIdentification();
            MondeoIdentification mondeoID = new MondeoIdentification();

            foreach(XmlAttribute attribute in node.Attributes)
            {
                // Attribute names must match a NodeNames member exactly, case included; any other
                // name makes Enum.Parse throw ArgumentException and aborts the whole read. Only
                // the TargetInfo member reaches the default branch.
                NodeNames nodeName = (NodeNames)Enum.Parse(typeof(NodeNames), attribute.Name);
                
                switch(nodeName)
                {
                    case NodeNames.DriveModelType:
                        int parsedDriveModelType;

                        // Read as int, unlike DeviceType: "100" becomes the Mondeo code, while
                        // text such as "abc" throws with that value in the message.
                        if(int.TryParse(attribute.Value, out parsedDriveModelType))
                        {
                            targetInfo.DriveModelType = parsedDriveModelType;
                        }
                        else
                        {
                            throw new Exception(attribute.Value + " is not valid DriveModelType value.");
                        }
                        break;
                    case NodeNames.DriveName:
                        targetInfo.DriveName = attribute.Value;
                        break;
                    case NodeNames.Brand:
                        targetInfo.Brand = attribute.Value;
                        break;
                    case NodeNames.DriveType:
                        targetInfo.DriveType = attribute.Value;
                        break;
                    case NodeNames.MCode:
                        targetInfo.MCode = attribute.Value;
                        break;
                    case NodeNames.DeviceType:
                        ushort parsedDeviceType;

                        // Must fit a ushort, 0 to 65535; "70000" or "-1" fails TryParse and
                        // throws.
                        if (ushort.TryParse(attribute.Value, out parsedDeviceType))
                        {
                            targetInfo.DeviceType = parsedDeviceType;
                        }
                        else
                        {
                            throw new Exception(attribute.Value + " is not valid DeviceType value.");
                        }
                        break;
                    // Stored in both identifications because the drive model may not be known
                    // until all attributes have been read.
                    case NodeNames.ApplicationID:
                        microID.ApplicationID = attribute.Value;
                        mondeoID.ApplicationID = attribute.Value;
                        break;
                    case NodeNames.ApplicationRevision:
                        microID.ApplicationRevision = attribute.Value;
                        mondeoID.ApplicationRevision = attribute.Value;
                        break;
                    case NodeNames.APISWID:
                        microID.APISWID = attribute.Value;
                        break;
                    case NodeNames.APISWVersion:
                        microID.APISWVersion = attribute.Value;
                        break;
                    case NodeNames.SWPackageID:
                        mondeoID.SWPackageID = attribute.Value;
                        break;
                    case NodeNames.SWPackageVersion:
                        mondeoID.SWPackageVersion = attribute.Value;
                        break;
                    default:
                        break;
                }

               
            }


            // If no DriveModelType attribute was present, the value left by the TargetInfo
            // constructor decides this branch.
            if (targetInfo.DriveModelType != (ushort)DriveModel.Mondeo)
            {
                targetInfo.VersionInfos = microID;
            }
            else
            {
                targetInfo.VersionInfos = mondeoID;
            }


            return targetInfo;
        }

        /// <summary>
        /// ToString of these members gives the literal XML element and attribute names, so renaming
        /// one changes the written format and makes Enum.Parse reject files written before the
        /// change.
        /// </summary>
        public enum NodeNames
        {
            TargetInfo,
            DriveModelType,
            DriveName,
            Brand,
            DriveType,
            MCode,
            DeviceType,
            ApplicationID,
            ApplicationRevision,
            SWPackageID,
            SWPackageVersion,
            APISWID,
            APISWVersion
        }

    }
}
