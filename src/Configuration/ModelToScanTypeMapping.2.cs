/*
 * Holds one model-to-scan-type mapping entry, read from XML attributes.
 */
namespace SylaNex.E4D.Configuration
{
    using exoScanManager.Model;
    using System.Xml.Serialization;

    public class ModelToScanTypeMapping
    {
        [XmlAttribute]
        public string ModelType { get; set; }
        [XmlAttribute]
        public ScanDataType ScanType{ get; set; }
        [XmlAttribute("Group")]
        public string GroupKeyword { get; set; }
        /// <summary>
        /// Stays -1 when the XML omits this attribute.
        /// </summary>
        [XmlAttribute]
        public int PreferenceOrder = -1;
    }
}
