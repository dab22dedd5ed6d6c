/*
 * Holds the choices for which kinds of content a package import includes: one Include flag and one
 * CanInclude flag for each of five kinds, plus a prompt that starts as "Include". IsAnyIncluded is
 * computed from the five Include flags, and each Include setter raises a change for it so bindings
 * on it refresh. The CanInclude flags are plain stored values, and nothing in this class ties them
 * to the Include flags or stops an Include flag from being set when its CanInclude flag is false.
 */
using Autofac;
using OblaRo.IO;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportPackageViewModel))]
public class ImportPackageViewModel : DialogViewModelBase, IImportPackageViewModel
{
    private bool _includeNotebooks;
    private bool _includeTreatments;
    private bool _includeDocuments;
    private bool _includeDesignationLists;
    private bool _includeMediaScripts;

    /// <summary>
    /// These are set from outside. Unlike the Include flags, they raise no extra notification and
    /// do not feed IsAnyIncluded.
    /// </summary>
    private bool _canIncludeNotebooks;
    private bool _canIncludeTreatments;
    private bool _canIncludeDocuments;
    private bool _canIncludeDesignationLists;
    private bool _canIncludeMediaScripts;

    private string _prompt;

    public ImportPackageViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        Prompt = "Include";
    }

    #region Properties

    /// <summary>
    /// True when at least one of the five Include flags is set; on a fresh instance all are false,
    /// so it is false. It stores nothing and relies on the setters below to announce that it
    /// changed.
    /// </summary>
    public bool IsAnyIncluded => IncludeDocuments
                                 || IncludeTreatments
                                 || IncludeNotebooks
                                 || IncludeDesignationLists
                                 || IncludeMediaScripts;

    public bool IncludeDocuments
    {
        get => _includeDocuments;
        set
        {
            // An unchanged value returns early, so IsAnyIncluded is announced again only after a
            // real change. Every Include setter follows this same pattern.
            if (!Notifier.SetProperty(ref _includeDocuments, value)) { return; }
            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool IncludeTreatments
    {
        get => _includeTreatments;
        set
        {
            if (!Notifier.SetProperty(ref _includeTreatments, value)) { return; }
            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool IncludeNotebooks
    {
        get => _includeNotebooks;
        set
        {
            if (!Notifier.SetProperty(ref _includeNotebooks, value)) { return; }
            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool IncludeDesignationLists
    {
        get => _includeDesignationLists;
        set
        {
            if (!Notifier.SetProperty(ref _includeDesignationLists, value)) { return; }
            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool IncludeMediaScripts
    {
        get => _includeMediaScripts;
        set
        {
            if (!Notifier.SetProperty(ref _includeMediaScripts, value)) { return; }
            OnPropertyChanged(nameof(IsAnyIncluded));
            OnPropertyChanged();
        }
    }

    public bool CanIncludeTreatments
    {
        get => _canIncludeTreatments;
        set => Notifier.SetProperty(ref _canIncludeTreatments, value);
    }

    public bool CanIncludeDocuments
    {
        get => _canIncludeDocuments;
        set => Notifier.SetProperty(ref _canIncludeDocuments, value);
    }

    public bool CanIncludeNotebooks
    {
        get => _canIncludeNotebooks;
        set => Notifier.SetProperty(ref _canIncludeNotebooks, value);
    }

    public bool CanIncludeDesignationLists
    {
        get => _canIncludeDesignationLists;
        set => Notifier.SetProperty(ref _canIncludeDesignationLists, value);
    }

    public bool CanIncludeMediaScripts
    {
        get => _canIncludeMediaScripts;
        set => Notifier.SetProperty(ref _canIncludeMediaScripts, value);
    }

    public string Prompt
    {
        get => _prompt;
        set => Notifier.SetProperty(ref _prompt, value);
    }

    #endregion
}
