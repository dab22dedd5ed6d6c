/*
 * Collects the options for exporting a case's records as images or as a PowerPoint deck: file
 * type, aspect, scale, background, labels and which media types and nested records to include.
 * OnViewAppearing restores these options from Settings, and OnYesResult writes them back before
 * the base result handling runs. Picking a file type rebuilds the aspect list, because PowerPoint
 * drops the empty aspect; that can replace the current selection and show a notice.
 * GetRecordsToExport walks the record tree depth-first, and CanExportRecord and
 * CanExportDescendantRecords use Settings.ImageMediaTypes to decide what is kept. The three
 * background setters keep the transparent and presentation flags from both being true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.IO;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageExportViewModel))]
public class ImageExportViewModel : ExportViewModelBase, IImageExportViewModel
{
    /// <summary>
    /// Called once for each EditSelectedLabel call, so every edit gets a new editor instance.
    /// </summary>
    private readonly Func<IEditLabelFieldViewModel> _labelEditorFactory;
    /// <summary>
    /// Only ImageMediaTypes is read from this, when "annotations only" is turned off, to bring back
    /// the default media type set.
    /// </summary>
    private readonly ExportSettings _defaultSettings;
    /// <summary>
    /// The aspects on offer now, which is either _allAspects itself or a filtered subset of it.
    /// ApplyFileType compares by reference, so every entry must be an instance taken from
    /// _allAspects.
    /// </summary>
    private IReadOnlyArray<Option<Spatial.Aspect>> _aspects = ReadOnlyArray<Option<Spatial.Aspect>>.Empty;
    private IReadOnlyArray<Option<Spatial.Aspect>> _allAspects = ReadOnlyArray<Option<Spatial.Aspect>>.Empty;
    private IReadOnlyArray<Option<float>> _scales = ReadOnlyArray<Option<float>>.Empty;
    private Option<Spatial.Aspect>? _selectedAspect;
    private Option<float>? _selectedScale;
    private Color _selectedBackgroundColor;
    private Color _selectedLabelColor;
    private bool _isBackgroundTransparent;
    private bool _usePresentationBackground;
    private LabelField? _selectedLabel;
    private bool _includeNestedAnnotations;
    private bool _includeAnnotationsOnly;
    private bool _prefixFilenameWithOrder;
    private bool _onlyIncludeFirstPageOfFullDocuments;
    private bool _hasNotebooks;
    private Option<FileType>? _selectedFileType;
    /// <summary>
    /// True only while OnViewAppearing restores SelectedFileType, so the aspect notice is not shown
    /// for a value the user did not pick.
    /// </summary>
    private bool _isRestoring;

    public ObservableList<Option<FileType>> FileTypes { get; } = new();

    public ObservableList<LabelField> Labels { get; } = new();

    public ImageExportViewModel(ICaseContext caseContext, Func<IEditLabelFieldViewModel> fieldEditorFactory, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        _labelEditorFactory = fieldEditorFactory;
        _defaultSettings = new ExportSettings();
        _defaultSettings.SetDefaults();
        DisplayName = "Export Images";
        YesOkCaption = "Begin Export";
        this.SetViewSynchronizationEnabled(Labels, true);
        FileTypes.SetItems(new[]
        {
            Option.Create("PNG image (.png)", FileType.Png),
            Option.Create("PowerPoint (.pptx)", FileType.Pptx),
        }.AsReadOnlyArray());
        // "Original media dimensions" (Aspect.Empty) has no single slide size, so it is offered
        // for the per-image writer only and withheld while the writer is PowerPoint.
        _allAspects = new[]
        {
            Option.Create<Spatial.Aspect>("16:9 (Widescreen)", Spatial.Aspect.Ratio16x9),
            Option.Create<Spatial.Aspect>("4:3", Spatial.Aspect.Ratio4x3),
            Option.Create<Spatial.Aspect>("Original media dimensions", Spatial.Aspect.Empty),
        }.AsReadOnlyArray();
        // No file type is selected yet (IsPowerPoint is false), so the full list is offered to
        // start with.
        Aspects = _allAspects;
        Scales = new[]
        {
            Option.Create("66% (720p)", 0.9090909f),
            Option.Create("100% (1080p)", 1.3636364f),
            Option.Create("133% (1440p)", 1.8181818f),
        }.AsReadOnlyArray();
    }

    public async Task EditSelectedLabel()
    {
        // Does nothing when no label is selected.
        if (SelectedLabel is {} label)
        {
            var editor = _labelEditorFactory();
            editor.Field = label;
            await NavigationService.Show(editor);
        }
    }

    protected override async Task OnYesResult()
    {
        // A null selection leaves the stored aspect or scale as it was.
        if (SelectedAspect?.Value is { } aspect) Settings.ImageWriterSettings.Aspect = aspect;
        if (SelectedScale?.Value is { } scale) Settings.ImageWriterSettings.Scale = scale;
        // Transparency is stored as the background color itself. OnViewAppearing reads
        // Colors.Transparent back as the transparent option, so the solid color picked in the
        // dialog is not saved in this case.
        if (IsBackgroundTransparent)
        {
            Settings.ImageWriterSettings.BackgroundColor = Colors.Transparent;
        }
        else
        {
            Settings.ImageWriterSettings.BackgroundColor = SelectedBackgroundColor;
        }
        // Checked again here so the presentation flag is stored as false whenever the app's
        // presentation background is plain black.
        Settings.ImageWriterSettings.UsePresentationBackground = UsePresentationBackground && CanUsePresentationBackground;
        Settings.ImageWriterSettings.LabelColor = SelectedLabelColor;

        // Every label gets the same fill, so any per-label fill is overwritten on each export.
        foreach (var label in Labels)
            label.TextStyle.Fill = new SolidColorBrush(SelectedLabelColor);

        Settings.ImageWriterSettings.Labels = Labels.ReadOnly;
        Settings.PrefixFilenameWithOrder = PrefixFilenameWithOrder;
        Settings.IncludeNestedAnnotationsInImageExport = IncludeNestedAnnotations;
        Settings.OnlyIncludeFirstPageOfFullDocumentsInImageExport = OnlyIncludeFirstPageOfFullDocuments;
        // Falls back to PNG when no file type is selected.
        Settings.ImageExportFileType = SelectedFileType?.Value ?? FileType.Png;

        // Settings are filled first, so the base handling sees the values chosen in this dialog.
        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        // The try/finally clears the flag even if the setter throws, so later user changes still
        // show the notice.
        _isRestoring = true;
        try
        {
            // A saved type that is not in the list falls back to the first entry (PNG).
            SelectedFileType = FileTypes.FirstOrDefault(f => f.Value == Settings.ImageExportFileType)
                               ?? FileTypes.FirstOrDefault();
        }
        finally
        {
            _isRestoring = false;
        }
        // This runs after the file type, so Aspects is already filtered. For example, a saved
        // empty aspect with PowerPoint is not found, so 16:9 is chosen.
        SelectedAspect = Aspects?.FirstOrDefault(a => a.Value == Settings.ImageWriterSettings.Aspect)
                         ?? Aspects?.FirstOrDefault(a => a.Value == Spatial.Aspect.Ratio16x9)
                         ?? Aspects?.FirstOrDefault();
        // When no entry matches the saved scale, the second entry (100%) is used. This is null if
        // the list has fewer than two entries.
        SelectedScale = Scales?.FirstOrDefault(s => s.Value.IsEquivalent(Settings.ImageWriterSettings.Scale)) ?? Scales?.Skip(1).FirstOrDefault();

        // Black is preset as the solid color so that switching from transparent to solid shows a
        // defined color.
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

        // Background radio group is three-state: Transparent / Solid color / Presentation background.
        // Restore whichever of those is active from settings. The presentation button is disabled
        // when the configured background is plain black (CanUsePresentationBackground == false),
        // so never restore the presentation state in that case — there's no enabled button to drive it.
        OnPropertyChanged(nameof(CanUsePresentationBackground));
        UsePresentationBackground = Settings.ImageWriterSettings.UsePresentationBackground && CanUsePresentationBackground;

        var labels = Settings.ImageWriterSettings.Labels;
        // Replaces the dialog's label list with the saved labels.
        Labels.SetItems(labels);

        SelectedLabelColor = Settings.ImageWriterSettings.LabelColor;
        PrefixFilenameWithOrder = Settings.PrefixFilenameWithOrder;
        IncludeNestedAnnotations = Settings.IncludeNestedAnnotationsInImageExport;
        // "Annotations only" means the media type set is exactly {Treatment}, the saved annotations.
        // This assignment runs the setter, which rewrites Settings.ImageMediaTypes whenever the value changes.
        IncludeAnnotationsOnly = Settings.ImageMediaTypes.Contains(MediaType.Treatment) && Settings.ImageMediaTypes.Count == 1;
        // Looks only at top-level records. GetDescendantRecordsToExport sets the flag as well when
        // it meets a notebook parent during the walk.
        HasNotebooks = Records.Where(r => r is Notebook nbook && nbook.IsContainer).Any();
        OnlyIncludeFirstPageOfFullDocuments = Settings.OnlyIncludeFirstPageOfFullDocumentsInImageExport;
        // Base appearing logic runs after every option has been restored.
        base.OnViewAppearing();

        UpdateOptions(true);
    }

    public async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport()
    {
        // The read context is disposed only after the whole recursive walk has finished, because
        // each level loads children through it.
        using var repo = await CaseContext.Repository.OpenRead();
        return await GetRecordsToExport(Records, repo);
    }

    protected async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport(IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo)
    {
        // Output order is depth-first: each record, then its exportable descendants, then the next
        // sibling.
        var toExport = new List<IMediaRecord>();

        foreach (var @record in records)
        {
            // The two checks are independent, so a record can add itself and then also its
            // descendants.
            if (CanExportRecord(@record, out var printableRecord))
            {
                toExport.Add(printableRecord!);
            }

            if (CanExportDescendantRecords(@record, out var parentRecord))
            {
                toExport.AddRange(await GetDescendantRecordsToExport(parentRecord!, repo));
            }
        }

        return toExport.AsReadOnlyArray();
    }

    protected async Task<IReadOnlyArray<IMediaRecord>> GetDescendantRecordsToExport(IParentRecord parent, IRepositoryReadContext repo)
    {
        // Repeating the check lets a direct call with an unexportable parent return empty without
        // loading any children.
        if (CanExportDescendantRecords(parent, out _) == false)
        {
            return ReadOnlyArray<IMediaRecord>.Empty;
        }

        // Children have to be loaded before Children is read on the next line.
        await parent.LoadChildren(repo);

        IReadOnlyArray<ICaseRecord> toExport = parent.Children.ToReadOnly<ICaseRecord>();

        switch (parent)
        {
            // This case must come before the plain Document case, or it would never match. It
            // assumes every child of a Document is a Page and keeps at most the first one.
            case Document document when OnlyIncludeFirstPageOfFullDocuments:
            {
                toExport = document.Children.Cast<Page>().FirstOrDefault().AsReadOnlyArrayOfWhereNotNull();
                break;
            }
            case Document:
            case Page:
            case DesignationScript:
            case IScriptRecord:
                break;
            // Assumes every child is a Notebook. Children without an attachment are dropped, since
            // CanExportRecord could produce nothing from them.
            case Notebook:
            {
                HasNotebooks = true;
                toExport = toExport.Where(c => ((Notebook) c).Attachment != null).ToReadOnly();
                break;
            }
            // Any parent type not listed above contributes no descendants, even when
            // CanExportDescendantRecords accepted it.
            default:
                toExport = ReadOnlyArray<IMediaRecord>.Empty;
                break;
        }

        // Skips the recursive call when nothing is left to walk.
        if (toExport.Count == 0)
        {
            return ReadOnlyArray<IMediaRecord>.Empty;
        }

        // Each child goes through both checks again, so the recursion follows the record tree down
        // to records that have no exportable children.
        return await GetRecordsToExport(toExport, repo);
    }

    protected bool CanExportRecord(ICaseRecord @record, out IMediaRecord? printableRecord)
    {
        // A notebook is exported through its attachment. Any other record that is not a media
        // record yields false.
        printableRecord = @record as IMediaRecord ?? (@record as Notebook)?.Attachment;
        if (printableRecord == null)
        {
            return false;
        }

        // A document is not exported as an image itself. Its pages arrive through the descendant
        // path instead.
        if (printableRecord is Document)
        {
            return false;
        }

        // Scenes are filtered by their source type and all other records by their own media type.
        var mediaType = (printableRecord as ISceneRecord)?.SourceType ?? printableRecord.MediaType;

        if (printableRecord is ISceneRecord && mediaType == MediaType.Unknown)
        {
            // Default unknown source type to Photo media type.
            mediaType = MediaType.Photo;
        }

        // Final filter. With "annotations only" on, the set is just Treatment, so only Treatment
        // records pass.
        return Settings.ImageMediaTypes.Contains(mediaType);
    }

    protected bool CanExportDescendantRecords(ICaseRecord @record, out IParentRecord? parentRecord)
    {
        // A null record gives a null parent, so the method returns false.
        parentRecord = @record?.GetAttachmentOrSelf() as IParentRecord;

        // Returning early here avoids loading a parent that has no children.
        if (parentRecord == null || parentRecord.ChildCount == 0)
        {
            return false;
        }

        // If the passed record is a scene, ignore children for audiovisual attachment.
        if (@record is ISceneRecord && parentRecord is IAudiovisualRecord)
        {
            return false;
        }

        // A page's children are walked only when nested annotations are included.
        if (parentRecord is Page && IncludeNestedAnnotations == false)
        {
            return false;
        }

        if (parentRecord is Notebook)
        {
            return true;
        }

        if (parentRecord is MediaScript or TimelineScript)
        {
            return true;
        }

        // Example: the parent's child type is X, X's child type is Y, and only Y is selected. The
        // loop returns true at Y, the X children are walked, and CanExportRecord filters X out
        // while their Y children are kept. The loop ends when the type reaches None.
        if (parentRecord is IParentMediaRecord parentMedia)
        {
            // Step down the media ladder until the parent's child type matches a format
            // the user has selected for export.
            for (var childType = parentMedia.MediaType.GetChildMediaType(); childType != MediaType.None; childType = childType.GetChildMediaType())
            {
                if (Settings.ImageMediaTypes.Contains(childType))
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
        set
        {
            // Transparent and presentation background are mutually exclusive.
            // Selecting Transparent clears the Presentation flag.
            if (Notifier.SetProperty(ref _isBackgroundTransparent, value) && value)
            {
                UsePresentationBackground = false;
            }
            OnPropertyChanged(nameof(IsBackgroundSolidColor));
        }
    }

    public bool UsePresentationBackground
    {
        get => _usePresentationBackground;
        set
        {
            // Mutually exclusive to Transparent (see IsBackgroundTransparent setter).
            if (Notifier.SetProperty(ref _usePresentationBackground, value) && value)
            {
                IsBackgroundTransparent = false;
            }
            OnPropertyChanged(nameof(IsBackgroundSolidColor));
        }
    }

    /// <summary>
    /// The solid-color state is derived from the other two flags. Setting it to false changes
    /// nothing.
    /// </summary>
    public bool IsBackgroundSolidColor
    {
        get => !_isBackgroundTransparent && !_usePresentationBackground;
        set
        {
            // Choosing a solid color clears the other two background options.
            if (value)
            {
                IsBackgroundTransparent = false;
                UsePresentationBackground = false;
            }
        }
    }

    /// <summary>
    /// This is read from app settings and raises no change notice by itself, which is why
    /// OnViewAppearing raises one by hand.
    /// </summary>
    public bool CanUsePresentationBackground => ViewModelContext.AppSettings.Presentation.Background.IsPlainBlack == false;

    public IReadOnlyArray<Option<Spatial.Aspect>> Aspects
    {
        get => _aspects;
        set => Notifier.SetProperty(ref _aspects, value);
    }

    public Option<FileType>? SelectedFileType
    {
        get => _selectedFileType;
        set
        {
            // An unchanged value returns early, so ApplyFileType runs only on a real change.
            if (!Notifier.SetProperty(ref _selectedFileType, value))
                return;
            OnPropertyChanged(nameof(IsPowerPoint));
            OnPropertyChanged(nameof(CanPrefixFilenameWithOrder));
            ApplyFileType(announce: !_isRestoring);
        }
    }

    /// <summary>Whether the active writer is PowerPoint — gates the widescreen-only
    /// control behavior in the dialog (the slide size is a single presentation setting).</summary>
    public bool IsPowerPoint => SelectedFileType?.Value == FileType.Pptx;

    /// <summary>Prefixing file names with the order applies to per-image output only,
    /// not to a PowerPoint presentation.</summary>
    public bool CanPrefixFilenameWithOrder => !IsPowerPoint;

    /// <summary>Completes when the message about the changed dimensions has been shown.
    /// Set only when the user changed the file type, never while restoring the
    /// persisted choice when the dialog opens.</summary>
    public Task AspectChangedMessageShown { get; private set; }

    /// <summary>Message shown when switching to PowerPoint changes the selected dimensions.</summary>
    public const string AspectChangedMessage =
        "The dimensions were changed to 16:9 (Widescreen). A PowerPoint deck has one slide size, "
        + "so \"Original media dimensions\" is not available for it.";

    /// <summary>
    /// Example: "Original media dimensions" is selected with PNG and the user switches to
    /// PowerPoint. Only 16:9 and 4:3 stay, the old choice is gone, 16:9 is selected and the notice
    /// is shown. If 4:3 was selected it is kept and no notice is shown.
    /// </summary>
    private void ApplyFileType(bool announce)
    {
        var previous = SelectedAspect;

        Aspects = IsPowerPoint ? _allAspects.Where(a => !a.Value.IsEmpty).ToReadOnly() : _allAspects;

        // Reference comparison works because the filtered list holds the same Option instances as
        // _allAspects.
        if (previous != null && Aspects.Any(a => ReferenceEquals(a, previous)))
            return;

        SelectedAspect = Aspects.FirstOrDefault(a => a.Value == Spatial.Aspect.Ratio16x9) ?? Aspects.FirstOrDefault();

        // There is no notice when there was no previous selection, as on the first file type
        // choice.
        if (announce && previous != null)
            AspectChangedMessageShown = ShowAspectChangedMessage();
    }

    private async Task ShowAspectChangedMessage()
    {
        // The notice is secondary to the change (gating never depends on it), so a failure
        // to display it must never surface to the person as something having gone wrong.
        try
        {
            await NavigationService.ShowMessageDialog(AspectChangedMessage, DisplayName);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so AspectChangedMessageShown completes
            // normally.
            Log.Warning($"The dimensions message could not be shown: {ex.Message}");
        }
    }

    public IReadOnlyArray<Option<float>> Scales
    {
        get => _scales;
        set => Notifier.SetProperty(ref _scales, value);
    }

    public Option<Spatial.Aspect>? SelectedAspect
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

    /// <summary>
    /// Read at export time by CanExportDescendantRecords for Page parents.
    /// </summary>
    public bool IncludeNestedAnnotations
    {
        get => _includeNestedAnnotations;
        set
        {
            if (Notifier.SetProperty(ref _includeNestedAnnotations, value) == false)
                return;

            OnPropertyChanged(nameof(IncludeNestedAnnotations));
        }
    }

    /// <summary>
    /// Turning this off restores the default media types, not any custom set that was in place
    /// before.
    /// </summary>
    public bool IncludeAnnotationsOnly
    {
        get => _includeAnnotationsOnly;
        set
        {
            if (Notifier.SetProperty(ref _includeAnnotationsOnly, value) == false)
                return;

            // Settings are rewritten only on a real change. When restoring a set that is exactly
            // Treatment, the same set is written back.
            if (value)
                Settings.ImageMediaTypes = ReadOnlyArray.AsReadOnlyArrayOf(MediaType.Treatment);
            else
                Settings.ImageMediaTypes = _defaultSettings.ImageMediaTypes;

            OnPropertyChanged(nameof(IncludeAnnotationsOnly));
        }
    }

    /// <summary>
    /// Read during the walk by GetDescendantRecordsToExport for Document parents.
    /// </summary>
    public bool OnlyIncludeFirstPageOfFullDocuments
    {
        get => _onlyIncludeFirstPageOfFullDocuments;
        set
        {
            if (Notifier.SetProperty(ref _onlyIncludeFirstPageOfFullDocuments, value) == false)
                return;

            OnPropertyChanged(nameof(OnlyIncludeFirstPageOfFullDocuments));
        }
    }

    public bool PrefixFilenameWithOrder
    {
        get => _prefixFilenameWithOrder;
        set
        {
            if (Notifier.SetProperty(ref _prefixFilenameWithOrder, value) == false)
                return;

            OnPropertyChanged(nameof(PrefixFilenameWithOrder));
        }
    }

    /// <summary>
    /// Can change during a GetDescendantRecordsToExport walk, which raises a change notice at that
    /// point.
    /// </summary>
    public bool HasNotebooks
    {
        get => _hasNotebooks;
        set => Notifier.SetProperty(ref _hasNotebooks, value);
    }
}
