using System.Runtime.CompilerServices;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// Base for a preferences pane's settings body.
/// </summary>
/// <remarks>
/// Owns the members every pane shares — dirty tracking, validation, saving and the search
/// entries — plus the abstract reload hook the host calls.
/// </remarks>
public abstract class PreferencesSettingsViewModelBase : ViewModelBase, IPreferencesSettingsViewModel
{
    public abstract Task Reload(bool reloadCaseSettings);

    protected PreferencesSettingsViewModelBase(IPreferencesViewModelContext viewModelContext) : base(viewModelContext) { }

    /// <summary>
    /// This cast holds for the context given to the constructor, which accepts only
    /// IPreferencesViewModelContext.
    /// </summary>
    public IPreferencesViewModelContext ViewModelContext => (IPreferencesViewModelContext) base.ViewModelContext;

    /// <summary>
    /// This forwards to the base member, so both names read and write the same value.
    /// </summary>
    public new bool IsVisible
    {
        get => base.IsVisible;
        set => base.IsVisible = value;
    }

    public override string ToString() => this.DisplayName ?? base.ToString();

    /// <summary>
    /// By default a pane is never dirty, always valid, and saving it does nothing.
    /// </summary>
    public virtual Task<bool> IsDirty() => Task.FromResult(false);
    public virtual bool Validate() => true;
    public virtual Task SaveChanges() => Task.CompletedTask;

    /// <summary>
    /// This pane's controls as search entries for the quick-find index.
    /// </summary>
    /// <remarks>
    /// Base returns empty.
    /// </remarks>
    public virtual IEnumerable<PreferencesSearchEntry> GetSearchEntries()
    {
        // The warning is logged on every call, so a pane that overrides this method should not
        // call the base.
        Log.Warning("PreferencesSettingsViewModelBase: GetSearchEntries return empty.");
        return [];
    }

    /// <summary>
    /// Builds one entry for <paramref name="key"/>, placed under whichever pane and section
    /// PreferencesLayout declares for <paramref name="sectionKey"/>.
    /// <para>
    /// A section key absent from the layout fails as an ArgumentException naming the section.
    /// </para>
    /// </summary>
    protected static PreferencesSearchEntry CreateSearchEntry(
        string key,
        string title,
        string sectionKey,
        string? description = null,
        string? keywords = null)
    {
        // Find returns null for a key missing from the layout, which becomes the
        // ArgumentException. Item1 is the pane and Item2 the section.
        var placement = PreferencesLayout.Find(sectionKey)
            ?? throw new ArgumentException(
                $"'{sectionKey}' is not a section of PreferencesLayout (entry '{key}')",
                nameof(sectionKey));

        // Pane and section titles come from the layout, not the caller. The section key is stored
        // so CountBySection can group entries by it.
        return new PreferencesSearchEntry(
            placement.Item1.DisplayName,
            key,
            title,
            placement.Item2.Title,
            description,
            keywords,
            sectionKey);
    }

    /// <summary>
    /// The default settings, read through the view model context.
    /// </summary>
    protected async Task<IAppSettings> GetDefaults()
    {
        return await ViewModelContext.GetDefaults();
    }
}
