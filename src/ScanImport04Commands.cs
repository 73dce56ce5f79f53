/*
 * Declares the routed commands the importer's UI can raise, each with identical text and name
 * strings and with this class as owner. They carry no behaviour of their own: the notification
 * controller binds handlers to them and maps its CommandAction values onto them.
 */
using System.Windows;
using System.Windows.Input;
using SylaNex.Import.Common;
using DentalConfig.Utils;
using log4net;
using DentalConfig.Configuration;
using DentalConfig;

namespace SylaNex.E4D
{
    /// <summary>
    /// Commands to controll the importer
    /// </summary>
    public class ScanImport04Commands
    {
        #region Commands

        /// <summary>
        /// The fields are static and writable, and ScanImport04NotificationController registers its
        /// class bindings against these instances when it is constructed.
        /// </summary>
        public static RoutedUICommand OpenDentalProject =
            new RoutedUICommand("OpenProjectTrios",
                                "OpenProjectTrios",
                                typeof(ScanImport04Commands));

        public static RoutedUICommand RemoveProject =
            new RoutedUICommand("RemoveProjectTrios",
                                "RemoveProjectTrios",
                                typeof(ScanImport04Commands));

        public static RoutedUICommand OverrideProject =
            new RoutedUICommand("OverrideProjectTrios",
                                "OverrideProjectTrios",
                                typeof(ScanImport04Commands));

        public static RoutedUICommand KeepProject =
            new RoutedUICommand("KeepProjectTrios",
                                "KeepProjectTrios",
                                typeof(ScanImport04Commands));
        /// <summary>
        /// The field name and the command string differ here. Bindings and the controller's indexer
        /// use the field, so the string serves only as the command's name and text.
        /// </summary>
        public static RoutedUICommand ResolveConflict =
            new RoutedUICommand("EnrichPracticeDataTrios",
                                "EnrichPracticeDataTrios",
                                typeof(ScanImport04Commands));

        /// <summary>
        /// The controller binds this command to OpenDentalProjectInExporer and the next one to
        /// OpenSourceProjectInExporer.
        /// </summary>
        public static RoutedUICommand OpenDentalProjectInExplorer =
            new RoutedUICommand("OpenInExplorerTrios",
                                "OpenInExplorerTrios",
                                typeof(ScanImport04Commands));

        public static RoutedUICommand OpenOriginProjectInExplorer =
            new RoutedUICommand("OpenInExplorerSourceDir",
                                "OpenInExplorerSourceDir",
                                typeof(ScanImport04Commands));

        public static RoutedUICommand ShowChanges =
            new RoutedUICommand("ShowChangesTrios",
                                "ShowChangesTrios",
                                typeof(ScanImport04Commands));

        #endregion
    }
}
