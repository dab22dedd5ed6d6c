using OblaRo.IO;
using OblaRo.ViewModels;

namespace OblaRo.ViewModels.IO;

/// <summary>
/// A view model that can be used to show export settings view.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportExportSettingsViewModel))]
public class ImportExportSettingsViewModel : DialogViewModelBase, IImportExportSettingsViewModel
{
    private bool _includeCaseHighlighters;
    private bool _canIncludeCaseHighlighters;
    private bool _includeCasePaths;
    private bool _canIncludeCasePaths;
    private bool _includePreferences;
    private bool _canSetPreferences;
    private string? _prompt;

    /// <summary>
    /// Initializes ImportExportSettingsViewModel.
    /// </summary>
    public ImportExportSettingsViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // The prompt defaults to "Include" and can be replaced by the caller.
        Prompt = "Include";
    }

    /// <summary>
    /// Gets a value indicating whether any item is included.
    /// </summary>
    public bool IsAnyIncluded => IncludeCaseHighlighters || IncludeCasePaths || IncludePreferences;

    /// <summary>
    /// Gets or sets a value indicating whether include preferences.
    /// </summary>
    public bool IncludePreferences
    {
        get => _includePreferences;
        set
        {
            // An unchanged value returns early, so no notifications are raised.
            if (Notifier.SetProperty(ref _includePreferences, value) == false)
                return;

            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged(nameof(IncludePreferences));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether include case paths.
    /// </summary>
    public bool IncludeCasePaths
    {
        get => _includeCasePaths;
        set
        {
            if (Notifier.SetProperty(ref _includeCasePaths, value) == false)
                return;

            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged(nameof(IncludeCasePaths));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether include case highlighters.
    /// </summary>
    public bool IncludeCaseHighlighters
    {
        get => _includeCaseHighlighters;
        set
        {
            if (Notifier.SetProperty(ref _includeCaseHighlighters, value) == false)
                return;

            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged(nameof(IncludeCaseHighlighters));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether preferences can be included.
    /// </summary>
    public bool CanIncludePreferences
    {
        // The Can flags are independent of the Include flags. Setting one false leaves the
        // matching Include value as it is, and IsAnyIncluded still counts it.
        get => _canSetPreferences;
        set => Notifier.SetProperty(ref _canSetPreferences, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether specify whether case paths can be included.
    /// </summary>
    public bool CanIncludeCasePaths
    {
        get => _canIncludeCasePaths;
        set => Notifier.SetProperty(ref _canIncludeCasePaths, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether specify whether case highlighters can be included.
    /// </summary>
    public bool CanIncludeCaseHighlighters
    {
        get => _canIncludeCaseHighlighters;
        set => Notifier.SetProperty(ref _canIncludeCaseHighlighters, value);
    }

    /// <summary>
    /// Gets or sets the prompt.
    /// </summary>
    public string? Prompt
    {
        get => _prompt;
        set => Notifier.SetProperty(ref _prompt, value);
    }
}
