/*
 * Watches a base directory for E4D case folders and raises a project-arrived event for each
 * complete summary XML found there. Paths reported by the base watcher, or listed during a manual
 * import, are reduced to their top-level case folder, and every *summary*.xml directly in that
 * folder is handed to the WPF dispatcher. There each file is parsed with the default mapping
 * configuration and checked for scan data. A lower-cased path set ensures a given summary file
 * raises the arrival event at most once per watcher instance.
 */
using SylaNex.E4D.Configuration;
using SylaNex.E4D.Model;
using System.IO;
namespace SylaNex.E4D
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using DentalConfig.Utils;
    using log4net;
    using DentalConfig;

    public class E4DSystemWatcher : AE4DSystemWatcher
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="E4DSystemWatcher"/> class.
        /// </summary>
        public E4DSystemWatcher(string baseWatchDir)
            : base(baseWatchDir, "*.*", true)
        {
            _log.Debug("Initializing ScanImport04 file system watcher");
        }

        /// <summary>
        /// Imports the existing e4d projects.
        /// </summary>
        public override void ImportE4DProjects()
        {
            // Without the base directory, watching is not started either.
            if (!Directory.Exists(_baseWatchDir))
            {
                _log.DebugFormat("Base watch directory '{0}' does not exists. Stopping project import", _baseWatchDir);
                return;
            }

            // Watching begins before existing folders are enqueued; a summary file reported both
            // ways is filtered by the imported set.
            Watch();

            _log.Info("Manually importing e4d projects");
            try
            {
                // Only top-level folders count as cases; any error while listing ends the manual
                // import and is logged.
                string[] msgDirTable = Directory.GetDirectories(_baseWatchDir, "*", SearchOption.TopDirectoryOnly);

                foreach (string projectDirectory in msgDirTable)
                {
                    EnqueueProject(projectDirectory);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Manual import of '{0}' failed. Error:\r\n{1}", _baseWatchDir, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
            }
        }

        /// <summary>
        /// Maps a reported path to its case folder and schedules a completeness check for each
        /// summary file; all errors are logged, not thrown.
        /// </summary>
        protected override void EnqueueProject(string fileNameOrDirectory)
        {
            try {
            _log.InfoFormat("Processing file/directory '{0}'.", fileNameOrDirectory);

            // remove base dir to be sure
            string path = fileNameOrDirectory;
            string projectDir = null;

                // An existing directory is taken as the case folder itself, even when nested below
                // the top level.
                if (Directory.Exists(fileNameOrDirectory))
                {
                    projectDir = fileNameOrDirectory;
                }
                else 
                {
                    // For a file, the base path is removed and the first backslash-separated
                    // segment names the case folder, e.g. base C:\Watch and file
                    // C:\Watch\Case1\scan\a.stl give segments Case1, scan, a.stl and thus
                    // C:\Watch\Case1.
                    path = path.Replace(_baseWatchDir, "");

                    string[] pathSections = path.Split(new[] {"\\"}, StringSplitOptions.RemoveEmptyEntries);

                    // No segment left means the path was the base directory itself.
                    if (pathSections.Length < 1)
                    {
                        _log.DebugFormat(@"Skipping '{0}' as we are in observable directory", fileNameOrDirectory);
                        return;
                    }

                        //get project dir
                        projectDir = Path.Combine(_baseWatchDir, pathSections[0]);
                }

                if (string.IsNullOrEmpty(projectDir))
                {
                    _log.Debug("projectDir is empty");
                    return;
                }

                // do not process incomplete projects

                string[] projectFiles = Directory.GetFiles(projectDir, @"*summary*.xml", SearchOption.TopDirectoryOnly);
                // A folder with no summary file directly inside it is skipped without logging.
                if (projectFiles == null || !projectFiles.Any())
                {
                    return;
                }

                foreach (string projectFile in projectFiles)
                {
                    // BeginInvoke queues the check and returns at once, so the check runs on the
                    // UI thread, whose synchronization context the delayed arrival event then
                    // reuses.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        NotifyProjectArrivedIfCompleted(projectFile);
                    }));
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Could not enqueue '{0}'. Error:\r\n{1}", fileNameOrDirectory, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
            }
        }

        /// <summary>
        /// Parse failures are logged and end the check without recording the file, so the same
        /// summary is tried again when it is next enqueued.
        /// </summary>
        private void NotifyProjectArrivedIfCompleted(string projectFile)
        {
            _log.InfoFormat("Proceeding Prescription file {0}.", projectFile);
            E4DProject project = null;
            try
            {
                // The first use of the default mapping reads ScanImport04.config; a failure there
                // is caught here as well.
                project = E4DProject.Load(projectFile, MappingDB.Default);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Project file {0} could not be parsed. Error:\r\n{1}", projectFile, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
                return;
            }

            // Scan data is looked up in the folder holding the summary file; an incomplete project
            // is not recorded, so it is checked again on a later event.
            if (project.IsScanDataPresent(Path.GetDirectoryName(projectFile)))
            {

                string projectFileID;
                lock (_projectsImported)
                {
                    projectFileID = projectFile.ToLowerInvariant();
                    if (!_projectsImported.Contains(projectFileID))
                    {
                        // The path is recorded before the event is scheduled, so a repeat report
                        // during the one-second delay schedules no second event.
                        _projectsImported.Add(projectFileID);

                        _log.InfoFormat("E4D project {0} is complete.", projectFile);
                        // The arrival event follows one second later on the UI thread, without
                        // blocking the dispatcher meanwhile.
                        Task.Delay(1000).ContinueWith(t => OnE4DProjectArrived(projectFile), TaskScheduler.FromCurrentSynchronizationContext());
                    }
                }
            }
            else
            {
                _log.InfoFormat("Prescription {0} is incomplete. Skipping prescription.", projectFile);
            }
        }

        /// <summary>
        /// Entries are never removed, so the set grows for the lifetime of the watcher.
        /// </summary>
        private HashSet<string> _projectsImported = new HashSet<string>();

        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("ScanImport04");
    }
}
