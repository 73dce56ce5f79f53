/*
 * Connects the importer's routed commands to the project list kept by the
 * AImportNotificationController base class. The constructor registers class-level bindings on
 * Control for each command, and the indexer lets the base class look up the command for a
 * CommandAction. Remove, Keep and Override act directly on the active project in Projects. Load,
 * ResolveConflict, the two explorer commands and ShowChanges delegate to base-class methods. Every
 * CanExecute handler reports true.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using System.Windows.Input;
using DentalConfig;
using DentalConfig.Configuration;
using DentalConfig.Utils;
using SylaNex.Import.Common;
using log4net;
using System.Windows.Controls;

namespace SylaNex.E4D
{
    /// <summary>
    /// Handle project and tooth commands.
    /// </summary>
    public class ScanImport04NotificationController : AImportNotificationController
    {
        public override string ScanImportName
        {
            get{ return "PlanScan/Emerald"; }
        }
        
        /// <summary>
        /// This identifier matches the ScanImport04 logger name and the ScanImport04.config file
        /// name used by the watcher and MappingDB.
        /// </summary>
        protected override string GetImporterId()
        {
            return "ScanImport04";
        }

        #region Static Event Handler

        /// <summary>
        /// Class bindings on Control mean these handlers run when one of the commands is raised
        /// from any Control in the application, with no per-element bindings. Because they are
        /// static registrations pointing at instance methods, they keep this controller reachable.
        /// </summary>
        public ScanImport04NotificationController()
        {
            // Register commands.
            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.OpenDentalProject, ExecuteLoadTreatment, CanExecuteLoadTreatment));
            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.RemoveProject, ExecuteRemoveTreatment, CanExecuteRemoveTreatment));
            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.OverrideProject, ExecuteOverrideTreatment, CanExecuteOverrideTreatment));
            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.KeepProject, ExecuteKeepTreatment, CanExecuteKeepTreatment));
            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.ResolveConflict, ExecuteResolveConflict, CanExecuteResolveConflict));

            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.OpenDentalProjectInExplorer, ExecuteOpenInExplorer, CanExecuteOpenInExplorer));
            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.OpenOriginProjectInExplorer, ExecuteOpenInExplorerSourceDir, CanExecuteOpenInExplorerSourceDir));

            CommandManager.RegisterClassCommandBinding(typeof(Control), new CommandBinding(ScanImport04Commands.ShowChanges, ExecuteShowChanges, CanExecuteShowChanges));
        }
        
        /// <summary>
        /// Returns null for any CommandAction without a case here, so the base class gets no
        /// command for that action.
        /// </summary>
        protected override ICommand this[CommandAction action]
        {
            get
            {
                switch (action)
                {
                    case (CommandAction.Load):
                        return ScanImport04Commands.OpenDentalProject;

                    case (CommandAction.OpenInExplorer):
                        return ScanImport04Commands.OpenDentalProjectInExplorer;

                    case (CommandAction.OpenInExplorerSourceDir):
                        return ScanImport04Commands.OpenOriginProjectInExplorer;

                    case (CommandAction.Override):
                        return ScanImport04Commands.OverrideProject;

                    case (CommandAction.Remove):
                        return ScanImport04Commands.RemoveProject;

                    case (CommandAction.Keep):
                        return ScanImport04Commands.KeepProject;

                    case (CommandAction.ResolveConflict):
                        return ScanImport04Commands.ResolveConflict;

                    case (CommandAction.ShowChanges):
                        return ScanImport04Commands.ShowChanges;
                }
                
                return null;
            }
        }

        /// <summary>
        /// Load a treatment.
        /// </summary>
        private void ExecuteLoadTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            LoadActiveProject();
        }
        private void CanExecuteLoadTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            // Always enabled. The Remove, Override and Keep handlers instead return early when
            // ActiveProject is null.
            e.CanExecute = true;
        }

        private void ExecuteRemoveTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            // ActiveProject is read once into a local, so the null check and the removal act on
            // the same project.
            var activeProject = ActiveProject;

            if (activeProject == null)
                return;

            // Removing the entry from Projects is the whole action here, the same as in
            // ExecuteKeepTreatment.
            Projects.Remove(activeProject);
        }
        private void CanExecuteRemoveTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteOverrideTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            ImportInfo activeProject = ActiveProject;
            
            if (activeProject == null)
                return;

            // The conflict action is optional. It runs before the removal, so it still sees the
            // project listed, and if it throws the project stays in Projects.
            if (activeProject.ConflictResolveAction != null)
                activeProject.ConflictResolveAction();

            Projects.Remove(activeProject);
        }
        private void CanExecuteOverrideTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteKeepTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            var activeProject = ActiveProject;

            if (activeProject == null)
                return;

            // Identical in effect to ExecuteRemoveTreatment: only the active entry is dropped from
            // Projects.
            Projects.Remove(activeProject);
        }

        private void CanExecuteKeepTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteResolveConflict(object sender, ExecutedRoutedEventArgs e)
        {
            // Only forwards to the base class, unlike ExecuteOverrideTreatment, which runs the
            // project's own ConflictResolveAction.
            ResolveConflictActiveProject();
        }

        private void CanExecuteResolveConflict(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteOpenInExplorer(object sender, ExecutedRoutedEventArgs e)
        {
            // Delegates to the base class; the next handler opens the source directory instead.
            OpenDentalProjectInExporer();
        }

        private void CanExecuteOpenInExplorer(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteOpenInExplorerSourceDir(object sender, ExecutedRoutedEventArgs e)
        {
            OpenSourceProjectInExporer();
        }

        private void CanExecuteOpenInExplorerSourceDir(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteShowChanges(object sender, ExecutedRoutedEventArgs e)
        {
            // ShowChanges is served by the base-class method that opens a folder and selects items
            // in it.
            OpenFolderInExplorerAndSelectItems();
        }
        private void CanExecuteShowChanges(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion
    }
}
