/*
 * Reads a case xml into an E4DProject, checks that its scan and margin-line files exist inside the
 * project folder, and turns them into source-to-target copies for a dental project folder. Load
 * first builds, at run time, one ScanModel subclass per model type name in the mapping, so each
 * scan element becomes a type whose GetDataType returns that row's scan type. Load also attaches
 * the MappingDB that GetScanModelsToUse later reads. IsScanDataPresent must run before
 * CreateFileMapping: it fills the scan-to-file cache that CreateFileMapping reads, and scans
 * missing from that cache are skipped with a warning. ScanDataFileMapping.Copy then performs each
 * copy, passing margin-line files through Pts2XYZConverter.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using DentalConfig;
using DentalConfig.Utils;
using dorlaNia.Model;
using System.Reflection.Emit;
using System.IO;
using System.Threading;
using SylaNex.E4D.Configuration;
using System.Reflection;
using WPFToothSelectionControlv2.Utils.ToothNumbering;
using log4net;

namespace SylaNex.E4D.Model
{
    /// <summary>
    /// Root element of E4D project xml file
    /// </summary>
    [XmlRoot("case")]
    public class E4DProject
    {
        #region Tools mthods

        /// <summary>
        /// For each mapping keyword group with more than one model type present, only the scan of
        /// the lowest PreferenceOrder that was scanned survives; every other scan in that group is
        /// dropped. Scans whose type has no group pass through unchanged.
        /// </summary>
        protected IEnumerable<ScanModel> GetScanModelsToUse()
        {
            // workaround for situations that not all STLs supplied
            // For each scan data type that appears more than once - pick only the highest priority

            // group by ScanDataType
            var stByStOrder = from ScanModel sd in ScanData
                              group sd by sd.GetDataType() into g
                              select new { 
                                  // Only the group keys are used below: they tell which scan types
                                  // occur in ScanData, so mapping rows for absent scan types never
                                  // form a group.
                                  ScanType = g.Key,
                                  ScanModels = g.ToList()
                              };

            // Which ScanTypes have Modeltype entries in Mapping DB?
            var keywordsWithMultipleEntriesInMappingTable = from modelToScanMapping in MappingDB.ModelToScanTypeMappings
                where modelToScanMapping.GroupKeyword != null
                where stByStOrder.Any(_1 => _1.ScanType == modelToScanMapping.ScanType)
                group modelToScanMapping by modelToScanMapping.GroupKeyword into g
                where g.Count() > 1
            select g;


            // Collects every scan whose model type belongs to a competing group, winner included;
            // Except removes them all at the end and Union adds the winners back.
            List<ScanModel> stScanModels = new List<ScanModel>();

            // pick highest priority from these
            // First item in list with highest preference
            List<ScanModel> _highestPriorityCheck = new List<ScanModel>();

            // A group is a keyword with at least two mapping rows whose scan types occur among the
            // scans; the count is of mapping rows, so a group forms even when only one of its
            // model types was actually scanned.
            foreach (var molstGroup in keywordsWithMultipleEntriesInMappingTable)
            {
                // Ascending, so the row with the lowest PreferenceOrder is tried first.
                var ordered = molstGroup.OrderBy(bt => bt.PreferenceOrder);

                // For current keyword group, retrieve the scan model of the most preferred model type
                // that was scanned
                var first = ordered.Select(md => ScanData.FirstOrDefault(bw => bw.GetModelTypeString() == md.ModelType)).FirstOrDefault(sm => sm != null);

                // first is null when none of the group's model types matches a scan's type name,
                // which can happen because groups were chosen by scan type, not model type; then
                // the join below adds nothing either.
                if (first != null)
                {
                    // Example: rows A (PreferenceOrder 1) and B (PreferenceOrder 2) with only B
                    // scanned: A yields null, so the B scan is kept; with both scanned only the A
                    // scan is kept. If several scans share a model type, only the first in
                    // ScanData order can win.
                    _highestPriorityCheck.Add(first);
                }

                // Project scan data items onto by ModelType
                var grp = from sm in ScanData
                          join md in ordered on
                              sm.GetModelTypeString() equals md.ModelType
                          select sm;

                // Except and Union compare ScanModel instances by reference, as ScanModel does not
                // override Equals, and Union also drops repeats, so each scan appears at most once
                // in the deferred result.
                stScanModels.AddRange(grp);  
            }

            // This are scan data types that don't have multiple entries in MappingDB table
            var lstScanModels = ScanData.Except(stScanModels);

            // first - add scan data types that have only one mapping,
            // second - add items that have the highest priority in mapping table
            return lstScanModels.Union(_highestPriorityCheck);
        }

        /// <summary>
        /// Checks that all files referenced in project xml actually exist
        /// </summary>
        /// <param name="projectDir"></param>
        /// <returns></returns>
        public bool IsScanDataPresent(string projectDir)
        {
            // A null directory is rejected before the cache is cleared, so this failure leaves the
            // previous cache intact.
            if (projectDir == null)
            {
                throw new ArgumentNullException("projectDir");
            }

            // Nullify cache
            _scanModelToFileNameCache.Clear();

            // The cache has just been emptied, so after a true result it holds one entry for each
            // scan GetScanModelsToUse selects, the set CreateFileMapping walks again; a false
            // result leaves it filled only up to the failing scan.
            foreach (ScanModel sd in GetScanModelsToUse().ToList())
            {
                // Candidates in preference order: the PLY name is tried before the STL name.
                // Example: PLY a.ply absent and STL a.stl present gives a.stl.
                var supported_exts = new List<string>();

                if (!string.IsNullOrEmpty(sd.PLYFile))
                {
                    supported_exts.Add(sd.PLYFile);
                }
                if (!string.IsNullOrEmpty(sd.STLFile))
                {
                    supported_exts.Add(sd.STLFile);
                }

                string resolvedfn = null;

                foreach (var fn in supported_exts)
                {
                    string path = Path.Combine(projectDir, fn);

                    // A name that resolves outside projectDir is passed over like a missing file,
                    // and the next candidate is tried.
                    if (IsPathInsideDirectory(projectDir, fn) && File.Exists(path))
                    {
                        resolvedfn = fn;
                        break;
                    }
                }

                // Reached when both names are empty or neither candidate exists inside projectDir;
                // the first such scan ends the whole check with false.
                if (String.IsNullOrEmpty(resolvedfn))
                {
                    return false;
                }

                // The relative name as written in the xml is stored, not the combined path;
                // CreateFileMapping lower-cases it and combines it with its own source directory.
                _scanModelToFileNameCache.Add(sd, resolvedfn);
            }

            // Margin lines are checked only after every scan has resolved; teeth without a margin
            // file name are not checked at all.
            foreach (var toothInfo in ToothInfos)
            {
                string filepath = null;

                if (!string.IsNullOrEmpty(toothInfo.MarginLineFileName))
                {
                    // A margin path that escapes projectDir fails the check even if the file
                    // exists.
                    if (!IsPathInsideDirectory(projectDir, toothInfo.MarginLineFileName))
                    {
                        return false;
                    }

                    filepath = Path.Combine(projectDir, toothInfo.MarginLineFileName);
                    if (!File.Exists(filepath))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps each selected ScanModel instance to the relative file name chosen for it; filled by
        /// IsScanDataPresent and only read by CreateFileMapping, so it carries state between the
        /// two calls.
        /// </summary>
        Dictionary<ScanModel, string> _scanModelToFileNameCache = new Dictionary<ScanModel, string>();

        /// <summary>
        /// Normalizes both paths to absolute form and accepts the file only when its full path
        /// starts with the base directory, compared case-insensitively; a null or empty base stands
        /// for the current directory. The separator added below stops C:\p2\a.stl from matching
        /// base C:\p, and a rooted fileName replaces the base in Path.Combine and is judged by its
        /// own location. Example: base C:\p with ..\q\a.stl gives C:\q\a.stl, which is rejected.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDir, string fileName)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(Path.Combine(root, fileName));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns the scans chosen by GetScanModelsToUse, then the teeth's margin-line files, into
        /// copy pairs from e4dProjectDir to dentalProjectDir, with targets renamed after
        /// dentalProjectId and the jaw in use. File names come from the cache filled by
        /// IsScanDataPresent. Skips for a missing cache entry, unsupported jaw combinations and
        /// paths outside the folders are logged to _log and _clog; duplicate sources are skipped
        /// silently, and nothing is copied here.
        /// </summary>
        public List<ScanDataFileMapping> CreateFileMapping(
            string e4dProjectDir, string dentalProjectDir, string dentalProjectId, Customlogger _clog)
        {
            var mapping = new List<ScanDataFileMapping>();
            // Lower-cased relative source names already mapped; shared by the scan and margin
            // loops so each source file is listed at most once, and a margin file named like a
            // scan file is not listed again.
            var sources = new HashSet<string>();

            // workaround for situations that not all STLs supplied :)
            // exclude scans with same type that appears more than once
            // and pick only the first one

            foreach (var sd in GetScanModelsToUse())
            {
                string targetServerModelName = null;

                string resolvedScanModelFileName = null;

                // Retrieve file name from cache (should be already searched there)
                if (!_scanModelToFileNameCache.TryGetValue(sd, out resolvedScanModelFileName))
                {
                    // A miss happens when IsScanDataPresent was not called or returned false
                    // before reaching this scan.
                    _log.WarnFormat("Could not retrieve file name for scan model {0}. STL {1}, PLY {2}\r\n", sd.GetDataType(), sd.STLFile, sd.PLYFile);
                    _clog.AppendLine("Could not retrieve file name for scan model {0}. STL {1}, PLY {2}\r\n", sd.GetDataType(), sd.STLFile, sd.PLYFile);
                    continue;
                }

                // The lower-cased name is the duplicate key and also ends up in OriginalName and
                // in the kept target name of Master, Antagonist, Build and PreOp scans when no jaw
                // has a job.
                var currentFileName = resolvedScanModelFileName.ToLowerInvariant();

                if (sources.Contains(currentFileName))
                {
                    continue;
                }

                // Recorded before the jaw checks below, so a scan skipped there still blocks a
                // later scan that resolves to the same file.
                sources.Add(currentFileName);

                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(currentFileName);
                // Path.GetExtension keeps the leading dot and, taken from the lower-cased name, is
                // lower case: Scan.STL gives .stl.
                var extension = Path.GetExtension(currentFileName);
                
                var dt = sd.GetDataType();
                // Example with dentalProjectId P1 and restorations only in the upper jaw: Master
                // becomes P1-upperjaw.stl, Antagonist P1-lowerjaw.stl, BiteRegistered
                // P1-biteregister.stl, Build P1-upperjaw-marker.stl and PreOp
                // P1-upperjaw-situ.stl.
                switch (dt)
                {
                    case ScanDataType.Master:
                    {
                        // With restorations in both jaws the master scan is not mapped; only this
                        // case logs a warning, the Antagonist, Build and PreOp cases below log at
                        // debug level.
                        if (AnyJobInUpper && AnyJobInLower)
                        {
                            _log.Warn("Simultaneous design in upper and lower jaw is not supported:" + ProjectFullName);
                            _clog.AppendLine("Simultaneous design in upper and lower jaw is not supported:" + ProjectFullName);
                            continue;
                        }

                        // Rename scan data for upper jaw
                        if (AnyJobInUpper)
                        {
                            targetServerModelName = string.Format("{0}-{1}{2}", dentalProjectId, "upperjaw", extension);
                        }
                        else if (AnyJobInLower)
                        {
                            // Rename lower jaw
                            targetServerModelName = string.Format("{0}-{1}{2}", dentalProjectId, "lowerjaw", extension);
                        }
                        else
                        {  
                            // No restoration maps to either jaw: the lower-cased source name is
                            // kept as the target.
                            targetServerModelName = currentFileName;
                        }

                            
                    }
                        break;
                    // The antagonist takes the name of the jaw opposite the restorations.
                    case ScanDataType.Antagonist:
                    {
                        if (AnyJobInUpper && AnyJobInLower)
                        {
                            _log.Debug("Simultaneous design in upper and lower jaw - skip antagonist:" + ProjectFullName);
                            _clog.AppendLine("Simultaneous design in upper and lower jaw - skip antagonist:" + ProjectFullName);
                            continue;
                        }

                        // If any job in upper jaw exists - assume that it is antagonist
                        if (AnyJobInUpper)
                        {
                            targetServerModelName = string.Format("{0}-{1}{2}", dentalProjectId, "lowerjaw", extension);
                        }
                        // else if any job in lower jaw
                        else if (AnyJobInLower)
                        {
                            targetServerModelName = string.Format("{0}-{1}{2}", dentalProjectId, "upperjaw", extension);
                        }
                            // Otherwise - leave as is
                        else
                        {
                            targetServerModelName = currentFileName;
                        }
                            
                        break;
                    }
                    // Bite registration is renamed the same way whatever jaws the restorations are
                    // in, and is kept even when both jaws have jobs.
                    case ScanDataType.BiteRegistered:
                        {
                        targetServerModelName = string.Format(
                        "{0}-{1}{2}", dentalProjectId, "biteregister", extension);    
                        }
                        
                        break;
                    // Build scans follow the master's jaw naming with a -marker suffix.
                    case ScanDataType.Build:
                    {
                            if (AnyJobInUpper && AnyJobInLower)
                            {
                                _log.Debug("Simultaneous design in upper and lower jaw - skip abutment:" + ProjectFullName);
                                _clog.AppendLine("Simultaneous design in upper and lower jaw - skip abutment:" + ProjectFullName);
                                continue;
                            }

                            // Rename scan data for upper jaw
                            if (AnyJobInUpper)
                            {
                                targetServerModelName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "upperjaw", "marker", extension);
                            }
                            else if (AnyJobInLower)
                            {
                                // Rename lower jaw
                                targetServerModelName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "lowerjaw", "marker", extension);
                            }
                            else
                            {
                                targetServerModelName = currentFileName;
                            }
                        }
                        break;
                    // PreOp scans follow the master's jaw naming with a -situ suffix.
                    case ScanDataType.PreOp:
                    {
                        if (AnyJobInUpper && AnyJobInLower)
                        {
                            _log.Debug("Simultaneous design in upper and lower jaw - skip situ:" + ProjectFullName);
                            _clog.AppendLine("Simultaneous design in upper and lower jaw - skip situ:" + ProjectFullName);
                            continue;
                        }

                        // Rename scan data for upper jaw
                        if (AnyJobInUpper)
                        {
                            targetServerModelName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "upperjaw", "situ", extension);
                        }
                        else if (AnyJobInLower)
                        {
                            // Rename lower jaw
                            targetServerModelName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "lowerjaw", "situ", extension);
                        }
                        else
                        {
                            targetServerModelName = currentFileName;
                        }
                    }
                    
                        break;

                        // Any other scan type keeps its resolved name in its original casing, so
                        // the target can differ in case from the lower-cased source path.
                        default:
                        // Unsupported model types
                        _log.WarnFormat("Scan data type {0} is not implemented yet. Scan model {1}. File name {2}\r\n", 
                            sd.GetDataType(), sd.GetModelTypeString(), resolvedScanModelFileName);
                        _clog.AppendLine("Scan data type {0} is not implemented yet. Scan model {1}. File name {2}\r\n",
                                                  sd.GetDataType(), sd.GetModelTypeString(), resolvedScanModelFileName);
                        targetServerModelName = resolvedScanModelFileName;
                        break;
                }

                // Both ends are checked: the source must lie in e4dProjectDir and the target in
                // dentalProjectDir; a rejected scan stays in sources, so a later margin file of
                // the same name is still skipped.
                if (!IsPathInsideDirectory(e4dProjectDir, currentFileName) ||
                    !IsPathInsideDirectory(dentalProjectDir, targetServerModelName))
                {
                    _log.WarnFormat("Scan file {0} is outside of the project folder\r\n", resolvedScanModelFileName);
                    _clog.AppendLine("Scan file {0} is outside of the project folder\r\n", resolvedScanModelFileName);
                    continue;
                }

                var mapEntry = new ScanDataFileMapping();

                mapEntry.OriginalName = Path.Combine(e4dProjectDir, currentFileName);
                mapEntry.TargetName = Path.Combine(dentalProjectDir, targetServerModelName);
                mapping.Add(mapEntry);
            }

            // Each tooth with a margin file name yields a copy through Pts2XYZConverter, for
            // example to P1-16-margin.xyz for dentalProjectId P1 and FDIId 16. The file's
            // existence is not checked here; IsScanDataPresent does that.
            foreach (var ti in this.ToothInfos)
            {
                if (!string.IsNullOrEmpty(ti.MarginLineFileName))
                {
                    string relativefn = ti.MarginLineFileName.ToLowerInvariant();

                    // Teeth sharing a margin file produce one entry, named after the first of
                    // them.
                    if (sources.Contains(relativefn))
                    {
                        continue;
                    }

                    if (!IsPathInsideDirectory(e4dProjectDir, relativefn))
                    {
                        _log.WarnFormat("Margin line file {0} is outside of the project folder\r\n", ti.MarginLineFileName);
                        _clog.AppendLine("Margin line file {0} is outside of the project folder\r\n", ti.MarginLineFileName);
                        continue;
                    }

                    sources.Add(relativefn);

                    string oldfn = Path.Combine(e4dProjectDir, relativefn);

                    var mapEntry = new ScanDataFileMapping();

                    mapEntry.OriginalName = oldfn;
                    mapEntry.TargetName =
                        Path.Combine(dentalProjectDir,
                            string.Format("{0}-{1}-{2}.xyz", dentalProjectId, ti.FDIId, "margin"));

                    // "*.pts" formats are not recognized by margin line creator. Patch to "*.xyz"
                    mapEntry.FileFormatConverter = new Pts2XYZConverter();
                    mapping.Add(mapEntry);
                }
            }

            // The summary goes to _clog only; an empty list is still logged and returned when
            // nothing could be mapped.
            _clog.AppendLine("Scan files to copy:\r\n{0}", string.Join("\r\n", mapping.Select(x => string.Format("{0} => {1}", x.OriginalName, x.TargetName))));

            return mapping;
        }

        /// <summary>
        /// True when any restoration is in the upper jaw.
        /// </summary>
        [XmlIgnore]
        public bool AnyJobInUpper
        {
            get
            {
                if (ToothInfos == null || ToothInfos.Count == 0)
                {
                    return false;
                }

                // True on the first tooth whose FDI number, passed as a string, maps to the upper
                // jaw; AnyJobInUpper and AnyJobInLower can both be true, which CreateFileMapping
                // treats as unsupported for every scan type but bite registration and the default
                // case.
                foreach (var ti in ToothInfos)
                {
                    if (ToothNumberingUtil.GetJawForTooth(ti.FDIId.ToString()) == Jaws.Upper)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Mirror of AnyJobInUpper: true when any restoration is in the lower jaw.
        /// </summary>
        [XmlIgnore]
        public bool AnyJobInLower
        {
            get
            {
                if (ToothInfos == null || ToothInfos.Count == 0)
                {
                    return false;
                }

                foreach (var ti in ToothInfos)
                {
                    if (ToothNumberingUtil.GetJawForTooth(ti.FDIId.ToString()) == Jaws.Lower)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        #endregion

        #region Project description
        /// <summary>
        /// ScanModel is abstract, so scan elements become objects only through the element names
        /// and runtime types Load registers for this member; each element name is a ModelType from
        /// the mapping.
        /// </summary>
        [XmlElement]
        public List<ScanModel> ScanData { get; set; }

        [XmlArray("restorations")]
        [XmlArrayItem("tooth")]
        public List<ToothInfo> ToothInfos { get; set; }

        public string ProjectFullName { get; set; }

        public string ProjectId
        {
            get { 
                if (ProjectFullName == null)
                {
                    return null;
                }
                // Name of the folder holding the project file: C:\cases\123\case.xml gives 123.
                string projectDir = Path.GetDirectoryName(ProjectFullName);
                return new DirectoryInfo(projectDir).Name;
            }
        }
        #endregion

        #region Serializable properties
        [XmlAttribute("version")]
        public String Version { get; set; }

        [XmlAttribute("implementation")]
        public String Implementation { get; set; }
        #endregion

        #region E4D Experts preferences
        [XmlIgnore]
        public bool IsPreopScanPresent
        {
            get
            {
                // Counts every scan in ScanData, not only those GetScanModelsToUse keeps.
                if (ScanData != null)
                {
                    return ScanData.Any(sd => sd.GetDataType() == ScanDataType.PreOp);
                }
                return false;
            }
        }

        [XmlIgnore]
        public bool IsAntagonistScanned
        {
            get
            {
                if (ScanData != null)
                {
                    return ScanData.Any(sd => sd.GetDataType() == ScanDataType.Antagonist);
                }
                return false;
            }
        }
        public AntagonistType AntagonistType
        {
            get
            {
                // Checked first, so a bite registration without an antagonist scan still yields
                // WithoutAntagonist; antagonist plus bite registration yields
                // WithBiteRegistration.
                if (!IsAntagonistScanned) return AntagonistType.WithoutAntagonist;

                if (ScanData.Any(sd => sd.GetDataType() == ScanDataType.BiteRegistered))
                {
                    return AntagonistType.WithBiteRegistration;
                }

                return AntagonistType.WithAntagonist;
            }
        }

        #endregion

        #region Load

        /// <summary>
        /// Static caches shared by every Load in the process; dynamic types and serializers are
        /// created once and reused.
        /// </summary>
        private static ModuleBuilder _moduleBuilder = null;
        /// <summary>
        /// Keyed by model type name only: the scan type given the first time a name is built is the
        /// one its type keeps, even if a later MappingDB pairs that name with another scan type.
        /// </summary>
        static Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();
        static Dictionary<string, XmlSerializer> _serializerCache = new Dictionary<string, XmlSerializer>();

        /// <summary>
        /// Builds or reuses one runtime type per mapping row, registers each under its ModelType as
        /// an allowed element of ScanData, deserializes the file with a serializer cached for that
        /// list of names, and attaches mappingDB to the result.
        /// </summary>
        public static E4DProject Load(String fileName, MappingDB mappingDB)
        {
            if (mappingDB == null) throw new ArgumentNullException("mappingDB");

            var nameAndTypes = new List<Type>();

            // Preparing classes according to DB table
            var xmlAttributeOverrides = new XmlAttributeOverrides();
            // One XmlAttributes collects every element name, so all mapped types are accepted
            // inside the same ScanData list.
            var attrs = new XmlAttributes();

            foreach (var mapping in mappingDB.ModelToScanTypeMappings)
            {
                var type = BuildType(mapping.ModelType, mapping.ScanType);

                nameAndTypes.Add(type);
                attrs.XmlElements.Add(new XmlElementAttribute(mapping.ModelType, type));
            }

            xmlAttributeOverrides.Add(typeof(E4DProject), "ScanData", attrs);
            // A serializer built with overrides emits an assembly that is never unloaded, so one is
            // kept per list of model types.
            string serializerKey = string.Join("|", mappingDB.ModelToScanTypeMappings.Select(m => m.ModelType));
            XmlSerializer serializer;
            // Types are fixed per name, so the joined names identify the serializer; the same
            // names in another order still build a new one.
            if (!_serializerCache.TryGetValue(serializerKey, out serializer))
            {
                serializer = new XmlSerializer(typeof(E4DProject), xmlAttributeOverrides);
                _serializerCache.Add(serializerKey, serializer);
            }

            E4DProject p = null;
            // The stream is closed when Deserialize returns or throws; a missing file or malformed
            // xml surfaces as the exception from OpenRead or Deserialize.
            using (var s = File.OpenRead(fileName))
            {
                p = (E4DProject)serializer.Deserialize(s);
                // Set after deserialization because GetScanModelsToUse reads it.
                p.MappingDB = mappingDB;
                return p;
            }
        }

        /// <summary>
        /// Read by GetScanModelsToUse; a project built without Load needs it set before
        /// IsScanDataPresent or CreateFileMapping.
        /// </summary>
        public MappingDB MappingDB
        { 
            set; get;
        }
        
        /// <summary>
        /// Emits a public subclass of ScanModel named classname whose GetDataType returns sdt as a
        /// constant. Because GetModelTypeString returns the runtime type name, a scan's type name
        /// equals its mapping row's ModelType, which is how GetScanModelsToUse pairs scans with
        /// rows. Example: a row with model type M and scan type Antagonist yields type M, whose
        /// GetDataType returns Antagonist.
        /// </summary>
        private static Type BuildType(string classname, ScanDataType sdt)
        {
            if (_typeCache.ContainsKey(classname))
            {
                return _typeCache[classname];
            }

            TypeBuilder fooBuilder = ModuleBuilder.DefineType(classname, TypeAttributes.Public);
            // inherit from the ScanModel since we need to override GetDataType abstract method
            fooBuilder.SetParent(typeof(ScanModel));

            // Creating the new overriden GetDataType method
            MethodBuilder minfoBuiilder = fooBuilder.DefineMethod(
                "GetDataType", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual,
                typeof(ScanDataType), new Type[] { });

            // The access flags above, FamANDAssem (2) and Family (4), combine to 6, the value of
            // Public, so the emitted method matches the public abstract one it overrides.
            ILGenerator ilout = minfoBuiilder.GetILGenerator();
            // return the scan data type constant
            ilout.Emit(OpCodes.Ldc_I4, (int)sdt);

            // The body is just the pushed constant and a return, with no locals or arguments.
            ilout.Emit(OpCodes.Ret);

            // explicit method overriding
            fooBuilder.DefineMethodOverride(minfoBuiilder, typeof(ScanModel).GetMethod("GetDataType"));

            // finally define a type for us to use
            Type finishedType = fooBuilder.CreateType();
            // Caching also keeps the same name from being defined twice in the shared module,
            // which DefineType would reject.
            _typeCache.Add(classname, finishedType);
            return finishedType;
        }

        /// <summary>
        /// Lazily creates one run-only dynamic assembly in the current application domain, with a
        /// single module that holds every type BuildType emits; it cannot be saved and stays loaded
        /// for the life of the domain.
        /// </summary>
        public static ModuleBuilder ModuleBuilder
        {
            get
            {
                if (_moduleBuilder == null)
                {
                    AssemblyName asmName = new AssemblyName("SylaNex.E4D");
                    AssemblyBuilder asm = Thread.GetDomain().DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);

                    _moduleBuilder = asm.DefineDynamicModule("MainModule");
                }

                return _moduleBuilder;
            }
        }
        #endregion

        static readonly ILog _log = LogManager.GetLogger("ScanImport04");
    }

    /// <summary>
    /// Contains data for copying scan data from E4D to dental file structure
    /// </summary>
    public class ScanDataFileMapping
    {
        public string OriginalName { get; set; }

        public string TargetName { get; set; }

        public IFileFormatConverter FileFormatConverter { get; set; }

        /// <summary>
        /// Overwrites an existing target. With a converter, the source is converted into a
        /// temporary file, which is copied to the target and then deleted; if the converter writes
        /// nothing, the empty temporary file is still copied, leaving an empty target.
        /// </summary>
        public void Copy()
        {
            var on = this.OriginalName;
            var tn = this.TargetName;

            if (FileFormatConverter == null)
            {
                File.Copy(on, tn, true);
            }
            else
            {
                var intermediatetn = Path.GetTempFileName();
                FileFormatConverter.Convert(on, intermediatetn);
                File.Copy(intermediatetn, tn, true);
                File.Delete(intermediatetn);
            }
        }
    }

    /// <summary>
    /// Base of every scan element; its concrete subclasses are the runtime types BuildType emits,
    /// one per model type name.
    /// </summary>
    public abstract class ScanModel
    {
        public abstract ScanDataType GetDataType();

        [XmlAttribute("stl_file")]
        public string STLFile { get; set; }

        [XmlAttribute("ply_file")]
        public string PLYFile { get; set; }

        /// <summary>
        /// For runtime-built scans this is the xml element name, that is the mapping row's
        /// ModelType.
        /// </summary>
        public string GetModelTypeString()
        {
            return this.GetType().Name;
        }

        public override String ToString()
        {
            return String.Format("{0} - {1}", STLFile, GetDataType()); 
        }
    }

    public class ToothInfo
    {
        [XmlAttribute("ada_id")]
        public int ADAId { get; set; }

        // This isn't good Object Oriented design, but it simplifies the code.
        // The location of this method is acceptable, as it doesn't influence the existing file format
        [XmlIgnore]
        public int FDIId
        {
            get
            {
                return DentalConfig.I18nProvider.GetToothNumberFDI(ADAId);
            }
        }

        [XmlAttribute("type")]
        public string ReconstructionType { get; set; }

        [XmlAttribute("pts_margin")]
        public string MarginLineFileName { get; set; }

        [XmlAttribute("material")]
        public string MaterialName { get; set; }

        [XmlAttribute("shade")]
        public string ThoothShade { get; set; }

        [XmlAttribute("ply_file")]
        public string PLYScanDataFile { get; set; }

        public string ToothIdLocalized
        {
            get
            {
                return DentalConfig.I18nProvider.GetToothNumberForDisplay(FDIId);
            }
        }
    }

    public class Pts2XYZConverter : IFileFormatConverter
    {
        /// <summary>
        /// Copies the lines between the first line starting with begin_ and the next line starting
        /// with end_, both matched case-insensitively, and writes them after a first line holding
        /// their count. Example: hdr, BEGIN_1, 1 2 3, 4 5 6, END_1 gives 2, 1 2 3, 4 5 6. When
        /// either marker is absent nothing is written.
        /// </summary>
        public void Convert(string inputFileName, string outputFileName)
        {
            var lines = File.ReadAllLines(inputFileName);

            var sb = new System.Text.StringBuilder();

            int i = 0;
            var begin = false;
            // begin keeps the result of the last test, so it stays false when the loop runs off
            // the end, including for an empty file.
            while (i < lines.Length && !((begin = lines[i].ToLowerInvariant().StartsWith("begin_"))))
            {
                i++;
            }

            // line of "BEGIN_1" itself
            i++;

            var end = false;
            // ep marks the first data line, so i - ep below is the number of lines copied, blank
            // lines included.
            var ep = i;
            while (i < lines.Length && !((end = lines[i].ToLowerInvariant().StartsWith("end_"))))
            {
                sb.AppendLine(lines[i]);
                i++;
            }

            // Without both markers the output file is left as it was, which for Copy means the
            // empty temporary file.
            if (begin && end)
            {
                // Add point count as the first line and save to output file
                sb.Insert(0, ((i - ep)) + System.Environment.NewLine);
                File.WriteAllText(outputFileName, sb.ToString());
            }
        }
    }
}
