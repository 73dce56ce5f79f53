/*
 * Describes one reconstruction-type mapping read from xml: the imported type name, the target
 * type, a default material and textual parameters whose values are replaced; the two methods look
 * a parameter up by id.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SylaNex.E4D.Model.Mappings
{
    /// <summary>
    /// Maps an imported reconstruction type to a SylaNex type, with a default material and textual
    /// parameters whose values are replaced.
    /// </summary>
    public class RecoTypeMapping
    {
        [XmlAttribute]
        public String RecoTypeImport { get; set; }

        [XmlAttribute]
        public String RecoType { get; set; }

        public String DefaultMaterial { get; set; }

        [XmlArray("ParamsToOverwrite")]
        [XmlArrayItem("TextualParam")]
        public List<TextualParamMapping> Params2Overwrite { get; set; }

        /// <summary>
        /// Ids are compared exactly, case included; a null list means no parameter is overwritten.
        /// </summary>
        public bool IsParam2Overwrite(string paramName) 
        {
            if (Params2Overwrite == null)
            {
                return false;
            }

            return (Params2Overwrite.FirstOrDefault(p => p.Id == paramName) != null);
        }

        /// <summary>
        /// Returns null both when the id is absent and when its entry has no value, so
        /// IsParam2Overwrite tells the two apart; with duplicate ids the first entry wins.
        /// </summary>
        public string Param2OverwriteValue(string paramName)
        {
            if (Params2Overwrite == null)
            {
                return null;
            }
            var param = Params2Overwrite.FirstOrDefault(p => p.Id == paramName);
            if (param != null)
            {
                return param.Value;
            }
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
