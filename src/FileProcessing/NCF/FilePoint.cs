/*
 * One point of a site file, with every setting an XML attribute. Point.IsHiddenInput tests
 * InputDevice and OutputDevice only as zero or non-zero. Data.GetBaseMeasurement takes the base
 * measurement from the low nibble of Measurement. Action indexes Point's action table, so it must
 * be a PointAction value.
 */
using System.Xml.Serialization;

namespace Advanced.FileProcessing.NCF
{
    public class FilePoint
    {
        [XmlAttribute] public byte NodeId { get; set; }
        [XmlAttribute] public byte Loop { get; set; }
        [XmlAttribute] public ushort Zone { get; set; }
        [XmlAttribute] public byte Address { get; set; }
        [XmlAttribute] public byte SubAddress { get; set; }
        [XmlAttribute] public byte DetectorNumber { get; set; }
        [XmlAttribute] public string LocationText { get; set; }
        [XmlAttribute] public byte Measurement { get; set; }
        [XmlAttribute] public byte Action { get; set; }
        [XmlAttribute] public byte InputDevice { get; set; }
        [XmlAttribute] public byte OutputDevice { get; set; }
        [XmlAttribute] public byte AnalogDevice { get; set; }
        [XmlAttribute] public byte InputLatched { get; set; }
        [XmlAttribute] public byte AllowDelays { get; set; }
        [XmlAttribute] public byte AllowVariableThreshold { get; set; }
        [XmlAttribute] public byte InputTrigger { get; set; }
    }
}
