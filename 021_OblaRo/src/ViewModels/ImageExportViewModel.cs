/*
 * Drives the image export dialog. On appearing it loads aspect, scale, colours, label fields and
 * inclusion flags from the image writer settings, and on confirmation writes them back before the
 * base saves the shared export settings. GetRecordsToExport opens one repository read context and
 * alternates with GetDescendantRecordsToExport to walk the record tree. At each record,
 * CanExportRecord decides whether the record itself is collected and CanExportDescendantRecords
 * whether to go down into its children. Both filters read Settings.ImageMediaTypes, which the
 * IncludeAnnotationsOnly setter rewrites directly.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Devices;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageExportViewModel))]
public class ImageExportViewModel : ExportViewModelBase, IImageExportViewModel
{
    private readonly Func<IEditLabelFieldViewModel> _labelEditorFactory;
    /// <summary>
    /// A separate settings object reset to defaults; it supplies the media types restored when
    /// IncludeAnnotationsOnly is cleared.
    /// </summary>
    private readonly ExportSettings _defaultSettings;

    private Option<Aspect>? _selectedAspect;
    private Option<float>? _selectedScale;
    private Color _selectedBackgroundColor;
    private Color _selectedLabelColor;
    private bool _isBackgroundTransparent;
    private LabelField? _selectedLabel;
    private bool _includeNestedAnnotations;
    private bool _includeAnnotationsOnly;
    private bool _prefixFilenameWithOrder;
    private bool _onlyIncludeFirstPageOfFullDocuments;
    private bool _hasNotebooks;

    private IReadOnlyArray<Option<Aspect>> _aspects = ReadOnlyArray<Option<Aspect>>.Empty;
    private IReadOnlyArray<Option<float>> _scales = ReadOnlyArray<Option<float>>.Empty;

    public ObservableList<LabelField> Labels { get; } = new();

    public ImageExportViewModel(
        ICaseContext caseContext,
        Func<IEditLabelFieldViewModel> fieldEditorFactory,
        IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        _labelEditorFactory = fieldEditorFactory;
        _defaultSettings = new();
        _defaultSettings.SetDefaults();

        DisplayName = "Export Images";

        YesOkCaption = "Begin Export";

        this.SetViewSynchronizationEnabled(Labels, true);

        Aspects = ReadOnlyArray.AsReadOnlyArray(new Option<Aspect>[]
        {
            Option.Create("16:9 (Widescreen)", Aspect.Ratio16x9),
            Option.Create("4:3", Aspect.Ratio4x3),
            Option.Create("Original media dimensions", Aspect.Empty),
        });

        Scales = ReadOnlyArray.AsReadOnlyArray(new Option<float>[]
        {
            Option.Create("66% (720p)", 0.9090909f),
            Option.Create("100% (1080p)", 1.3636364f),
            Option.Create("133% (1440p)", 1.8181818f),
        });
    }

    public async Task EditSelectedLabel()
    {
        if (SelectedLabel is { } field)
        {
            // Each edit gets a new editor from the factory, handed the selected LabelField itself.
            var dialog = _labelEditorFactory();
            dialog.Field = field;
            await NavigationService.Show(dialog);
        }
    }

    protected override async Task OnYesResult()
    {
        // Aspect and scale are written only when an option is selected; otherwise the stored
        // values stay as they were.
        var exportAspect = default(Aspect);
        if (SelectedAspect?.Value is { } a)
        {
            exportAspect = a;
            Settings.ImageWriterSettings.Aspect = exportAspect;
        }

        var exportScale = default(float);
        if (SelectedScale?.Value is { } s)
        {
            exportScale = s;
            Settings.ImageWriterSettings.Scale = exportScale;
        }

        // A transparent background overrides the picker and the picked colour is not saved, so
        // OnViewAppearing shows black next time.
        if (IsBackgroundTransparent)
        {
            Settings.ImageWriterSettings.BackgroundColor = Colors.Transparent;
        }
        else
        {
            Settings.ImageWriterSettings.BackgroundColor = SelectedBackgroundColor;
        }

        Settings.ImageWriterSettings.LabelColor = SelectedLabelColor;

        // Every label's text fill is set to the one chosen label colour before the list is saved.
        foreach (var l in Labels)
        {
            l.TextStyle.Fill = new SolidColorBrush(SelectedLabelColor);
        }

        Settings.ImageWriterSettings.Labels = Labels.ReadOnly;

        Settings.PrefixFilenameWithOrder = PrefixFilenameWithOrder;

        Settings.IncludeNestedAnnotationsInImageExport = IncludeNestedAnnotations;
        Settings.OnlyIncludeFirstPageOfFullDocumentsInImageExport = OnlyIncludeFirstPageOfFullDocuments;

        // The base then saves the filename format, overwrite flag, exports folder and open-folder
        // flag.
        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        // A stored aspect not in the list falls back to the first option, 16:9.
        SelectedAspect = Aspects?.FirstOrDefault(a => a.Value == Settings.ImageWriterSettings.Aspect) ?? Aspects?.FirstOrDefault();

        // Scales are floats, so they are matched with IsEquivalent rather than ==; without a match
        // the second option, 100% (1080p), is selected.
        SelectedScale = Scales?.FirstOrDefault(s => s.Value.IsEquivalent(Settings.ImageWriterSettings.Scale))
            ?? Scales?.Skip(1).FirstOrDefault();

        // Transparency is stored as the background colour itself, so the picker is reset to black
        // to give it a visible value.
        if (Settings.ImageWriterSettings.BackgroundColor == Colors.Transparent)
        {
            IsBackgroundTransparent = true;
            SelectedBackgroundColor = Colors.Black;
        }
        else
        {
            IsBackgroundTransparent = false;
            SelectedBackgroundColor = Settings.ImageWriterSettings.BackgroundColor;
        }

        var labelFields = Settings.ImageWriterSettings.Labels;
        Labels.SetItems(labelFields);

        SelectedLabelColor = Settings.ImageWriterSettings.LabelColor;

        PrefixFilenameWithOrder = Settings.PrefixFilenameWithOrder;

        IncludeNestedAnnotations = Settings.IncludeNestedAnnotationsInImageExport;

        // True only when Annotation is the sole media type; assigning through the property runs
        // its setter, so a change here also rewrites Settings.ImageMediaTypes.
        IncludeAnnotationsOnly = Settings.ImageMediaTypes.Contains(MediaType.Annotation)
            && Settings.ImageMediaTypes.Count == 1;

        // Only top-level container notebooks are seen here; walking descendants can also set
        // HasNotebooks later.
        HasNotebooks = Records.Where(r => r is Notebook { IsContainer: true }).Any();
        OnlyIncludeFirstPageOfFullDocuments = Settings.OnlyIncludeFirstPageOfFullDocumentsInImageExport;

        base.OnViewAppearing();
        UpdateOptions(true);
    }

    public async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport()
    {
        // The single read context serves the whole recursive walk and is disposed only after it
        // completes.
        using var repo = await CaseContext.Repository.OpenRead();
        return await GetRecordsToExport(Records, repo);
    }

    protected async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport(IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo)
    {
        var toExport = new List<IMediaRecord>();
        foreach (var r in records)
        {
            // The two checks are independent, so a record can add itself and then its descendants,
            // parent before children.
            if (CanExportRecord(r, out var printableRecord))
            {
                toExport.Add(printableRecord);
            }
            if (CanExportDescendantRecords(r, out var parentRecord))
            {
                toExport.AddRange(await GetDescendantRecordsToExport(parentRecord, repo));
            }
        }
        return toExport.AsReadOnlyArray();
    }

    protected async Task<IReadOnlyArray<IMediaRecord>> GetDescendantRecordsToExport(IParentRecord parent, IRepositoryReadContext repo)
    {
        // Returns empty when descent is not allowed, so callers need not check first.
        if (!CanExportDescendantRecords(parent, out var parentRecord))
        {
            return ReadOnlyArray<IMediaRecord>.Empty;
        }
        // Children must be loaded from the repository before Children is read.
        await parent.LoadChildren(repo);
        var children = parent.Children.ToReadOnly<ICaseRecord>();

        switch (parent)
        {
            // Only the first page of a document is kept, and none at all when it has no children.
            case Document when OnlyIncludeFirstPageOfFullDocuments:
                children = parent.Children.Cast<Page>().FirstOrDefault().AsReadOnlyArrayOfWhereNotNull();
                break;
            case Document:
            case Page:
            case DesignationScript:
            case IScriptRecord:
                break;
            // Keeps only child notebooks that have an attachment; the cast expects every child to
            // be a Notebook.
            case Notebook notebook:
                HasNotebooks = true;
                children = children.Where(c => ((Notebook)c).Attachment is { }).ToReadOnly<ICaseRecord>();
                break;
            // Other parent types contribute no descendants.
            default:
                children = ReadOnlyArray<IMediaRecord>.Empty;
                break;
        }

        if (children.Count == 0) return ReadOnlyArray<IMediaRecord>.Empty;

        // Each child passes through both filters again, so recursion depth follows the record
        // tree.
        return await GetRecordsToExport(children, repo);
    }

    protected bool CanExportRecord(ICaseRecord record, out IMediaRecord printableRecord)
    {
        // A record that is not itself a media record can still be exported through its notebook
        // attachment; anything else yields false.
        printableRecord = (record as IMediaRecord)
            ?? (record as Notebook)?.Attachment;

        if (printableRecord is null) return false;

        // A document is never exported as an image itself; its pages are reached through
        // descendants.
        if (printableRecord is Document)
        {
            return false;
        }

        // A scene is judged by its source type. An audiovisual source counts as Video, so such a
        // scene passes when Video is in ImageMediaTypes.
        var mediaType = (printableRecord as ISceneRecord)?.SourceType
            ?? printableRecord.MediaType;

        if (printableRecord is ISceneRecord && mediaType == MediaType.Audiovisual)
        {
            mediaType = MediaType.Video;
        }

        return Settings.ImageMediaTypes.Contains(mediaType);
    }

    protected bool CanExportDescendantRecords(ICaseRecord record, out IParentRecord parentRecord)
    {
        // A null record gives a null parent and returns false.
        parentRecord = record?.GetAttachmentOrSelf(true) as IParentRecord;

        if (parentRecord is null || parentRecord.ChildCount == 0) return false;

        // Scenes whose resolved parent is an audiovisual record are not descended into.
        if (record is ISceneRecord && parentRecord is IAudiovisualRecord)
        {
            return false;
        }

        // Pages are descended into only when nested annotations are included.
        if (parentRecord is Page)
        {
            if (!IncludeNestedAnnotations) return false;
        }

        if (parentRecord is Notebook)
        {
            return true;
        }

        if (parentRecord is MediaScript
            || parentRecord is TimelineScript)
        {
            return true;
        }

        // Follows the chain of child media types until GetChildMediaType returns 0. A listed type
        // anywhere down the chain allows descent, even when the types above it are excluded.
        if (parentRecord is IParentMediaRecord m)
        {
            for (var type = m.MediaType.GetChildMediaType(); type != 0; type = type.GetChildMediaType())
            {
                if (Settings.ImageMediaTypes.Contains(type))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool IsBackgroundTransparent
    {
        get => _isBackgroundTransparent;
        set => Notifier.SetProperty(ref _isBackgroundTransparent, value);
    }

    public IReadOnlyArray<Option<Aspect>> Aspects
    {
        get => _aspects;
        set => Notifier.SetProperty(ref _aspects, value);
    }

    public IReadOnlyArray<Option<float>> Scales
    {
        get => _scales;
        set => Notifier.SetProperty(ref _scales, value);
    }

    public Option<Aspect>? SelectedAspect
    {
        get => _selectedAspect;
        set => Notifier.SetProperty(ref _selectedAspect, value);
    }

    public Option<float>? SelectedScale
    {
        get => _selectedScale;
        set => Notifier.SetProperty(ref _selectedScale, value);
    }

    public LabelField? SelectedLabel
    {
        get => _selectedLabel;
        set => Notifier.SetProperty(ref _selectedLabel, value);
    }

    public Color SelectedLabelColor
    {
        get => _selectedLabelColor;
        set => Notifier.SetProperty(ref _selectedLabelColor, value);
    }

    public Color SelectedBackgroundColor
    {
        get => _selectedBackgroundColor;
        set => Notifier.SetProperty(ref _selectedBackgroundColor, value);
    }

    public bool IncludeNestedAnnotations
    {
        get => _includeNestedAnnotations;
        set
        {
            if (!Notifier.SetProperty(ref _includeNestedAnnotations, value)) return;

            OnPropertyChanged();
        }
    }

    public bool IncludeAnnotationsOnly
    {
        get => _includeAnnotationsOnly;
        set
        {
            if (!Notifier.SetProperty(ref _includeAnnotationsOnly, value)) return;

            // Checking replaces the list with Annotation alone; unchecking restores the defaults,
            // not the list that was there before.
            if (value)
            {
                Settings.ImageMediaTypes = ReadOnlyArray.AsReadOnlyArrayOf(MediaType.Annotation);
            }
            else
            {
                Settings.ImageMediaTypes = _defaultSettings.ImageMediaTypes;
            }

            OnPropertyChanged();
        }
    }

    public bool OnlyIncludeFirstPageOfFullDocuments
    {
        get => _onlyIncludeFirstPageOfFullDocuments;
        set
        {
            if (!Notifier.SetProperty(ref _onlyIncludeFirstPageOfFullDocuments, value)) return;

            OnPropertyChanged();
        }
    }

    public bool PrefixFilenameWithOrder
    {
        get => _prefixFilenameWithOrder;
        set
        {
            if (!Notifier.SetProperty(ref _prefixFilenameWithOrder, value)) return;

            OnPropertyChanged();
        }
    }

    public bool HasNotebooks
    {
        get => _hasNotebooks;
        set => Notifier.SetProperty(ref _hasNotebooks, value);
    }
}
