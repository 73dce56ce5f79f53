// Stands in for the host program: tooth-work selection, import status and the import
// notification controller that the plug-in's commands build on.
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using SylaNex.Base.WorkParameters.Model;
using SylaNex.Base.WorkParameters.Model.Treatment.Parameters;
using SylaNex.DataAccess.Model.Treatment.Parameters;

namespace SylaNex.ToothWorkSelection
{
    public static class Helper
    {
        /// <summary>
        /// A tooth-work parameter holding the value handed in. Each value that this choice sets for a
        /// dependent parameter passes through the callback (parameter, value), which may replace it.
        /// </summary>
        public static TextualToothWorkParameter ConvertTextualWorkTypeParameter(TextualWorkTypeParameter parameter, WorkDefinition definition, TextualParameterValue value, Func<string, string, string> dependentValue, WorkParamsInfo info)
        {
            var result = new TextualToothWorkParameter { ParameterString = parameter.ShortName };
            if (value != null)
            {
                result.ValueString = value.ShortName;
                foreach (var dependent in value.DependentValues)
                {
                    result.DependentValues[dependent.Key] = dependentValue(dependent.Key, dependent.Value);
                }
            }
            return result;
        }
    }
}

namespace SylaNex.DentalObjects
{
    public enum ImportStatus
    {
        Consistent,
        Inconsistent,
        PermanentlyFailed
    }

    public static class ImportHelper
    {
        public const string E4D_ID = "E4D";

        public const string InternalOrderIdSeparator = "#";
    }
}

namespace SylaNex.Import.Common
{
    public enum CommandAction
    {
        Load,
        Remove,
        Override,
        Keep,
        ResolveConflict,
        OpenInExplorer,
        OpenInExplorerSourceDir,
        ShowChanges
    }

    /// <summary>
    /// A pending import.
    /// </summary>
    public class ImportInfo
    {
        public Action ConflictResolveAction { get; set; }
    }

    /// <summary>
    /// The host's list of pending imports. The actions are the host's work in its own windows,
    /// which the stand-in does not have.
    /// </summary>
    public abstract class AImportNotificationController
    {
        public abstract string ScanImportName { get; }

        protected abstract string GetImporterId();

        protected abstract ICommand this[CommandAction action] { get; }

        public ImportInfo ActiveProject { get; set; }

        public ObservableCollection<ImportInfo> Projects { get; } = new ObservableCollection<ImportInfo>();

        protected void LoadActiveProject()
        {
        }

        protected void ResolveConflictActiveProject()
        {
        }

        protected void OpenDentalProjectInExporer()
        {
        }

        protected void OpenSourceProjectInExporer()
        {
        }

        protected void OpenFolderInExplorerAndSelectItems()
        {
        }
    }
}
