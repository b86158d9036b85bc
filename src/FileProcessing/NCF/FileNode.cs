/*
 * One node of a site file, its settings held as XML attributes and its points as a child list. The
 * constructor creates the list, so Points is not null for a node that has no points.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Advanced.FileProcessing.NCF
{
    public class FileNode
    {
        [XmlAttribute] public string NodeName { get; set; }
        [XmlAttribute] public byte NodeId { get; set; }
        [XmlAttribute] public byte ProductCode { get; set; }
        [XmlAttribute] public byte Protocol { get; set; }
        [XmlAttribute] public byte Sector { get; set; }
        [XmlAttribute] public ushort PanelZone { get; set; }

        public List<FilePoint> Points { get; set; }

        public FileNode()
        {
            Points = new List<FilePoint>();
        }
    }
}
