using System;

namespace SylaNex.E4D.Model.Mappings
{
    /// <summary>
    /// Pairs a material name read from the import file with its SylaNex material value.
    /// </summary>
    public class MaterialMapping
    {
        /// <summary>
        /// Localized value of material from e4d import xml file
        /// </summary>
        public String MaterialImport { get; set; }

        /// <summary>
        /// Value of material as defined in SylaNex
        /// </summary>
        public String Material { get; set; }
    }
}
