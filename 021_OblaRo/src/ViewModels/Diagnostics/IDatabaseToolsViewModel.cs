/*
 * Groups the optimize, backup and first aid tool view models in one dialog with a settable
 * selected tool, and gives each tool a settable visibility flag.
 */
using OblaRo.Devices;

namespace OblaRo.ViewModels.Diagnostics;

public interface IDatabaseToolsViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    IDatabaseOptimizeViewModel OptimizeModel { get; }

    IDatabaseBackupViewModel BackupModel { get; }

    IDatabaseFirstAidViewModel FirstAidModel { get; }

    IDatabaseToolViewModel SelectedToolModel { get; set; }
}

public interface IDatabaseToolViewModel : IViewModel
{
    bool IsVisible { get; set; }
}
