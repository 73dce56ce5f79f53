/*
 * Describes one restored tooth from a case file: its ADA number as read from XML, derived FDI and
 * display numbers, reconstruction type, material, shade, and the file names of its margin line and
 * PLY scan.
 */
using System.Xml.Serialization;
using DentalConfig;

namespace SylaNex.E4D.Model
{
    public class ToothInfo
    {
        [XmlAttribute("ada_id")]
        public int ADAId { get; set; }

        /// <summary>
        /// Computed from ADAId on each read and left out of XML; a missing ada_id attribute leaves
        /// ADAId at 0.
        /// </summary>
        [XmlIgnore]
        public int FDIId { get { return I18nProvider.GetToothNumberFDI(ADAId); }  }        

        [XmlAttribute("type")]
        public string ReconstructionType { get; set; }

        /// <summary>
        /// Relative path of a points file; when set, E4DProject requires it to exist and maps it to
        /// an XYZ margin file.
        /// </summary>
        [XmlAttribute("pts_margin")]
        public string MarginLineFileName { get; set; }

        [XmlAttribute("material")]
        public string MaterialName { get; set; }

        [XmlAttribute("shade")]
        public string ThoothShade { get; set; }

        [XmlAttribute("ply_file")]
        public string PLYScanDataFile { get; set; }

        /// <summary>
        /// Returns the FDI number of the current tooth, localized according to the locale.current settings.
        /// </summary>
        public string ToothIdLocalized
        {
            get
            {                
                return I18nProvider.GetToothNumberForDisplay(FDIId);
            }
        }
    }    
}
