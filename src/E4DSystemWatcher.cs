/*
 * Watches a base directory and turns file-system activity into project-arrived notifications. Each
 * path event, and each top-level folder in a manual scan, is reduced to its top-level case folder.
 * Every *summary*.xml file in that folder is then queued on the WPF dispatcher. There it is parsed
 * with the shared mapping configuration and, once its scan data is present, reported a single time
 * per watcher through a delayed OnE4DProjectArrived call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DentalConfig.Configuration;
using DentalConfig.Utils;
using log4net;
using SylaNex.E4D.Model;
using DentalConfig;
using System.Windows.Threading;
using System.Windows;
using System.Threading.Tasks;


namespace SylaNex.E4D
{
    /// <summary>
    /// A watcher on a file system
    /// </summary>
    public class E4DSystemWatcher : AE4DSystemWatcher
    {
        private static readonly ILog _log = LogManager.GetLogger("ScanImport04");
        /// <summary>
        /// Lowercased paths of prescription files already reported; nothing in this class removes
        /// entries, so a file that shows up again is not reported a second time.
        /// </summary>
        private HashSet<string> _projectsImported = new HashSet<string>();


        /// <summary>
        /// A construcor that create a watcher on a given directory
        /// </summary>
        public E4DSystemWatcher(string baseWatchDir)
            : base(baseWatchDir, "*.*", true)
        {   
            _log.Debug("Initializing ScanImport04 file system watcher");
        }  

        /// <summary>
        /// Force e4d import project files
        /// </summary>
        public override void ImportE4DProjects()
        {
            if (!Directory.Exists(_baseWatchDir))
            {
                _log.DebugFormat("Base watch directory '{0}' does not exists. Stopping project import", _baseWatchDir);
                return;
            }
            Watch();
            
            _log.Info("Manually importing e4d projects");
            try
            {
                // Only top-level folders are treated as cases. Any exception during enumeration
                // ends the manual import and is logged.
                foreach (string projectDir in Directory.GetDirectories(_baseWatchDir, "*", SearchOption.TopDirectoryOnly))
                {
                    EnqueueProject(projectDir);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Manual import of '{0}' failed. Error:\r\n{1}", _baseWatchDir, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
            }
        }
       
        /// <summary>
        /// Enqueue a project for import
        /// Only enqueues when xml is present so e4DS projects that have endet will be imported imediatly.
        /// </summary>
        /// <param name="fileNameOrDirectory">A file or directory inside the watched directory</param>
        protected override void EnqueueProject(string fileNameOrDirectory)
        {
            try
            {
                _log.InfoFormat("Processing file/directory '{0}'.", fileNameOrDirectory);
                string path = fileNameOrDirectory;
                string projectDir = null;

                if (Directory.Exists(fileNameOrDirectory))
                {
                    projectDir = fileNameOrDirectory;
                }
                else
                {
                    // Makes the path relative to the base. With base C:\scans and file
                    // C:\scans\case1\sub\a.stl, the text left is \case1\sub\a.stl, which splits
                    // into case1, sub and a.stl, so items[0] names the top-level case folder.
                    path = path.Replace(_baseWatchDir, "");
                    string[] items = path.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);

                    // No segments remain when the event is for the base directory itself.
                    if (items.Length < 1)
                    {
                        _log.DebugFormat("Skipping '{0}' as we are in observable directory", fileNameOrDirectory);
                        return;
                    }

                    projectDir = Path.Combine(_baseWatchDir, items[0]);
                }

                if (string.IsNullOrEmpty(projectDir))
                {
                    _log.Debug("projectDir is empty");
                    return;
                }
                
                // lets find prescription file only top directory.
                string[] prescriptionFiles = Directory.GetFiles(projectDir, "*summary*.xml", SearchOption.TopDirectoryOnly);

                if (prescriptionFiles == null || !prescriptionFiles.Any())
                    return;
                
                foreach (var projectFile in prescriptionFiles)
                {
                    // BeginInvoke queues the work on the UI thread and returns at once, so parse
                    // errors are handled in NotifyProjectArrivedIfCompleted, not by the catch
                    // below. Each loop iteration captures its own projectFile.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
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



        private void NotifyProjectArrivedIfCompleted(string projectFile)
        {
            _log.InfoFormat("Proceeding Prescription file {0}.",projectFile);
            E4DProject prescription = null;
            try
            {
                // Reading MappingDB.Default here may trigger the first configuration load, and a
                // failure there is logged as a parse failure of this file.
                prescription = E4DProject.Load(projectFile, SylaNex.E4D.Configuration.MappingDB.Default);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Project file {0} could not be parsed. Error:\r\n{1}", projectFile, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
                return;
            }

            // Scan data is looked up in the prescription file's own folder. An incomplete project
            // is not recorded, so a later event for the same folder checks it again.
            if (prescription.IsScanDataPresent(Path.GetDirectoryName(projectFile)))
            {
                lock (_projectsImported)
                {
                    // Lowercasing makes paths that differ only in letter case count as one
                    // project.
                    var file = projectFile.ToLowerInvariant();

                    if (!_projectsImported.Contains(file))
                    {
                        _projectsImported.Add(file);

                        _log.InfoFormat("E4D project {0} is complete.", projectFile);

                        FireOnE4DProjectArrived(projectFile);
                    }
                }
            }
            else
            {
                _log.InfoFormat("Prescription {0} is incomplete. Skipping prescription.", projectFile);
            }
        }

        private async void FireOnE4DProjectArrived(string projectFile)
        {
            // The one-second wait does not block. Because the method starts on the dispatcher
            // thread, OnE4DProjectArrived runs there again after the delay.
            await Task.Delay(1000);
            OnE4DProjectArrived(projectFile);
        }
    }
}
