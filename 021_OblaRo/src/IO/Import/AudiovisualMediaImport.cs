/*
 * Imports the audiovisual entries of an unpacked package manifest into the media repository.
 * Import picks the audiovisual entries, and FindConflicts builds a MediaRegistration for each one
 * from its segment entries. ResolveIdConflict then settles any media-id clash, sometimes by asking
 * the user, and each result goes into one of four lists: reuse, replace, add with a new id, or add
 * with the same id. Reused items only record keys. The add lists go through ImportAudiovisuals and
 * the replace list through ReplaceAudiovisuals. Every path appends to ImportedMediaKeys and,
 * except reuse, to ImportedMedia. Progress gives 10% to conflict finding and splits the rest
 * between adding and replacing.
 */
using System.IO;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.IO.Packaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.IO.Import;

/// <summary>
/// One instance handles the audiovisual part of a single file import and keeps its results in the
/// properties at the end of the class.
/// </summary>
public class AudiovisualMediaImport : IMediaImport
{
    /// <summary>
    /// Results start as empty arrays, so IsEmpty is true until Import adds keys or records.
    /// </summary>
    public AudiovisualMediaImport(
        IReadOnlyList<IManifestEntry> manifestEntries,
        string manifestRootPath,
        IFileImport file)
    {
        File = file;
        ManifestRootPath = manifestRootPath;
        Sources = manifestEntries;
        DisplayName = "Audiovisuals";
        ImportedMedia = ReadOnlyArray<IMediaRecord>.Empty;
        ImportedMediaKeys = ReadOnlyArray<MediaDatabaseKey>.Empty;
        Errors = ReadOnlyArray<Exception>.Empty;
    }

    /// <summary>
    /// Progress example: with 2 keep-id adds, 1 increment-id add and 1 replace, importRange is 0.9
    /// and importShare is 3/4 × 0.9 = 0.675, which leaves 0.225 for replacing. If every entry was
    /// reused or failed, the count is zero and adding gets the whole 0.9.
    /// </summary>
    public async Task Import(IExecutionStatus status)
    {
        var audiovisuals = Sources.OfType<IAudiovisualEntry>().ToList();

        // A manifest with no audiovisual entries finishes at once and leaves the results empty.
        if (audiovisuals.Count == 0)
        {
            status.PercentComplete = 1f;
            return;
        }

        List<ConflictedIdImportResult> toAddAndIncrementId = [];
        List<ConflictedIdImportResult> toAddAndKeepId = [];
        List<ConflictedIdImportResult> toReplace = [];
        List<ConflictedIdImportResult> toReuse = [];

        await FindConflicts(
            audiovisuals,
            toAddAndIncrementId, toAddAndKeepId, toReplace, toReuse,
            status.ToRange(0.1f));

        // Reused items register nothing. Only their key mappings are kept, pointing at the
        // existing database rows.
        RecordReusedKeys(toReuse);

        const float conflictEndPercent = 0.1f;
        const float endPercent = 1f;
        var importRange = endPercent - conflictEndPercent;

        var addOrKeepCount = toAddAndIncrementId.Count + toAddAndKeepId.Count;
        var totalConflictedCount = addOrKeepCount + toReplace.Count;
        var importShare = totalConflictedCount > 0
            ? (float)addOrKeepCount / totalConflictedCount * importRange
            : importRange;
        var replaceShare = importRange - importShare;

        await ImportAudiovisuals(
            toAddAndKeepId,
            toAddAndIncrementId,
            status.ToRange(importShare));

        await ReplaceAudiovisuals(toReplace, status.ToRange(replaceShare));

        status.PercentComplete = 1f;
    }

    /// <summary>
    /// Builds an unsaved Audiovisual with one child segment per segment entry, plus the package
    /// paths that registration copies from. Any manifest entry type other than AudiovisualEntry is
    /// rejected, and so is an entry without segments.
    /// </summary>
    protected MediaRegistration CreateMediaRegistration(
        IAudiovisualEntry entry,
        IReadOnlyList<AudiovisualSegmentEntry> segmentEntries)
    {
        if (entry is not AudiovisualEntry av)
        {
            throw new NotSupportedException(
                "Unsupported audiovisual entry type: " + entry.GetType().Name);
        }

        if (segmentEntries.Count == 0)
        {
            throw new ImportException(
                $"Audiovisual '{av.Id}' has no segment files in the package.",
                File);
        }

        // Order segments by DisplayOrder, then BarcodeId.
        var sorted = segmentEntries
            .OrderBy(s => s.DisplayOrder)
            .ThenBy(s => s.BarcodeId)
            .ToList();

        // After sorting, the representative segment is the one with the lowest DisplayOrder, with
        // ties going to the lowest BarcodeId.
        var firstSegment = sorted[0];

        var audiovisual = ImportContext.Repository.CreateRecord<Audiovisual>();
        audiovisual.Name = av.Name;
        audiovisual.Id = av.Id;
        audiovisual.IsFileShared = false;

        // The audiovisual stores the representative media file (first
        // segment) and a RelativePath relative to the owning case.
        audiovisual.Filename = Path.GetFileName(firstSegment.RelativePath);
        // The parent's folder is case-relative: the default audiovisuals folder prefix is removed
        // from the package folder.
        audiovisual.RelativePath = GetCaseRelativeFolder(firstSegment.RelativePath);

        var sourcePaths = new List<string>(sorted.Count);
        var children = new List<AudiovisualSegment>(sorted.Count);

        foreach (var seg in sorted)
        {
            var child = audiovisual.CreateChild();
            children.Add(child);

            child.Name = seg.Name;
            child.BarcodeId = seg.BarcodeId;
            child.DisplayOrder = seg.DisplayOrder;
            child.Filename = Path.GetFileName(seg.RelativePath);
            // Every child takes the parent's folder, not the folder of its own segment file.
            child.RelativePath = audiovisual.RelativePath;
            child.Parent = audiovisual;
            // Links each child to its parent through the parent's AutoId, which is assigned when
            // the parent record is created.
            child.L1Id = audiovisual.AutoId;

            // Each child gets a limit that spans its segment's start and stop times, given in
            // seconds in the manifest.
            var limit = child.CreateLimit();
            limit.SegmentBarcodeId = 1;
            limit.StartTime = TimeSpan.FromSeconds(seg.StartSeconds);
            limit.StopTime = TimeSpan.FromSeconds(seg.StopSeconds);
            child.Limit = limit;

            // Rotation attributes are touched only for rotated segments, so unrotated children
            // stay at their defaults.
            if (seg.RotationDegrees != 0f)
            {
                child.GetAttributes().RotationDegrees = seg.RotationDegrees;
            }

            // sourcePaths is filled in the same sorted order as children. AreAudiovisualsEqual
            // pairs the two lists by index.
            sourcePaths.Add(GetPackageFilePath(seg.RelativePath));
        }

        var representativePath = GetPackageFilePath(firstSegment.RelativePath);
        // Unlike the parent's RelativePath, this folder keeps the full package-relative path,
        // prefix included.
        var relativeFolder = Path.GetDirectoryName(firstSegment.RelativePath) ?? string.Empty;

        var registration = new MediaRegistration(
            audiovisual,
            representativePath,
            sourcePaths.ToReadOnly(),
            relativeFolder);

        registration.L2Media.AddRange(children.ToReadOnly<IL2MediaWithFile>());
        // ChildCount is set from the list that was actually built, so it always matches L2Media.
        audiovisual.ChildCount = children.Count;

        return registration;
    }

    /// <summary>
    /// Resolves a manifest path against the package root and refuses paths that escape it. Example:
    /// with root /pkg, "../x.mp4" becomes /x.mp4, which does not start with "/pkg/", so it throws.
    /// Putting the separator on the prefix stops /pkg2/... from passing as inside /pkg.
    /// </summary>
    string GetPackageFilePath(string packageRelativePath)
    {
        // An empty root is checked against the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(ManifestRootPath) ? "." : ManifestRootPath);
        var rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(root, packageRelativePath));

        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new ImportException(
                $"The package path '{packageRelativePath}' lies outside the package folder.",
                File);
        }

        // The returned path is the combined, non-normalised path, so with an empty root it is the
        // relative path itself.
        return Path.Combine(ManifestRootPath, packageRelativePath);
    }

    /// <summary>
    /// Strips the default audiovisuals folder prefix and any leading separators from the folder of
    /// a package path. A folder without that prefix only loses its leading separators.
    /// </summary>
    static string GetCaseRelativeFolder(string packageRelativePath)
    {
        var folder = Path.GetDirectoryName(packageRelativePath) ?? string.Empty;
        var audiovisualsRoot = Constants.DefaultAudiovisualsFolder;

        if (folder.StartsWith(audiovisualsRoot, StringComparison.OrdinalIgnoreCase))
        {
            folder = folder[audiovisualsRoot.Length..];
        }

        return folder.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Turns each audiovisual entry into a registration and a conflict decision, and sorts the
    /// results into the four output lists. A failure in one entry is recorded in status.Exceptions
    /// and the loop moves on to the next entry. Cancellation stops the whole import.
    /// </summary>
    async Task FindConflicts(
        List<IAudiovisualEntry> audiovisuals,
        List<ConflictedIdImportResult> toAddAndIncrementId,
        List<ConflictedIdImportResult> toAddAndKeepId,
        List<ConflictedIdImportResult> toReplace,
        List<ConflictedIdImportResult> toReuse,
        IExecutionStatus status)
    {
        // Stays null until the user ticks "apply to all". After that, later conflicts with a
        // differing existing audiovisual use this policy without showing the dialog.
        ConflictedIdImportPolicy? conflictedIdImportPolicy = null;

        // Import's early return guarantees the count is at least 1, so there is no division by
        // zero.
        var statusInterval = 1f / audiovisuals.Count;

        foreach (var av in audiovisuals)
        {
            try
            {
                // Segments belong to an audiovisual when their AudiovisualEntryId equals its
                // EntryId. Sources is scanned again for every audiovisual.
                var segEntries = Sources
                    .OfType<AudiovisualSegmentEntry>()
                    .Where(e => e.AudiovisualEntryId == av.EntryId)
                    .ToList();

                var reg = CreateMediaRegistration(av, segEntries);
                var result = await ResolveIdConflict(reg, conflictedIdImportPolicy, status);

                if (result.ApplyToAll == true)
                {
                    conflictedIdImportPolicy = result.Policy;
                }

                switch (result.Policy)
                {
                    case ConflictedIdImportPolicy.UseExisting:
                        toReuse.Add(result);
                        break;
                    case ConflictedIdImportPolicy.ReplaceExisting:
                        toReplace.Add(result);
                        break;
                    case ConflictedIdImportPolicy.IncrementIdAndAddNew:
                        toAddAndIncrementId.Add(result);
                        break;
                    case ConflictedIdImportPolicy.KeepIdAndAddNew:
                        toAddAndKeepId.Add(result);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (AggregateException ex)
            {
                status.Exceptions.AddRange(ex.InnerExceptions.ToReadOnly());
            }
            catch (Exception ex)
            {
                status.Exceptions.Add(ex);
            }
            finally
            {
                // Progress advances in finally, so failed entries still count towards completion.
                status.PercentComplete += statusInterval;
            }
        }

        // Ends at exactly 1 whatever rounding the per-entry float steps left.
        status.PercentComplete = 1f;
    }

    /// <summary>
    /// For each reused existing audiovisual, maps the imported id to the parent's DatabaseId, and
    /// each child's barcode under that id to the child's DatabaseId. Results whose existing record
    /// is not an Audiovisual add no keys.
    /// </summary>
    void RecordReusedKeys(List<ConflictedIdImportResult> toReuse)
    {
        var keys = new List<MediaDatabaseKey>();

        foreach (var reuse in toReuse)
        {
            if (reuse.ExistingRecord is not Audiovisual existingAv)
            {
                continue;
            }

            keys.Add(new MediaDatabaseKey(existingAv.DatabaseId, reuse.ImportedMediaId));

            foreach (var child in existingAv.Children)
            {
                keys.Add(new MediaDatabaseKey(
                    child.DatabaseId,
                    new MediaId(reuse.ImportedMediaId.Id, child.BarcodeId)));
            }
        }

        ImportedMediaKeys = ImportedMediaKeys.Concat(keys.ToReadOnly());
    }

    /// <summary>
    /// Registers new audiovisuals. Keep-id items go in unchanged, and increment-id items first get
    /// the next free id.
    /// </summary>
    async Task ImportAudiovisuals(
        List<ConflictedIdImportResult> toAddAndKeepId,
        List<ConflictedIdImportResult> toAddAndIncrementId,
        IExecutionStatus status)
    {
        var registrations = new List<MediaRegistration>();
        registrations.AddRange(toAddAndKeepId.Select(e => e.ImportedRecord));

        if (toAddAndIncrementId.Count > 0)
        {
            // One read connection serves the whole increment batch.
            using var db = await ImportContext.Repository.OpenRead(status.CancellationToken);
            var newIds = new List<string>();

            foreach (var item in toAddAndIncrementId)
            {
                // Resolve sequentially so that ids assigned earlier in this
                // batch are not handed out twice.
                var registration = item.ImportedRecord;

                // Every item here collided with an id already in use. When the holder is not an
                // audiovisual no existing record is carried, so the item's own id is the base.
                var baseId = item.ExistingRecord is IL1Media existing ? existing.Id : registration.L1Media.Id;
                // Passing newIds excludes ids already handed out earlier in this loop, which the
                // database does not know about yet.
                var nextAvailableId = await BarcodeHelper.GetFirstAvailableId(baseId, db, true, newIds);
                registration.L1Media.Id = nextAvailableId;
                newIds.Add(nextAvailableId);

                registrations.Add(registration);
            }
        }

        // Id resolution counts as the first 10% of this method's range, and registration gets the
        // remaining 90%.
        status.PercentComplete = 0.1f;

        if (registrations.Count == 0)
        {
            status.PercentComplete = 1f;
            return;
        }

        await ImportContext.MediaRegistrar.RegisterMedia(registrations.ToReadOnly(), status.ToRange(0.9f));

        var keys = new List<MediaDatabaseKey>();
        var importedMedia = new List<IMediaRecord>();

        // Keys use ImportedMediaId, the id the package carried, so an incremented item maps its
        // original package id to the new database ids.
        foreach (var item in toAddAndKeepId.Concat(toAddAndIncrementId))
        {
            var import = item.ImportedRecord;
            keys.Add(new MediaDatabaseKey(import.L1Media.DatabaseId, item.ImportedMediaId));
            importedMedia.Add(import.L1Media);

            foreach (var child in import.L2Media)
            {
                keys.Add(new MediaDatabaseKey(
                    child.DatabaseId,
                    new MediaId(item.ImportedMediaId.Id, child.BarcodeId)));
            }
        }

        ImportedMediaKeys = ImportedMediaKeys.Concat(keys.ToReadOnly());
        ImportedMedia = ImportedMedia.Concat(importedMedia.ToReadOnly());

        status.PercentComplete = 1f;
    }

    /// <summary>
    /// Replaces existing audiovisuals with the incoming registrations, then records keys and
    /// records the same way ImportAudiovisuals does.
    /// </summary>
    async Task ReplaceAudiovisuals(List<ConflictedIdImportResult> toReplace, IExecutionStatus status)
    {
        if (toReplace.Count == 0)
        {
            status.PercentComplete = 1f;
            return;
        }

        var registrations = toReplace.Select(e => e.ImportedRecord).ToReadOnly();
        await ImportContext.MediaRegistrar.ReplaceMedia(registrations, null, status);

        var keys = new List<MediaDatabaseKey>();
        var importedMedia = new List<IMediaRecord>();

        foreach (var item in toReplace)
        {
            var import = item.ImportedRecord;
            keys.Add(new MediaDatabaseKey(import.L1Media.DatabaseId, item.ImportedMediaId));
            importedMedia.Add(import.L1Media);

            foreach (var child in import.L2Media)
            {
                keys.Add(new MediaDatabaseKey(
                    child.DatabaseId,
                    new MediaId(item.ImportedMediaId.Id, child.BarcodeId)));
            }
        }

        ImportedMediaKeys = ImportedMediaKeys.Concat(keys.ToReadOnly());
        ImportedMedia = ImportedMedia.Concat(importedMedia.ToReadOnly());

        status.PercentComplete = 1f;
    }

    /// <summary>
    /// Checks run in this order. If there is no clash, the id is kept. If the holder is not an
    /// audiovisual, a notice is shown and a new id is used. If the existing audiovisual is
    /// identical, it is reused with no prompt. If an apply-to-all policy is set, it is used.
    /// Otherwise the user chooses.
    /// </summary>
    async Task<ConflictedIdImportResult> ResolveIdConflict(
        MediaRegistration reg,
        ConflictedIdImportPolicy? conflictedIdImportPolicy,
        IExecutionStatus status)
    {
        Audiovisual? existingAudiovisual = null;
        var importedId = new MediaId(reg.L1Media.Id);

        // The connection is closed before any dialog, so none is held while waiting for the user.
        using (var db = await ImportContext.Repository.OpenRead(status.CancellationToken))
        {
            var alternativeId = await BarcodeHelper.GetFirstAvailableId(importedId.ToString(), db, false);

            // An unchanged first-available id means the imported id is free.
            if (BarcodeComparer.Default.Equals(importedId.ToString(), alternativeId))
            {
                // No conflict with the audiovisual ID itself.
                return new(ConflictedIdImportPolicy.KeepIdAndAddNew, null, reg, importedId, false);
            }

            // The id is taken. Find the existing audiovisual
            // so the user can decide between reuse / replace / rekey.
            var existing = (await db.FindByMediaId(importedId.ToString()))
                .OfType<IL1Media>()
                .FirstOrDefault();

            if (existing is Audiovisual av)
            {
                existingAudiovisual = av;
                await existingAudiovisual.LoadChildren(db);
            }
        }

        if (existingAudiovisual is null)
        {
            await ImportContext.NavigationService.ShowMessageDialog(
                $"The media ID '{importedId}' is in use and cannot be used. " +
                "The next available ID will be used instead.");
            // ExistingRecord is null here, so ImportAudiovisuals increments from the item's own
            // id.
            return new(ConflictedIdImportPolicy.IncrementIdAndAddNew, null, reg, importedId, false);
        }

        // Auto-reuse when the incoming audiovisual is equal.
        if (AreAudiovisualsEqual(existingAudiovisual, reg))
        {
            return new(ConflictedIdImportPolicy.UseExisting, existingAudiovisual, reg, importedId, false);
        }

        if (conflictedIdImportPolicy is not null)
        {
            // The ApplyToAll flag of true carries the policy forward again in FindConflicts.
            return new(conflictedIdImportPolicy.Value, existingAudiovisual, reg, importedId, true);
        }

        IMessageBoxViewModel diag = ImportContext.NavigationService.CreateMessageDialog(null);
        diag.Title = "Media ID Conflict";
        diag.Message = $"The media ID '{importedId}' is in use by an existing audiovisual.{Str.Nl2}" +
                       "Do you want to use the existing audiovisual, replace it with this one, " +
                       "or keep both and assign the next available ID to this audiovisual?";
        diag.YesOkCaption = "Increment ID, Add New";
        diag.NoCaption = "Replace Existing";
        diag.IsNoOptionVisible = true;
        diag.CancelCaption = "Use Existing";
        diag.IsCancelOptionVisible = true;
        diag.IsApplyToAllVisible = true;

        var result = await diag.ShowDialog();
        var applyToAll = diag.ApplyToAll;

        // Yes maps to increment and No to replace. Cancel, or any other result such as closing the
        // dialog, falls through to reuse.
        if (result == DialogResult.Yes)
        {
            return new(ConflictedIdImportPolicy.IncrementIdAndAddNew, existingAudiovisual, reg, importedId, applyToAll);
        }

        if (result == DialogResult.No)
        {
            return new(ConflictedIdImportPolicy.ReplaceExisting, existingAudiovisual, reg, importedId, applyToAll);
        }

        return new(ConflictedIdImportPolicy.UseExisting, existingAudiovisual, reg, importedId, applyToAll);
    }

    /// <summary>
    /// Treats two audiovisuals as identical when the children match by position in filename
    /// (ignoring case) and barcode, both files exist, and the files are the same size. File
    /// contents are not compared. The same segments in a different order count as different.
    /// </summary>
    static bool AreAudiovisualsEqual(Audiovisual existing, MediaRegistration tentative)
    {
        if (tentative.L1Media is not Audiovisual)
        {
            return false;
        }

        var existingChildren = existing.Children.ReadOnly;
        var tentativeChildren = tentative.L2Media;
        var tentativeSources = tentative.AllSourcePaths;

        // Also requires one source path per tentative child, which the index pairing below depends
        // on.
        if (existingChildren.Count != tentativeChildren.Count || tentativeSources.Count != tentativeChildren.Count)
        {
            return false;
        }

        for (var i = 0; i < existingChildren.Count; i++)
        {
            var existingChild = existingChildren[i];
            var tentativeChild = tentativeChildren[i];

            if (!string.Equals(existingChild.Filename, tentativeChild.Filename, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (existingChild.BarcodeId != tentativeChild.BarcodeId)
            {
                return false;
            }

            // An existing child whose media file cannot be found is never treated as equal.
            if (!existingChild.TryFindExistingMediaPath(out var existingPath))
            {
                return false;
            }

            var incomingPath = tentativeSources[i];

            if (!System.IO.File.Exists(incomingPath))
            {
                return false;
            }

            var existingInfo = new FileInfo(existingPath);
            var incomingInfo = new FileInfo(incomingPath);

            if (existingInfo.Length != incomingInfo.Length)
            {
                return false;
            }
        }

        return true;
    }

    public IFileImport File { get; }

    public string DisplayName { get; set; }

    /// <summary>
    /// Read through File on every access, so it always follows the owning file import.
    /// </summary>
    public IImportContext ImportContext { get => File.ImportContext; }

    public string ManifestRootPath { get; }

    public IReadOnlyList<IManifestEntry> Sources { get; }

    public IReadOnlyArray<IMediaRecord> ImportedMedia
    {
        get;
        protected set;
    }

    public IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys
    {
        get;
        protected set;
    }

    public IReadOnlyArray<Exception> Errors
    {
        get;
        protected set;
    }

    /// <summary>
    /// Reuse alone makes this false, because reused items add keys without adding records.
    /// </summary>
    public bool IsEmpty =>
        ImportedMedia.Count == 0 && ImportedMediaKeys.Count == 0;
}
