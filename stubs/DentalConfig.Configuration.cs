// Stands in for the host program: the settings the plug-in reads.
using System;

namespace DentalConfig.Configuration
{
    public class Settings
    {
        /// <summary>
        /// Folder of ScanImport04.config, which the build copies beside the plug-in.
        /// </summary>
        public string ConfigDir { get; set; } = AppContext.BaseDirectory;

        /// <summary>
        /// Textual tooth-work parameter that marks a pre-op scan, and its value; unset by default.
        /// </summary>
        public string PreopParamKey { get; set; }

        public string PreopPresentKey { get; set; }

        public string AntagonistTypeString { get; set; } = "AntagonistType";

        public string ScanImport04AntagonistType { get; set; } = "AntAgainstMarginScan";

        /// <summary>
        /// Transformation matrix templates, absolute or relative to ConfigDir; unset by default.
        /// </summary>
        public string ScanImport04ScanDataTransformationMatrixPrepUpper { get; set; }

        public string ScanImport04ScanDataTransformationMatrixPrepLower { get; set; }
    }
}
