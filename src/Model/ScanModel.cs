/*
 * Abstract base for scan elements in a case file, carrying their STL and PLY file names;
 * GetDataType and GetImportFlags are supplied by subclasses that E4DProject.BuildType emits at run
 * time.
 */
using System.Xml.Serialization;
using exoScanManager.Model;

namespace SylaNex.E4D.Model
{
    /// <summary>
    /// Base class of all Scan data contained in the Case.
    /// </summary>    
    public abstract class ScanModel
	{
        abstract public ScanDataType GetDataType();
        abstract public ScanModelImportFlags GetImportFlags();

        [XmlAttribute("stl_file")]
        public string STLFile { get; set; }
        [XmlAttribute("ply_file")]
        public string PLYFile { get; set; }

        /// <summary>
        /// Returns the runtime type name, which for emitted types is the mapping's ModelType used
        /// to match scans to configs.
        /// </summary>
        public string GetModelTypeString()
        {            
            return GetType().Name;
        }

        public override string ToString()
        {
            return string.Format("{0} - {1}", STLFile, GetDataType());
        }

    }
}
