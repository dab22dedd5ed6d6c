using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;

namespace OblaRo.Settings;


/// <summary>
/// Represents general application settings (not user / platform specific).
/// </summary>
public class GeneralSettings : Settings<GeneralSettings>
{
	#region Events

	/// <summary>
    /// Raised when <see cref="FeatureFlags"/> changes.
    /// </summary>
	public event EventHandler? FeatureFlagsChanged;

    #endregion

    #region Fields

    string? _tempFolderPath;
	TimeSpan _sharedCaseActivityNotifyThreshold;
    string? _settingsFilePath;
	IReadOnlyArray<string> _featureFlags = ReadOnlyArray<string>.Empty;
	IReadOnlyList<Logging.LogAspect> _defaultCaseActivityLogAspects = [];

	#endregion

	#region Constructors

    /// <summary>
    /// Creates a new <see cref="GeneralSettings"/>.
    /// </summary>
    public GeneralSettings()
    {
		SetDefaults();
    }

	#endregion

	#region Methods

	/// <inheritdoc />
	public override sealed void SetDefaults()
	{
		// Only the custom colours are cleared. The common colours the palette was built with
		// remain.
		Colors.CustomColors.Clear();
		RecentCasePaths.Clear();
		SettingsFilePath = null;
		TempFolderPath = null;
		SharedCaseActivityNofifyThreshold = TimeSpan.FromMinutes(15);
		// This goes through the property, so FeatureFlagsChanged fires only if the notifier sees a
		// different value.
		FeatureFlags = ReadOnlyArray<string>.Empty;
		DefaultCaseActivityLogAspects = Array.Empty<Logging.LogAspect>();
	}

	/// <inheritdoc />
	public override bool IsEquivalent(object? other, Tolerance? tolerance)
	{
		// Only feature flags and default log aspects take part, and both comparisons are
		// order-sensitive. Colours, recent cases, paths and the notify threshold are not compared,
		// and tolerance is not used.
		if (other is not GeneralSettings o)
			return false;

		if (!o.FeatureFlags.SequenceEqual(FeatureFlags))
			return false;

		if (!o.DefaultCaseActivityLogAspects.SequenceEqual(DefaultCaseActivityLogAspects))
			return false;

		return true;
	}

	/// <inheritdoc />
	public override void CopyTo(GeneralSettings destination, bool deepCopy = false)
	{
		// The destination keeps its own palette and recent-case list, and only their contents are
		// replaced. Flag and aspect references are shared whatever deepCopy says.
		destination.Colors.CustomColors.SetItems(Colors.CustomColors.ReadOnly);
		destination.RecentCasePaths.SetItems(RecentCasePaths.ReadOnly);
		destination.TempFolderPath = TempFolderPath;
		destination.SettingsFilePath = SettingsFilePath;
		// This can raise FeatureFlagsChanged on the destination.
		destination.FeatureFlags = FeatureFlags;
		destination.SharedCaseActivityNofifyThreshold = SharedCaseActivityNofifyThreshold;
		destination.DefaultCaseActivityLogAspects = DefaultCaseActivityLogAspects;
	}

	#endregion

	#region Properties

	/// <summary>
	/// Gets the color palette, including custom colors.
	/// </summary>
	public ColorPalette Colors { get; } = new (Drawing.Colors.Common);

	/// <summary>
	/// Gets or sets the default location to save temporary files.
	/// </summary>
	public string? TempFolderPath
	{
		get => _tempFolderPath;
		set => Notifier.SetProperty(ref _tempFolderPath, value);
	}

	/// <summary>
	/// Gets a list recently used case paths.
	/// </summary>
	public IObservableList<string> RecentCasePaths { get; } = new ObservableList<string>();

	/// <summary>
	/// Gets or sets the file path of the settings file.
	/// </summary>
	public string? SettingsFilePath
	{
		get => _settingsFilePath;
		set => Notifier.SetProperty(ref _settingsFilePath, value);
	}

	/// <summary>
	/// Gets a value that controls when the case activity log should nofity about new activity.
	/// </summary>
	public TimeSpan SharedCaseActivityNofifyThreshold
	{
		get => _sharedCaseActivityNotifyThreshold;
		set => Notifier.SetProperty(ref _sharedCaseActivityNotifyThreshold, value);
	}

	/// <summary>
	/// Gets a list of custom feature flags.
	/// </summary>
	public IReadOnlyArray<string> FeatureFlags
	{
		get => _featureFlags;
		set
		{
			if (!Notifier.SetProperty(ref _featureFlags, value))
				return;

			// The dedicated event is raised before the general property change, and only when the
			// value actually changed.
			FeatureFlagsChanged?.Invoke(this, EventArgs.Empty);
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Gets or sets the log aspects that should be active by default when generating new cases.
	/// </summary>
	public IReadOnlyList<Logging.LogAspect> DefaultCaseActivityLogAspects
	{
		get => _defaultCaseActivityLogAspects;
		set
		{
			if (!Notifier.SetProperty(ref _defaultCaseActivityLogAspects, value))
				return;

			OnPropertyChanged();
		}
	}

	#endregion
}
