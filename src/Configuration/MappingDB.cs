/*
 * Holds the importer's mapping tables, deserialized from an XML file whose root element is
 * ScanImport04Mapping, and answers lookups against them. Default loads one shared instance from
 * ScanImport04.config in the configured config directory on first use. The lookup methods return
 * data from the first list entry whose import key matches. DAOFactory is excluded from the XML, so
 * it stays unset after Load until a caller assigns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SylaNex.Base.WorkParameters.DAO;
using SylaNex.E4D.Configuration;
using System.IO;
using DentalConfig.Configuration;
using DentalConfig;
using System.Xml.Serialization;
using log4net;
using SylaNex.E4D.Model;
using SylaNex.Import.Common;
using SylaNex.E4D.Model.Mappings;

namespace SylaNex.E4D.Configuration
{
    [XmlRoot("ScanImport04Mapping")]
    public class MappingDB
    {
        #region Private Members

        /// <summary>
        /// Guards the first load of _defaultInstance so that concurrent first callers deserialize
        /// the file only once.
        /// </summary>
        static object _lockObject = new object();

        private static MappingDB _defaultInstance;

        #endregion Private Members

        #region Path Members

        public Reconstruction DefaultReconstruction;

        public List<ModelToScanTypeMapping> ModelToScanTypeMappings {get;set;}
        public List<RecoTypeMapping> RecoTypeMappings { get; set; }
        public List<MaterialMapping> MaterialMappings { get; set; }

        #endregion Path Members    

        #region Database Members

        [XmlIgnore]
        public DAOFactory DAOFactory { get; set;}

        #endregion Database Members

        #region Public Static Members

        public static MappingDB Default
        {
            get
            {
                // Double-checked: the outer test skips the lock once a load has succeeded, and the
                // inner test stops a thread that waited on the lock from loading a second time. If
                // Load throws, the field stays null and the next access tries again.
                if (_defaultInstance == null)
                {
                    lock (_lockObject)
                    {
                        if (_defaultInstance == null)
                        {
                            _defaultInstance = Load(Path.Combine(DentalConfig.ConfigBase.ApplicationSettings.ConfigDir, "ScanImport04.config"));
                        }
                    }
                }
                return _defaultInstance;
            }
        }

        #endregion Public Static Members

        #region Methods

         /// <summary>
        /// Load config database from file
        /// </summary>
        /// <param name="fileName">File that config database shall be loaded from</param>
        /// <returns>Loaded database</returns>
        public static MappingDB Load(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException("fileName");

            var serializer = new XmlSerializer(typeof(MappingDB));

            using (var fileStream = File.OpenRead(fileName))
            {
                return (MappingDB)serializer.Deserialize(fileStream);
            }
        }

        public RecoTypeMapping GetReconstructionTypeMapping(string type)
        {
            if (RecoTypeMappings == null)
                return null;

            // Uses exact, case-sensitive string equality, so type "X" does not match an entry "x".
            // Null is returned both when the list was absent from the XML and when no entry
            // matches.
            return RecoTypeMappings.FirstOrDefault(b => b.RecoTypeImport == type);
        }

        public string GetMaterialShortNameList(string id)
        {
            if (MaterialMappings == null)
                return null;

            MaterialMapping mat = MaterialMappings.FirstOrDefault(rt => rt.MaterialImport == id);

            if (mat == null)
                return null;
            return mat.Material;
        }

        #endregion Methods
    }
}
