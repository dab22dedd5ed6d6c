/*
 * Builds a package file from the Notebook records it is given by writing everything into a
 * temporary extract folder, recording each written file in a Manifest, and saving the extract to
 * Path at the end. Export drives ExportNotebooks, which writes the notebooks XML and then,
 * depending on the include flags in the shared export settings, collects treatments, documents,
 * audiovisuals and scripts reachable from the notebooks' attachments. Each ExportX helper copies
 * or serializes files into its subfolder of the extract and adds a manifest entry holding a fresh
 * Guid, the file size and a path relative to the extract root. Document and audiovisual copies are
 * preceded by loading their children, measuring their total size and, above one gigabyte, asking
 * the user to confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using Humanizer.Bytes;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.IO.Packaging;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// Package exporter; the include flags are read from ExportContext.Settings on every access, so
/// they reflect whatever the settings hold at that moment.
/// </summary>
public class PackageExport : PackageFile, IExportToFile
{
    #region Constructors

    /// <summary>
    /// A null records argument becomes an empty array, so Export then returns without writing
    /// anything; DisplayName falls back to an empty string when the base class has no Filename.
    /// </summary>
    public PackageExport(IReadOnlyArray<ICaseRecord> records, string outputPath, IExportContext exportContext)
        : base(outputPath, exportContext.FileManager)
    {
        ExportContext = exportContext;

        Records = records ?? ReadOnlyArray<ICaseRecord>.Empty;
        DisplayName = Filename ?? string.Empty;
    }

    /// <summary>
    /// Builds an exporter with no records, so the base Export does nothing unless a derived class
    /// overrides it.
    /// </summary>
    protected PackageExport(string outputPath, IExportContext exportContext)
        : this(null, outputPath, exportContext) { }

    #endregion

    #region Methods

    /// <summary>
    /// The clone is given the same Records instance and export context as this one, and only the
    /// output path differs.
    /// </summary>
    public IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new PackageExport(Records, newOutputPath, ExportContext);
    }

    /// <summary>
    /// Writes the package for the Notebook records only, skipping records of any other type. With
    /// no records at all it returns before creating a temporary extract, so no file is written and
    /// an existing file at Path is left in place.
    /// </summary>
    public virtual async Task Export(IExecutionStatus status)
    {
        if (Records.Count == 0) return;
        var manifest = new Manifest();
        // The extract lives in a temporary folder and is disposed when the method exits, including
        // when an exception or cancellation aborts the export.
        using var extract = CreateEmptyInTempFolder();

        var notebooks = Records.ToReadOnlyWhereOfType<Notebook>();
        await ExportNotebooks(notebooks, extract, manifest, status);

        // An existing package is deleted only after all content has been gathered, so a
        // cancellation or failure before this point leaves the previous file untouched.
        if (Exists) File.Delete(Path);
        extract.Save(Path, manifest);
        // Save gives no result, so success is checked by whether the target file exists
        // afterwards.
        if (!Exists) throw new Exception("Failed to save package.");
    }

    /// <summary>
    /// Writes all content for the given notebooks into the extract in a fixed order: notebooks XML,
    /// treatments, then documents and audiovisuals behind the size check, then designation lists
    /// and media scripts. The same attachment walk (descendant Notebook relations that have an
    /// attachment) feeds every section, and each section is gated by its own settings flag.
    /// </summary>
    protected async Task ExportNotebooks(
        IReadOnlyArray<Notebook> notebooks,
        PackageExtract extract,
        Manifest manifest,
        IExecutionStatus status)
    {
        // Loading descendants first makes the later FindRelations walks see subnotebooks and, when
        // treatments are included, the descendants of attachments too.
        if (IncludeSubnotebooks)
        {
            // NOTE: This need not preserve any nested structure
            // of hierarchies of notebooks arbitrarily deep.
            // But children of attachments must be.
            var includeAttachmentDescendants = IncludeTreatmentsInNotebooks;
            // The repository is opened for reading only while descendants are loaded and is
            // disposed at the end of this block.
            using var repo = await ExportContext.Repository.OpenRead();
            foreach (var n in notebooks)
                await repo.LoadDescendants(notebooks, includeAttachmentDescendants);
        }

        // Save everything as one xml document:
        var notebooksFilePath = System.IO.Path.Combine(extract.NotebooksPath, "Notebooks.xml");
        // All notebooks go into a single Notebooks.xml, which must exist on disk before its size
        // is read for the manifest entry.
        await new NotebooksXmlExport(notebooks, notebooksFilePath, ExportContext).Export(status);

        var entryGuid = Guid.NewGuid();
        var fileSize = new FileInfo(notebooksFilePath).Length;
        var relativeFilePath = System.IO.Path.GetRelativePath(extract.Path, notebooksFilePath);
        var notebookEntry = new NotebookEntry(entryGuid, fileSize, relativeFilePath);
        manifest.Entries.Add(notebookEntry);

        // Attachments of every descendant Notebook relation across all exported notebooks; every
        // later section derives its scenes from this list.
        var attachments = notebooks
            .SelectMany(n => n.FindRelations<Notebook>(RelationScope.Descendants,
                d => d.Attachment != null))
            .Select(d => d.Attachment)
            .ToList();

        var treatments = new List<IAnnotationRecord>();
        var documents = new List<Document>();
        // Treatments come from three sources: annotations under notebook attachments, designation
        // scenes and media scenes. They are merged and deduplicated once at the end, so a
        // treatment reached by several paths is written once.
        if (IncludeTreatmentsInNotebooks)
        {
            // Get all treatments, presumably for the exported selection, but don't assume:
            var notebookTreatments = notebooks
                .SelectMany(n => n.FindRelations<Notebook>(
                    RelationScope.Descendants,
                    d => d.Attachment != null))
                .SelectMany(a => a.Attachment?.FindRelations<IAnnotationRecord>(RelationScope.Descendants)
                                 ?? ReadOnlyArray<IAnnotationRecord>.Empty)
                .SelectMany(a => a.SharedAnnotations)
                .ToReadOnly();

            if (IncludeDesignationListsInNotebooks)
            {
                // Scenes are taken both from the children of attached designation scripts and from
                // designation scenes attached directly; their non-null attachments are what the
                // scene treatments are searched in.
                var designationScenes = attachments
                    .OfType<DesignationScript>()
                    .SelectMany(s => s.Children.ReadOnly)
                    .Concat(attachments.OfType<DesignationScene>())
                    .Select(d => d.Attachment)
                    .WhereNotNull()
                    .ToList();

                // Only Link relations whose attachment is an annotation record are followed, and
                // each linked annotation is expanded to its shared annotations before duplicates
                // are removed.
                var designationSceneTreatments = designationScenes
                    .SelectMany(n => n.FindRelations<Link>(
                        RelationScope.Descendants,
                        d => d.Attachment is IAnnotationRecord))
                    .Select(d => d.Attachment)
                    .Cast<IAnnotationRecord>()
                    .SelectMany(a => a.SharedAnnotations)
                    .DistinctByEquivalence()
                    .ToReadOnly();

                treatments.AddRange(designationSceneTreatments);
            }

            if (IncludeMediaScriptsInNotebooks)
            {
                var mediaScenes = attachments.OfType<MediaScript>()
                    .SelectMany(s => s.Children.ReadOnly)
                    .Concat(attachments.OfType<MediaScene>())
                    .Select(d => d.Attachment)
                    .WhereNotNull()
                    .ToList();

                // Media-scene attachments that are themselves annotations contribute their shared
                // annotations directly, while the next query adds annotations reached through Link
                // relations beneath the scenes.
                var mediaSceneTreatments = mediaScenes.OfType<IAnnotationRecord>()
                    .SelectMany(a => a.SharedAnnotations)
                    .ToReadOnly();

                var mediaScene2Treatments = mediaScenes.SelectMany(n => n.FindRelations<Link>(
                        RelationScope.Descendants,
                        d => d.Attachment is IAnnotationRecord))
                    .Select(d => d.Attachment)
                    .Cast<IAnnotationRecord>()
                    .SelectMany(a => a.SharedAnnotations)
                    .ToReadOnly();

                treatments.AddRange(mediaSceneTreatments);
                treatments.AddRange(mediaScene2Treatments);
            }

            treatments.AddRange(notebookTreatments);
            // Deduplication runs after all sources have been added, so ordering between sources
            // does not matter for which treatments are written.
            treatments.DedupeByEquivalence();

            ExportTreatments(treatments.ToReadOnly(), extract, manifest, status);
        }

        // Documents are collected from notebook attachments and, when enabled, from designation
        // and media scenes. Each source yields the level-1 Document behind an annotation or the
        // parent document of an attached Page, and the combined list is deduplicated.
        if (IncludeDocumentsInNotebooks)
        {
            // The filter keeps media records whose attachment, or the record itself, resolves to a
            // level-1 Document, and the select then resolves each kept record to that Document.
            var notebookDocuments = notebooks
                .SelectMany(n => n.FindRelations<Notebook>(
                    RelationScope.Descendants,
                    d => d.Attachment != null))
                .SelectMany(a => a.Attachment?.FindRelations<IMediaRecord>(RelationScope.Descendants,
                                     d => (d.GetAttachmentOrSelf(true) as IMediaRecord)?.FindL1Media() is Document)
                                 ?? ReadOnlyArray<IMediaRecord>.Empty)
                .Select(m => m.FindL1Media() as Document)
                .WhereNotNull()
                .ToReadOnly();

            if (IncludeDesignationListsInNotebooks)
            {
                var notebookAttachments = attachments.ToList();

                var designationScenes = notebookAttachments.OfType<DesignationScript>()
                    .SelectMany(s => s.Children.ReadOnly)
                    .Concat(notebookAttachments.OfType<DesignationScene>())
                    .Select(d => d.Attachment)
                    .WhereNotNull()
                    .ToList();

                // Two routes give documents here: annotation attachments through their shared
                // annotations' level-1 media, and Page attachments through their parent document;
                // non-Document media become null and are dropped.
                var designationListDocuments = designationScenes
                    .OfType<IAnnotationRecord>()
                    .SelectMany(a => a.SharedAnnotations)
                    .Select(a => a.FindL1Media() as Document)
                    .Concat(designationScenes.OfType<Page>()
                        .Select(a => a.Parent))
                    .WhereNotNull()
                    .ToReadOnly();

                var designationSceneDocuments = designationScenes
                    .SelectMany(n => n.FindRelations<Link>(RelationScope.Descendants,
                            d => d.Attachment is IAnnotationRecord)
                        .Select(r => r.Attachment)
                        .OfType<IAnnotationRecord>()
                        .SelectMany(a => a.SharedAnnotations)
                        .Select(a => a.FindL1Media() as Document))
                    .WhereNotNull()
                    .ToReadOnly();

                // Link relations that point at a Page contribute that page's parent document.
                var designationScene2Documents = designationScenes
                    .SelectMany(n => n.FindRelations<Link>(RelationScope.Descendants,
                            d => d.Attachment is Page)
                        .Select(r => r.Attachment)
                        .OfType<Page>()
                        .Select(a => a.Parent))
                    .ToReadOnly();

                documents.AddRange(designationListDocuments);
                documents.AddRange(designationSceneDocuments);
                documents.AddRange(designationScene2Documents);
            }

            if (IncludeMediaScriptsInNotebooks)
            {
                var notebookAttachments = attachments.ToList();

                var mediaScenes = notebookAttachments.OfType<MediaScript>()
                    .SelectMany(s => s.Children.ReadOnly)
                    .Concat(notebookAttachments.OfType<MediaScene>())
                    .Select(d => d.Attachment)
                    .WhereNotNull()
                    .ToList();

                // Mirrors the designation-scene document search for media scenes: direct
                // annotation attachments, Page attachments, then annotations and pages reached
                // through Link relations.
                var mediaSceneDocuments = mediaScenes
                    .OfType<IAnnotationRecord>()
                    .SelectMany(a => a.SharedAnnotations)
                    .Select(a => a.FindL1Media() as Document)
                    .Concat(mediaScenes.OfType<Page>()
                        .Select(a => a.Parent))
                    .WhereNotNull()
                    .ToReadOnly();

                var mediaScene2Documents = mediaScenes
                    .SelectMany(n => n.FindRelations<Link>(RelationScope.Descendants,
                            d => d.Attachment is IAnnotationRecord)
                        .Select(r => r.Attachment)
                        .OfType<IAnnotationRecord>()
                        .SelectMany(a => a.SharedAnnotations)
                        .Select(a => a.FindL1Media() as Document))
                    .WhereNotNull()
                    .ToReadOnly();

                var mediaScene3Documents = mediaScenes
                    .SelectMany(n => n.FindRelations<Link>(RelationScope.Descendants,
                            d => d.Attachment is Page)
                        .Select(r => r.Attachment)
                        .OfType<Page>()
                        .Select(a => a.Parent))
                    .ToReadOnly();

                documents.AddRange(mediaSceneDocuments);
                documents.AddRange(mediaScene2Documents);
                documents.AddRange(mediaScene3Documents);
            }

            documents.AddRange(notebookDocuments);
            documents.DedupeByEquivalence();
        }

        var audiovisuals = new List<Audiovisual>();
        // Audiovisuals follow the same pattern as documents: notebook attachments resolved to
        // level-1 Audiovisual media, plus those found in designation and media scenes, merged and
        // deduplicated.
        if (IncludeAudiovisualsInNotebooks)
        {
            var notebookAudiovisuals = notebooks
                .SelectMany(n => n.FindRelations<Notebook>(
                    RelationScope.Descendants,
                    d => d.Attachment != null))
                .SelectMany(a => a.Attachment?.FindRelations<IMediaRecord>(RelationScope.Descendants,
                                     d => (d.GetAttachmentOrSelf(true) as IMediaRecord)?.FindL1Media() is Audiovisual)
                                 ?? ReadOnlyArray<IMediaRecord>.Empty)
                .Select(m => m.FindL1Media() as Audiovisual)
                .WhereNotNull()
                .ToReadOnly();

            if (IncludeDesignationListsInNotebooks)
            {
                var designationScenes = attachments.OfType<DesignationScript>()
                    .SelectMany(s => s.Children.ReadOnly)
                    .Concat(attachments.OfType<DesignationScene>())
                    .Select(d => d.Attachment)
                    .WhereNotNull()
                    .ToList();

                // FindAudiovisualsInScenes covers direct scene attachments and Link relations
                // beneath the scenes.
                audiovisuals.AddRange(FindAudiovisualsInScenes(designationScenes));
            }

            if (IncludeMediaScriptsInNotebooks)
            {
                var mediaScenes = attachments.OfType<MediaScript>()
                    .SelectMany(s => s.Children.ReadOnly)
                    .Concat(attachments.OfType<MediaScene>())
                    .Select(d => d.Attachment)
                    .WhereNotNull()
                    .ToList();

                audiovisuals.AddRange(FindAudiovisualsInScenes(mediaScenes));
            }

            audiovisuals.AddRange(notebookAudiovisuals);
            audiovisuals.DedupeByEquivalence();
        }

        // When no documents or audiovisuals were collected, the repository is not read and the
        // user is not asked about size.
        if (documents.Count > 0 || audiovisuals.Count > 0)
        {
            var documentsReadOnly = documents.ToReadOnly();
            var audiovisualsReadOnly = audiovisuals.ToReadOnly();
            // Children (pages and segments) must be loaded before measuring and copying, since
            // both walk Children.
            await ExportContext.Repository.Read(async r =>
            {
                await r.LoadChildren(documentsReadOnly, status.CancellationToken);
                await r.LoadChildren(audiovisualsReadOnly, status.CancellationToken);
            });

            // The total counts only files that exist on disk; missing files add zero.
            var totalSizeBytes =
                MeasureDocumentFiles(documentsReadOnly, status)
                + MeasureAudiovisualFiles(audiovisualsReadOnly, status);

            // Example: 1.5 GB of files exceeds the 1 GB threshold and prompts. Yes copies the
            // files; No skips documents and audiovisuals while the rest of the package is still
            // written; Cancel throws and aborts the whole export.
            if (await ConfirmContentSize(ByteSize.FromBytes(totalSizeBytes)))
            {
                await ExportDocuments(documentsReadOnly, extract, manifest, status);
                ExportAudiovisuals(audiovisualsReadOnly, extract, manifest, status);
            }
        }

        if (IncludeDesignationListsInNotebooks)
        {
            // Designation lists are found as the level-1 DesignationScript of each
            // DesignationScene under the notebook attachments, deduplicated so that a script
            // reached through several scenes is written once.
            var designationLists = notebooks
                .SelectMany(n => n.FindRelations<Notebook>(
                    RelationScope.Descendants,
                    d => d != null))
                .SelectMany(a => a.Attachment?.FindRelations<DesignationScene>(RelationScope.Descendants,
                                     s => true)
                                 ?? ReadOnlyArray<DesignationScene>.Empty)
                .Select(r => r.FindL1Media() as DesignationScript)
                .WhereNotNull()
                .DistinctByEquivalence()
                .ToReadOnly();

            await ExportScripts(designationLists, extract, manifest, status);
        }

        if (IncludeMediaScriptsInNotebooks)
        {
            // Media scripts are found in the same way through MediaScene relations.
            var mediaScripts = notebooks
                .SelectMany(n => n.FindRelations<Notebook>(
                    RelationScope.Descendants,
                    d => d != null))
                .SelectMany(a => a.Attachment?.FindRelations<MediaScene>(RelationScope.Descendants,
                                     s => true)
                                 ?? ReadOnlyArray<MediaScene>.Empty)
                .Select(r => r.FindL1Media() as MediaScript)
                .WhereNotNull()
                .DistinctByEquivalence()
                .ToReadOnly();

            await ExportScripts(mediaScripts, extract, manifest, status);
        }
    }

    /// <summary>
    /// Writes each script to its own XML file named from its AutoId and adds a manifest entry whose
    /// type depends on the script's runtime type.
    /// </summary>
    protected async Task ExportScripts(IReadOnlyArray<IScriptRecord> scripts, PackageExtract extract,
        Manifest manifest, IExecutionStatus status)
    {
        var folderPath = extract.ScriptsPath;
        // The scene exports below receive this same context, so these settings are switched on
        // here to make them include transcripts and annotations.
        ExportContext.Settings.IncludeTranscriptsInScenes = true;
        ExportContext.Settings.IncludeAnnotationsInScenes = true;
        foreach (var s in scripts)
        {
            var filename = $"{s.AutoId}.xml";
            var destinationPath = System.IO.Path.Combine(folderPath, filename);
            // Only designation annotations are included in the script XML.
            await new ScenesXmlExport(s.AsReadOnlyArrayOf(), destinationPath, ExportContext)
            {
                AnnotationsFilter = AnnotationInclusion.Designations,
            }.Export(status);

            var extractPath = extract.Path;
            var scriptName = s.Name;
            var scriptId = s.Id;
            var fileSize = new FileInfo(destinationPath).Length;
            var relativeFilePath = System.IO.Path.GetRelativePath(extractPath, destinationPath);
            var entryGuid = Guid.NewGuid();
            // Media scripts and designation scripts get different entry types; a script of neither
            // type still has its file written but gets no manifest entry.
            if (s is MediaScript)
            {
                var mediaScriptEntry = new MediaScriptEntry(entryGuid, fileSize, relativeFilePath, scriptId, scriptName);
                manifest.Entries.Add(mediaScriptEntry);
            }
            else if (s is DesignationScript)
            {
                var designationListEntry = new DesignationListEntry(entryGuid, fileSize, relativeFilePath, scriptId,
                    scriptName);
                manifest.Entries.Add(designationListEntry);
            }
        }
    }

    /// <summary>
    /// Copies each document into the extract's documents folder. A shared-file document is one PDF
    /// with pages described only by manifest entries, while any other document is treated as images
    /// with one copied file per page.
    /// </summary>
    protected async Task ExportDocuments(IReadOnlyArray<Document> documents, PackageExtract extract, Manifest manifest,
        IExecutionStatus status)
    {
        if (documents.Count == 0) return;

        var folderPath = extract.DocumentsPath;
        foreach (var d in documents)
        {
            var sourcePath = string.Empty;
            var copiedToPath = string.Empty;
            var destinationFilePath = string.Empty;
            var destinationFileSize = 0L;
            var destinationRelativeFilePath = string.Empty;

            // Cancellation is checked once per document, before any of its files are copied.
            status.ThrowIfCancellationRequested();
            var packageFolderPath = extract.Path;
            var entryGuid = Guid.NewGuid();
            var name = d.Name;
            var id = d.Id;
            if (d.IsFileShared)
            {
                sourcePath = d.GetAbsoluteFilePath();
                // CopyToExport keeps the file's path relative to the case Documents folder, so the
                // destination is that relative path under the extract's documents folder.
                copiedToPath = CopyToExport(sourcePath, CaseFolder.Documents, folderPath);
                destinationFilePath = System.IO.Path.Combine(folderPath, copiedToPath);
                destinationFileSize = new FileInfo(destinationFilePath).Length;
                destinationRelativeFilePath = System.IO.Path.GetRelativePath(packageFolderPath, destinationFilePath);
                var pdfDocumentEntry = new PdfDocumentEntry(entryGuid, destinationFileSize,
                    destinationRelativeFilePath, id, name);
                manifest.Entries.Add(pdfDocumentEntry);

                // Add the pages:
                foreach (var p in d.Children)
                {
                    var pageName = p.Name;
                    var bates = p.BatesNumber;
                    var barcode = p.BarcodeId;
                    var pageNumber = p.GetPageNumberInFile();
                    var displayOrder = p.DisplayOrder;
                    // Page entries carry no file of their own; they point to the document entry's
                    // Guid and give the page number inside the PDF.
                    var pdfPageEntry =
                        new PdfPageEntry(Guid.NewGuid(), entryGuid, pageName, bates, barcode, pageNumber, displayOrder);
                    manifest.Entries.Add(pdfPageEntry);
                }
            }
            else
            {
                sourcePath = d.GetAbsoluteFilePath();
                destinationFilePath = CopyToExport(sourcePath, CaseFolder.Documents, folderPath);
                // The image document entry has no size or path because the document itself has no
                // single file; the page entries below carry them.
                var imageDocumentEntry = new ImageDocumentEntry(entryGuid, id, name);
                manifest.Entries.Add(imageDocumentEntry);

                foreach (var p in d.Children)
                {
                    // Each page's own file is copied, and its entry links back to the document
                    // through entryGuid.
                    sourcePath = p.GetAbsoluteFilePath();
                    copiedToPath = CopyToExport(sourcePath, CaseFolder.Documents, folderPath);
                    destinationFilePath = System.IO.Path.Combine(folderPath, copiedToPath);
                    var pName = p.Name;
                    var bates = p.BatesNumber;
                    var barcode = p.BarcodeId;
                    var weight = p.DisplayOrder;
                    var imagePageEntryGuid = Guid.NewGuid();
                    destinationFileSize = new FileInfo(destinationFilePath).Length;
                    destinationRelativeFilePath = System.IO.Path.GetRelativePath(packageFolderPath, destinationFilePath);
                    var imagePageEntry = new ImagePageEntry(imagePageEntryGuid, destinationFileSize,
                        destinationRelativeFilePath, entryGuid, pName, bates, barcode, weight);
                    manifest.Entries.Add(imagePageEntry);
                }
            }
        }
    }

    /// <summary>
    /// Copies each audiovisual's segment files into the extract. An audiovisual is included only if
    /// it has at least one segment and every segment resolves to an existing file; otherwise it is
    /// skipped and an ExportException is added to status.Exceptions, so the export continues.
    /// </summary>
    protected void ExportAudiovisuals(IReadOnlyArray<Audiovisual> audiovisuals, PackageExtract extract,
        Manifest manifest, IExecutionStatus status)
    {
        if (audiovisuals.Count == 0) return;
        var folderPath = extract.AudiovisualsPath;
        var packagePath = extract.Path;
        foreach (var a in audiovisuals)
        {
            status.ThrowIfCancellationRequested();
            var segments = a.Children.ReadOnly;
            var resolvedSegments = new List<(AudiovisualSegment Segment, string EffectivePath)>(segments.Count);
            var unresolvedSegmentNames = new List<string>();
            foreach (var s in segments)
            {
                // Segment paths are resolved before anything is copied, so a partly missing
                // audiovisual never leaves copied files or manifest entries behind.
                if (s.TryFindExistingMediaPath(out var effectivePath))
                    resolvedSegments.Add((s, effectivePath));
                else
                    unresolvedSegmentNames.Add(s.Filename ?? s.MediaId.ToString());
            }

            // Example: three segments with one file missing gives a message naming that one
            // segment, by filename or else by MediaId, and nothing from this audiovisual is
            // exported.
            if (segments.Count == 0 || unresolvedSegmentNames.Count > 0)
            {
                var reason = unresolvedSegmentNames.Count > 0
                    ? $" Missing: {string.Join(", ", unresolvedSegmentNames)}."
                    : " It has no segments.";
                status.Exceptions.Add(new ExportException(
                    $"Audiovisual '{a.Id}' was not included in the package because one or more of its files could not be found.{reason}",
                    this));
                continue;
            }

            var audiovisualEntryGuid = Guid.NewGuid();
            manifest.Entries.Add(new AudiovisualEntry(audiovisualEntryGuid, a.Id, a.Name));
            foreach (var (s, destinationFilePath) in resolvedSegments)
            {
                status.ThrowIfCancellationRequested();
                // Copies from the resolved path found earlier, keeping its path relative to the
                // case Audiovisuals folder.
                var copiedToPath = CopyToExport(destinationFilePath, CaseFolder.Audiovisuals, folderPath);
                var absDestinationFilePath = System.IO.Path.Combine(folderPath, copiedToPath);
                var destinationFileSize = new FileInfo(absDestinationFilePath).Length;
                var destinationRelativeFilePath = System.IO.Path.GetRelativePath(packagePath, absDestinationFilePath);
                var limit = s.Limit;
                // A segment without a Limit records start and stop as zero seconds, and missing
                // attributes give a rotation of zero degrees.
                var segmentEntry = new AudiovisualSegmentEntry(
                    Guid.NewGuid(),
                    destinationFileSize,
                    destinationRelativeFilePath,
                    audiovisualEntryGuid,
                    s.Name,
                    s.BarcodeId,
                    s.DisplayOrder,
                    limit?.StartTime.TotalSeconds ?? 0,
                    limit?.StopTime.TotalSeconds ?? 0,
                    s.Attributes?.RotationDegrees ?? 0f);

                manifest.Entries.Add(segmentEntry);
            }
        }
    }

    /// <summary>
    /// Finds the level-1 Audiovisual media for the given scene attachments from three routes:
    /// shared annotations of annotation attachments, the attachments' own media when they are not
    /// annotations, and attachments of Link relations beneath them. Non-audiovisual results are
    /// dropped and duplicates removed.
    /// </summary>
    private static IReadOnlyArray<Audiovisual> FindAudiovisualsInScenes(IReadOnlyList<IMediaRecord> sceneAttachments)
    {
        var attachmentTreatmentMedia = sceneAttachments.OfType<IAnnotationRecord>()
            .SelectMany(a => a.SharedAnnotations)
            .Select(a => a.FindL1Media() as Audiovisual);

        var attachmentScriptMedia = sceneAttachments.Where(a => a is not IAnnotationRecord)
            .Select(a => a.FindL1Media() as Audiovisual);

        var linkedMedia = sceneAttachments.SelectMany(n => n.FindRelations<Link>(RelationScope.Descendants,
                d => d.Attachment != null))
            .Select(l => l.Attachment)
            .WhereNotNull()
            .SelectMany(Select);

        // A non-annotation record yields its own level-1 media as a one-item array, or an empty
        // one if that media is not an Audiovisual; an annotation yields the media of each shared
        // annotation, with nulls removed afterwards.
        IEnumerable<Audiovisual> Select(IMediaRecord m)
        {
            if (m is not IAnnotationRecord a) return (m.FindL1Media() as Audiovisual).AsReadOnlyArrayOfWhereNotNull();
            return a.SharedAnnotations.Select(x => x.FindL1Media() as Audiovisual);
        }

        return attachmentTreatmentMedia
            .Concat(attachmentScriptMedia)
            .Concat(linkedMedia)
            .WhereNotNull()
            .DistinctByEquivalence();
    }

    /// <summary>
    /// Sums on-disk sizes the same way ExportDocuments copies: a shared-file document counts its
    /// one file, any other document counts each page's file.
    /// </summary>
    private static long MeasureDocumentFiles(IReadOnlyArray<Document> documents, IExecutionStatus status)
    {
        long total = 0;
        foreach (var d in documents)
        {
            status.ThrowIfCancellationRequested();
            if (d.IsFileShared)
            {
                total += GetFileSize(d.GetAbsoluteFilePath());
            }
            else
            {
                foreach (var p in d.Children)
                {
                    total += GetFileSize(p.GetAbsoluteFilePath());
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Only segments whose media path resolves are counted, so audiovisuals later skipped for
    /// missing files still contribute their found segments.
    /// </summary>
    private static long MeasureAudiovisualFiles(IReadOnlyArray<Audiovisual> audiovisuals, IExecutionStatus status)
    {
        long total = 0;
        foreach (var a in audiovisuals)
        {
            status.ThrowIfCancellationRequested();
            foreach (var s in a.Children)
            {
                if (s.TryFindExistingMediaPath(out var path))
                    total += GetFileSize(path);
            }
        }

        return total;
    }

    /// <summary>
    /// Null or nonexistent paths count as zero bytes rather than throwing.
    /// </summary>
    private static long GetFileSize(string? path)
    {
        if (path is null || !File.Exists(path)) return 0;
        return new FileInfo(path).Length;
    }

    /// <summary>
    /// Returns true without asking when the content is at most one gigabyte. Above that it asks the
    /// user: Cancel throws OperationCanceledException, No returns false, and any other result
    /// returns true.
    /// </summary>
    private async Task<bool> ConfirmContentSize(ByteSize contentSize)
    {
        var threshold = ByteSize.FromGigabytes(1);
        if (contentSize <= threshold) return true;

        var message = ExportContext.NavigationService.CreateMessageDialog()!;
        message.Message = $"This package will include a combined total of {contentSize.Humanize()} "
                          + "of document and audiovisual files."
                          + Str.Nl2
                          + "Do you wish to continue including these files?";
        message.ButtonOrder = MessageBoxButtonOrder.YesNo;
        message.YesOkCaption = "Yes";
        message.IsNoOptionVisible = true;
        message.IsCancelOptionVisible = true;

        var result = await message.ShowDialog();
        if (result is DialogResult.Cancel) throw new OperationCanceledException();

        return result != DialogResult.No;
    }

    /// <summary>
    /// Copies the source file at path to the specified folder, while preserving the directory structure of its container folder type,
    /// and returns the path, relative to the destination folder.
    /// </summary>
    /// <exception cref="ExportException"></exception>
    private string CopyToExport(string path, CaseFolder sourceFolder, string destinationFolder)
    {
        // The source must lie under the case folder of the given type; if no relative path can be
        // formed, an ExportException aborts the export.
        var sourceFolderPath = ExportContext.CasePaths.GetAbsoluteFolderPath(sourceFolder);
        if (!ExportContext.FileManager.TryGetRelativePath(sourceFolderPath, path, out var relativeFilePath))
        {
            throw new ExportException("Could not acquire the relative path.");
        }

        var destinationFilePath = System.IO.Path.Combine(destinationFolder, relativeFilePath);
        // Subfolders from the relative path are created first, and an existing file at the
        // destination is overwritten.
        ExportContext.FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(destinationFilePath));
        File.Copy(path, destinationFilePath, true);
        return relativeFilePath;
    }

    /// <summary>
    /// Serializes each treatment as its DTO to an XML file named by the treatment's Filename in the
    /// treatments folder and records it in the manifest. Designations are skipped here, and so are
    /// clips whose media file cannot be found.
    /// </summary>
    protected void ExportTreatments(IReadOnlyArray<IAnnotationRecord> treatments, PackageExtract extract,
        Manifest manifest, IExecutionStatus status)
    {
        var folderPath = extract.TreatmentsPath;
        foreach (var t in treatments)
        {
            status.ThrowIfCancellationRequested();
            if (t is Designation) continue;
            if (t is Clip c && !c.TryFindExistingMediaPath(out _)) continue;
            var target = DtoHelper.CreateTreatmentDto(t);
            var destinationFilename = t.Filename;
            var destinationFilePath = System.IO.Path.Combine(folderPath, destinationFilename);
            // The file has to be written before its size and relative path are read for the entry.
            XmlUtil.Save(target, destinationFilePath, ExportContext.FileManager);
            var entryGuid = Guid.NewGuid();
            var fileSize = new FileInfo(destinationFilePath).Length;
            var relativeFilePath = System.IO.Path.GetRelativePath(extract.Path, destinationFilePath);
            var treatmentEntry = new TreatmentEntry(entryGuid, fileSize, relativeFilePath);
            manifest.Entries.Add(treatmentEntry);
        }
    }

    #endregion

    #region Properties

    public IReadOnlyArray<ICaseRecord> Records { get; }
    public string DisplayName { get; }
    public bool IncludeSubnotebooks => ExportContext.Settings.IncludeSubnotebooks;
    /// <summary>
    /// Reads the annotations setting; the treatment naming is used throughout this exporter.
    /// </summary>
    public bool IncludeTreatmentsInNotebooks => ExportContext.Settings.IncludeAnnotationsInNotebooks;
    public bool IncludeMediaScriptsInNotebooks => ExportContext.Settings.IncludeMediaScriptsInNotebooks;
    public bool IncludeDesignationListsInNotebooks => ExportContext.Settings.IncludeDesignationListsInNotebooks;
    public bool IncludeDocumentsInNotebooks => ExportContext.Settings.IncludeDocumentsInNotebooks;
    public bool IncludeAudiovisualsInNotebooks => ExportContext.Settings.IncludeAudiovisualsInNotebooks;
    public IExportContext ExportContext { get; }

    #endregion
}
