/*
 * Deserializes the whole document into Nodes and Zones in one call, then records the path it came
 * from.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Advanced.FileProcessing.NCF
{
    // A site file: XML read with XmlSerializer.
    public class NCFFile
    {
        /// <summary>
        /// Not in the XML; only Load sets it, so an instance built any other way has Name null.
        /// </summary>
        [XmlIgnore]
        public string Name { get; set; }

        public List<FileNode> Nodes { get; set; }
        public List<FileZone> Zones { get; set; }

        public NCFFile()
        {
            Nodes = new List<FileNode>();
            Zones = new List<FileZone>();
        }

        public static NCFFile Load(string path)
        {
            using (FileStream file = File.OpenRead(path))
            {
                // A malformed document makes Deserialize throw InvalidOperationException; the
                // using block closes the file either way.
                NCFFile ncfFile = (NCFFile) new XmlSerializer(typeof(NCFFile)).Deserialize(file);
                ncfFile.Name = path;
                return ncfFile;
            }
        }
    }
}
