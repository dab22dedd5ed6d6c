/*
 * Drives the dialog that sets up an import of media names or Bates numbers. When the view appears,
 * the saved import settings are copied into the bindable properties, and UpdateOptions picks the
 * title and which option groups show for the current Format. Confirming with Yes writes those
 * properties back to the same settings object. Assigning Format, Paths or ImportParent reruns
 * UpdateOptions, while SelectedDelimiter decides whether the custom delimiter box is shown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportMediaNameBatesViewModel))]
public class ImportMediaNameBatesViewModel : DialogViewModelBase, IImportMediaNameBatesViewModel
{
    /// <summary>
    /// Lazy&lt;T&gt; creates the file manager on the first read of FileManager, not when the dialog
    /// is built.
    /// </summary>
    private readonly Lazy<IFileManager> _fileManager;

    private bool _isDelimiterVisible;
    private bool _isCustomDelimiterVisible;
    private bool _areBatesNumberOptionsVisible;

    private string _customDelimiter;
    private Option<string> _selectedDelimiter;

    private bool _assignBatesToEnd;
    private bool _skipExistingBates;
    private bool _warnOnDupeBates;

    private ImportFormat _format;
    private IReadOnlyArray<string> _paths;
    private IParentRecord _importParent;

    public ImportMediaNameBatesViewModel(Lazy<IFileManager> fileManager, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        _fileManager = fileManager;
        DisplayName = "Import";
    }

    /// <summary>
    /// Rebuilds the caption, title and visibility flags from Format. Both flags are cleared first,
    /// so switching from Bates numbers to names hides the Bates options that were shown before. Any
    /// other format closes the dialog with No, passes any fault from that close to HandleFaulted,
    /// and then calls Guard.ThrowUnexpected.
    /// </summary>
    protected void UpdateOptions()
    {
        AreBatesNumberOptionsVisible = false;
        IsDelimiterVisible = false;

        YesOkCaption = "Begin Import";
        switch (Format.GetTypeFlag())
        {
            case ImportFormat.MediaNames:
                DisplayName = "Import Names";
                IsDelimiterVisible = true;
                break;

            case ImportFormat.MediaBatesNumbers:
                DisplayName = "Import Bates Numbers";
                AreBatesNumberOptionsVisible = true;
                IsDelimiterVisible = true;
                break;

            default:
                DisplayName = "Import";
                TryClose(DialogResult.No).HandleFaulted(LogAspect.SuppressedException);
                Guard.ThrowUnexpected();
                break;
        }
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        // Loading runs each time the view appears, so edits from an earlier showing that were not
        // confirmed are replaced by the saved values.
        CustomDelimiter = Settings.CustomDelimiter;
        // This selects the option matching the saved delimiter, else the first option, and stays
        // null if there are no options. The custom entry stands for the saved custom text.
        SelectedDelimiter = Settings.DelimiterOptions.FirstOrDefault(d => d != null && (d.Value ?? Settings.CustomDelimiter) == Settings.Delimiter) ?? Settings.DelimiterOptions.FirstOrDefault();
        AssignBatesToEnd = Settings.AssignBatesNumbersToEnd;
        SkipExistingBates = Settings.SkipExistingBatesNumbers;
        WarnOnDupeBates = Settings.WarnOnDuplicateBatesNumbers;

        // This is called here as well as from the setters because Format may have been assigned
        // before the view appeared, and its setter skips values that have not changed.
        UpdateOptions();
    }

    protected override Task OnYesResult()
    {
        // A null custom delimiter or no selection keeps the previously saved values instead of
        // clearing them. The custom entry saves the custom text stored above.
        Settings.CustomDelimiter = CustomDelimiter ?? Settings.CustomDelimiter;
        Settings.Delimiter = SelectedDelimiter is null ? Settings.Delimiter : SelectedDelimiter.Value ?? Settings.CustomDelimiter;
        // The three Bates flags are copied as they are, even when the Bates options were hidden
        // for a names import.
        Settings.AssignBatesNumbersToEnd = AssignBatesToEnd;
        Settings.SkipExistingBatesNumbers = SkipExistingBates;
        Settings.WarnOnDuplicateBatesNumbers = WarnOnDupeBates;

        return Task.CompletedTask;
    }

    #region Properties

    public IFileManager FileManager => _fileManager.Value;

    public ImportSettings Settings => OblaRoContext.AppSettings.Import;

    public ImportFormat Format
    {
        get => _format;
        set
        {
            // SetProperty returns false when the value is unchanged, and then UpdateOptions is
            // skipped. Any new value reruns it, and that includes a new value for Paths or
            // ImportParent. So Format must already hold one of the two supported flags whenever
            // any of these three properties changes, or the dialog closes.
            if (!Notifier.SetProperty(ref _format, value)) { return; }
            UpdateOptions();
            OnPropertyChanged();
        }
    }

    public IReadOnlyArray<string> Paths
    {
        get => _paths;
        set
        {
            if (!Notifier.SetProperty(ref _paths, value)) { return; }
            UpdateOptions();
            OnPropertyChanged();
        }
    }

    public IParentRecord ImportParent
    {
        get => _importParent;
        set
        {
            if (!Notifier.SetProperty(ref _importParent, value)) { return; }
            UpdateOptions();
            OnPropertyChanged();
        }
    }

    public Option<string> SelectedDelimiter
    {
        get => _selectedDelimiter;
        set
        {
            if (!Notifier.SetProperty(ref _selectedDelimiter, value)) { return; }
            // The custom box shows only for a selected option whose Value is null. For example,
            // selecting an option with Value "," hides it, selecting the custom entry shows it,
            // and a null selection hides it.
            IsCustomDelimiterVisible = value != null && value.Value == null;
            OnPropertyChanged();
        }
    }

    public bool IsDelimiterVisible
    {
        get => _isDelimiterVisible;
        set => Notifier.SetProperty(ref _isDelimiterVisible, value);
    }

    public string CustomDelimiter
    {
        get => _customDelimiter;
        set => Notifier.SetProperty(ref _customDelimiter, value);
    }

    public bool IsCustomDelimiterVisible
    {
        get => _isCustomDelimiterVisible;
        set => Notifier.SetProperty(ref _isCustomDelimiterVisible, value);
    }

    public bool AreBatesNumberOptionsVisible
    {
        get => _areBatesNumberOptionsVisible;
        set => Notifier.SetProperty(ref _areBatesNumberOptionsVisible, value);
    }

    public bool AssignBatesToEnd
    {
        get => _assignBatesToEnd;
        set => Notifier.SetProperty(ref _assignBatesToEnd, value);
    }

    public bool WarnOnDupeBates
    {
        get => _warnOnDupeBates;
        set => Notifier.SetProperty(ref _warnOnDupeBates, value);
    }

    public bool SkipExistingBates
    {
        get => _skipExistingBates;
        set => Notifier.SetProperty(ref _skipExistingBates, value);
    }

    #endregion
}
