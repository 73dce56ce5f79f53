/*
 * Reads a case file with XmlSerializer and turns it into a list of copy jobs for a dental project.
 * Load first emits one ScanModel subclass per mapping config, so each scan element name in the XML
 * becomes a type whose GetDataType and GetImportFlags return that config's values; it then
 * attaches the MappingDB. IsScanDataPresent picks the scans to use, finds an existing PLY or STL
 * file for each and stores it in a per-instance cache. CreateFileMapping reads that cache, so it
 * must run after IsScanDataPresent on the same instance. It names each target by scan type and by
 * which jaws the restored teeth lie in, and adds margin line files with a points-to-XYZ converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using DentalConfig.Utils;
using exoScanManager.Model;
using SylaNex.E4D.Configuration;
using exoScanManager;
using log4net;

namespace SylaNex.E4D.Model
{
    /// <summary>
    /// The names and types of ScanData elements come from the overrides that Load builds, one
    /// element name per mapping ModelType.
    /// </summary>
    [XmlRoot("case")]
    public class E4DProject
    {
        /// <summary>
        /// Shared static logger; each warning in CreateFileMapping is also written to the
        /// Customlogger passed in.
        /// </summary>
        static ILog _log = log4net.LogManager.GetLogger("ScanImport04");

        /// <summary>
        /// XmlElement with no wrapper puts scan elements directly under the root; Load replaces
        /// this attribute for the property with one element name per mapping.
        /// </summary>
        [XmlElement]
        public List<ScanModel> ScanData { get; set; }
        /// <summary>
        /// Each tooth element under restorations becomes a ToothInfo; the jaw checks and the margin
        /// line mapping iterate this list.
        /// </summary>
        [XmlArray("restorations")]
        [XmlArrayItem("tooth")]
        public List<ToothInfo> ToothInfos { get; set; }
        /// <summary>
        /// Path of the case file, used by ProjectId and in log messages; it is a plain element to
        /// XmlSerializer, and Load does not assign it.
        /// </summary>
        public string ProjectFullName { get; set; }
        /// <summary>
        /// Name of the folder that holds ProjectFullName, e.g. C:\cases\1234\case.xml gives 1234;
        /// being get-only, XmlSerializer leaves it out.
        /// </summary>
        public string ProjectId
        {
            get
            {
                if (ProjectFullName == null)
                    return null;

                return new DirectoryInfo(Path.GetDirectoryName(ProjectFullName)).Name;
            }            
        }
        [XmlAttribute("version")]
        public string Version { get; set; }
        [XmlAttribute("implementation")]
        public string Implementation { get; set; }
        /// <summary>
        /// Filled by IsScanDataPresent with the file found for each scan model and read by
        /// CreateFileMapping; keys compare by reference, as ScanModel does not override equality.
        /// </summary>
        Dictionary<ScanModel, string> _scanModelToFileNameCache = new Dictionary<ScanModel, string>();

        /// <summary>
        /// GetScanModelsToUse reads its ModelToScanTypeMappings, so it must be assigned before
        /// IsScanDataPresent or CreateFileMapping run; Load does this.
        /// </summary>
        public MappingDB MappingDB { get; set; }

        /// <summary>
        /// Mapping configs that share a GroupKeyword and whose ScanType occurs in the project form
        /// a conflict when there are two or more. Every scan whose model type belongs to such a
        /// group is dropped, and then the scan of the lowest PreferenceOrder config that has one is
        /// added back. Scans outside any conflict are all kept.
        /// </summary>
        protected IEnumerable<ScanModel> GetScanModelsToUse()
        {
            // Scan models with the same scan data type are candidates. 
            // Example: different names/types of intra oral situation scan 
            // Perform a search in the mapping configurations.
            var scanFilesByKeyword = from sd in ScanData
                                     group sd by sd.GetDataType() into g
                                     select new { key = g.Key, items = g.ToList<ScanModel>() };

            // Find the conflicts
            var cmtckeyword = from cmtck in MappingDB.ModelToScanTypeMappings
                              where cmtck.GroupKeyword != null && 
                              scanFilesByKeyword.Any(x => x.key == cmtck.ScanType) // There are files of this category in the project
                              group cmtck by cmtck.GroupKeyword into cmtcg
                              where cmtcg.Count() > 1                              
                              select cmtcg;

            // Collects every scan that belongs to a conflicting group; these are removed from the
            // result.
            var result_include = new List<ScanModel>();
            // Collects the preferred scan of each group; these are put back after the removal.
            var result_exclude = new List<ScanModel>();

            // Example: configs A (PreferenceOrder 1) and B (2) share a GroupKeyword, and the
            // project has scans a1 and a2 of model type A and b1 of B; a1, a2 and b1 are removed
            // and a1 alone is put back.
            foreach (var conflicting_configs in cmtckeyword)
            {
                // Sort by prefence
                var ordered_configs = from c in conflicting_configs
                                      orderby c.PreferenceOrder ascending
                                      select c;

                // The best ranked config that has a scan is looked up, and only the first scan of
                // that model type is kept.
                var preferred = ordered_configs.Select(o => ScanData.FirstOrDefault(cd => cd.GetModelTypeString() == o.ModelType)).FirstOrDefault(sm => sm != null);
                // Null when no config of the group names the model type of any scan; the join
                // below then matches nothing either, so the group changes nothing.
                if (preferred != null)
                {
                    result_exclude.Add(preferred);
                }

                // Matches GetModelTypeString, the emitted type name, against each config's
                // ModelType, so scans of the same data type under a model type outside the group
                // are kept.
                var conflict_resolution = from sm in ScanData
                                          join o in ordered_configs on sm.GetModelTypeString() equals o.ModelType
                                          select sm;

                result_include.AddRange(conflict_resolution);
            }

            // Return the union of required scans
            var required_scans = ScanData.Except(result_include).Union(result_exclude);
            // Except removes the grouped scans and Union adds the preferred ones back; both
            // compare by reference and drop duplicates, and the query runs anew each time it is
            // enumerated.
            return required_scans;
        }

        /// <summary>
        /// True only when each scan to use has an existing PLY or STL file inside projectDir and
        /// each non-empty margin line file exists there too. It rebuilds the cache that
        /// CreateFileMapping needs; on a false result the cache holds only the scans checked before
        /// the first missing one.
        /// </summary>
        public bool IsScanDataPresent(string projectDir)
        {
            if (projectDir == null)
                throw new ArgumentNullException("projectDir");

            // ToList runs the deferred selection once for the loop.
            var scan_models_to_use = GetScanModelsToUse().ToList();

            // Scan for scan model files
            _scanModelToFileNameCache.Clear();
            foreach (var sm in scan_models_to_use)
            {
                // There can be a duplicated stlfile and a plyfile and vice versa.
                // so build a list with stlfile and plyfile, keep out the null or empty values
                List<string> scanFileNames = new List<string>();
                // PLY is tried before STL, so when both exist the PLY name is cached.
                if (!string.IsNullOrEmpty(sm.PLYFile))
                    scanFileNames.Add(sm.PLYFile);
                if (!string.IsNullOrEmpty(sm.STLFile))
                    scanFileNames.Add(sm.STLFile);

                string foundFilename = null;
                // A name counts only when it resolves inside projectDir, so a path with .. or an
                // absolute path elsewhere is not accepted even if the file exists.
                foreach(var fn in scanFileNames)
                {
                    // return on the first existing file name
                    // if doublicates exist only one is required
                    if (IsInsideDirectory(projectDir, fn) && File.Exists(Path.Combine(projectDir, fn)))
                    {
                        foundFilename = fn;
                        break;
                    }
                }

                // One scan without any usable file fails the whole check.
                if (string.IsNullOrEmpty(foundFilename))
                    return false;

                // Union yields each instance once, so Add never meets a duplicate key here.
                _scanModelToFileNameCache.Add(sm, foundFilename);
            }

            // Search for the margin lines of the prepared teeth.
            foreach (var info in ToothInfos)
            {
                // Teeth without a margin line file are not required to have one.
                if (!string.IsNullOrEmpty(info.MarginLineFileName))
                {
                    if (!IsInsideDirectory(projectDir, info.MarginLineFileName) || !File.Exists(Path.Combine(projectDir, info.MarginLineFileName)))
                        return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Builds one copy job per distinct scan file and per margin line file, with targets named
        /// from dentalProjectId; the copying itself is done by ScanDataFileMapping.Copy. Scans with
        /// no cached name, outside either folder, or skipped because teeth lie in both jaws are
        /// logged to both loggers and left out.
        /// </summary>
        public List<ScanDataFileMapping> CreateFileMapping(string e4dProjectDir, string dentalProjectDir, string dentalProjectId, Customlogger _clog)
        {
            List<ScanDataFileMapping> fileMappings = new List<ScanDataFileMapping>();

            // Check which files are already mapped.
            HashSet<string> sofar = new HashSet<string>();

            foreach (var scan_model in GetScanModelsToUse())
            {
                string origFileName = null;
                // A miss means IsScanDataPresent was not run, returned false before reaching this
                // scan, or saw a different selection.
                if (!_scanModelToFileNameCache.TryGetValue(scan_model, out origFileName))
                {
                    _log.WarnFormat("Could not retrieve file name for scan model {0}. STL {1}, PLY {2}\r\n", scan_model.GetDataType(), scan_model.STLFile, scan_model.PLYFile);
                    _clog.AppendLine("Could not retrieve file name for scan model {0}. STL {1}, PLY {2}\r\n", scan_model.GetDataType(), scan_model.STLFile, scan_model.PLYFile);
                    continue;
                }

                // The source path and the extension are both taken lower-cased, so Scan.PLY
                // becomes scan.ply in the source path and .ply in the target.
                string origFileNameLower = origFileName.ToLowerInvariant();
                // sofar holds lower-cased source names, so two scan models pointing at the same
                // file, in any letter case, give one mapping.
                if (sofar.Contains(origFileNameLower))
                    continue;

                sofar.Add(origFileNameLower);
                string targetName = null;
                string filename_extension = Path.GetExtension(origFileNameLower);

                switch (scan_model.GetDataType())
                {
                    case ScanDataType.ScanSTLAntagonist:
                        // The target follows the jaw of the restored teeth: with dentalProjectId
                        // P1 and only upper teeth, a.stl maps to P1-upperjaw.stl; with no teeth it
                        // keeps its lower-cased name.
                        if (this.AnyJobInUpper && this.AnyJobInLower)
                        {
                            string msg = "Simultaneous design in upper and lower jaw is not supported:" + this.ProjectFullName;
                            _log.Warn(msg);
                            _clog.AppendLine(msg);
                            continue;
                        }
                        else if (this.AnyJobInUpper)
                            targetName = string.Format("{0}-{1}{2}", dentalProjectId, "upperjaw", filename_extension);
                        else if (this.AnyJobInLower)
                            targetName = string.Format("{0}-{1}{2}", dentalProjectId, "lowerjaw", filename_extension);
                        else
                            targetName = origFileNameLower;
                        break;

                    // This antagonist is named for the jaw opposite the restored teeth. The upper
                    // test, joined with ForceLowerJaw, comes first, so lower teeth plus
                    // ForceLowerJaw still give P1-lowerjaw.stl; with no teeth, ForceUpperJaw gives
                    // P1-upperjaw.stl. Flags are compared with ==, so combined values match
                    // neither.
                    case ScanDataType.ScanSTLAntagonistLowerJaw:
                        if (this.AnyJobInUpper && this.AnyJobInLower)
                        {
                            string msg = "Simultaneous design in upper and lower jaw - skip antagonist:" + this.ProjectFullName;
                            _log.Debug(msg);
                            _clog.AppendLine(msg);
                            continue;
                        }
                        else if (this.AnyJobInUpper || scan_model.GetImportFlags() == ScanModelImportFlags.ForceLowerJaw)
                            targetName = string.Format("{0}-{1}{2}", dentalProjectId, "lowerjaw", filename_extension);
                        else if (this.AnyJobInLower || scan_model.GetImportFlags() == ScanModelImportFlags.ForceUpperJaw)
                            targetName = string.Format("{0}-{1}{2}", dentalProjectId, "upperjaw", filename_extension);
                        else
                            targetName = origFileNameLower;
                        break;

                    // The bite register name has no jaw part and is used even when both jaws have
                    // teeth.
                    case ScanDataType.IOCScan:
                        targetName = string.Format("{0}-{1}{2}", dentalProjectId, "biteregister", filename_extension);
                        break;

                    // Example: upper teeth only and a .xyz file give P1-upperjaw-marker.xyz.
                    case ScanDataType.XYZMargin:
                        if (this.AnyJobInUpper && this.AnyJobInLower)
                        {
                            string msg = "Simultaneous design in upper and lower jaw - skip abutment:" + this.ProjectFullName;
                            _log.Debug(msg);
                            _clog.AppendLine(msg);
                            continue;
                        }
                        else if (this.AnyJobInUpper)
                            targetName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "upperjaw", "marker", filename_extension);
                        else if (this.AnyJobInLower)
                            targetName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "lowerjaw", "marker", filename_extension);
                        else
                            targetName = origFileNameLower;
                        break;

                    // Names the pre-op situation scan after the jaw of the restored teeth, e.g.
                    // P1-lowerjaw-situ.stl for lower teeth only.
                    case ScanDataType.ScanSTLSituationPreopLowerJaw:
                        if (this.AnyJobInUpper && this.AnyJobInLower)
                        {
                            string msg = "Simultaneous design in upper and lower jaw - skip situ:" + this.ProjectFullName;
                            _log.Debug(msg);
                            _clog.AppendLine(msg);
                            continue;
                        }
                        else if (this.AnyJobInUpper)
                            targetName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "upperjaw", "situ", filename_extension);
                        else if (this.AnyJobInLower)
                            targetName = string.Format("{0}-{1}-{2}{3}", dentalProjectId, "lowerjaw", "situ", filename_extension);
                        else
                            targetName = origFileNameLower;
                        break;

                    // Unknown types keep the source name in its original case and still get a
                    // mapping.
                    default:
                        _log.WarnFormat("Scan data type {0} is not implemented yet. Scan model {1}. File name {2}\r\n", scan_model.GetDataType(), scan_model.GetModelTypeString(), origFileName);
                        _clog.AppendLine("Scan data type {0} is not implemented yet. Scan model {1}. File name {2}\r\n", scan_model.GetDataType(), scan_model.GetModelTypeString(), origFileName);
                        targetName = origFileName;
                        break;
                }

                // Both the source and the computed target must resolve inside their folders; the
                // target check covers the branches that reuse the name from the case file.
                if (!IsInsideDirectory(e4dProjectDir, origFileNameLower) || !IsInsideDirectory(dentalProjectDir, targetName))
                {
                    _log.WarnFormat("Scan file {0} is outside of the project folder and is skipped\r\n", origFileName);
                    _clog.AppendLine("Scan file {0} is outside of the project folder and is skipped\r\n", origFileName);
                    continue;
                }

                ScanDataFileMapping fileMaping = new ScanDataFileMapping();
                // The source is the lower-cased name joined to e4dProjectDir.
                fileMaping.OriginalName = Path.Combine(e4dProjectDir, origFileNameLower);
                fileMaping.TargetName = Path.Combine(dentalProjectDir, targetName);
                fileMappings.Add(fileMaping);
            }

            // Add the margin lines of the preparations to the mapping.
            foreach (var info in this.ToothInfos)
            {
                if (!string.IsNullOrEmpty(info.MarginLineFileName))
                {
                    // Margin lines are keyed in sofar too, so a file already mapped as a scan, or
                    // listed by two teeth, is mapped once.
                    string marginLineFileName = info.MarginLineFileName.ToLowerInvariant();
                    if (sofar.Contains(marginLineFileName))
                        continue;

                    // Only the source is checked, as the target is built from dentalProjectId and
                    // FDIId.
                    if (!IsInsideDirectory(e4dProjectDir, marginLineFileName))
                    {
                        _log.WarnFormat("Margin line file {0} is outside of the project folder and is skipped\r\n", info.MarginLineFileName);
                        _clog.AppendLine("Margin line file {0} is outside of the project folder and is skipped\r\n", info.MarginLineFileName);
                        continue;
                    }

                    sofar.Add(marginLineFileName);

                    ScanDataFileMapping fileMaping = new ScanDataFileMapping();
                    fileMaping.OriginalName = Path.Combine(e4dProjectDir, marginLineFileName);
                    // Example: dentalProjectId P1 and FDI tooth 36 give P1-36-margin.xyz.
                    fileMaping.TargetName = Path.Combine(dentalProjectDir, string.Format("{0}-{1}-{2}.xyz", dentalProjectId, info.FDIId, "margin"));
                    // The converter rewrites the points file into XYZ text during Copy.
                    fileMaping.FileFormatConverter = new Pts2XYZConverter();
                    fileMappings.Add(fileMaping);
                }
            }

            _clog.AppendLine("Scan files to copy:\r\n{0}", string.Join("\r\n", fileMappings.Select( x => string.Format("{0} => {1}", x.OriginalName, x.TargetName))));
            return fileMappings;
        }

        /// <summary>
        /// Resolves both paths and tests, ignoring case, that the file lies below baseDir. The
        /// added separator keeps C:\proj from matching C:\project2\a.stl, and because Path.Combine
        /// returns a rooted fileName unchanged, absolute names are judged by where they point. A
        /// null or empty baseDir means the current directory. Example: C:\proj with ..\x.stl
        /// resolves to C:\x.stl and fails.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string fileName)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when any tooth maps to the upper jaw, so this and AnyJobInLower are both true when
        /// the restorations span both jaws.
        /// </summary>
        [XmlIgnore]
        public bool AnyJobInUpper
        {
            get
            {
                if (this.ToothInfos == null || this.ToothInfos.Count == 0)
                    return false;

                foreach (ToothInfo ti in this.ToothInfos)
                {
                    if (ToothServices.GetJawForTooth(ti.FDIId.ToString()) == exoScanManager.Jaws.Upper)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Counterpart of AnyJobInUpper for lower-jaw teeth; with no teeth both are false, which
        /// sends the jaw-based target names to their fall-back branch.
        /// </summary>
        [XmlIgnore]
        public bool AnyJobInLower
        {
            get
            {
                if (this.ToothInfos == null || this.ToothInfos.Count == 0)
                    return false;

                foreach (ToothInfo ti in this.ToothInfos)
                {
                    if (ToothServices.GetJawForTooth(ti.FDIId.ToString()) == exoScanManager.Jaws.Lower)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True when some scan's emitted GetDataType returns ScanSTLSituationPreopLowerJaw; false
        /// when ScanData is null.
        /// </summary>
        [XmlIgnore]
        public bool IsPreopScanPresent
        {
            get
            {
                if (this.ScanData != null)
                    return ScanData.Any(sd => sd.GetDataType() == exoScanManager.Model.ScanDataType.ScanSTLSituationPreopLowerJaw);
                else
                    return false;
            }
        }

        /// <summary>
        /// Looks only for ScanSTLAntagonistLowerJaw, not ScanSTLAntagonist.
        /// </summary>
        [XmlIgnore]
        public bool IsAntagonistScanned
        {
            get
            {
                if (this.ScanData != null)
                    return ScanData.Any(sd => sd.GetDataType() == exoScanManager.Model.ScanDataType.ScanSTLAntagonistLowerJaw);
                else
                    return false;
            }
        }

        /// <summary>
        /// No such antagonist scan gives NoAntagonist; otherwise an IOCScan in the project selects
        /// AntAgainstIOCScan, else AntAgainstMarginScan. Being get-only, it is left out of XML.
        /// </summary>
        public exoScanManager.Model.AntagonistType AntagonistType
        {
            get
            {                
                if (this.IsAntagonistScanned == false)
                    return exoScanManager.Model.AntagonistType.NoAntagonist;
                else if (ScanData.Any(sd => sd.GetDataType() == exoScanManager.Model.ScanDataType.IOCScan))
                    return exoScanManager.Model.AntagonistType.AntAgainstIOCScan;
                else
                    return exoScanManager.Model.AntagonistType.AntAgainstMarginScan;              
            }
        }

        /// <summary>
        /// Emitted types by class name; later calls with the same name reuse the first type, so its
        /// ScanType and flags stay as first built for the life of the process.
        /// </summary>
        static Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

        /// <summary>
        /// Serializers keyed by the mappings' ModelType names joined in order, so the same set in
        /// another order builds another serializer.
        /// </summary>
        static Dictionary<string, XmlSerializer> _serializerCache = new Dictionary<string, XmlSerializer>();

        /// <summary>
        /// Builds or reuses an emitted type per mapping, maps each ModelType element name to it,
        /// deserializes fileName and attaches mappingDB. Exceptions from opening the file or from
        /// malformed XML reach the caller.
        /// </summary>
        public static E4DProject Load(string fileName, MappingDB mappingDB)
        {
            if (mappingDB == null)
                throw new ArgumentNullException("mappingDB");

            List<Type> models2Build = new List<System.Type>();
            XmlAttributeOverrides xmlOverrides = new XmlAttributeOverrides();
            XmlAttributes classAttributes = new XmlAttributes();

            foreach (var mapping in mappingDB.ModelToScanTypeMappings)
            {
                Type t = BuildType(mapping.ModelType, mapping.ScanType, mapping.ImportFlags);
                models2Build.Add(t);
                // Example: a mapping with ModelType Antagonist makes each Antagonist element under
                // case an instance of the emitted Antagonist type.
                classAttributes.XmlElements.Add(new XmlElementAttribute(mapping.ModelType, t));
            }

            // The overrides apply to the ScanData property in place of its own XmlElement
            // attribute.
            xmlOverrides.Add(typeof(E4DProject), "ScanData", classAttributes);

            // A serializer built with overrides emits an assembly that is never unloaded, so one is
            // kept per list of model types.
            string serializerKey = string.Join("|", mappingDB.ModelToScanTypeMappings.Select(m => m.ModelType));
            XmlSerializer ser;
            if (!_serializerCache.TryGetValue(serializerKey, out ser))
            {
                ser = new XmlSerializer(typeof(E4DProject), xmlOverrides);
                _serializerCache.Add(serializerKey, ser);
            }
            E4DProject result = null;
            using (FileStream reader = File.OpenRead(fileName))
            {
                result = (E4DProject)ser.Deserialize(reader);
            }
            // MappingDB is not part of the XML; it is set here so GetScanModelsToUse can read it.
            result.MappingDB = mappingDB;
            return result;
        }

        /// <summary>
        /// Emits a public subclass of ScanModel named classname whose GetDataType and
        /// GetImportFlags return sdt and flags as constants. GetModelTypeString returns the runtime
        /// type name, so instances report the mapping's ModelType, which GetScanModelsToUse joins
        /// on.
        /// </summary>
        static Type BuildType(string classname, ScanDataType sdt, ScanModelImportFlags flags)
        {
            if (_typeCache.ContainsKey(classname))
                return _typeCache[classname];

            // Create the class
            TypeBuilder tb = ModuleBuilder.DefineType(classname, TypeAttributes.Public);

            // Set base type
            tb.SetParent(typeof(ScanModel));

            // Generate a method that returns the type code given in sdt
            MethodBuilder retrieveValMethod = tb.DefineMethod("GetDataType", MethodAttributes.Public | MethodAttributes.Virtual, typeof(ScanDataType), Type.EmptyTypes);
            ILGenerator retrieveValMethodIL = retrieveValMethod.GetILGenerator();
            // Ldc_I4 pushes the enum's integer value, which Ret hands back as the enum.
            retrieveValMethodIL.Emit(OpCodes.Ldc_I4, (int)sdt);
            retrieveValMethodIL.Emit(OpCodes.Ret);
            
            // Binds the emitted method to the abstract ScanModel.GetDataType so calls through the
            // base class reach it.
            tb.DefineMethodOverride(retrieveValMethod, typeof(ScanModel).GetMethod("GetDataType"));

            // Generate a method that returns the import flags given in flags
            MethodBuilder importFlags = tb.DefineMethod("GetImportFlags", MethodAttributes.Public | MethodAttributes.Virtual, typeof(ScanModelImportFlags), Type.EmptyTypes);
            ILGenerator importFlagsIL = importFlags.GetILGenerator();
            importFlagsIL.Emit(OpCodes.Ldc_I4, (int)flags);
            importFlagsIL.Emit(OpCodes.Ret);

            tb.DefineMethodOverride(importFlags, typeof(ScanModel).GetMethod("GetImportFlags"));

            // CreateType finishes the type; defining the same name twice in one module throws,
            // which the cache prevents.
            var result = tb.CreateType();
            _typeCache.Add(classname, result);
            return result;
        }

        static private ModuleBuilder _moduleBuilder;
        /// <summary>
        /// Creates on first use one run-only dynamic assembly and module that hold every emitted
        /// type; Run access lets the types execute but not be saved.
        /// </summary>
        static public ModuleBuilder ModuleBuilder
        {
            get
            {
                if (_moduleBuilder == null)
                {
                    AssemblyName aName = new AssemblyName("SylaNex.E4D");
                    _moduleBuilder = AssemblyBuilder.DefineDynamicAssembly(aName, AssemblyBuilderAccess.Run).DefineDynamicModule("MainModule");
                }
                return _moduleBuilder;
            }
        }
    }
}
