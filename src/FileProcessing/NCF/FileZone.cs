/*
 * A site-file zone's number and name, both read as XML attributes.
 */
using System.Xml.Serialization;

namespace Advanced.FileProcessing.NCF
{
    public class FileZone
    {
        [XmlAttribute] public ushort Number { get; set; }
        [XmlAttribute] public string Name { get; set; }
    }
}
