/*
 * Builds a media-file export dialog and turns the selected case records into the media records
 * whose files are written out. When the view appears, it sets the include flags from the kinds of
 * media in the selection and restores the last filename format from settings. On confirmation it
 * saves the choices back to settings, and it continues the base export only if at least one kind
 * is included. GetRecordsToExport takes each record, and recursively its descendants, through
 * CanExportRecord and CanExportDescendantRecords. It then collapses the list to the level that
 * carries a file and drops equivalent duplicates.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.IO;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaFileExportViewModel))]
public class MediaFileExportViewModel
    : ExportViewModelBase, IMediaFileExportViewModel
{
    #region Construction and Destruction

    public MediaFileExportViewModel(
        Services.ICaseContext caseContext,
        IViewModelContext viewModelContext) :
        base(caseContext, viewModelContext)
    {
        _defaultSettings = new();
        _defaultSettings.SetDefaults();

        DisplayName = "Export Media Files";
        YesOkCaption = "Begin Export";

        // The fallback in OnViewAppearing looks up the Original entry by value, so that entry has
        // to stay in this list.
        MediaSourceFilenameFormats.SetItems(
        [
            Option.Create("Original", FilenameFormat.Original),
            Option.Create("Media ID", FilenameFormat.Id),
            Option.Create("Media ID and Name", FilenameFormat.IdName),
            Option.Create("Name", FilenameFormat.Name)
        ]);
    }

    #endregion

    #region Overrides

    /// <summary>
    /// A null selection is saved as Original. The settings are saved even when export is then
    /// skipped, so the choices are kept.
    /// </summary>
    protected override async Task OnYesResult()
    {
        var fileNameFormat =
            SelectedMediaSourceFilenameFormat?.Value ?? FilenameFormat.Original;

        Settings.MediaSourceFilenameFormat =
            fileNameFormat;

        Settings.ConfirmBeforeOverwrite =
            ConfirmBeforeOverwrite;

        Settings.IncludeDocumentsInMediaExport =
            IncludeDocumentsInMediaExport;

        Settings.IncludeAudiovisualsInMediaExport =
            IncludeAudiovisualsInMediaExport;

        // Returning before base.OnYesResult means nothing is exported when both kinds are
        // unchecked.
        if (!IncludeDocumentsInMediaExport &&
            !IncludeAudiovisualsInMediaExport)
        {
            return;
        }

        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        // A selection with any notebook turns both flags on, because HasDocuments and
        // HasAudiovisuals also include HasNotebooks.
        IncludeDocumentsInMediaExport = HasDocuments;
        IncludeAudiovisualsInMediaExport = HasAudiovisuals;

        var lastFilenameFormat = Settings.MediaSourceFilenameFormat;
        // The lookup tries the saved format first, then Original, then the first option, so a
        // saved value that is not in the list falls back to Original.
        SelectedMediaSourceFilenameFormat =
            MediaSourceFilenameFormats
            .FirstOrDefault(f => f.Value == lastFilenameFormat) ??
            MediaSourceFilenameFormats
            .FirstOrDefault(f => f.Value == FilenameFormat.Original) ??
            MediaSourceFilenameFormats
            .FirstOrDefault();

        UpdateOptions(true);
    }

    #endregion

    #region Methods

    public async Task<IReadOnlyArray<IMediaRecord>>
    GetRecordsToExport()
    {
        // The read context is disposed only after the awaited inner call has finished with it.
        using var repo =
            await CaseContext.Repository.OpenRead();

        return await GetRecordsToExport(Records, repo);
    }

    /// <summary>
    /// Each record can add itself, or a notebook's attachment, and also its expanded descendants.
    /// The second loop then rewrites entries in place, so the result holds file-level records.
    /// </summary>
    protected async Task<IReadOnlyArray<IMediaRecord>>
    GetRecordsToExport(
        IReadOnlyArray<ICaseRecord> records,
        Data.IRepositoryReadContext repo)
    {
        var toExport = new List<IMediaRecord>();

        foreach (var record in records)
        {
            if (CanExportRecord(record, out var validRecord))
            {
                toExport.Add(validRecord);
            }

            if (CanExportDescendantRecords(
                record,
                out var parentRecord))
            {
                toExport.AddRange(
                await GetDescendantRecordsToExport(
                    parentRecord,
                    repo));
            }
        }

        // When an entry is removed and its replacements are appended, i-- re-examines the slot.
        // For example, [DocA unshared, Clip] becomes [Clip, P1, P2] and Clip is handled next.
        // Appended pages are reached later in this same loop.
        for (var i = 0; i < toExport.Count; i++)
        {
            var toExportRecord = toExport[i];
            switch (toExportRecord)
            {
                // A document whose file is not shared is replaced by its pages. A shared-file
                // document stays as one entry.
                case Document document:
                    if (!document.IsFileShared)
                    {
                        var pages =
                            await document.GetChildren(repo);

                        toExport.RemoveAt(i);
                        toExport.AddRange(pages);
                        i--;
                    }
                    break;
                // A page whose document shares one file collapses to that document.
                case Page { Parent: { IsFileShared: true } document }:
                    toExport[i] = document;
                    break;
                // A treatment maps to its page's shared-file document if there is one, otherwise
                // to its page, and it is dropped if it has no parent.
                case Treatment treatment:
                    {
                        var document =
                            treatment.Parent?.Parent;

                        if (document is { IsFileShared: true })
                        {
                            toExport[i] = document;
                        }
                        else if (treatment.Parent is { } page)
                        {
                            toExport[i] = page;
                        }
                        else
                        {
                            toExport.RemoveAt(i);
                            i--;
                        }

                        break;
                    }
                // An audiovisual is always replaced by its children.
                case Audiovisual audiovisual:
                    {
                        var segments =
                            await audiovisual.GetChildren(repo);

                        toExport.RemoveAt(i);
                        toExport.AddRange(segments);
                        i--;
                    }
                    break;
                case Clip clip:
                    // A clip becomes its parent when it has one, otherwise it stays as is.
                    toExport[i] = ((IMediaRecord?)clip.Parent ?? clip)!;
                    break;
            }
        }

        // Several pages or clips can collapse to the same parent, so equivalent entries are
        // removed here.
        return toExport
            .DistinctByEquivalence()
            .ToReadOnly();
    }

    /// <summary>
    /// The attachment is used in place of the record when there is one. This returns false when
    /// there are no children, and for a scene record whose parent is an audiovisual. Notebooks are
    /// always expanded.
    /// </summary>
    protected bool CanExportDescendantRecords(
        ICaseRecord? record,
        out IParentRecord parentRecord)
    {
        parentRecord =
            record?.GetAttachmentOrSelf() as IParentRecord ??
            null!;

        if (parentRecord == null! ||
            parentRecord.ChildCount == 0)
        {
            return false;
        }

        if (record is ISceneRecord &&
            parentRecord is IAudiovisualRecord)
        {
            return false;
        }

        if (parentRecord is Notebook)
        {
            return true;
        }

        if (parentRecord is IParentMediaRecord cm)
        {
            // The walk goes down the child media types until it reaches default. If any level
            // appears in Settings.ImageMediaTypes, the descendants are exported.
            var t = cm.MediaType.GetChildMediaType();
            while (t != default)
            {
                if (Settings.ImageMediaTypes.Contains(t))
                {
                    return true;
                }

                t = t.GetChildMediaType();
            }
        }

        return false;
    }

    protected async Task<IReadOnlyArray<IMediaRecord>>
    GetDescendantRecordsToExport(
        IParentRecord parent,
        Data.IRepositoryReadContext repo)
    {
        // The check is repeated so that recursive calls stop early on childless or excluded
        // parents.
        if (!CanExportDescendantRecords(parent, out var p))
        {
            return ReadOnlyArray<IMediaRecord>.Empty;
        }

        // Children must be loaded before Children is read.
        await parent.LoadChildren(repo);

        var children =
            parent.Children.ToReadOnly<ICaseRecord>();

        // Documents, pages, designation scripts and script records keep all their children.
        // Notebooks keep only the children that have an attachment or are containers. Any other
        // parent yields nothing.
        if (parent is not (
            Document or
            Page or
            DesignationScript or
            IScriptRecord))
        {
            children = parent switch
            {
                Notebook =>
                    children
                    .Where(c => ((Notebook)c).Attachment != null ||
                                ((Notebook)c).IsContainer)
                    .ToReadOnly(),
                _ =>
                    ReadOnlyArray<IMediaRecord>.Empty,
            };
        }

        if (children.Count == 0)
        {
            return ReadOnlyArray<IMediaRecord>.Empty;
        }

        // This recursion sends the children through the same filtering and normalisation, so the
        // depth follows the record hierarchy.
        return
            await GetRecordsToExport(
                children,
                repo);
    }

    /// <summary>
    /// A record qualifies when it is a media record, or a notebook with an attachment, and its
    /// level-1 media is a Document or Audiovisual whose kind is currently included.
    /// </summary>
    protected bool CanExportRecord(
        ICaseRecord? record,
        out IMediaRecord validRecord)
    {
        object cr = record as IMediaRecord ??
            (record as Notebook)?.Attachment!;

        validRecord = (cr as IMediaRecord)!;

        if (validRecord == null)
        {
            return false;
        }

        if (validRecord.FindL1Media() is
                Document &&
            IncludeDocumentsInMediaExport)
        {
            return true;
        }

        if (validRecord.FindL1Media() is
                Audiovisual &&
            IncludeAudiovisualsInMediaExport)
        {
            return true;
        }

        return false;
    }

    #endregion

    #region Properties

    private readonly ExportSettings _defaultSettings;

    public ObservableList<Option<FilenameFormat>>
    MediaSourceFilenameFormats { get; } = [];

    /// <summary>
    /// A notebook in the selection counts as containing both documents and audiovisuals.
    /// </summary>
    public bool HasDocuments =>
        Records
        .OfType<IMediaRecord>()
        .Any(r => r.FindL1Media() is Document) ||
        HasNotebooks;

    public bool HasAudiovisuals =>
        Records
        .OfType<IMediaRecord>()
        .Any(r => r.FindL1Media() is Audiovisual) ||
        HasNotebooks;

    public bool HasNotebooks =>
        Records.ContainsAnyOfType<Notebook>();

    private bool _includeDocumentsInMediaExport;
    /// <summary>
    /// The setter raises change notification through Notifier.SetProperty. CanExportRecord reads
    /// this flag during export.
    /// </summary>
    public bool IncludeDocumentsInMediaExport
    {
        get => _includeDocumentsInMediaExport;
        set => Notifier.SetProperty(
            ref _includeDocumentsInMediaExport, value);
    }

    private bool _includeAudiovisualsInMediaExport;
    public bool IncludeAudiovisualsInMediaExport
    {
        get => _includeAudiovisualsInMediaExport;
        set => Notifier.SetProperty(
            ref _includeAudiovisualsInMediaExport, value);
    }

    private Option<FilenameFormat>? _selectedMediaSourceFilenameFormat;
    /// <summary>
    /// OnYesResult falls back to Original when this is null.
    /// </summary>
    public Option<FilenameFormat>? SelectedMediaSourceFilenameFormat
    {
        get => _selectedMediaSourceFilenameFormat;
        set => Notifier.SetProperty(
            ref _selectedMediaSourceFilenameFormat, value);
    }
    #endregion
}
