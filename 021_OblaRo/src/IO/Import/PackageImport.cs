/*
 * Imports a package file: it extracts the package to a temporary folder, reads the manifest, and
 * shows a dialog that offers only the kinds of content the manifest contains. After the user
 * confirms, it runs one step for each selected kind in a fixed order: documents, audiovisuals,
 * treatments, designation lists, media scripts, then notebooks. Each step gets an equal share of
 * the progress. Media keys from each step build up in one list that is handed to the later steps.
 * Failures go into the status's exception list instead of escaping Import.
 */
using OblaRo.Collections;
using OblaRo.Dto.Drawing;
using OblaRo.IO.Packaging;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels.IO;

namespace OblaRo.IO.Import
{
    public class PackageImport : PackageFile, IFileImport
    {
        /// <summary>
        /// Holds the notebook imports that finished without an exception. Only Import fills it, and
        /// only when notebooks were selected and present.
        /// </summary>
        private List<NotebooksXmlImport> Notebooks { get; } = [];

        /// <summary>
        /// Passes a null parent, so the sub-imports are created without a parent record.
        /// </summary>
        public PackageImport(string path, IImportContext importContext) : this(path, null, importContext) { }

        /// <summary>
        /// The base class gets the path and the context's file manager. If the base yields no
        /// Filename, construction fails with an ArgumentException before any import state is set.
        /// </summary>
        public PackageImport(string path, IParentRecord? parent, IImportContext importContext) : base(path, importContext.FileManager)
        {
            ImportContext = importContext;
            DisplayName = Filename ?? throw new ArgumentException("No filename found in path.");
            Parent = parent;
        }

        public IImportContext ImportContext { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Handed to every CreateImports call, so designation list, media script and notebook
        /// imports share this parent. It may be null.
        /// </summary>
        public IParentRecord? Parent { get; }

        public async Task Import(IExecutionStatus status)
        {
            try
            {
                // The extract is awaited first so that the using block disposes it on every later
                // path, including when the user declines the dialog.
                var extract = await ExtractToTempFolder();

                using (extract)
                {
                    var manifest = extract.LoadManifest();

                    IImportPackageViewModel vm = ImportContext.CreatePackageImportDialog();
                    // Each Can flag is true only if at least one manifest entry has that kind.
                    // Each Include flag starts equal to it, so every available kind is
                    // preselected.
                    vm.CanIncludeDocuments = manifest.Entries.Any(e => e is ImageDocumentEntry or PdfDocumentEntry);
                    vm.IncludeDocuments = vm.CanIncludeDocuments;

                    vm.CanIncludeAudiovisuals = manifest.Entries.Any(e => e is AudiovisualEntry);
                    vm.IncludeAudiovisuals = vm.CanIncludeAudiovisuals;

                    vm.CanIncludeTreatments = manifest.Entries.Any(e => e is TreatmentEntry);
                    vm.IncludeTreatments = vm.CanIncludeTreatments;

                    vm.CanIncludeNotebooks = manifest.Entries.Any(e => e is NotebookEntry);
                    vm.IncludeNotebooks = vm.CanIncludeNotebooks;

                    vm.CanIncludeDesignationLists = manifest.Entries.Any(e => e is DesignationListEntry);
                    vm.IncludeDesignationLists = vm.CanIncludeDesignationLists;

                    vm.CanIncludeMediaScripts = manifest.Entries.Any(e => e is MediaScriptEntry);
                    vm.IncludeMediaScripts = vm.CanIncludeMediaScripts;

                    // Any result other than Yes ends the import with nothing imported. The extract
                    // is still disposed.
                    if (await vm.ShowDialog() != DialogResult.Yes)
                        return;

                    // The user's choices are read once into locals after the dialog closes, and
                    // every step decision below uses these copies.
                    var includeDocuments = vm.IncludeDocuments;
                    var includeAudiovisuals = vm.IncludeAudiovisuals;
                    var includeTreatments = vm.IncludeTreatments;
                    var includeNotebooks = vm.IncludeNotebooks;
                    var includeDesignationLists = vm.IncludeDesignationLists;
                    var includeMediaScripts = vm.IncludeMediaScripts;

                    // Track media IDs that need to be re-linked
                    var importedMediaKeys = new List<MediaDatabaseKey>();

                    // One slot per selected kind, plus a leading 1 that no step uses. For example,
                    // with documents and notebooks selected, steps is 3, each step's range is 1/3,
                    // and one third of the range is left unassigned.
                    var steps = 1 +
                        (includeDocuments ? 1 : 0) +
                        (includeAudiovisuals ? 1 : 0) +
                        (includeTreatments ? 1 : 0) +
                        (includeDesignationLists ? 1 : 0) +
                        (includeMediaScripts ? 1 : 0) +
                        (includeNotebooks ? 1 : 0);

                    // Documents and audiovisuals run first. Their keys are in the list before
                    // treatments, designation lists, media scripts and notebooks receive it.
                    if (includeDocuments)
                    {
                        var importedMedia = await ImportDocuments(manifest, extract.Path, status.ToRange(1f / steps));
                        importedMediaKeys.AddRange(importedMedia.ImportedMediaKeys);
                    }

                    if (includeAudiovisuals)
                    {
                        var importedMedia = await ImportAudiovisuals(manifest, extract.Path, status.ToRange(1f / steps));
                        importedMediaKeys.AddRange(importedMedia.ImportedMediaKeys);
                    }

                    if (includeTreatments)
                    {
                        // Each path is the extract folder joined with the entry's relative path.
                        var treatmentPaths = manifest.Entries
                            .OfType<TreatmentEntry>()
                            .Select(e => System.IO.Path.Combine(extract.Path, e.RelativePath))
                            .ToReadOnly();

                        // Treatments are skipped when the manifest has none, so their progress
                        // share is never reported. Designation lists and media scripts have no
                        // such check; with no paths, their loops simply do not run.
                        if (treatmentPaths.Count > 0)
                        {
                            // Receives the keys gathered so far. Its own keys are added afterward
                            // for the steps that follow.
                            var importedMedia = await ImportTreatments(treatmentPaths, importedMediaKeys.AsReadOnlyArray(), status.ToRange(1f / steps));
                            importedMediaKeys.AddRange(importedMedia.ImportedMediaKeys);
                        }
                    }

                    if (includeDesignationLists)
                    {
                        var xmlPaths = manifest.Entries
                            .OfType<DesignationListEntry>()
                            .Select(e => System.IO.Path.Combine(extract.Path, e.RelativePath))
                            .ToReadOnly();

                        var importedMedia = await ImportDesignationLists(xmlPaths, importedMediaKeys.AsReadOnlyArray(), status.ToRange(1f / steps));
                        importedMediaKeys.AddRange(importedMedia.ImportedMediaKeys);
                    }

                    if (includeMediaScripts)
                    {
                        var xmlPaths = manifest.Entries
                            .OfType<MediaScriptEntry>()
                            .Select(e => System.IO.Path.Combine(extract.Path, e.RelativePath))
                            .ToReadOnly();

                        var importedMedia = await ImportMediaScripts(xmlPaths, importedMediaKeys.AsReadOnlyArray(), status.ToRange(1f / steps));
                        importedMediaKeys.AddRange(importedMedia.ImportedMediaKeys);
                    }

                    if (includeNotebooks)
                    {
                        var notebookPaths = manifest.Entries
                            .OfType<NotebookEntry>()
                            .Select(e => System.IO.Path.Combine(extract.Path, e.RelativePath))
                            .ToReadOnly();

                        if (notebookPaths.Count > 0)
                        {
                            var notebooks = await ImportNotebooks(notebookPaths, importedMediaKeys.AsReadOnlyArray(), status.ToRange(1f / steps));
                            // Notebooks add no media keys. The finished imports are kept in the
                            // Notebooks property instead.
                            Notebooks.AddRange(notebooks);
                        }
                    }
                }
            }
            catch (AggregateException aex)
            {
                // An AggregateException is unwrapped so that each inner exception is recorded
                // separately.
                status.Exceptions.AddRange(aex.InnerExceptions.ToReadOnly());
            }
            catch (Exception ex)
            {
                // Everything else lands here, including OperationCanceledException rethrown by a
                // step. So a cancelled import ends quietly with the exception recorded.
                status.Exceptions.Add(ex);
            }
        }

        /// <summary>
        /// Creates one import per XML path through the context and runs them one after another,
        /// each in a 1/count slice of the progress. Their results are combined into one result. A
        /// failing source is recorded and the loop moves on, while cancellation is rethrown to the
        /// caller.
        /// </summary>
        protected async Task<IMediaImportResult> ImportDesignationLists(
            IReadOnlyArray<string> xmlPaths,
            IReadOnlyArray<MediaDatabaseKey> importedMediaIds,
            IExecutionStatus status)
        {
            var result = MediaImportResult.Empty;

            var sources = ImportContext.CreateImports(ImportFormat.DesignationScriptsAsXml, xmlPaths, Parent)
                .ToReadOnlyWhereOfType<ScenesXmlImport<DesignationScript, DesignationScene>>();

            var count = 0;
            foreach (var source in sources)
            {
                try
                {
                    // Each source gets the media keys imported earlier in this package, so its
                    // scenes can refer to those keys.
                    await source.Import(importedMediaIds, status.ToRange(1f / sources.Count));

                    // Concat returns a new combined result, so result must be reassigned. Sources
                    // that threw are left out.
                    result = result.Concat(source);

                    // The count only grows on success. For example, with 4 sources where the
                    // second fails, the last success reports 3 of 4.
                    status.SetPercentComplete(++count, sources.Count);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (AggregateException aex)
                {
                    status.Exceptions.AddRange(aex.InnerExceptions.ToReadOnly());
                }
                catch (Exception ex)
                {
                    status.Exceptions.Add(ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Follows the same pattern as ImportDesignationLists, but with the media script XML format
        /// and element types.
        /// </summary>
        protected async Task<IMediaImportResult> ImportMediaScripts(
            IReadOnlyArray<string> xmlPaths,
            IReadOnlyArray<MediaDatabaseKey> importedMediaIds,
            IExecutionStatus status)
        {
            var result = MediaImportResult.Empty;

            var sources = ImportContext.CreateImports(ImportFormat.MediaScriptsAsXml, xmlPaths, Parent)
                .ToReadOnlyWhereOfType<ScenesXmlImport<MediaScript, MediaScene>>();

            var count = 0;
            foreach (var source in sources)
            {
                try
                {
                    await source.Import(importedMediaIds, status.ToRange(1f / sources.Count));

                    result = result.Concat(source);

                    status.SetPercentComplete(++count, sources.Count);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (AggregateException aex)
                {
                    status.Exceptions.AddRange(aex.InnerExceptions.ToReadOnly());
                }
                catch (Exception ex)
                {
                    status.Exceptions.Add(ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the document and page entries and imports them with a single
        /// DocumentMediaImport that receives this package as its owner. On success the import
        /// object is the result. On a failure other than cancellation, the error is recorded,
        /// progress is set to full and an empty result is returned.
        /// </summary>
        protected async Task<IMediaImportResult> ImportDocuments(Manifest manifest, string extractPath, IExecutionStatus status)
        {
            var entries = new List<IManifestEntry>();

            entries.AddRange(manifest.Entries.OfType<IDocumentEntry>());
            entries.AddRange(manifest.Entries.OfType<IPageEntry>());

            try
            {
                var import = new DocumentMediaImport(entries, extractPath, this);
                await import.Import(status);

                return import;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (AggregateException aex)
            {
                status.Exceptions.AddRange(aex.InnerExceptions.ToReadOnly());
            }
            catch (Exception ex)
            {
                status.Exceptions.Add(ex);
            }

            // Reached only after a recorded failure. It marks this step's range as done so that
            // overall progress still advances.
            status.PercentComplete = 1;

            return MediaImportResult.Empty;
        }

        /// <summary>
        /// Mirrors ImportDocuments for audiovisual and segment entries, using
        /// AudiovisualMediaImport.
        /// </summary>
        protected async Task<IMediaImportResult> ImportAudiovisuals(Manifest manifest, string extractPath, IExecutionStatus status)
        {
            var entries = new List<IManifestEntry>();

            entries.AddRange(manifest.Entries.OfType<IAudiovisualEntry>());
            entries.AddRange(manifest.Entries.OfType<ISegmentEntry>());

            try
            {
                var import = new AudiovisualMediaImport(entries, extractPath, this);
                await import.Import(status);

                return import;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (AggregateException aex)
            {
                status.Exceptions.AddRange(aex.InnerExceptions.ToReadOnly());
            }
            catch (Exception ex)
            {
                status.Exceptions.Add(ex);
            }

            status.PercentComplete = 1;

            return MediaImportResult.Empty;
        }

        /// <summary>
        /// Runs each notebook import in sequence and returns only those that finished without
        /// throwing. There is no separate clause for OperationCanceledException, so cancellation is
        /// recorded like any other error and the loop continues.
        /// </summary>
        protected async Task<IReadOnlyArray<NotebooksXmlImport>> ImportNotebooks(
           IReadOnlyArray<string> notebookPaths,
           IReadOnlyArray<MediaDatabaseKey> importedMediaIds,
           IExecutionStatus status)
        {
            var sources = ImportContext.CreateImports(ImportFormat.NotebooksAsXml, notebookPaths, Parent)
                .ToReadOnlyWhereOfType<NotebooksXmlImport>();

            var imported = new List<NotebooksXmlImport>();

            var count = 0;
            foreach (var source in sources)
            {
                try
                {
                    await source.Import(importedMediaIds, status.ToRange(1f / sources.Count));

                    imported.Add(source);

                    status.SetPercentComplete(++count, sources.Count);
                }
                catch (AggregateException aex)
                {
                    status.Exceptions.AddRange(aex.InnerExceptions.ToReadOnly());
                }
                catch (Exception ex)
                {
                    status.Exceptions.Add(ex);
                }
            }

            return imported.AsReadOnlyArray();
        }

        /// <summary>
        /// Loads every treatment file as a TreatmentDto, then imports all of the loaded ones
        /// together through one TreatmentMediaImport. Files that are missing, unreadable or throw
        /// are recorded one at a time, and the rest still load.
        /// </summary>
        protected async Task<IMediaImportResult> ImportTreatments(
           IReadOnlyArray<string> treatmentPaths,
           IReadOnlyArray<MediaDatabaseKey> importedMediaIds,
           IExecutionStatus status)
        {
            // A null or empty input returns at once, without touching progress or exceptions.
            if (treatmentPaths is null || treatmentPaths.Count == 0)
                return MediaImportResult.Empty;

            var treatments = new List<TreatmentDto>();

            foreach (var path in treatmentPaths)
            {
                if (!File.Exists(path))
                {
                    status.Exceptions.Add(new ImportException($"Saved annotation file not found: '{path}'", this));
                    continue;
                }

                try
                {
                    var treatment = XmlUtil.Load<TreatmentDto>(path);
                    // A null from the XML loader counts as a read failure for this file only.
                    if (treatment is null)
                    {
                        status.Exceptions.Add(new ImportException($"Failed to read saved annotation file: '{path}'", this));
                        continue;
                    }

                    treatments.Add(treatment);
                }
                catch (Exception ex)
                {
                    // A parse error in one file is recorded and the loop moves on to the next
                    // path.
                    status.Exceptions.Add(ex);
                }
            }

            // If every file failed, no import is created and the result is empty.
            if (treatments.Count > 0)
            {
                try
                {
                    var import = new TreatmentMediaImport(treatments.AsReadOnlyArray(), this);
                    // This is the only step that takes the whole status rather than a per-item
                    // range.
                    await import.Import(importedMediaIds, status);

                    return import;
                }
                catch (AggregateException aex)
                {
                    status.Exceptions.AddRange(aex.InnerExceptions.ToReadOnly());
                }
                catch (Exception ex)
                {
                    status.Exceptions.Add(ex);
                }
            }

            return MediaImportResult.Empty;
        }

        /// <summary>
        /// Parses one tab-separated line into a media id and a filename, and carries two flags:
        /// HasConflict starts false and UseImported starts true.
        /// </summary>
        private class DocImport
        {
            public string ImportedFilename;
            public string MediaId;

            public bool HasConflict;
            public bool UseImported = true;

            public DocImport(string tsv)
            {
                // The first field becomes MediaId and the second becomes ImportedFilename, and any
                // further fields are ignored. For example, "m1\tpage.png" gives "m1" and
                // "page.png". A line with no tab throws IndexOutOfRangeException at items[1].
                var items = tsv.Split('\t');

                MediaId = items[0];
                ImportedFilename = items[1];
            }
        }
    }
}
