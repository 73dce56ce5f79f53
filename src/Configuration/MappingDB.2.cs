namespace SylaNex.E4D.Configuration
{
    using DentalConfig;
    using SylaNex.Base.WorkParameters.DAO;
    using SylaNex.E4D.Model.Mappings;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using Reconstruction = SylaNex.E4D.Model.Mappings.Reconstruction;

    /// <summary>
    /// The root element name must match the root of ScanImport04.config, or deserialization fails.
    /// </summary>
    [XmlRoot("ScanImport04Mapping")]
    public class MappingDB
    {
        public Reconstruction DefaultReconstruction;
        public List<ModelToScanTypeMapping> ModelToScanTypeMappings { get; set; }
        public List<RecoTypeMapping> RecoTypeMappings { get; set; }
        public List<MaterialMapping> MaterialMappings { get; set; }

        /// <summary>
        /// DAO Factory. Required for operations requiring IListManager
        /// </summary>
        [XmlIgnore]
        public DAOFactory DAOFactory { get; set; }

        #region singleton implementation

        /// <summary>
        /// Get a default instance of the class.
        /// </summary>
        static public MappingDB Default
        {
            // Double-checked locking: the outer test avoids taking the lock once loaded, the inner
            // test stops two threads that both saw null from loading twice.
            get
            {
                // Uses lazy evaluation
                if (_defaultInstance == null)
                {
                    lock (_lockObject)
                    {
                        if (_defaultInstance == null)
                        {
                            // A missing or malformed file throws here and leaves the instance
                            // null, so the next access tries to load again.
                            _defaultInstance = Load(Path.Combine(ConfigBase.ApplicationSettings.ConfigDir, "ScanImport04.config"));
                        }
                    }
                }

                return _defaultInstance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the MappingDB class.
        /// </summary>
        public MappingDB() { }

        /// <summary>
        /// Singleton object
        /// </summary>
        private static MappingDB _defaultInstance = null;

        private static object _lockObject = new object();

        #endregion singleton implementation

        /// <summary>
        /// Loads an instance of the serialized class from a .xml file
        /// </summary>
        /// <param name="fileName">name of the file to load</param>
        /// <returns>the loaded instance</returns>
        static public MappingDB Load(string fileName)
        {
            if (fileName == null)
            {
                throw new System.ArgumentNullException("fileName");
            }

            Type outputType = typeof(MappingDB);
            // Any public field or read/write property not marked XmlIgnore is read from the file;
            // DAOFactory is never filled by loading and must be set afterwards.
            XmlSerializer serializer = new XmlSerializer(outputType);
            using (FileStream fileReader = File.OpenRead(fileName))
            {
                return (MappingDB)serializer.Deserialize(fileReader);
            }
        }

        /// <summary>
        /// Get the mapping for an imported reconstruction type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public RecoTypeMapping GetReconstructionTypeMapping(string type)
        {
            if (RecoTypeMappings == null)
            {
                return null;
            }

            // The first entry whose import type matches wins; a missing list or no match gives
            // null, and the match is case-sensitive.
            return RecoTypeMappings.FirstOrDefault(b => b.RecoTypeImport == type);
        }

        /// <summary>
        /// Get the material list mapped to an imported material id
        /// </summary>
        public string GetMaterialShortNameList(string id)
        {
            if (MaterialMappings == null)
            {
                return null;
            }

            // Duplicates in the file are not rejected; only the first matching entry is used.
            MaterialMapping material = MaterialMappings.FirstOrDefault(rt => rt.MaterialImport == id);

            if (material == null)
            {
                return null;
            }

            return material.Material;
        }
    }
}
