/*
 * Describes one mapping entry read from XML attributes; the Group attribute fills GroupKeyword,
 * and PreferenceOrder keeps -1 when its attribute is absent.
 */
using exoScanManager.Model;
using System.Xml.Serialization;
using SylaNex.E4D.Model;

namespace SylaNex.E4D.Configuration
{
    public class ModelToScanTypeMapping
    {
        [XmlAttribute]
        public string ModelType { get; set; }
        [XmlAttribute]
        public ScanDataType ScanType { get; set; }
        [XmlAttribute]
        public ScanModelImportFlags ImportFlags { get; set; }

        [XmlAttribute("Group")]
        public string GroupKeyword { get; set; }

        [XmlAttribute]
        public int PreferenceOrder = -1;
    }
}
