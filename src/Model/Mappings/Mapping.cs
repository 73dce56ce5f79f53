/*
 * Plain data classes for the XML mapping configs: import names to materials and reconstruction
 * types, plus named text parameters whose values replace others. Reconstruction turns its Type
 * attribute into a ReconstructionType, and RecoTypeMapping looks parameters up by id in its
 * ParamsToOverwrite list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace SylaNex.E4D.Model.Mappings
{
    public class MaterialMapping
    {
        public string MaterialImport { get; set; }
        public string Material { get; set; }
    }

    public class Reconstruction
    {
        /// <summary>
        /// Public fields, which XmlSerializer reads as elements just like the public properties.
        /// </summary>
        public string RecoType;
        public string Material;

        [XmlAttribute("Type")]
        public string TypeString { get; set; }

        /// <summary>
        /// Parses TypeString ignoring case; empty text gives Unknown, text that fails to parse
        /// leaves the enum's default from TryParse, and numeric text such as 2 parses to that
        /// value.
        /// </summary>
        public ReconstructionType Type
        {
            get
            {
                if (string.IsNullOrEmpty(TypeString))
                    return ReconstructionType.Unknown;

                ReconstructionType result = ReconstructionType.Unknown;
                Enum.TryParse<ReconstructionType>(TypeString, true, out result);
                return result;
            }
        }
    }

    public class RecoTypeMapping
    {
        [XmlAttribute]
        public string RecoTypeImport { get; set; }
        
        [XmlAttribute]
        public string RecoType { get; set; }
        
        public string DefaultMaterial { get; set; }

        [XmlArray("ParamsToOverwrite")]
        [XmlArrayItem("TextualParam")]
        public List<TextualParamMapping> Params2Overwrite { get; set; }

        /// <summary>
        /// Ids match exactly and case-sensitively; a null list means no overrides.
        /// </summary>
        public bool IsParam2Overwrite(string paramName)
        {
            if (Params2Overwrite == null)
                return false;

            return Params2Overwrite.FirstOrDefault(p => p.Id == paramName) != null;
        }

        /// <summary>
        /// Returns the Value of the first entry with that id, so later duplicates are ignored; null
        /// both when nothing matches and when the value is null.
        /// </summary>
        public string Param2OverwriteValue(string paramName)
        {
            if (Params2Overwrite == null)
                return null;
            var t = Params2Overwrite.FirstOrDefault(p => p.Id == paramName);
            if (t != null)
                return t.Value;

            return null;
        }
    }

    public class TextualParamMapping
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }
}
