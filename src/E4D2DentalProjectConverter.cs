/*
 * Turns an exported scan project on disk into a Treatment and can copy that project's files into a
 * dental project folder. Convert checks the paths and reads the XML mapping database. It loads the
 * project with that mapping and builds a DAO factory from the work-params configuration. Each
 * tooth entry's reconstruction type and material are then mapped to work definitions, antagonist
 * teeth are added, and the antagonist-type parameter, notes and imported order id are set. Convert
 * stores E4DProject, mappingDB, _daoFactory and _wpInfo2Use, and the copy method and private
 * helpers read them, so Convert must run first. Progress is written both to log4net and to a
 * per-project "import.log" file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using DentalConfig;
using DentalConfig.Utils;
using SylaNex.Base.WorkParameters.DAO;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.DataAccess.Model.Treatment.MaterialParameters;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.TreatmentParameters;
using SylaNex.DentalObjects;
using SylaNex.E4D.Configuration;
using SylaNex.E4D.Model;
using SylaNex.E4D.Model.Mappings;
using log4net;

namespace SylaNex.E4D
{
    /// <summary>
    /// A converter instance is bound to one project file and one mapping file, given at
    /// construction; the state Convert leaves behind is used by later calls on the same instance.
    /// </summary>
    public class E4D2DentalProjectConverter
    {
        #region Class variables

        /// <summary>
        /// Shared log4net logger; the per-project file log is kept separately in _clog.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("ScanImport04");

        /// <summary>
        /// File log whose default location is "import.log" in the project directory; the copy
        /// method saves it again into the target directory.
        /// </summary>
        private readonly Customlogger _clog;

        /// <summary>
        /// Path of the XML mapping database; Convert checks that it is given and exists before
        /// deserializing it.
        /// </summary>
        private string _mappingDBFileName;

        /// <summary>
        /// Deserialized mapping database, set by Convert and used afterwards to look up
        /// reconstruction-type and material mappings and the default reconstruction for
        /// antagonists.
        /// </summary>
        private MappingDB mappingDB;

        /// <summary>
        /// Optional callback that supplies the Practice for a lab and lab model; without it the
        /// treatment has no practice, hence no patient and no custom work definitions.
        /// </summary>
        private Func<Laboratory, LabModel, string, Practice> _queueForPracticeDelegate;

        /// <summary>
        /// Built anew in each Convert from the chosen work-params configuration and shared with
        /// mappingDB; work-type lookups in the tooth methods go through it.
        /// </summary>
        private DAOFactory _daoFactory;

        /// <summary>
        /// Work-params configuration chosen in Convert, handed to the textual-parameter conversion
        /// when tooth works are built.
        /// </summary>
        private WorkParamsInfo _wpInfo2Use;

        public string ProjectFileName { get; private set; }

        #endregion

        #region Constants

        /// <summary>
        /// Work type used for antagonist teeth when the mapping database has no default
        /// reconstruction type.
        /// </summary>
        public const string ANTAGONIST_WORK_TYPE = "Antagonist";

        /// <summary>
        /// Material used with ANTAGONIST_WORK_TYPE in that same fallback case.
        /// </summary>
        public const string ANTAGONIST_MATERIAL = "Healthy";

        public const string ADJACENT_WORK_TYPE = "HealthyTooth";

        public const string ADJACENT_MATERIAL = "Healthy";

        #endregion

        #region Properties

        /// <summary>
        /// Yields null rather than throwing when no project file name is set, so the constructor
        /// can fall back to an empty directory for its log path.
        /// </summary>
        public string ProjectDir
        {
            get
            {
                if (string.IsNullOrEmpty(ProjectFileName))
                {
                    return null;
                }
                return Path.GetDirectoryName(ProjectFileName);
            }
        }

        /// <summary>
        /// Loaded project, set only after a successful Convert; the copy method dereferences it.
        /// </summary>
        public E4DProject E4DProject { get; private set; }

        /// <summary>
        /// When set, Convert uses a clone of this configuration instead of the default copy.
        /// </summary>
        public WorkParamsInfo EnforcedWorkParamsInfo { get; set; }

        #endregion

        #region Constructor

        public E4D2DentalProjectConverter(string projectFileName, string mappingDBFileName)
            : this(projectFileName, mappingDBFileName, null) { }

        /// <summary>
        /// Stores the paths and callback without touching the files; all existence and format
        /// checks are left to Convert.
        /// </summary>
        public E4D2DentalProjectConverter(string projectFileName, string mappingDBFileName, Func<Laboratory, LabModel, string, Practice> queueForPracticeDelegate)
        {
            _log.InfoFormat("Initializing ScanImport04 converter for project {0}, using mapping database {1}", projectFileName, mappingDBFileName);
            ProjectFileName = projectFileName;
            _mappingDBFileName = mappingDBFileName;
            _queueForPracticeDelegate = queueForPracticeDelegate;
            // With no project file name, the combined path is just "import.log", which then
            // resolves against the process's current directory.
            _clog = new Customlogger(Path.Combine(ProjectDir ?? string.Empty, "import.log"));
            _clog.AppendLine("Initializing ScanImport04 converter for project {0}, using mapping database {1}", projectFileName, mappingDBFileName);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null with importStatus PermanentlyFailed and a translated reason in warnings
        /// when a path is missing, a file is absent, or either file fails to parse. Otherwise it
        /// returns a treatment with status Consistent or Inconsistent, and warnings holds the
        /// collected tooth messages.
        /// </summary>
        public Treatment Convert(LabModel labModel, Laboratory lab2Assign, ref ImportStatus importStatus, ref string warnings)
        {
            // Checks run in order: project name, project file, mapping name, mapping file. The
            // first failure ends the call, so only one reason is reported.
            if (string.IsNullOrEmpty(ProjectFileName))
            {
                importStatus = ImportStatus.PermanentlyFailed;
                warnings = ConfigBase.Translation["ScanImport04.E4DProjectFileNotSpecified"];
                _clog.AppendLineAndSave("Error reading Project File {0}. Message:\r\n{1}", ProjectFileName, warnings);
                return null;
            }
            if (!File.Exists(ProjectFileName))
            {
                importStatus = ImportStatus.PermanentlyFailed;
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DProjectFileNotFound", ProjectFileName);
                _clog.AppendLineAndSave("Error reading Project File {0}. Message:\r\n{1}", ProjectFileName, warnings);
                return null;
            }
            if (string.IsNullOrEmpty(_mappingDBFileName))
            {
                importStatus = ImportStatus.PermanentlyFailed;
                warnings = ConfigBase.Translation["ScanImport04.E4DMappingDBFileNotSpecified"];
                _clog.AppendLineAndSave("Error importing mapping DB. Message:\r\n{0}", warnings);
                return null;
            }
            if (!File.Exists(_mappingDBFileName))
            {
                importStatus = ImportStatus.PermanentlyFailed;
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DMappingDBFileNotFound", _mappingDBFileName);
                _clog.AppendLineAndSave("Error importing mapping DB. Message:\r\n{0}", warnings);
                return null;
            }
            // load mapping db file
            var xmlSerializer = new XmlSerializer(typeof(MappingDB));
            // Cleared first so a mapping from an earlier call is not left in place if this
            // deserialization throws.
            mappingDB = null;
            try
            {
                using (var mappingStream = new FileStream(_mappingDBFileName, FileMode.Open, FileAccess.Read))
                {
                    mappingDB = (MappingDB)xmlSerializer.Deserialize(mappingStream);
                }
            }
            catch (Exception e)
            {
                importStatus = ImportStatus.PermanentlyFailed;
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DMappingDBFileCorrupt", _mappingDBFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
                _clog.AppendLineAndSave("Error importing mapping DB. Message:\r\n{0}", warnings);
                return null;
            }

            // create dao list
            mappingDB.DAOFactory = _daoFactory;

            // load e4d project
            E4DProject e4dProject = null;
            try
            {
                // Any exception from loading, including inner exceptions, is flattened into one
                // message that goes to log4net, the file log and the returned warning.
                e4dProject = E4DProject.Load(ProjectFileName, mappingDB);
            }
            catch (Exception e)
            {
                importStatus = ImportStatus.PermanentlyFailed;
                string fullError = ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e);
                _log.ErrorFormat("Error parsing ScanImport04 project {0}. Error\r\n{1}", ProjectFileName, fullError);
                _clog.AppendLineAndSave("Error parsing ScanImport04 project {0}. Error\r\n{1}", ProjectFileName, fullError);
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DProjectFileCorrupt", ProjectFileName, fullError);
                return null;
            }
            // The full path is recorded on the loaded project before it becomes the instance's
            // current project.
            e4dProject.ProjectFullName = ProjectFileName;
            E4DProject = e4dProject;

            // Reset here, then overwritten at the end with Consistent or Inconsistent.
            importStatus = default(ImportStatus);
            var sbWarnings = new StringBuilder();
            bool hasErrors = false;

            var t = new Treatment();
            t.ProjectGUID = Guid.NewGuid();

            // default workparams confiuration
            var useWpInfo = EnforcedWorkParamsInfo;
            // The enforced configuration is cloned so the treatment gets its own object rather
            // than the caller's.
            if (useWpInfo != null)
            {
                useWpInfo = (WorkParamsInfo)useWpInfo.Clone();
            }
            // Without an enforced configuration, a default copy is taken.
            var wpInfo2Use = useWpInfo ?? WorkParamsInfo.GetDefaultCopy();
            _wpInfo2Use = wpInfo2Use;
            t.WorkParamsInfo = wpInfo2Use;

            // new dao with given workparams configuration
            _daoFactory = DAOFactory.CreateFromWorkParams(wpInfo2Use);
            // Reassigned after loading, so every mapping lookup from here on uses the factory
            // built for this treatment's configuration.
            mappingDB.DAOFactory = _daoFactory;

            // create order id and fetch practice data
            var projectFileInfo = new FileInfo(ProjectFileName);
            // The name of the folder holding the project file serves both as the patient name
            // source and as part of the imported order id.
            var projectName = projectFileInfo.Directory.Name;

            string projectWarnings = null;

            // The third argument is passed as null; the practice stays unset when no callback was
            // supplied.
            if (_queueForPracticeDelegate != null)
            {
                t.Practice = _queueForPracticeDelegate.Invoke(lab2Assign, labModel, null);
            }

            // Gives null when there is no practice or the folder name is empty.
            t.Patient = GetPatient(t.Practice, projectName);

            hasErrors |= !ProceedRestorationOrderTeeth(t, out projectWarnings); // important to do this before processing antagonist because the tooth numbers are checked for duplicates
            // Runs after the restorations are in ToothList because it derives the antagonist teeth
            // from those entries.
            ProceedAntagonist(t);

            string addInformation = null;

            if (!string.IsNullOrEmpty(projectWarnings))
            {
                sbWarnings.AppendLine(projectWarnings);
            }
            // An empty tooth list adds a warning but does not set hasErrors, so such a treatment
            // can still be marked Consistent.
            if (t.ToothList == null || !t.ToothList.Any())
            {
                sbWarnings.AppendLine(ConfigBase.Translation["ScanImport04.NoRestorationsDefined"]);
            }
            else
            {
                // Every entry is flagged, the antagonist teeth included, since ProceedAntagonist
                // has already added them.
                foreach (var tw in t.ToothList)
                {
                    tw.IsOldWork = true;
                }
            }


            // Sets the antagonist-type parameter from application settings; nothing from the
            // project is read there.
            ProceedTreatmentParameters(t, E4DProject);
            CreateNotes(t, E4DProject, addInformation);
            // Shape: E4D_ID, the separator, the folder name, a dash, then the project file's UTC
            // write time as 14 digits, on the 24-hour clock.
            t.ImportedOrderId = String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}-{3:yyyyMMddHHmmss}",
                                              ImportHelper.E4D_ID, ImportHelper.InternalOrderIdSeparator, projectName,
                                              projectFileInfo.LastWriteTimeUtc);

            // The same warning text is also copied into the debug information below.
            warnings = sbWarnings.ToString();

            var sbDebugInfo = new StringBuilder();
            sbDebugInfo.AppendLine("ProjectFileName:" + ProjectFileName);
            sbDebugInfo.AppendLine("ExportFormatVersion:" + E4DProject.Version);
            sbDebugInfo.AppendLine("SoftwareCreated:" + E4DProject.Implementation);
            if (!string.IsNullOrEmpty(warnings))
            {
                sbDebugInfo.AppendLine("Warnings:" + warnings);
            }
            t.ImportDebugInformation = sbDebugInfo.ToString();

            // Only a failure reported by ProceedRestorationOrderTeeth makes the result
            // Inconsistent; a skipped antagonist does not.
            if (hasErrors)
                importStatus = ImportStatus.Inconsistent;
            else
                importStatus = ImportStatus.Consistent;

            // These lines are only appended here; the file log is written out later by the copy
            // method.
            _clog.AppendLine("ScanImport04 project was imported{0}.", importStatus == ImportStatus.Consistent ? string.Empty : " with warnings");
            _clog.AppendLine("Debug Information:\r\n{0}", t.ImportDebugInformation);

            t.UpdateWorkParams();
            return t;
        }

        #region Copy E4D files section

        ///<summary>
        ///Copy files from e4d project into dental project directory
        /// </summary>
        /// <param name="dentalProjectFileName">Full path to xml file</param>
        /// <param name="errorMessage">Plausible error message</param>
        /// <param name="filesTransfered">New paths of transfered files</param>
        public bool CopyE4DProjectFilesToDentalProject(string dentalProjectFileName, out string errorMessage, out List<string> filesTransfered)
        {
            // Returns false without copying when the scan-data check fails or reports incomplete
            // data, when the target directory is not writable, or when no scan-file mapping can be
            // built. Once copying starts it returns true even if single copies failed; those
            // failures are listed only in errorMessage.
            errorMessage = null;
            filesTransfered = null;

            // Scan files and the matrix are renamed to the dental project's base name, while the
            // project file keeps its own name.
            var targetDir = Path.GetDirectoryName(dentalProjectFileName);
            var baseName = Path.GetFileNameWithoutExtension(dentalProjectFileName);
            var e4dDir = Path.GetDirectoryName(ProjectFileName);
            var e4dDocName = Path.GetFileName(ProjectFileName);

            _clog.AppendLine("Copying project from {0} to {1}", e4dDir, targetDir);

            // check if there are scandata present
            bool? scanDataCheck = E4DProject.IsScanDataPresent(e4dDir);
            // A null result means the check itself failed; false means scan data is incomplete.
            // Each gets its own translated message.
            if (scanDataCheck == null)
            {
                errorMessage = ConfigBase.Translation["ScanImport04.ScanDataCheckFailed"];
                filesTransfered = new List<string>();
                return false;
            }
            if (scanDataCheck.Value == false)
            {
                errorMessage = ConfigBase.Translation["ScanImport04.ScanDataIncomplete"];
                filesTransfered = new List<string>();
                return false;
            }
            errorMessage = "";
            filesTransfered = new List<string>();

            // On this path the reason goes only to the file log; errorMessage stays empty.
            if (!ConfigBase.CheckDirectoryWritePermissions(targetDir))
            {
                string msg = "Insufficient user permissions to copy E4D project files into project directory {0}";
                ConfigBase.Translation.TryTranslate("ScanImport04.InsufficientAccessRights.Project", ref msg);
                _clog.AppendLineAndSave("Aborting copy: {0}", string.Format(msg, targetDir));
                return false;
            }

            var missingFiles = new StringBuilder();
            var errors = new StringBuilder();

            #region copy project file
            // The copy overwrites any file of the same name in the target directory.
            var targetE4dFile = Path.Combine(targetDir, e4dDocName);
            try
            {
                // A missing project file is only listed in the log's "Missed Files" section and
                // does not become an error.
                if (File.Exists(ProjectFileName))
                {
                    File.Copy(ProjectFileName, targetE4dFile, true);
                    filesTransfered.Add(targetE4dFile);
                }
                else
                {
                    missingFiles.AppendLine(ProjectFileName);
                }
            }
            catch (Exception e)
            {
                errors.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.FileCopyFailed.Project", ProjectFileName, targetE4dFile, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
            }
            #endregion

            #region copy scanfiles

            // The mapping pairs each source scan file with its renamed target and also writes to
            // the file log.
            var scDataFilesMapping = E4DProject.CreateFileMapping(e4dDir, targetDir, baseName, _clog);
            if (scDataFilesMapping == null)
            {
                _clog.AppendLine("Aborting copy because there are no scanfiles");
                _clog.Save();
                return false;
            }
            foreach (var scDataFilePair in scDataFilesMapping)
            {
                scDataFilePair.Copy();
            }
            #endregion

            #region copy transformation matrix

            string matrix = null;
            // Upper is checked first, so when jobs exist in both jaws the upper template is used.
            if (E4DProject.AnyJobInUpper)
            {
                matrix = Config.ApplicationSettings.ScanImport04ScanDataTransformationMatrixPrepUpper;
            }
            else if (E4DProject.AnyJobInLower)
            {
                matrix = Config.ApplicationSettings.ScanImport04ScanDataTransformationMatrixPrepLower;
            }

            if (!string.IsNullOrEmpty(matrix))
            {
                string source = matrix;
                // A relative template path in the settings is resolved against the configuration
                // directory.
                if (!Path.IsPathRooted(source))
                {
                    source = Path.Combine(Config.ApplicationSettings.ConfigDir, source);
                }
                if (!File.Exists(source))
                {
                    errors.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ScanDataTranformationMatrixTemplateNotFound", source));
                }
                else
                {
                    // The template keeps its extension but takes the base name; for base name
                    // "case" and a ".xml" template the target is "case.xml" in targetDir.
                    var extension = Path.GetExtension(source);
                    var tm = baseName + extension;

                    tm = Path.Combine(targetDir, tm);

                    try
                    {
                        File.Copy(source, tm, true);
                        filesTransfered.Add(tm);
                    }
                    catch (Exception e)
                    {
                        errors.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ScanDataTranformationMatrixCopyFailed", source, tm, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
                    }
                }
            }

            #endregion

            // All collected copy failures are wrapped in one translated message.
            if (errors.Length > 0)
            {
                errorMessage = ConfigBase.Translation.StringFormat("ScanImport04.FileTransferIncomplete", errors.ToString());
            }

            _clog.AppendLine("Finished copy.\r\nErrors: {0}\r\nMissed Files: {1}", errors.Length > 0 ? errors.ToString() : "None", missingFiles.Length > 0 ? missingFiles.ToString() : "None");
            _clog.Save(Path.Combine(targetDir, "import.log"));
            // Reached after all copy steps, whether or not errors were collected; the log has just
            // been saved into the target directory.
            return true;
        }

        #endregion

        #region Job stuff

        /// <summary>
        /// For each tooth entry, chains lookups: reconstruction-type mapping, its mapped type, the
        /// work type in the database, and a non-empty material list. Any miss adds two messages and
        /// skips the tooth. Material fallbacks still add the tooth but flag the treatment. Returns
        /// true only if no tooth raised a flag.
        /// </summary>
        private bool ProceedRestorationOrderTeeth(Treatment thirdPartTreatment, out string errorMessage)
        {
            var treatmentHasErrors = false;
            errorMessage = null;
            var messages = new StringBuilder();
            foreach (var toothInfo in E4DProject.ToothInfos)
            {
                string recoType = null;

                // Missing mapping and a mapping without a type are reported with the same message
                // pair.
                var recoTypeMapping = mappingDB.GetReconstructionTypeMapping(toothInfo.ReconstructionType);
                if (recoTypeMapping == null)
                {
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ReconstructionTypeMappingMissing", toothInfo.ToothIdLocalized, toothInfo.ReconstructionType));
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", toothInfo.ToothIdLocalized));

                    treatmentHasErrors = true;
                    continue;
                }
                recoType = recoTypeMapping.RecoType;
                if (recoType == null)
                {
                    treatmentHasErrors = true;
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ReconstructionTypeMappingMissing", toothInfo.ToothIdLocalized, toothInfo.ReconstructionType));
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", toothInfo.ToothIdLocalized));
                    continue;
                }

                // reconstruction type present in mapping file
                var workType = _daoFactory.WorkTypeDAO.GetItem(recoType);
                // The mapped type name must exist as a work type in the current DAO factory's
                // database.
                if (workType == null)
                {
                    treatmentHasErrors = true;
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ReconstructionTypeMissingInProjectFileDB", recoType));
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", toothInfo.ToothIdLocalized));
                    continue;
                }
                // A null or empty material list skips the tooth. The fallback below takes the first
                // entry of this list.
                if (workType.UsedMaterials == null || !workType.UsedMaterials.Any())
                {
                    treatmentHasErrors = true;
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.WorkType.EmptyMaterialList", recoType));
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", toothInfo.ToothIdLocalized));
                    continue;
                }

                // recotype in projectfile db has materiallist
                string material2Assign = toothInfo.MaterialName;
                // Stays null when the tooth has no material name, which sends it straight to the
                // fallback.
                string mappedMaterial = null;
                if (!string.IsNullOrEmpty(material2Assign))
                {
                    mappedMaterial = mappingDB.GetMaterialShortNameList(toothInfo.MaterialName);
                }
                // if material of import is not mapped to a database material take first material of the projectfile database
                if (string.IsNullOrEmpty(mappedMaterial))
                {
                    // Fallback order is the mapping's default material, then the work type's first
                    // used material. For example, an unmapped material with DefaultMaterial "M"
                    // yields "M", adds the tooth and marks the treatment as having errors.
                    if (string.IsNullOrEmpty(recoTypeMapping.DefaultMaterial))
                    {
                        mappedMaterial = workType.UsedMaterials[0].Material.ShortName;
                        treatmentHasErrors = true;
                        messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.E4DMaterialNotDefinedOrMapped.UseFirstAvail", toothInfo.ReconstructionType, material2Assign, mappedMaterial));
                    }
                    else
                    {
                        mappedMaterial = recoTypeMapping.DefaultMaterial;
                        messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.E4DMaterialNotDefinedOrMapped.UseDefaultInstead", toothInfo.ReconstructionType, material2Assign, mappedMaterial));
                        treatmentHasErrors = true;
                    }
                }

                // If the chosen material has no work definition for this work type, the tooth is
                // skipped.
                WorkDefinition workDefinition = workType.GetWorkDefinition(mappedMaterial);
                if (workDefinition != null)
                {
                    AddToothWork(toothInfo.FDIId, recoTypeMapping, workDefinition, thirdPartTreatment);
                }
                else
                {
                    treatmentHasErrors = true;
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.NoMaterialForReconstructionFound", toothInfo.ToothIdLocalized, workType.WorkName, mappedMaterial));
                    messages.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", toothInfo.ToothIdLocalized));
                }
            }

            errorMessage = messages.ToString();
            // errorMessage holds every message even when the result is true; it is empty when no
            // tooth produced one.
            return !treatmentHasErrors;
        }

        /// <summary>
        /// Adds one antagonist tooth work per restored tooth, but only when the project is marked
        /// as antagonist-scanned and has jobs in exactly one jaw.
        /// </summary>
        private void ProceedAntagonist(Treatment treatment)
        {
            bool upper = E4DProject.AnyJobInUpper;
            bool lower = E4DProject.AnyJobInLower;
            // XOR is true only for one jaw: upper true and lower false gives true, while jobs in
            // both jaws or in neither give false.
            var hasAntagonist = upper ^ lower;

            if (hasAntagonist && E4DProject.IsAntagonistScanned)
            {
                // The mapping's default reconstruction type is used when present; otherwise the
                // Antagonist constant.
                var antagonistWorkTypeString = mappingDB == null || mappingDB.DefaultReconstruction == null || mappingDB.DefaultReconstruction.RecoType == null ? ANTAGONIST_WORK_TYPE : mappingDB.DefaultReconstruction.RecoType;

                var antagonistWorkType = _daoFactory.WorkTypeDAO.GetItem(antagonistWorkTypeString);
                if (antagonistWorkType == null)
                {
                    string message = "Provided value {0} for default reconstruction type was not found in the database.";
                    ConfigBase.Translation.TryTranslate("ScanImport04.ReconstructionTypeDefaultValueMissing", ref message);
                    ExoMessageBox.Show(string.Format(message, antagonistWorkTypeString));
                    return;
                }

                // The material fallback keys off RecoType being null, not Material, so a set type
                // with no material passes the mapping's Material through.
                var antagonistMaterialString = mappingDB == null || mappingDB.DefaultReconstruction == null || mappingDB.DefaultReconstruction.RecoType == null ? ANTAGONIST_MATERIAL : mappingDB.DefaultReconstruction.Material;
                var amt = antagonistWorkType.GetWorkDefinition(antagonistMaterialString);
                if (amt == null)
                {
                    string message = "Could not create Antagonist from work type {0} and material {1}.";
                    ConfigBase.Translation.TryTranslate("ScanImport04.AntagonistDataInvalid", ref message);
                    ExoMessageBox.Show(string.Format(message, antagonistWorkTypeString, antagonistMaterialString));
                    return;
                }

                // The ids are copied into a new list first, so adding to ToothList inside the loop
                // does not alter the sequence being iterated.
                var teeth = new List<string>(treatment.ToothList.Select(tw => tw.ToothId));
                foreach (string teethStr in teeth)
                {
                    string antiTooth = exoScanManager.ToothServices.GetAntagonistToothNumber(teethStr);
                    // The antagonist number comes back as a string and is parsed to an int. No
                    // mapping and no practice are passed, so antagonist works use the definition's
                    // values with no overwrites or custom values.
                    var tw = CreateToothWorkFromWorkDefinition(null, amt, int.Parse(antiTooth), null);
                    treatment.ToothList.Add(tw);
                }
            }
        }

        /// <summary>
        /// Builds the tooth work, marks the preoperative-scan parameter when that applies, and puts
        /// the result into the treatment through ReplaceToothWork.
        /// </summary>
        private void AddToothWork(int toothIdFDI, RecoTypeMapping rtm, WorkDefinition wd, Treatment treatment)
        {
            ToothWork tw = CreateToothWorkFromWorkDefinition(rtm, wd, toothIdFDI, treatment.Practice);
            // The settings key is written only when the project has a preop scan, the key is
            // configured, and the tooth work carries a textual parameter of that name.
            if (E4DProject.IsPreopScanPresent)
            {
                if (!string.IsNullOrEmpty(Config.ApplicationSettings.PreopParamKey))
                {
                    var param = tw.GetTextualParameter(Config.ApplicationSettings.PreopParamKey);
                    if (param != null)
                    {
                        param.ValueString = Config.ApplicationSettings.PreopPresentKey;
                    }
                }
            }
            treatment.ReplaceToothWork(tw);
        }

        /// <summary>
        /// Custom work definitions, keyed by the work definition alone. The cache lives as long as
        /// this converter, and null lookup results are cached too, so each definition is queried at
        /// most once.
        /// </summary>
        Dictionary<WorkDefinition, CustomWorkDefinition> cwdCache = new();

        /// <summary>
        /// Fills a new tooth work from the definition. Numeric values may be replaced by the
        /// practice's custom definition, textual values by the reconstruction mapping, and material
        /// parameters take their defaults.
        /// </summary>
        private ToothWork CreateToothWorkFromWorkDefinition(RecoTypeMapping rtm, WorkDefinition wd, int toothIdFDI, Practice practice)
        {
            ToothWork tw = new ToothWork();
            tw.WorkTypeString = wd.WorkType.ShortName;
            tw.MaterialString = wd.Material.ShortName;
            tw.ToothId = toothIdFDI.ToString();

            CustomWorkDefinition cwd = null;
            // A custom definition is looked up only when a practice is given, so antagonist teeth
            // and treatments without a practice use plain definition values.
            if (practice != null)
            {
                // The cache is checked with ContainsKey rather than for null, so a stored null
                // still counts as looked up.
                if (!cwdCache.ContainsKey(wd))
                {
                    cwdCache[wd] = SylaNex.DataAccess.DAOFactory.CustomWorkDefinitionDAO.GetCustomWorkDefinition(wd.WorkType.ShortName, wd.Material.ShortName, practice);
                }

                cwd = cwdCache[wd];
            }

            // Handle worktypeparameters
            foreach (NumericWorkTypeParameter NumericWTP in wd.GetNumericParams(false))
            {
                NumericToothWorkParameter ntwp = new NumericToothWorkParameter();
                ntwp.ParameterString = NumericWTP.ShortName;
                double? paramValue = NumericWTP.Value;
                if (cwd != null)
                {
                    NumericToothWorkParameter ntwpCwd = CustomWorkDefinition.FindNumericParameter(NumericWTP.ShortName, cwd.ParamList);

                    if (ntwpCwd != null && ntwpCwd.Value != null)
                    {
                        // Check the value range of customized workdefinition parameter
                        double cwdValue = (double)ntwpCwd.Value;
                        // A custom value is used only inside the inclusive range. With a range of
                        // 0.0 to 2.0, a custom 1.5 is taken, while 2.5 keeps the definition's
                        // value.
                        if (NumericWTP.MinValue <= cwdValue && cwdValue <= NumericWTP.MaxValue)
                        {
                            paramValue = cwdValue;
                        }
                    }
                }
                ntwp.Value = paramValue;
                tw.AddItem(ntwp);
            }

            foreach (NumericEnumWorkTypeParameter NumericEnumWTP in wd.GetNumericEnumParams(false))
            {
                NumericToothWorkParameter ntwp = new NumericToothWorkParameter();
                ntwp.ParameterString = NumericEnumWTP.ShortName;
                double? paramValue = NumericEnumWTP.Value;
                if (cwd != null)
                {
                    NumericToothWorkParameter ntwpCwd = CustomWorkDefinition.FindNumericParameter(NumericEnumWTP.ShortName, cwd.ParamList);
                    if (ntwpCwd != null && ntwpCwd.Value != null)
                    {
                        // Unlike plain numeric parameters, enum-style numeric values from the
                        // custom definition are taken without a range check.
                        paramValue = ntwpCwd.Value;
                    }
                }
                ntwp.Value = paramValue;
                tw.AddItem(ntwp);
            }

            foreach (TextualWorkTypeParameter textParam in wd.GetTextualParams(false))
            {
                var paramValue = textParam.Value;
                // When the mapping marks this parameter for overwrite, the replacement is the list
                // entry whose ShortName equals the mapping's value; with no match the definition's
                // value stays.
                if (rtm != null && rtm.IsParam2Overwrite(textParam.ShortName))
                {
                    // overwrite from mapping with mapping list's corresponding value
                    var element = textParam.ParameterList.FirstOrDefault(pv => pv.ShortName == rtm.Param2OverwriteValue(textParam.ShortName));
                    if (element != null)
                    {
                        paramValue = element;
                    }
                }

                // The helper builds the tooth-work parameter from the chosen value and the current
                // work-params configuration.
                TextualToothWorkParameter ttwp = ToothWorkSelection.Helper.ConvertTextualWorkTypeParameter(
                    textParam, wd, paramValue, delegate (string key, string value)
                    {
                        // For any key the mapping marks for overwrite, the callback returns the
                        // mapping's value; for other keys it returns the value it was handed.
                        if (rtm != null && rtm.IsParam2Overwrite(key))
                        {
                            // overwrite from mapping with mapping's corresponding value
                            return rtm.Param2OverwriteValue(key);
                        }
                        return value;
                    }, _wpInfo2Use);
                tw.AddItem(ttwp);
            }

            // Handle materialparameters
            foreach (MaterialParameter MP in wd.Material.MaterialParameters)
            {
                // Each material parameter is added with its default value; nothing from the
                // project overrides it.
                tw.MaterialParameterList.Add(new ValuedTextualMaterialParameter { Parameter = MP, Value = MP.DefaultValue });
            }
            return tw;
        }

        #endregion

        #region Treatment Parameters / Order params etc
        /// <summary>
        /// Sets the treatment's antagonist-type parameter to the application setting, adding it
        /// when absent or updating the existing entry otherwise.
        /// </summary>
        private void ProceedTreatmentParameters(Treatment t, E4DProject thirdPartProject)
        {
            var antagonistType = Config.ApplicationSettings.ScanImport04AntagonistType;

            ValuedTextualTreatmentParameter tp = new ValuedTextualTreatmentParameter();
            tp.ParameterString = Config.ApplicationSettings.AntagonistTypeString;
            tp.ValueString = antagonistType;
            if (!t.ContainsTreatmentParam(tp.ShortName))
            {
                t.TreatmentParameterList.Add(tp);
            }
            else
            {
                // First is reached only after ContainsTreatmentParam reported a match.
                ValuedTextualTreatmentParameter parameter = t.TreatmentParameterList.First(b => b.ShortName.Equals(tp.ShortName));
                if (parameter != null)
                {
                    parameter.ValueString = antagonistType;
                }
            }
        }

        /// <summary>
        /// Builds the notes text: an optional warning block, then sections listing used materials
        /// and shades with their teeth. A section is written only when at least one entry exists
        /// for it.
        /// </summary>
        private void CreateNotes(Treatment t, E4DProject threeMProject, string additionalNotes)
        {
            var sbNotes = new StringBuilder();
            // Extra notes get a translated warning header and two blank lines after them.
            if (!string.IsNullOrEmpty(additionalNotes))
            {
                sbNotes.AppendLine(ConfigBase.Translation["ScanImport04.Warning"]);
                sbNotes.AppendLine(additionalNotes);
                sbNotes.AppendLine();
                sbNotes.AppendLine();
            }
            var sbColors = new StringBuilder();
            sbColors.AppendLine(ConfigBase.Translation["ScanImport04.Notes.ColorSchema"] + ":");

            var sbUsedMaterials = new StringBuilder();

            sbUsedMaterials.AppendLine(ConfigBase.Translation["ScanImport04.Notes.UsedMaterials"] + ":");

            #region get cache information

            ToothInfo2ToTeethCache matCache = new();
            ToothInfo2ToTeethCache shadeCache = new();
            // Data is read from the project's tooth entries, not from the treatment, so skipped
            // teeth still appear in the notes.
            foreach (var tInfo in E4DProject.ToothInfos)
            {
                // materials
                var material = tInfo.MaterialName;
                // A shade is recorded only for teeth that also have a material name.
                if (material != null)
                {
                    matCache.AddToothInfoToothPair(material, tInfo.ToothIdLocalized);
                    // color
                    if (tInfo.ThoothShade != null)
                    {
                        shadeCache.AddToothInfoToothPair(tInfo.ThoothShade, tInfo.ToothIdLocalized);
                    }
                }
            }
            #endregion //get cache information

            FillStringBuilderWithToothInfos(matCache, sbUsedMaterials);
            FillStringBuilderWithToothInfos(shadeCache, sbColors);

            #region write stringbuilders to notes

            // The header was appended to each builder up front, so the empty-cache check decides
            // whether the header is written at all.
            if (!matCache.IsEmpty)
            {
                sbNotes.AppendLine(sbUsedMaterials.ToString());
            }
            if (!shadeCache.IsEmpty)
            {
                sbNotes.AppendLine(sbColors.ToString());
            }

            t.Notes = sbNotes.ToString();

            #endregion //write stringbuilders to notes
        }

        /// <summary>
        /// Writes one line per cache key in the form "&lt;Tooth label&gt; &lt;teeth&gt;:
        /// &lt;key&gt;", with the teeth joined by "|".
        /// </summary>
        private void FillStringBuilderWithToothInfos(ToothInfo2ToTeethCache toothInfos, StringBuilder stringBuilder)
        {
            foreach (string key in toothInfos.GetToothInfos())
            {
                var teethList = toothInfos.GetTeethForToothInfo(key);
                var teethString = "";
                // A single tooth is used as is; for "11", "12" and "21" the loop builds
                // "11|12|21|" and the trailing bar is cut off.
                if (teethList.Count == 1)
                {
                    teethString = teethList[0];
                }
                else
                {
                    foreach (var tooth in teethList)
                    {
                        teethString = teethString + tooth + "|";
                    }
                    teethString = teethString.Substring(0, teethString.Length - 1);
                }
                stringBuilder.AppendLine(String.Format("{0} {1}: {2}", ConfigBase.Translation["ScanImport04.Notes.Tooth"], teethString, key));
            }
        }

        #endregion

        #region GetPatient

        /// <summary>
        /// Splits the folder name at the first underscore into last and first name. It returns the
        /// single case-insensitive match among the practice's patients, otherwise a new Patient
        /// tied to the practice. Returns null without a practice or name.
        /// </summary>
        private static Patient GetPatient(Practice practice, string fullName)
        {
            if (practice != null && !string.IsNullOrEmpty(fullName))
            {
                var lastName = "";
                var firstName = "";

                // For "A_B" this gives last "A" and first "B"; "A_" gives first ""; "_B" gives
                // last ""; a name with no underscore is all last name.
                var separatorIndex = fullName.IndexOf('_');
                if (separatorIndex > -1)
                {
                    lastName = fullName.Substring(0, separatorIndex);
                    var length = fullName.Length;
                    // Guards the substring so an underscore at the very end leaves firstName empty
                    // instead of throwing.
                    if (separatorIndex + 1 < length)
                    {
                        firstName = fullName.Substring(separatorIndex + 1, length - (separatorIndex + 1));
                    }
                }
                else
                {
                    lastName = fullName;
                }

                // try to find mathing patients ignoring case

                var matchingPatients = SylaNex.DataAccess.DAOFactory.PatientDAO
                                                 .GetPatientList(practice.Id.PracticeId, practice.Laboratory.LaboratoryId)
                                                 .Where(p => lastName.Equals(p.LastName, StringComparison.InvariantCultureIgnoreCase) &&
                                                             StringEqualsIgnoreCase(firstName, p.FirstName)).ToList();
                // Both no match and several matches lead to a new patient rather than a guess.
                if (matchingPatients.Count == 1)
                {
                    return matchingPatients[0];
                }
                return new Patient { LastName = lastName, FirstName = firstName, Practice = practice };
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive equality where null and "" count as equal: (null, "") is true, ("a",
        /// null) is false and ("Ab", "aB") is true.
        /// </summary>
        private static bool StringEqualsIgnoreCase(string s1, string s2)
        {
            if (s1 == s2)
            {
                return true;
            }
            // Catches the null-versus-empty pairs before the one-sided null check below would
            // reject them.
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            {
                return true;
            }
            // After the checks above, exactly one side null means the other is non-empty, so the
            // strings differ.
            if ((s1 != null && s2 == null) || (s1 == null && s2 != null))
            {
                return false;
            }

            return s1.Equals(s2, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Has an empty body; calling it releases nothing and changes no state.
        /// </summary>
        public void CleanUp() { }
        #endregion
    }
}
