/*
 * Declares shared routed UI commands that WPF command bindings and controls refer to for project
 * actions: open, remove, override, keep, resolve conflict, open in Explorer, and show changes.
 * Each command uses one string for both its text and its name, and ScanImport04Commands is the
 * owner type. A binding matches the command instance, not its string, so the name of a field and
 * the string it holds can differ.
 */
using System.Windows.Input;

namespace SylaNex.E4D
{
	public class ScanImport04Commands
	{
		/// <summary>
		/// The interpolated strings have no placeholders, so each one is a plain constant.
		/// </summary>
		public static RoutedUICommand OpenDentalProject = new RoutedUICommand($@"OpenProjectTrios",
																																							 $@"OpenProjectTrios",
																																							 typeof(ScanImport04Commands));
		public static RoutedUICommand RemoveProject = new RoutedUICommand($@"RemoveProjectTrios",
																																			$@"RemoveProjectTrios",
																																			typeof(ScanImport04Commands));
		public static RoutedUICommand OverrideProject = new RoutedUICommand($@"OverrideProjectTrios",
																																				$@"OverrideProjectTrios",
																																				typeof(ScanImport04Commands));
		public static RoutedUICommand KeepProject = new RoutedUICommand($@"KeepProjectTrios",
																																		$@"KeepProjectTrios",
																																		typeof(ScanImport04Commands));
		/// <summary>
		/// The field is named ResolveConflict, but its text and name are EnrichPracticeDataTrios.
		/// </summary>
		public static RoutedUICommand ResolveConflict = new RoutedUICommand($@"EnrichPracticeDataTrios",
																																				$@"EnrichPracticeDataTrios",
																																				typeof(ScanImport04Commands));
		public static RoutedUICommand OpenDentalProjectInExplorer = new RoutedUICommand($@"OpenInExplorerTrios",
																																												$@"OpenInExplorerTrios",
																																												typeof(ScanImport04Commands));
		/// <summary>
		/// This is the only command here whose string does not end in Trios.
		/// </summary>
		public static RoutedUICommand OpenOriginProjectInExplorer = new RoutedUICommand($@"OpenInExplorerSourceDir",
																																												$@"OpenInExplorerSourceDir",
																																												typeof(ScanImport04Commands));
		public static RoutedUICommand ShowChanges = new RoutedUICommand($@"ShowChangesTrios",
																																		$@"ShowChangesTrios",
																																		typeof(ScanImport04Commands));
	}
}
