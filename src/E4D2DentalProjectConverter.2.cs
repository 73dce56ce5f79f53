/*
 * Turns an exported E4D project file into a Treatment, using an XML mapping database, and can copy
 * the project's files into a dental project folder. Convert checks both input files, deserializes
 * the MappingDB and loads the E4DProject. It then builds the Treatment in order: practice from the
 * optional delegate, patient from the scan folder name, one tooth work per mapped ToothInfo,
 * antagonist works, treatment parameters, notes and order id. The loaded project, mapping database
 * and DAO factory stay in fields, so CopyE4DProjectFilesToDentalProject and the private helpers
 * depend on an earlier successful Convert on the same instance. Each tooth work comes from
 * CreateToothWorkFromWorkDefinition, which merges work-definition defaults, practice custom values
 * and mapping overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using System.Globalization;
using WPFToothSelectionControlv2.Utils.ToothNumbering;
using SylaNex.ToothWorkSelection.Views;
using DentalConfig;
using DentalConfig.Utils;
using SylaNex.E4D.Configuration;
using SylaNex.DataAccess.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.TreatmentParameters;
using SylaNex.DataAccess.Model.Treatment.MaterialParameters;
using SylaNex.Base.WorkParameters.DAO;
using SylaNex.DataAccess.Model;
using SylaNex.DataAccess.Model.Treatment;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Materials;
using log4net;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;
using SylaNex.E4D.Model.Mappings;
using SylaNex.E4D.Model;
using SylaNex.DentalObjects;

namespace SylaNex.E4D
{
    /// <summary>
    /// One instance serves one project file; state set by Convert (E4DProject, mappingDB,
    /// _daoFactory, cwdCache) is reused by later calls on the same instance.
    /// </summary>
    public class E4D2DentalProjectConverter
    {
        /// <summary>
        /// Full path of the E4D project file, set only in the constructor; Convert fails at once
        /// when it is null, empty or names no existing file.
        /// </summary>
        public string ProjectFileName { get; private set; }

        /// <summary>
        /// Folder of the project file, or null when no file name was given, so callers must handle
        /// null.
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
        /// Null until Convert has loaded the project; CopyE4DProjectFilesToDentalProject and the
        /// tooth and notes helpers dereference it without a check.
        /// </summary>
        public E4DProject E4DProject { get; private set; }

        /// <summary>
        /// When set, Convert gives the treatment a Clone() of this instead of
        /// WorkParamsInfo.GetDefaultCopy().
        /// </summary>
        public WorkParamsInfo EnforcedWorkParamsInfo { get; set; }

        /// <summary>
        /// Static logger shared by every instance, separate from the per-project _clog.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("ScanImport04");

        /// <summary>
        /// Fallback antagonist work type, used when the mapping database has no default
        /// reconstruction or it has no RecoType.
        /// </summary>
        public const string ANTAGONIST_WORK_TYPE = "Antagonist";

        /// <summary>
        /// Fallback antagonist material, chosen under the same condition as ANTAGONIST_WORK_TYPE.
        /// </summary>
        public const string ANTAGONIST_MATERIAL = "Healthy";

        public const string ADJACENT_WORK_TYPE = "HealthyTooth";

        public const string ADJACENT_MATERIAL = "Healthy";

        /// <summary>
        /// Per-project log, created in the constructor for import.log next to the project file; the
        /// copy method saves it once more into the destination folder.
        /// </summary>
        private readonly Customlogger _clog;
        private string _mappingDBFileName;
        /// <summary>
        /// Replaced on every Convert call; read by ProceedRestorationOrderTeeth and
        /// ProceedAntagonist for reconstruction and material mappings.
        /// </summary>
        private MappingDB mappingDB;
        /// <summary>
        /// Optional; when null the treatment gets no practice, which in turn means no patient and
        /// no practice custom parameter values.
        /// </summary>
        private Func<Laboratory, LabModel, string, Practice> _queueForPracticeDelegate;
        /// <summary>
        /// Created in Convert from the treatment's work params; all work type lookups go through
        /// it.
        /// </summary>
        private DAOFactory _daoFactory;

        /// <summary>
        /// Same as the three-argument constructor without a practice delegate.
        /// </summary>
        public E4D2DentalProjectConverter(string projectFileName, string mappingDBFileName)
            : this(projectFileName, mappingDBFileName, null)
        {

        }

        /// <summary>
        /// Only stores the arguments and opens the log; the file checks happen in Convert.
        /// </summary>
        public E4D2DentalProjectConverter(string projectFileName, string mappingDBFileName, Func<Laboratory, LabModel, string, Practice> queueForPracticeDelegate)
        {

            _log.InfoFormat("Initializing ScanImport04 converter for project {0}, using mapping database {1}", projectFileName, mappingDBFileName);
            ProjectFileName = projectFileName;
            _mappingDBFileName = mappingDBFileName;
            _queueForPracticeDelegate = queueForPracticeDelegate;
            // With no project directory Path.Combine yields the bare relative name "import.log".
            _clog = new Customlogger(Path.Combine(ProjectDir ?? string.Empty, "import.log"));
            _clog.AppendLine("Initializing ScanImport04 converter for project {0}, using mapping database {1}", projectFileName, mappingDBFileName);
        }

        /// <summary>
        /// Returns null with importStatus Failed and a localized message in warnings when an input
        /// file is missing or unreadable; otherwise returns the treatment with Success or
        /// SuccessWithWarnings and all per-tooth messages in warnings.
        /// </summary>
        public Treatment Convert(LabModel labModel, Laboratory lab2Assign, ref ImportStatus importStatus, ref string warnings)
        {
            // Checks run in a fixed order (project name, project file exists, mapping name,
            // mapping file exists) and the first failure ends the call.
            if (string.IsNullOrEmpty(ProjectFileName))
            {
                importStatus = ImportStatus.Failed;
                warnings = ConfigBase.Translation["ScanImport04.E4DProjectFileNotSpecified"];
                _clog.AppendLineAndSave("Error reading Project File {0}. Message:\r\n{1}", ProjectFileName, warnings);
                return null;
            }
            if (!File.Exists(ProjectFileName))
            {
                importStatus = ImportStatus.Failed;
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DProjectFileNotFound", ProjectFileName);
                _clog.AppendLineAndSave("Error reading Project File {0}. Message:\r\n{1}", ProjectFileName, warnings);
                return null;
            }
            if (string.IsNullOrEmpty(_mappingDBFileName))
            {
                importStatus = ImportStatus.Failed;
                warnings = ConfigBase.Translation["ScanImport04.E4DMappingDBFileNotSpecified"];
                _clog.AppendLineAndSave("Error importing mapping DB. Message:\r\n{0}", warnings);
                return null;
            }

            if (!File.Exists(_mappingDBFileName))
            {
                importStatus = ImportStatus.Failed;
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DMappingDBFileNotFound", _mappingDBFileName);
                _clog.AppendLineAndSave("Error importing mapping DB. Message:\r\n{0}", warnings);
                return null;
            }

            // Any exception from opening or deserializing the mapping file is reported as a
            // corrupt mapping DB, including inner exception messages.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(MappingDB));
            mappingDB = null;
            try
            {
                using (var mappingStream = new FileStream(_mappingDBFileName, FileMode.Open, FileAccess.Read))
                {
                    mappingDB = (MappingDB)xmlSerializer.Deserialize(mappingStream);
                }
            }
            catch (Exception ex)
            {
                importStatus = ImportStatus.Failed;
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DMappingDBFileCorrupt", _mappingDBFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
                _clog.AppendLineAndSave("Error importing mapping DB. Message:\r\n{0}", warnings);
                return null;
            }
            mappingDB.DAOFactory = _daoFactory;
            string extension = Path.GetExtension(ProjectFileName);
            E4DProject thirdPartProject = null;
            try
            {
                // Load receives the mapping database, so it must be deserialized first; parse
                // errors go to both the static log and _clog.
                thirdPartProject = E4DProject.Load(ProjectFileName, mappingDB);
            }
            catch (Exception ex)
            {
                importStatus = ImportStatus.Failed;
                string msg = ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex);
                _log.ErrorFormat("Error parsing ScanImport04 project {0}. Error\r\n{1}", ProjectFileName, msg);
                _clog.AppendLineAndSave("Error parsing ScanImport04 project {0}. Error\r\n{1}", ProjectFileName, msg);
                warnings = ConfigBase.Translation.StringFormat("ScanImport04.E4DProjectFileCorrupt", ProjectFileName, msg);
                return null;
            }

            // The property is only set after a successful load, so a failed Convert leaves the
            // previous project in place.
            thirdPartProject.ProjectFullName = ProjectFileName;
            E4DProject = thirdPartProject;
            // Reset here; the final status is assigned near the end from anyProblems.
            importStatus = default(ImportStatus);

            //SETUP the return val, ad the treatment
            StringBuilder stringBuilder = new StringBuilder();
            bool anyProblems = false;
            Treatment treatment = new Treatment();
            treatment.ProjectGUID = Guid.NewGuid();
            // EnforcedWorkParamsInfo, when present, wins over the default work params.
            WorkParamsInfo workParamsInfo = (WorkParamsInfo)EnforcedWorkParamsInfo?.Clone() ?? WorkParamsInfo.GetDefaultCopy();
            treatment.WorkParamsInfo = workParamsInfo;
            // The factory must exist before ProceedRestorationOrderTeeth and ProceedAntagonist
            // run, since both look up work types through it; the mapping DB is given the same
            // factory.
            _daoFactory = DAOFactory.CreateFromWorkParams(workParamsInfo);
            mappingDB.DAOFactory = _daoFactory;
            FileInfo projectFileNameInfo = new FileInfo(ProjectFileName);
            // Name of the folder holding the project file, used for both patient lookup and the
            // order id, e.g. "C:\scans\Smith_John\case.xml" gives "Smith_John".
            string scanDirName = projectFileNameInfo.Directory.Name;
            string errorRestos = null;
            if (_queueForPracticeDelegate != null)
            {
                // The third delegate argument is always null here.
                treatment.Practice = _queueForPracticeDelegate(lab2Assign, labModel, null);
            }
            treatment.Patient = GetPatient(treatment.Practice, scanDirName);

            // False means at least one tooth was skipped or got a fallback material; this only
            // downgrades the status to SuccessWithWarnings, never to Failed.
            if (!ProceedRestorationOrderTeeth(treatment, out errorRestos))
            {
                anyProblems = true;
            }
            // Runs after the restorations because it mirrors teeth already in ToothList.
            ProceedAntagonist(treatment);
            string optValidationNotes = null;
            if (!String.IsNullOrEmpty(errorRestos))
            {
                stringBuilder.AppendLine(errorRestos);
            }

            // An empty tooth list adds a warning line but leaves anyProblems unchanged, so the
            // status can still be Success.
            if (treatment.ToothList == null || !treatment.ToothList.Any())
            {
                stringBuilder.AppendLine(ConfigBase.Translation["ScanImport04.NoRestorationsDefined"]);
            }
            else
            {
                foreach (ToothWork tw in treatment.ToothList)
                {
                    // Every tooth work present at this point, antagonists included, is flagged
                    // IsOldWork.
                    tw.IsOldWork = true;
                }
            }
            ProceedTreatmentParameters(treatment, E4DProject);
            CreateNotes(treatment, E4DProject, optValidationNotes);
            // Order id is "<E4D id><separator><scan folder>-<timestamp>", e.g. folder "Smith_John"
            // written at 14:05:09 gives "...Smith_John-20240101140509", on the 24-hour clock.
            treatment.ImportedOrderId = string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}-{3:yyyyMMddHHmmss}", ImportHelper.E4D_ID, ImportHelper.InternalOrderIdSeparator, scanDirName, projectFileNameInfo.LastWriteTimeUtc);
            // Collects restoration errors and the no-restoration message; the same text is copied
            // into the debug information.
            warnings = stringBuilder.ToString();
            StringBuilder debugLog = new StringBuilder();
            debugLog.AppendLine("ProjectFileName:" + ProjectFileName);
            debugLog.AppendLine("ExportFormatVersion:" + E4DProject.Version);
            debugLog.AppendLine("SoftwareCreated:" + E4DProject.Implementation);
            if (!string.IsNullOrEmpty(warnings))
            {
                debugLog.AppendLine("Warnings:" + warnings);
            }
            treatment.ImportDebugInformation = debugLog.ToString();
            if (anyProblems)
            {
                importStatus = ImportStatus.SuccessWithWarnings;
            }
            else
            {
                importStatus = ImportStatus.Success;
            }

            _clog.AppendLine("ScanImport04 project was imported{0}.", importStatus == ImportStatus.Success ? string.Empty : " with warnings");
            _clog.AppendLine("Debug Information:\r\n{0}", treatment.ImportDebugInformation);
            // Called last, after all tooth works and treatment parameters are in place.
            treatment.UpdateWorkParams();

            return treatment;
        }

        /// <summary>
        /// Returns false when the scan data check fails or is incomplete, the folder is not
        /// writable, or no file mappings exist; otherwise true, even with copy errors, which are
        /// then reported in errorMessage.
        /// </summary>
        public bool CopyE4DProjectFilesToDentalProject(string dentalProjectFileName, out string errorMessage, out List<string> filesTransfered)
        {
            errorMessage = null;
            filesTransfered = null;



            string projectFolderName = Path.GetDirectoryName(dentalProjectFileName);
            string dentalProjectFileNameWithoutExtension = Path.GetFileNameWithoutExtension(dentalProjectFileName);
            string threeMProjectFolderName = Path.GetDirectoryName(this.ProjectFileName);
            string threeMProjectFilename = Path.GetFileName(this.ProjectFileName);


            _clog.AppendLine("Copying project from {0} to {1}", threeMProjectFolderName, projectFolderName);

            // Null means the check itself failed, false means scan data is incomplete; each gets
            // its own message and an empty file list.
            bool? hasScanData = E4DProject.IsScanDataPresent(threeMProjectFolderName);
            if (!hasScanData.HasValue)
            {
                errorMessage = ConfigBase.Translation["ScanImport04.ScanDataCheckFailed"];
                filesTransfered = new List<string>();
                return false;
            }
            if (!hasScanData.Value)
            {
                errorMessage = ConfigBase.Translation["ScanImport04.ScanDataIncomplete"];
                filesTransfered = new List<string>();
                return false;
            }

            // From here on errorMessage is an empty string rather than null unless copy errors
            // fill it.
            errorMessage = "";
            filesTransfered = new List<string>();

            // A permission failure returns false with errorMessage still empty; the reason only
            // goes to the log.
            if (!ConfigBase.CheckDirectoryWritePermissions(projectFolderName))
            {
                string message = "Insufficient user permissions to copy E4D project files into project directory {0}";
                ConfigBase.Translation.TryTranslate("ScanImport04.InsufficientAccessRights.Project", ref message);
                _clog.AppendLineAndSave("Aborting copy: {0}", string.Format(message, projectFolderName));
                return false;
            }

            //File Copy
            StringBuilder missedFiles = new StringBuilder();
            StringBuilder copyErrors = new StringBuilder();
            // The project file keeps its own name in the destination folder and an existing file
            // there is overwritten.
            string newProjectFile = projectFolderName + "\\" + threeMProjectFilename;
            try
            {
                if (File.Exists(this.ProjectFileName))
                {
                    File.Copy(this.ProjectFileName, newProjectFile, true);
                    filesTransfered.Add(newProjectFile);
                }
                else
                {
                    missedFiles.AppendLine(ProjectFileName);
                }
            }
            catch (Exception e)
            {
                copyErrors.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.FileCopyFailed.Project", ProjectFileName, newProjectFile, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
            }


            // A null mapping list aborts with false, although the project file may already have
            // been copied by then.
            List<ScanDataFileMapping> fileMappings = this.E4DProject.CreateFileMapping(threeMProjectFolderName, projectFolderName, dentalProjectFileNameWithoutExtension, _clog);
            if (fileMappings == null)
            {
                _clog.AppendLine("Aborting copy because there are no scanfiles");
                _clog.Save();
                return false;
            }
            foreach (ScanDataFileMapping scanDataFileMapping in fileMappings)
            {
                scanDataFileMapping.Copy();
            }

            //Transforamtion Matrix Copy
            String transformationMatrixPath = null;
            // When jobs exist in both jaws the upper template path wins; with none, no matrix is
            // copied.
            if (E4DProject.AnyJobInUpper)
            {
                transformationMatrixPath = Config.ApplicationSettings.ScanImport04ScanDataTransformationMatrixPrepUpper;
            }
            else if (E4DProject.AnyJobInLower)
            {
                transformationMatrixPath = Config.ApplicationSettings.ScanImport04ScanDataTransformationMatrixPrepLower;
            }
            if (!string.IsNullOrEmpty(transformationMatrixPath))
            {
                string transformationMatrixTemplateFileName =transformationMatrixPath;
                // A relative template path is resolved against the configuration directory.
                if (!Path.IsPathRooted(transformationMatrixTemplateFileName))
                {
                    transformationMatrixTemplateFileName = Path.Combine(Config.ApplicationSettings.ConfigDir, transformationMatrixTemplateFileName);
                }
                if (!File.Exists(transformationMatrixTemplateFileName))
                {
                    copyErrors.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ScanDataTranformationMatrixTemplateNotFound", transformationMatrixTemplateFileName));
                }
                else
                {
                    string transformationMatrixTemplateExtension = Path.GetExtension(transformationMatrixTemplateFileName);
                    // The copy is named after the dental project with the template's extension,
                    // e.g. dental project "Case12" and template "prep.xml" give "Case12.xml" in
                    // projectFolderName.
                    string newTransformationMatrixFileName = dentalProjectFileNameWithoutExtension + transformationMatrixTemplateExtension;
                    newTransformationMatrixFileName = Path.Combine(projectFolderName, newTransformationMatrixFileName);

                    try
                    {
                        File.Copy(transformationMatrixTemplateFileName, newTransformationMatrixFileName, true);
                        filesTransfered.Add(newTransformationMatrixFileName);
                    }
                    catch (Exception ex)
                    {
                        copyErrors.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ScanDataTranformationMatrixCopyFailed", transformationMatrixTemplateFileName, newTransformationMatrixFileName, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)));
                    }
                }
            }

            //Only return error message with copy errors and not the missing files
            if (copyErrors.Length > 0)
            {
                errorMessage = ConfigBase.Translation.StringFormat("ScanImport04.FileTransferIncomplete", copyErrors.ToString());
            }
            _clog.AppendLine("Finished copy.\r\nErrors: {0}\r\nMissed Files: {1}", 
                copyErrors.Length > 0 ? copyErrors.ToString() : "None",
                missedFiles.Length > 0 ? missedFiles.ToString() : "None");
            // The log is saved into the destination folder instead of the E4D project folder.
            _clog.Save(Path.Combine(projectFolderName, "import.log"));

            return true;
        }

        /// <summary>
        /// The key is the WorkDefinition only, so the practice passed with the first lookup decides
        /// the cached entry for the rest of this instance's life.
        /// </summary>
        private Dictionary<WorkDefinition, CustomWorkDefinition> cwdCache = new Dictionary<WorkDefinition, CustomWorkDefinition>();

        /// <summary>
        /// For each ToothInfo follows the chain reconstruction mapping, RecoType, WorkType,
        /// material, WorkDefinition; any missing link skips that tooth with a message. Returns
        /// false if anything was skipped or a fallback material was used, with all messages in
        /// errorMessage.
        /// </summary>
        private bool ProceedRestorationOrderTeeth(Treatment thirdPartTreatment, out string errorMessage)
        {
            bool containsMissingStuffOrErrors = false;
            errorMessage = null;

            StringBuilder stringBuilder = new StringBuilder();
            foreach (ToothInfo teethRow in E4DProject.ToothInfos)
            {
                string restorationTypeString = null;

                // A tooth whose reconstruction type has no mapping, or a mapping without RecoType,
                // is skipped.
                RecoTypeMapping recoTypeMapping = this.mappingDB.GetReconstructionTypeMapping(teethRow.ReconstructionType);
                if (recoTypeMapping == null)
                {
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ReconstructionTypeMappingMissing", teethRow.ToothIdLocalized, teethRow.ReconstructionType));
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", teethRow.ToothIdLocalized));
                    containsMissingStuffOrErrors = true;
                    continue;
                }
                restorationTypeString = recoTypeMapping.RecoType;
                if (restorationTypeString == null)
                {
                    containsMissingStuffOrErrors = true;
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ReconstructionTypeMappingMissing", teethRow.ToothIdLocalized, teethRow.ReconstructionType));
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", teethRow.ToothIdLocalized));
                    continue;
                }
                // The mapped type must also exist in the work params database and list at least
                // one material.
                WorkType workType = _daoFactory.WorkTypeDAO.GetItem(restorationTypeString);
                if (workType == null)
                {
                    containsMissingStuffOrErrors = true;
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ReconstructionTypeMissingInProjectFileDB", restorationTypeString));
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", teethRow.ToothIdLocalized));
                    continue;
                }
                if (workType.UsedMaterials == null || !workType.UsedMaterials.Any())
                {
                    containsMissingStuffOrErrors = true;
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.WorkType.EmptyMaterialList", restorationTypeString));
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", teethRow.ToothIdLocalized));
                    continue;
                }


                string materialProposalFromTooth = teethRow.MaterialName;
                string materialToUse = null;
                if (!string.IsNullOrEmpty(materialProposalFromTooth))
                {
                    // A material named on the tooth is translated through the mapping DB; an empty
                    // result falls through to the defaults below.
                    materialToUse = mappingDB.GetMaterialShortNameList(teethRow.MaterialName);
                }


                // Fallback order is the mapping's DefaultMaterial, else the first material of the
                // work type; e.g. unmapped material "X" with no default and UsedMaterials [A, B]
                // gives A and a UseFirstAvail warning. Both fallbacks count as problems.
                if (string.IsNullOrEmpty(materialToUse))
                {
                    if (string.IsNullOrEmpty(recoTypeMapping.DefaultMaterial))
                    {
                        materialToUse = workType.UsedMaterials[0].Material.ShortName;
                        containsMissingStuffOrErrors = true;
                        stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.E4DMaterialNotDefinedOrMapped.UseFirstAvail", teethRow.ReconstructionType, materialProposalFromTooth, materialToUse));
                    }
                    else
                    {
                        materialToUse = recoTypeMapping.DefaultMaterial;
                        stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.E4DMaterialNotDefinedOrMapped.UseDefaultInstead", teethRow.ReconstructionType, materialProposalFromTooth, materialToUse));
                        containsMissingStuffOrErrors = true;
                    }

                }

                // A null definition means the work type has no entry for the chosen material, and
                // the tooth is skipped.
                WorkDefinition workDefinition = workType.GetWorkDefinition(materialToUse);

                if (workDefinition != null)
                {
                    AddToothWork(teethRow.FDIId, recoTypeMapping, workDefinition, thirdPartTreatment);
                }
                else
                {
                    containsMissingStuffOrErrors = true;
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.NoMaterialForReconstructionFound", teethRow.ToothIdLocalized, workType.WorkName, materialToUse));
                    stringBuilder.AppendLine(ConfigBase.Translation.StringFormat("ScanImport04.ToothSkipped", teethRow.ToothIdLocalized));
                }
            }

            errorMessage = stringBuilder.ToString();
            return !containsMissingStuffOrErrors;
        }

        /// <summary>
        /// Adds antagonist tooth works only when jobs lie in exactly one jaw (XOR) and an
        /// antagonist was scanned; e.g. upper true, lower false, scanned gives antagonists, while
        /// jobs in both jaws give none.
        /// </summary>
        private void ProceedAntagonist(Treatment treatment)
        {
            bool antagonistRequired = (E4DProject.AnyJobInUpper ^ E4DProject.AnyJobInLower) && E4DProject.IsAntagonistScanned;
            if (antagonistRequired)
            {
                // The mapping's default reconstruction type is used when present, otherwise
                // ANTAGONIST_WORK_TYPE.
                string antagonistWorkTypeString = mappingDB == null || mappingDB.DefaultReconstruction == null || mappingDB.DefaultReconstruction.RecoType == null
                                                      ? ANTAGONIST_WORK_TYPE
                                                      : mappingDB.DefaultReconstruction.RecoType;
                WorkType antagonistWorkType = _daoFactory.WorkTypeDAO.GetItem(antagonistWorkTypeString);

                if (antagonistWorkType == null)
                {
                    string error = "Provided value {0} for default reconstruction type was not found in the database.";
                    ConfigBase.Translation.TryTranslate("ScanImport04.ReconstructionTypeDefaultValueMissing", ref error);
                    // Failures here show a message box and return without adding antagonists;
                    // neither warnings nor importStatus are affected.
                    SolverenMessageBox.Show(string.Format(error, antagonistWorkTypeString));
                    return;
                }
                // Material follows the same condition as the work type: ANTAGONIST_MATERIAL when
                // the default reconstruction or its RecoType is missing, otherwise its Material.
                string defaultMaterial = mappingDB == null || mappingDB.DefaultReconstruction == null || mappingDB.DefaultReconstruction.RecoType == null ? ANTAGONIST_MATERIAL : mappingDB.DefaultReconstruction.Material;
                WorkDefinition workDefinition = antagonistWorkType.GetWorkDefinition(defaultMaterial);

                if (workDefinition == null)
                {
                    string error = "Could not create Antagonist from work type {0} and material {1}.";
                    ConfigBase.Translation.TryTranslate("ScanImport04.AntagonistDataInvalid", ref error);
                    SolverenMessageBox.Show(string.Format(error, antagonistWorkTypeString, defaultMaterial));
                    return;
                }

                // Tooth ids are copied into a separate list first, so adding antagonists to
                // ToothList does not alter the sequence being looped over.
                List<string> presentTeeth = new List<string>(treatment.ToothList.Select(tw => tw.ToothId));
                foreach (string presentTooth in presentTeeth)
                {
                    String antagonistToothId = ToothNumberingUtil.GetAntagonistToothNumber(presentTooth);
                    // The antagonist id is parsed with int.Parse, so a non-numeric id throws
                    // FormatException; no mapping and no practice are passed, so only
                    // work-definition defaults apply.
                    ToothWork newAntaPonist = CreateToothWorkFromWorkDefinition(null, workDefinition, int.Parse(antagonistToothId), null);
                    treatment.ToothList.Add(newAntaPonist);

                }
            }
        }

        /// <summary>
        /// Builds the tooth work with the practice's custom values and mapping overrides, then
        /// hands it to treatment.ReplaceToothWork.
        /// </summary>
        private void AddToothWork(int toothIdFDI, RecoTypeMapping rtm, WorkDefinition wd, Treatment treatment)
        {

            ToothWork toothWork = CreateToothWorkFromWorkDefinition(rtm, wd, toothIdFDI, treatment.Practice);

            // The preop parameter is set only when a preop scan exists and a key is configured; a
            // tooth work without that textual parameter is left unchanged.
            if (E4DProject.IsPreopScanPresent && !string.IsNullOrEmpty(Config.ApplicationSettings.PreopParamKey))
            {
                TextualToothWorkParameter params4Work1 = toothWork.GetTextualParameter(Config.ApplicationSettings.PreopParamKey);
                if (params4Work1 != null)
                {
                    params4Work1.ValueString = Config.ApplicationSettings.PreopPresentKey;
                }
            }

            treatment.ReplaceToothWork(toothWork);
        }

        /// <summary>
        /// Builds a ToothWork from a work definition; rtm and practice may be null, disabling
        /// mapping overrides and custom values. ToothId is the decimal FDI number, e.g. 36 gives
        /// "36".
        /// </summary>
        private ToothWork CreateToothWorkFromWorkDefinition(RecoTypeMapping rtm, WorkDefinition wd, int toothIdFDI, Practice practice)
        {
            var pToothWork = new ToothWork();

            pToothWork.WorkTypeString = wd.WorkType.ShortName;

            pToothWork.MaterialString = wd.Material.ShortName;

            pToothWork.ToothId = "" + toothIdFDI;

            CustomWorkDefinition cwd = null;
            // Custom work definitions are looked up once per WorkDefinition and then taken from
            // cwdCache.
            if (practice != null)
            {
                if (!cwdCache.ContainsKey(wd))
                {
                    cwdCache[wd] = SylaNex.DataAccess.DAOFactory.CustomWorkDefinitionDAO.GetCustomWorkDefinition(wd.WorkType.ShortName, wd.Material.ShortName, practice);
                }
                cwd = cwdCache[wd];
            }
            // A custom value replaces the default only when inside [MinValue, MaxValue] inclusive;
            // e.g. range 0.5–2.0, default 1.0: custom 3 keeps 1.0, custom 1.5 gives 1.5.
            foreach (NumericWorkTypeParameter paramz in wd.GetNumericParams(false))
            {
                NumericToothWorkParameter params4Work = new NumericToothWorkParameter();
                params4Work.ParameterString = paramz.ShortName;
                double? valz = paramz.Value;

                if (cwd != null)
                {
                    NumericToothWorkParameter customParam = CustomWorkDefinition.FindNumericParameter(paramz.ShortName, cwd.ParamList);
                    if (customParam != null && customParam.Value != null)
                    {
                        double customParamValue = (double)customParam.Value;
                        if (paramz.MinValue <= customParamValue && customParamValue <= paramz.MaxValue)
                        {
                            valz = customParamValue;
                        }
                    }
                }
                params4Work.Value = valz;


                pToothWork.AddItem(params4Work);
            }
            // Numeric enum defaults come from paramz.Value?.Value (null without a value), and
            // custom values replace them without a range check.
            foreach (NumericEnumWorkTypeParameter paramz in wd.GetNumericEnumParams(false))
            {
                NumericToothWorkParameter params4Work = new NumericToothWorkParameter();
                params4Work.ParameterString = paramz.ShortName;
                double? valz = paramz.Value?.Value;

                if (cwd != null)
                {
                    NumericToothWorkParameter customParam = CustomWorkDefinition.FindNumericParameter(paramz.ShortName, cwd.ParamList);
                    if (customParam != null && customParam.Value != null)
                    {
                        valz = (double)customParam.Value;
                    }
                }
                params4Work.Value = valz;


                pToothWork.AddItem(params4Work);
            }
            foreach (TextualWorkTypeParameter paramz in wd.GetTextualParams(false))
            {
                ParamTextValue textParamVal = paramz.Value;

                // A mapping override applies only when its value matches the ShortName of one of
                // the parameter's allowed values; otherwise the default stays.
                if (rtm != null && rtm.IsParam2Overwrite(paramz.ShortName))
                {
                    IList<ParamTextValue> availTextVals = paramz.ParameterList;
                    ParamTextValue maybeOverriden = availTextVals.FirstOrDefault(pv => pv.ShortName == rtm.Param2OverwriteValue(paramz.ShortName));
                    if (maybeOverriden != null)
                    {
                        textParamVal = maybeOverriden;
                    }
                }

                // The controller is hosted in a hidden, zero-size, off-screen window that is shown
                // and closed, so WPF loads it before CurrentValue and DependentParameterValues are
                // read below; creating a Window needs an STA thread.
                TextParamController wrapper = new TextParamController(_daoFactory, paramz, wd, textParamVal);
                Window hiddenWindow = new Window();
                hiddenWindow.Content = wrapper;
                hiddenWindow.Visibility = Visibility.Hidden;
                hiddenWindow.ShowInTaskbar = false;
                hiddenWindow.ShowActivated = false;
                hiddenWindow.WindowStyle = WindowStyle.None;
                hiddenWindow.Width = 0;
                hiddenWindow.Height = 0;
                hiddenWindow.Top = -10000;
                hiddenWindow.Show();
                hiddenWindow.Close();

                TextualToothWorkParameter params4Work = null;
                TextualToothWorkParameter paramItem = new TextualToothWorkParameter();
                paramItem.TextParameter = paramz.Parameter;
                paramItem.Value = wrapper.CurrentValue;
                paramItem.DependentParameterList = new List<TextualDependentToothWorkParameter>();

                params4Work = paramItem;
                foreach (KeyValuePair<string, string> kvp in wrapper.DependentParameterValues)
                {
                    string dependentParamName = kvp.Key;
                    string dependentParamValue = kvp.Value;

                    // Dependent values from the mapping are taken as given, without the
                    // allowed-value check used for the parent parameter.
                    if (rtm != null && rtm.IsParam2Overwrite(dependentParamName))
                    {
                        dependentParamValue = rtm.Param2OverwriteValue(dependentParamName);
                    }

                    // Each dependent entry points back to its parent parameter through
                    // ParentParameter.
                    var itemDep = new TextualDependentToothWorkParameter
                    {
                        ParentParameter = params4Work,
                        DependentParameterString = dependentParamName,
                        DependentParamValueString = dependentParamValue
                    };
                    params4Work.AddDependentParameter(itemDep);
                }


                pToothWork.AddItem(params4Work);
            }

            // Every material parameter is added with its DefaultValue to the tooth work's
            // MaterialParameterList.
            foreach (MaterialParameter param in wd.Material.MaterialParameters)
            {
                IList<ValuedAbstractMaterialParameter> materialParams = pToothWork.MaterialParameterList;
                ValuedTextualMaterialParameter matParam = new ValuedTextualMaterialParameter();
                matParam.Parameter = param;
                matParam.Value = param.DefaultValue;
                materialParams.Add(matParam);
            }

            return pToothWork;
        }

        /// <summary>
        /// Sets the antagonist type treatment parameter from application settings, adding it when
        /// absent and otherwise overwriting the existing value; thirdPartProject is not read.
        /// </summary>
        private void ProceedTreatmentParameters(Treatment t, E4DProject thirdPartProject)
        {
            string antagonistVal = Config.ApplicationSettings.ScanImport04AntagonistType;
            ValuedTextualTreatmentParameter antagonistParam = new ValuedTextualTreatmentParameter { ParameterString = Config.ApplicationSettings.AntagonistTypeString, ValueString = antagonistVal };
            if (!t.ContainsTreatmentParam(antagonistParam.ShortName))
            {
                t.TreatmentParameterList.Add(antagonistParam);
            }
            else
            {
                ValuedTextualTreatmentParameter param = t.TreatmentParameterList.First(b => b.ShortName.Equals(antagonistParam.ShortName));
                if (param != null)
                {
                    param.ValueString = antagonistVal;
                }
            }
        }


        /// <summary>
        /// Builds Notes: an optional warning block, then a materials section and a shades section,
        /// each only when some tooth contributed to it. A shade is recorded only for teeth that
        /// also have a material name.
        /// </summary>
        private void CreateNotes(Treatment t, E4DProject threeMProject, string additionalNotes)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (!String.IsNullOrEmpty(additionalNotes))
            {
                stringBuilder.AppendLine(ConfigBase.Translation["ScanImport04.Warning"]);
                stringBuilder.AppendLine(additionalNotes);
                stringBuilder.AppendLine();
                stringBuilder.AppendLine();
            }
            StringBuilder stringBuilderColors = new StringBuilder();
            stringBuilderColors.AppendLine(ConfigBase.Translation["ScanImport04.Notes.ColorSchema"] + ":");

            StringBuilder stringBuilderMaterial = new StringBuilder();

            stringBuilderMaterial.AppendLine(ConfigBase.Translation["ScanImport04.Notes.UsedMaterials"] + ":");

            // Each cache groups localized tooth ids by value, one group per distinct material or
            // shade.
            ToothInfo2ToTeethCache materialsToTeeth = new ToothInfo2ToTeethCache();
            ToothInfo2ToTeethCache toothShadesToTeeth = new ToothInfo2ToTeethCache();
            foreach (ToothInfo tooth in E4DProject.ToothInfos)
            {
                string materialInfo = tooth.MaterialName;
                if (materialInfo != null)
                {
                    materialsToTeeth.AddToothInfoToothPair(materialInfo, tooth.ToothIdLocalized);
                    string toothShade = tooth.ThoothShade;
                    if (toothShade != null)
                    {
                        toothShadesToTeeth.AddToothInfoToothPair(toothShade, tooth.ToothIdLocalized);
                    }


                }
            }






            FillStringBuilderWithToothInfos(materialsToTeeth, stringBuilderMaterial);
            FillStringBuilderWithToothInfos(toothShadesToTeeth, stringBuilderColors);


            if (!materialsToTeeth.IsEmpty)
            {
                stringBuilder.AppendLine(stringBuilderMaterial.ToString());
            }

            if (!toothShadesToTeeth.IsEmpty)
            {
                stringBuilder.AppendLine(stringBuilderColors.ToString());
            }


            t.Notes = stringBuilder.ToString();
        }

        /// <summary>
        /// Writes one line per group, e.g. teeth "11" and "12" with material "M" give
        /// "&lt;Tooth&gt; 11|12: M"; a single tooth gets no separator, and the trailing '|' is
        /// trimmed by Substring.
        /// </summary>
        private void FillStringBuilderWithToothInfos(ToothInfo2ToTeethCache toothInfos, StringBuilder stringBuilder)
        {
            foreach (string toothInfo in toothInfos.GetToothInfos())
            {
                IList<string> toothIdStrings = toothInfos.GetTeethForToothInfo(toothInfo);
                string quadrandTeeth = "";
                if (toothIdStrings.Count == 1)
                {
                    quadrandTeeth = toothIdStrings[0];
                }
                else
                {
                    foreach (string toothId in toothIdStrings)
                    {
                        quadrandTeeth += toothId + "|";
                    }
                    quadrandTeeth = quadrandTeeth.Substring(0, quadrandTeeth.Length - 1);
                }
                stringBuilder.AppendLine(string.Format("{0} {1}: {2}", ConfigBase.Translation["ScanImport04.Notes.Tooth"], quadrandTeeth, toothInfo));
            }
        }


        public void CleanUp()
        {

        }

        /// <summary>
        /// Returns null without a practice or name. Splits at the first underscore: "Smith_John_Jr"
        /// gives last "Smith", first "John_Jr"; "Smith" or "Smith_" give first "". Exactly one
        /// case-insensitive match returns that patient; none or several return a new Patient linked
        /// to the practice.
        /// </summary>
        private static Patient GetPatient(Practice practice, string fullName)
        {
            if (practice != null && !String.IsNullOrEmpty(fullName))
            {
                string lastName =  "";
                string firstName = "";
                int indexOfUnderscore = fullName.IndexOf("_");
                if (indexOfUnderscore > -1)
                {
                    lastName = fullName.Substring(0, indexOfUnderscore);
                    var strLen = fullName.Length;
                    if (indexOfUnderscore + 1 < strLen)
                    {
                        firstName = fullName.Substring(indexOfUnderscore + 1, strLen - (indexOfUnderscore + 1));
                    }
                }
                else
                {
                    lastName = fullName;
                }
                // Last names are compared directly, first names through StringEqualsIgnoreCase so
                // that null and empty match.
                var matchingPats = practice.PatientList.Where(p => lastName.Equals(p.LastName, StringComparison.InvariantCultureIgnoreCase) && StringEqualsIgnoreCase(firstName, p.FirstName)).ToList();
                if (matchingPats.Count == 1)
                {
                    return matchingPats[0];
                }
                var patient = new Patient { LastName = lastName, FirstName = firstName, Practice = practice };
                return patient;
            }
            return null;

        }

        /// <summary>
        /// True for equal references or any mix of null and empty; false when only one side is
        /// null; otherwise an invariant, case-insensitive comparison.
        /// </summary>
        private static bool StringEqualsIgnoreCase(string s1, string s2)
        {
            if (s1 == s2)
            {
                return true;
            }
            else if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            {
                return true;
            }
            else if ((s1 != null && s2 == null) || (s1 == null && s2 != null))
            {
                return false;
            }
            else
            {
                return s1.Equals(s2, StringComparison.InvariantCultureIgnoreCase);
            }
        }

    }
}
