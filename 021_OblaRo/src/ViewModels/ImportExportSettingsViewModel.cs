/*
 * Holds the choices for a settings import/export dialog: three include flags, each paired with a
 * Can flag, plus a prompt text. Each include setter raises a notification for IsAnyIncluded, which
 * is computed from all three, so bindings to it stay current. The Can properties only store values
 * set from outside and are not tied to the include flags here.
 */
using Autofac;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportExportSettingsViewModel))]
public class ImportExportSettingsViewModel : DialogViewModelBase, IImportExportSettingsViewModel
{
    private bool _includeCaseHighlighters;
    private bool _canIncludeCaseHighlighters;
    private bool _includeCasePaths;
    private bool _canIncludeCasePaths;
    private bool _includePreferences;
    private bool _canSetPreferences;
    private string _prompt;

    public ImportExportSettingsViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // Default prompt text; it can be replaced through the property.
        Prompt = "Include";
    }

    /// <summary>
    /// False only when all three flags are off.
    /// </summary>
    public bool IsAnyIncluded
    {
        get => (IncludeCaseHighlighters || IncludeCasePaths || IncludePreferences);
    }

    public bool IncludePreferences
    {
        get => _includePreferences;
        set
        {
            // Notifications are raised only on a real change, with IsAnyIncluded announced before
            // the property itself; the other two include setters follow the same order.
            if (!Notifier.SetProperty(ref _includePreferences, value)) return;

            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool IncludeCasePaths
    {
        get => _includeCasePaths;
        set
        {
            if (!Notifier.SetProperty(ref _includeCasePaths, value)) return;

            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool IncludeCaseHighlighters
    {
        get => _includeCaseHighlighters;
        set
        {
            if (!Notifier.SetProperty(ref _includeCaseHighlighters, value)) return;

            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool CanIncludePreferences
    {
        // Backed by _canSetPreferences, whose name differs from the property's.
        get => _canSetPreferences;
        set => Notifier.SetProperty(ref _canSetPreferences, value);
    }

    public bool CanIncludeCasePaths
    {
        get => _canIncludeCasePaths;
        set => Notifier.SetProperty(ref _canIncludeCasePaths, value);
    }

    public bool CanIncludeCaseHighlighters
    {
        get => _canIncludeCaseHighlighters;
        set => Notifier.SetProperty(ref _canIncludeCaseHighlighters, value);
    }

    public string Prompt
    {
        get => _prompt;
        set => Notifier.SetProperty(ref _prompt, value);
    }
}
