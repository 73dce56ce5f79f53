using System;
using System.Xml.Serialization;

namespace SylaNex.E4D.Model.Mappings
{
    public class Reconstruction
    {
        // Will be persisted as attribute
        [XmlAttribute("Type")]
        public string TypeString{ get; set; }

        /// <summary>
        /// Parsed without regard to case; an empty or unrecognised TypeString gives Unknown because
        /// TryParse leaves the default value on failure.
        /// </summary>
        public ReconstructionType Type
        { 
            get
            {
                if (string.IsNullOrEmpty(TypeString))
                {
                    return ReconstructionType.Unknown;
                }

                ReconstructionType rt = ReconstructionType.Unknown;
                Enum.TryParse(TypeString, true, out rt);
                return rt;
            }
        }

        /// <summary>
        /// Localized value of reconstruction type from e4d import xml file
        /// </summary>
        public String RecoType;

        /// <summary>
        /// SylaNex identifier of reconstruction type
        /// </summary>
        public String Material;
    }
}
