/*
 * Contract for an undoable view model whose forced-aligner settings are set and read back as a
 * whole.
 */
using OblaRo.Settings;

namespace OblaRo.ViewModels.Designations
{
    public interface IAutoSyncSettingsViewModel : IViewModel, ICanUndo
    {
        void SetSettings(ForcedAlignerSettings settings);
        ForcedAlignerSettings GetSettings();
    }
}
