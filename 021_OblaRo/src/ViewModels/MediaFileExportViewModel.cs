/*
 * Dialog model for exporting the media files behind the selected case records. When the view
 * appears, it turns on the document and audiovisual options from what the selection contains and
 * restores the saved filename format. Confirming copies those choices into Settings and passes on
 * to the base export only when at least one media kind is included. GetRecordsToExport takes each
 * selected record, or a notebook's attachment, and recursively walks its descendants through
 * GetDescendantRecordsToExport. It then swaps each record for the unit whose file is actually
 * written, and removes duplicates.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

public partial interface IMediaFileExportViewModel : IDialogViewModel<DialogResult>
{
}

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaFileExportViewModel))]
public class MediaFileExportViewModel :
    ExportViewModelBase, IMediaFileExportViewModel
{
    private readonly ExportSettings _defaultSettings = new ExportSettings(); // the constructor applies SetDefaults

    private bool _includeDocumentsInMediaExport;
    private bool _includeAudiovisualsInMediaExport;
    private Option<FilenameFormat> _selectedMediaSourceFilenameFormat;

    public ObservableList<Option<FilenameFormat>> MediaSourceFilenameFormats { get; } = new();

    public MediaFileExportViewModel(ICaseContext caseContext, IViewModelContext viewModelContext) :
        base(caseContext, viewModelContext)
    {
        DisplayName = "Export Media Files";
        YesOkCaption = "Begin Export";
        MediaSourceFilenameFormats.SetItems(ReadOnlyArray.AsReadOnlyArray(new[]
        {
            Option.Create("Original", FilenameFormat.Original),
            Option.Create("Media ID", FilenameFormat.Id),
            Option.Create("Media ID and Name", FilenameFormat.IdName),
            Option.Create("Name", FilenameFormat.Name),
        }));
    }

    protected override async Task OnYesResult()
    {
        // With no format selected, the export falls back to Original.
        var selectedFormat = _selectedMediaSourceFilenameFormat?.Value ?? FilenameFormat.Original;

        Settings.MediaSourceFilenameFormat = selectedFormat;

        Settings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
        Settings.IncludeDocumentsInMediaExport = IncludeDocumentsInMediaExport;
        Settings.IncludeAudiovisualsInMediaExport = IncludeAudiovisualsInMediaExport;
        
        // The choices are saved even when both kinds are off, but the base result is then skipped,
        // so no export runs.
        if (!IncludeDocumentsInMediaExport && !IncludeAudiovisualsInMediaExport)
        {
            return;
        }
        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        // A kind is preselected only when the selection holds that kind. Notebooks switch on both,
        // because their attachments are not checked here.
        IncludeDocumentsInMediaExport = HasDocuments;
        IncludeAudiovisualsInMediaExport = HasAudiovisuals;

        var selectedFormat = Settings.MediaSourceFilenameFormat;
        // Tries the saved format first, then Original, then the first listed option.
        SelectedMediaSourceFilenameFormat = MediaSourceFilenameFormats
                .FirstOrDefault(f => f.Value == selectedFormat)
            ?? MediaSourceFilenameFormats
                .FirstOrDefault(f => f.Value == FilenameFormat.Original)
            ?? MediaSourceFilenameFormats.FirstOrDefault();
        UpdateOptions(true);
    }

    public async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport()
    {
        // The read context must stay open while children load during the walk, and it is disposed
        // once the list is built.
        using var repo = await CaseContext.Repository.OpenRead();
        return await GetRecordsToExport(Records, repo);
    }

    protected async Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport(IReadOnlyArray<ICaseRecord> records, IRepositoryReadContext repo)
    {
        var toExport = new List<IMediaRecord>();

        // Get all descendant and reattachment records first
        foreach (var r in records)
        {
            // One record can add both itself and its descendants, for example a notebook that has
            // an attachment and children.
            if (CanExportRecord(r, out var validRecordToExport))
            {
                toExport.Add(validRecordToExport);
            }
            if (CanExportDescendantRecords(r, out var parentRecord))
            {
                toExport.AddRange(await GetDescendantRecordsToExport(parentRecord, repo));
            }
        }

        // Records are rewritten in place. A record that expands into children is removed and its
        // children are appended at the end, so they are visited later too. The index then steps
        // back so the record that shifted into slot i is not skipped. Example: [unshared Doc A,
        // Page X] becomes [Page X, P1, P2], and i returns to 0 to handle Page X.
        for (int i = 0; i < toExport.Count; i++)
        {
            var r = toExport[i];
            switch (r)
            {
                case Document { IsFileShared: false } document:
                {
                    var pages = await document.GetChildren(repo);
                    toExport.RemoveAt(i);
                    toExport.AddRange(pages);
                    i--;
                    continue;
                }
                // A page of a shared document is replaced by the whole document, since the pages
                // share one file.
                case Page { Parent: { IsFileShared: true } document }:
                {
                    toExport[i] = document;
                    continue;
                }
                // This case must come before the next one, so that a treatment on a shared
                // document maps to the document and not to its page.
                case Treatment { Parent.Parent: { IsFileShared: true } document }:
                {
                    toExport[i] = document;
                    continue;
                }
                case Treatment { Parent: { } page }:
                {
                    toExport[i] = page;
                    continue;
                }
                // A treatment with no parent page has nothing to export and is dropped.
                case Treatment:
                {
                    toExport.RemoveAt(i);
                    i--;
                    continue;
                }
                case Audiovisual av:
                {
                    var segments = await av.GetChildren(repo);
                    toExport.RemoveAt(i);
                    toExport.AddRange(segments);
                    i--;
                    continue;
                }
                // A clip is replaced by its parent segment.
                case Clip { Parent: { } avSegment }:
                {
                    toExport[i] = avSegment;
                    continue;
                }
            }
        }
        // Many pages or clips can map to the same document or segment, so equivalent entries are
        // collapsed.
        return toExport.DistinctByEquivalence().ToReadOnly();
    }

    /// <summary>
    /// Checks the attachment, or the record itself, and rejects it when it has no children. A scene
    /// whose attachment is audiovisual is also rejected. Notebooks always descend. Media descends
    /// only when some lower media type, walked down until None, is listed in
    /// Settings.ImageMediaTypes.
    /// </summary>
    protected bool CanExportDescendantRecords(ICaseRecord? record, out IParentRecord parentRecord)
    {
        parentRecord = record?.GetAttachmentOrSelf() as IParentRecord;
        if (parentRecord == null || parentRecord.ChildCount == 0)
        {
            return false;
        }

        if (record is ISceneRecord && parentRecord is IAudiovisualRecord)
        {
            return false;
        }
        if (parentRecord is Notebook)
        {
            return true;
        }
        if (parentRecord is IParentMediaRecord parentMedia)
        {
            var childMediaType = parentMedia.MediaType.GetChildMediaType();
            while (childMediaType != MediaType.None)
            {
                if (Settings.ImageMediaTypes.Contains(childMediaType))
                {
                    return true;
                }
                childMediaType = childMediaType.GetChildMediaType();
            }
        }
        return false;
    }
    protected async Task<IReadOnlyArray<IMediaRecord>> GetDescendantRecordsToExport(IParentRecord parent, IRepositoryReadContext repo)
    {
        // The parent is checked again, so a direct caller gets the same filtering.
        if (!CanExportDescendantRecords(parent, out _))
        {
            return ReadOnlyArray<IMediaRecord>.Empty;
        }
        // Children have to be loaded before Children is read.
        await parent.LoadChildren(repo);

        var children = parent.Children.ToReadOnly<ICaseRecord>();
        switch (parent)
        {
            case Document:
            case Page:
            case DesignationScript:
            case IScriptRecord:
                break;
            case Notebook:
                // Only notebook children that have an attachment or act as containers are kept.
                // The casts assume every notebook child is a Notebook.
                children = children.Where(c => ((Notebook)c).Attachment != null || ((Notebook)c).IsContainer).ToReadOnly();
                break;
            default:
                // Any other parent type contributes no descendants.
                children = ReadOnlyArray<IMediaRecord>.Empty;
                break;
        }
        if (children.Count == 0)
        {
            return ReadOnlyArray<IMediaRecord>.Empty;
        }
        // Recurses through GetRecordsToExport, so nested notebooks and media are walked to any
        // depth.
        return await GetRecordsToExport(children, repo);
    }
    protected bool CanExportRecord(ICaseRecord? record, out IMediaRecord? validRecord)
    {
        // Uses the record itself when it is media, otherwise a notebook's attachment. It is
        // accepted only when its top-level media is a Document with documents included, or an
        // Audiovisual with audiovisuals included.
        validRecord = record as IMediaRecord ?? (record as Notebook)?.Attachment;
        if (validRecord == null)
        {
            return false;
        }
        if (validRecord.FindL1Media() is Document && IncludeDocumentsInMediaExport)
        {
            return true;
        }
        if (validRecord.FindL1Media() is Audiovisual && IncludeAudiovisualsInMediaExport)
        {
            return true;
        }
        return false;
    }

    public bool HasDocuments => Records.OfType<IMediaRecord>().Any(r => r.FindL1Media() is Document) || HasNotebooks;
    public bool HasAudiovisuals => Records.OfType<IMediaRecord>().Any(r => r.FindL1Media() is Audiovisual) || HasNotebooks;
    public bool HasNotebooks => Records.ContainsAnyOfType<Notebook>();

    public bool IncludeDocumentsInMediaExport
    {
        get => _includeDocumentsInMediaExport;
        set => Notifier.SetProperty(ref _includeDocumentsInMediaExport, value);
    }
    public bool IncludeAudiovisualsInMediaExport
    {
        get => _includeAudiovisualsInMediaExport;
        set => Notifier.SetProperty(ref _includeAudiovisualsInMediaExport, value);
    }

    public Option<FilenameFormat> SelectedMediaSourceFilenameFormat
    {
        get => _selectedMediaSourceFilenameFormat;
        set => Notifier.SetProperty(ref _selectedMediaSourceFilenameFormat, value);
    }
}
