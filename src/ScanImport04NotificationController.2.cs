/*
 * Handles notifications for the importer with id ScanImport04 by linking its WPF routed commands
 * to the inherited project list. The constructor registers one class binding per command, each
 * pairing an Execute handler with a CanExecute handler that always allows it. The indexer turns a
 * generic CommandAction into the matching ScanImport04 command, so shared code can raise it
 * without knowing this importer. Execute handlers either call inherited operations or act on
 * ActiveProject and then remove it from Projects.
 */
using System.Windows;
using System.Windows.Input;

using log4net;

using SylaNex.Import.Common;

namespace SylaNex.E4D
{
    /// <summary>
    /// Identifies itself through the display name and importer id overridden below.
    /// </summary>
    public class ScanImport04NotificationController : AImportNotificationController
    {
        public override string ScanImportName
        {
            get { return "PlanScan/Emerald"; }
        }

        protected override string GetImporterId()
        {
            return "ScanImport04";
        }

        /// <summary>
        /// The bindings are registered for the Control class, so each command is handled when it is
        /// raised from any Control, not only from one element; this runs again on every
        /// construction.
        /// </summary>
        public ScanImport04NotificationController()
        {
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.OpenDentalProject, ExecuteLoadTreatment, CanExecuteLoadTreatment));
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.RemoveProject, ExecuteRemoveTreatment, CanExecuteRemoveTreatment));
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.OverrideProject, ExecuteOverrideTreatment, CanExecuteOverrideTreatment));
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.KeepProject, ExecuteKeepTreatment, CanExecuteKeepTreatment));
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.ResolveConflict, ExecuteResolveConflict, CanExecuteResolveConflict));
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.OpenDentalProjectInExplorer, ExecuteOpenInExplorer, CanExecuteOpenInExplorer));
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.OpenOriginProjectInExplorer, ExecuteOpenInExplorerSourceDir, CanExecuteOpenInExplorerSourceDir));
            CommandManager.RegisterClassCommandBinding(typeof (System.Windows.Controls.Control), new CommandBinding(ScanImport04Commands.ShowChanges, ExecuteShowChanges, CanExecuteShowChanges));
        }

        /// <summary>
        /// Actions without a case fall through with command still null, so callers receive null for
        /// any action this importer has no command for.
        /// </summary>
        protected override ICommand this[CommandAction action]
        {
            get
            {
                ICommand command = null;
                switch (action)
                {
                    case CommandAction.OpenImportProject:
                        command = ScanImport04Commands.OpenDentalProject;
                        break;
                    case CommandAction.OpenImportProjectInExplorer:
                        command = ScanImport04Commands.OpenDentalProjectInExplorer;
                        break;
                    case CommandAction.OpenOriginProjectInExplorer:
                        command = ScanImport04Commands.OpenOriginProjectInExplorer;
                        break;
                    case CommandAction.OverrideProject:
                        command = ScanImport04Commands.OverrideProject;
                        break;
                    case CommandAction.RemoveProject:
                        command = ScanImport04Commands.RemoveProject;
                        break;
                    case CommandAction.KeepExisting:
                        command = ScanImport04Commands.KeepProject;
                        break;
                    case CommandAction.ResolveConflict:
                        command = ScanImport04Commands.ResolveConflict;
                        break;
                    case CommandAction.ShowChanges:
                        command = ScanImport04Commands.ShowChanges;
                        break;
                }
                return command;
            }
        }

        /// <summary>
        /// Delegates to the inherited LoadActiveProject and does no null check of its own.
        /// </summary>
        private void ExecuteLoadTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            LoadActiveProject();
        }

        /// <summary>
        /// Every CanExecute handler here sets true, so bound controls stay enabled even with no
        /// active project; the remove, override and keep handlers guard against that themselves.
        /// </summary>
        private void CanExecuteLoadTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteRemoveTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            var treatmentDef = ActiveProject;
            // With no active project there is nothing to remove, so the command silently does
            // nothing.
            if (treatmentDef == null)
            {
                return;
            }
            Projects.Remove(treatmentDef);
        }

        private void CanExecuteRemoveTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ExecuteOverrideTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            var treatmentDef = ActiveProject;
            if (treatmentDef == null)
            {
                return;
            }
            // The attached resolve action, if any, is invoked before the entry is removed; with no
            // action attached, override behaves exactly like remove.
            if (treatmentDef.ConflictResolveAction != null)
            {
                treatmentDef.ConflictResolveAction.Invoke();
            }
            Projects.Remove(treatmentDef);
        }

        private void CanExecuteOverrideTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Keeping the existing project runs no resolve action; it only drops the active entry from
        /// Projects.
        /// </summary>
        private void ExecuteKeepTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            var treatmentDef = ActiveProject;
            if (treatmentDef == null)
            {
                return;
            }
            Projects.Remove(treatmentDef);
        }

        private void CanExecuteKeepTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Delegates to the inherited ResolveConflictActiveProject; unlike override and keep, this
        /// handler does not touch Projects itself.
        /// </summary>
        private void ExecuteResolveConflict(object sender, ExecutedRoutedEventArgs e)
        {
            ResolveConflictActiveProject();
        }

        private void CanExecuteResolveConflict(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Bound to OpenDentalProjectInExplorer and forwards to the inherited
        /// OpenDentalProjectInExporer.
        /// </summary>
        private void ExecuteOpenInExplorer(object sender, ExecutedRoutedEventArgs e)
        {
            OpenDentalProjectInExporer();
        }

        private void CanExecuteOpenInExplorer(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Bound to OpenOriginProjectInExplorer and forwards to the inherited
        /// OpenSourceProjectInExporer.
        /// </summary>
        private void ExecuteOpenInExplorerSourceDir(object sender, ExecutedRoutedEventArgs e)
        {
            OpenSourceProjectInExporer();
        }

        private void CanExecuteOpenInExplorerSourceDir(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// The ShowChanges command is served by OpenFolderInExplorerAndSelectItems, the last of the
        /// eight bindings registered in the constructor.
        /// </summary>
        private void ExecuteShowChanges(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFolderInExplorerAndSelectItems();
        }

        private void CanExecuteShowChanges(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
    }
}
