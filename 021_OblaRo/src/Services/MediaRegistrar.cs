using Autofac;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace OblaRo.Services;

/// <summary>
/// The ID caches below are instance fields, so how long their contents last depends on the creation
/// policy in this attribute.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IMediaRegistrar) })]
public class MediaRegistrar : CaseScopedService, IMediaRegistrar
{
    #region Fields

    // Resolved on first use through the MediaContext property, not when the registrar is
    // constructed.
    private readonly Lazy<IMediaContext> _mediaContext;
    // Keys are upper-cased Bates numbers. A key is added as false just before the database is
    // queried for it, and set to true if the query finds it, so later validations read the flag
    // instead of querying again.
    private readonly ConcurrentDictionary<string, bool> _isBatesNumberInDatabase = new();
    // Same scheme as the Bates cache, keyed by L1 MediaId: false once the ID has been queried,
    // true once the database is known to hold it.
    private readonly ConcurrentDictionary<MediaId, bool> _isL1IdInDatabase = new();

    #endregion

    #region Public methods

    // The delete command is taken from the command set here so the private replace path can delete
    // the old L1 record after the new one is committed.
    public MediaRegistrar(ICaseContextSource caseContext, ICommands commands, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
        : base(caseContext, oblaRoContext)
    {
        _mediaContext = mediaContext;
        DeleteRecords = commands.DeleteRecords;
    }
    // Public replace entry point: any registration whose method is not a replace variant is
    // switched to ReplaceAndUpdateAssociatedRecords before everything goes through RegisterMedia.
    // An empty list returns at once, and a fresh ExecutionStatus is used when none is passed.
    public Task ReplaceMedia(IReadOnlyArray<MediaRegistration> media, string? keepReplacedMediaAndAddSuffix = null, IExecutionStatus? status = null)
    {
        if (media.Count == 0)
            return Task.CompletedTask;

        // The suffix is written to every registration, including null; a null suffix later makes
        // the replace path delete the old record instead of keeping it under a renamed ID.
        foreach (var m in media)
        {
            // Force replace work flow
            if (!m.ConflictResolutionMethod.EqualsAny(MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords, MediaRegistrationConflictResolutionMethod.ReplaceAndDeleteAssociatedRecords))
                m.ConflictResolutionMethod = MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords;

            m.KeepReplacedMediaAndAddSuffix = keepReplacedMediaAndAddSuffix;
        }

        // Process the media
        return RegisterMedia(media, status ?? new ExecutionStatus());
    }
    // Convenience overload: holds the case, opens a read-write repository for the copy, and throws
    // CaseNotAvailableException when the case cannot be held.
    public async Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int childIndex) where T : class, IAnnotationRecord
    {
        if (!CaseContext.TryHold(out var caseContext))
            throw new CaseNotAvailableException();

        using (caseContext)
        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            return await CopyAnnotationRecord(source, destination, childIndex, repo);
        }
    }
    // Clones an annotation under destination at childIndex, and, when the source has a shared
    // partner, also clones that partner on the partner's own page and links the two clones in the
    // database records and in their XML annotation files. Only the second entry of
    // SharedAnnotations is read as the partner; the first entry is skipped and any further entries
    // are not copied. The clone's BarcodeId, DisplayOrder and Filename are reset so it keeps none
    // of the source's identifying values.
    public async Task<T> CopyAnnotationRecord<T>(T source, IAnnotateableRecord destination, int childIndex, IRepositoryReadWriteContext repo) where T : class, IAnnotationRecord
    {
        // Use the same associated record for the clone's children
        var child = source.SharedAnnotations.Skip(1).FirstOrDefault();

        // Create a clone
        var clone = destination.CreateChild() as T;
        // CreateChild returns a record that is cast to T; the guard stops here when the
        // destination's child type does not match the source's type.
        Guard.IsNotNull(clone);
        source.CopyTo(clone, true, false);
        clone.Parent = destination;
        clone.BarcodeId = 0;
        clone.DisplayOrder = 0;
        clone.Filename = null;
        // First save of the clone; the limit copy and the second save below both work on this
        // saved record.
        await repo.Save(clone);

        // Copy the limit if this is a clip
        if (source is Clip sourceClip)
        {
            // The clone was made as T from a Clip source, so this cast is expected to succeed; the
            // guard makes a mismatch fail here rather than inside CopyClipLimit.
            var clipClone = clone as Clip;
            Guard.IsNotNull(clipClone);
            await CopyClipLimit(sourceClip, clipClone, destination, repo);
        }

        // Save again because SetParent called L3 OnInsert, which might have changed the relative path
        await repo.Save(clone);

        // Insert the record into the annotation's parent (maybe a page)
        using (TimedLocker.Lock(destination.Children.SyncRoot))
        {
            // Bounds the index by 0 and the current child count, so the Insert below cannot go out
            // of range; with 3 children, an index of 7 inserts at the end and -1 inserts at the
            // front.
            childIndex = childIndex.Constrain(0, destination.Children.Count);
            // The insert runs under the children's SyncRoot lock so it does not interleave with
            // other code that locks the same collection.
            destination.Children.Insert(childIndex, clone);
        }
        // Renumbers the display order after the insert; only the records whose order changed are
        // returned and saved, and then the destination itself is saved.
        var changed = destination.Children.ReassignDisplayOrder();
        await repo.Save(changed);
        await repo.Save(destination);

        // Without an annotation file there is nothing more to update
        if (!source.TryFindExistingMediaPath(out string? path))
            return clone;

        // Point the copied annotation file at the clone
        var findShared = XmlUtil.Load<TreatmentDto>(path);
        // The source's annotation file is read as a TreatmentDto even for clips, and its MediaId
        // is redirected to the clone; the source's own file on disk is not changed.
        findShared.MediaId = clone.MediaId.ToString();

        // No shared annotation; just save the annotation file of the clone
        if (child is null)
        {
            // With no partner, the edited DTO is saved only at the clone's own absolute path.
            path = clone.GetAbsoluteFilePath();
            XmlUtil.Save(findShared, path, MediaContext.FileManager);

            return clone;
        }

        // Get the shared annotation's parent L2
        if (child.Parent is not IL2Media destinationPage)
            throw new ArgumentException("Can't copy record; no parent is assigned.");

        // Create a clone of the shared annotation using the same page
        if (destinationPage.CreateChild() is not IAnnotationRecord cloneParent)
            throw new InvalidOperationException();

        child.CopyTo(cloneParent);
        cloneParent.BarcodeId = 0;
        cloneParent.DisplayOrder = 0;

        // Update the associated records to point at each other
        if (clone is Treatment)
            cloneParent.GetAttributes().SharedTreatments = [clone.DatabaseId];
        else if (clone is Clip)
            cloneParent.GetAttributes().SharedClips = [clone.DatabaseId];

        // The partner clone sits on the same page as the source's partner, not under the
        // destination.
        cloneParent.Parent = child.Parent;

        // Insert it into the tree
        using (TimedLocker.Lock(destinationPage.Children.SyncRoot))
        {
            // Unlike the main clone, the partner clone is appended at the end of the page's
            // children rather than inserted at an index.
            destinationPage.Children.Add(cloneParent);
        }
        await repo.Save(destinationPage);

        // Clear the file name and save it
        cloneParent.Filename = null;
        await repo.Save(cloneParent);
        await repo.Save(cloneParent);

        // Now copy the limit using the re-inserted and updated parent
        if (child is Clip sourceCopy && cloneParent is Clip clipCopy)
            await CopyClipLimit(sourceCopy, clipCopy, destinationPage, repo);

        // The page's ChildCount is incremented for the appended partner clone, and the page is
        // saved again.
        destinationPage.ChildCount++;
        await repo.Save(destinationPage);

        // Then save again after we've saved the limit
        if (cloneParent is Treatment)
            clone.GetAttributes().SharedTreatments = [cloneParent.DatabaseId];
        else if (cloneParent is Clip)
            clone.GetAttributes().SharedClips = [cloneParent.DatabaseId];

        // Save the attribute update which we only was able to do after the above save op
        await repo.Save(clone);

        // Now that we have inserted a save both, create the pointers to complete the annotation pair
        cloneParent.SharedAnnotations.Add(clone);
        // These in-memory links make each clone point at the other in SharedAnnotations, matching
        // the attribute IDs that were already saved.
        clone.SharedAnnotations.Add(cloneParent);

        // Update the destination annotation file
        if (cloneParent is Treatment)
            findShared.SharedTreatmentMediaIds = [cloneParent.MediaId.ToString()];
        else if (cloneParent is Clip)
            findShared.SharedClipMediaIds = [cloneParent.MediaId.ToString()];

        // The clone's annotation file names the partner clone's MediaId in the shared list
        // matching the partner's type.
        path = clone.GetAbsoluteFilePath();
        XmlUtil.Save(findShared, path, MediaContext.FileManager);

        // Now update the shared annotation file to reciprocate the destination clone
        if (child.TryFindExistingMediaPath(out path))
        {
            // The partner's existing annotation file is reloaded, redirected to the partner clone,
            // and made to reference the main clone. The result is saved at the partner clone's
            // path; without a partner file, no partner clone file is written.
            findShared = XmlUtil.Load<TreatmentDto>(path);
            findShared.MediaId = cloneParent.MediaId.ToString();

            // Update the reciprocated annotation
            if (clone is Treatment)
                findShared.SharedTreatmentMediaIds = [clone.MediaId.ToString()];
            else if (clone is Clip)
                findShared.SharedClipMediaIds = [clone.MediaId.ToString()];

            path = cloneParent.GetAbsoluteFilePath();
            XmlUtil.Save(findShared, path, MediaContext.FileManager);
        }

        return clone;
    }
    // Gives the copied clip its own clone of the source limit, with SegmentBarcodeId set to the
    // barcode of the segment the copy now lives on. A source without a limit leaves the copy with
    // none, and nothing is saved.
    private static async Task CopyClipLimit(Clip source, Clip copy, IL2Media segment, IRepositoryReadWriteContext repo)
    {
        if (source.Limit is not Limit limit)
        {
            copy.Limit = null;
            return;
        }

        var newLimit = limit.Clone(true, true);
        newLimit.SegmentBarcodeId = segment.BarcodeId;
        copy.Limit = newLimit;

        await repo.Save(newLimit);
    }
    // Builds the registration's L2 list from its source file or files and returns how many L2s
    // were created. Known file failures are caught and set as status flags, and the method then
    // returns 0 with L2Media left unchanged. Cancellation and other exceptions are not caught and
    // reach the caller.
    public int PrepareRegistration(MediaRegistration registration, IExecutionStatus status)
    {
        try
        {
            // Check token
            status.ThrowIfCancellationRequested();

            // Begin progress
            registration.Status = MediaRegistrationStatus.Processing;

            // Check for file import errors
            var registrations = new List<IL2MediaWithFile>();

            // No child files - get from the L1
            if (registration.L1Media.IsFileShared)
            {
                // A shared-file registration is assumed to have a SourcePath; the null-forgiving
                // operator does not check it.
                var path = registration.SourcePath!;

                // Validate
                if (!FileManager.IsFile(path))
                    throw new FileNotFoundException("File not found.", path);

                // Check if PDF document
                if (FileManager.IsPdfPath(path))
                {
                    // Get the page count
                    using var pdfDoc = MediaContext.MediaProvider.GetEditablePdfDocument(path);
                    // One L2 is created per PDF page, numbered from 1 and without a filename; a
                    // 3-page PDF gives L2s 1, 2 and 3.
                    var pageCount = pdfDoc.GetPageCount(status.CancellationToken);

                    for (int i = 0; i < pageCount; i++)
                    {
                        var child = CreateRegistrationRecord(registration.L1Media, i + 1, null);
                        registrations.Add(child);
                    }
                }
                // Check if movie archive
                else
                {
                    // Any other shared file becomes a single L2 numbered 1. The path is passed so
                    // the Bates number can be taken from the file name when that setting is on.
                    var child = CreateRegistrationRecord(registration.L1Media, 1, path);
                    registrations.Add(child);
                }
            }

            // Child files
            else if (registration.AllSourcePaths is not null and { Count: > 0 })
            {
                // Child files are numbered in sorted order, ordered by file name without extension
                // using BarcodeComparer, so the numbering does not depend on the order the paths
                // were given. The first missing file throws and the registration is flagged
                // FileMissing. A non-shared registration with no source paths gets an empty L2
                // list and returns 0 without any error flag.
                foreach (var childPath in registration.AllSourcePaths.OrderBy(f => Path.GetFileNameWithoutExtension(f), BarcodeComparer.Default))
                {
                    // Validate
                    if (!FileManager.IsFile(childPath))
                        throw new FileNotFoundException("File not found.", childPath);

                    // Create the child record
                    var child = CreateRegistrationRecord(registration.L1Media, registrations.Count + 1, childPath);
                    registrations.Add(child);
                }
            }

            // Set the list of L2s
            registration.L2Media.SetItems(registrations.AsReadOnlyArray());

            // End progress
            status.PercentComplete = 1;

            // Status keeps Processing here; success is reported only through the returned count.
            return registration.L2Media.Count;
        }
        catch (PdfEncryptionUnsupportedException)
        {
            // The failure flags are OR-ed onto the Processing status set at the start, so the
            // registration carries both.
            registration.Status |= MediaRegistrationStatus.FileEncryptionNotSupported;
        }
        catch (PdfFormatUnsupportedException)
        {
            registration.Status |= MediaRegistrationStatus.FileFormatNotSupported;
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so it must be caught before the
            // IOException clause for FileMissing to be reported instead of FileInvalid.
            registration.Status |= MediaRegistrationStatus.FileMissing;
        }
        catch (IOException)
        {
            registration.Status |= MediaRegistrationStatus.FileInvalid;
        }
        catch (PdfException)
        {
            registration.Status |= MediaRegistrationStatus.FileInvalid;
        }

        // Reached only after a caught failure; the caller sees 0 L2s and the registration's flags.
        return 0;
    }
    // Returns the distinct upper-cased Bates numbers that clash, and sets BatesConflict on every
    // registration that owns one. Numbers are compared without regard to case: repeats inside the
    // batch are conflicts, and numbers that appear once are checked against the cache and then the
    // database. For example, "abc-1" and "ABC-1" in two registrations flag both and return
    // "ABC-1". If the case cannot be held, it returns empty and sets no flags.
    public async Task<IReadOnlyArray<string>> ValidateBatesNumbers(IReadOnlyArray<MediaRegistration> registrations, CancellationToken token = default)
    {
        // Build list of all bates
        var all = new List<IL2MediaWithFile>();
        foreach (var r in registrations)
            all.AddRange(r.L2Media.Where(b => !string.IsNullOrWhiteSpace(b.BatesNumber)));

        // If there are none, then there are no conflicts
        if (all.Count == 0)
            return ReadOnlyArray<string>.Empty;

        if (!CaseContext.TryHold(out var caseContext))
            return ReadOnlyArray<string>.Empty;

        using (caseContext)
        {
            // Table of registrations
            var conflictingBates = new List<string>();
            // Bates numbers are non-blank after the filter above, so ToUpper is safe here;
            // grouping on the upper-cased value makes the comparison ignore case.
            var matches = all.GroupBy(f => f.BatesNumber.ToUpper()).ToList();
            // Keyed by L1 AutoId. The indexer lookups below throw KeyNotFoundException if an L2's
            // ParentPrimaryKey does not match any registration's AutoId, and ToDictionary throws
            // on duplicate AutoIds.
            var regDictionary = registrations.ToDictionary(f => f.L1Media.AutoId);

            // Check for unique bates in current registrations
            foreach (var group in matches.Where(g => g.Count() > 1))
            {
                foreach (var f in group)
                    regDictionary[f.ParentPrimaryKey].Status |= MediaRegistrationStatus.BatesConflict;
                // The group key is already upper-cased, so the second ToUpper has no effect.
                conflictingBates.Add(group.Key.ToUpper());
            }

            // Get distinct on cases
            var uniqueBates = matches.Where(g => g.Count() == 1).Select(group => group.Key).ToReadOnly();

            // Set inside the lock and used after it, for the database query.
            IReadOnlyArray<string> uncheckedUniqueBates = ReadOnlyArray<string>.Empty;
            using (TimedLocker.Lock(SyncLock))
            {
                // Splits the numbers that appear once into those already in the cache and those
                // that still need a database query; the split and the cache updates run under one
                // lock.
                var checkedUniqueBates = uniqueBates.Where(_isBatesNumberInDatabase.ContainsKey).ToReadOnly();
                uncheckedUniqueBates = uniqueBates.Where(b => !_isBatesNumberInDatabase.ContainsKey(b)).ToReadOnly();

                // For cached numbers, only those cached as true count as conflicts; numbers cached
                // as false need no further work.
                foreach (var new2 in all.Where(f => checkedUniqueBates.Contains(f.BatesNumber?.ToUpper())))
                {
                    if (_isBatesNumberInDatabase[new2.BatesNumber.ToUpper()])
                    {
                        regDictionary[new2.ParentPrimaryKey].Status |= MediaRegistrationStatus.BatesConflict;
                        conflictingBates.Add(new2.BatesNumber.ToUpper());
                    }
                }

                // Unchecked numbers are stored as false before the query, so a later call finds
                // them in the cache and skips the query; the block below sets them to true if the
                // database has them.
                foreach (var bates in uncheckedUniqueBates)
                    _isBatesNumberInDatabase.AddOrUpdate(bates, false, (k, v) => false);
            }

            // Cancel?
            token.ThrowIfCancellationRequested();

            // Get cases matching the unchecked bates
            var matching = await caseContext.Repository.Read(r => r.FindByBatesNumber(uncheckedUniqueBates, token: token), token: token);
            // Only IL2Media results count, and their numbers are upper-cased so they match the
            // batch keys.
            var conflictBates = matching.OfType<IL2Media>().Select(r => r.BatesNumber.ToUpper()).Distinct().ToList();

            using (TimedLocker.Lock(SyncLock))
            {
                // Every batch L2 whose number the database holds marks its registration. The key
                // is set true and added to the result only while the cache still holds it.
                foreach (var matchNew in all.Where(r => conflictBates.Contains(r.BatesNumber.ToUpper())))
                {
                    regDictionary[matchNew.ParentPrimaryKey].Status |= MediaRegistrationStatus.BatesConflict;

                    var key = matchNew.BatesNumber.ToUpper();
                    if (_isBatesNumberInDatabase.ContainsKey(key))
                    {
                        _isBatesNumberInDatabase[key] = true;
                        conflictingBates.Add(key);
                    }
                }
            }

            // The same number can be added once per owning L2, so duplicates are removed before
            // returning.
            return conflictingBates.SelectDistinctToArray()!.AsReadOnlyArray();
        }
    }
    // Sets IdInvalid on registrations with a blank L1 ID, IdConflictWithNew on those sharing a
    // MediaId within the batch, and IdConflictWithExisting on those whose MediaId is cached as
    // existing or found in the database. Duplicates are compared by MediaId, not by the raw Id
    // string. If the case cannot be held, it returns without setting any flags.
    public async Task ValidateL1Ids(IReadOnlyArray<MediaRegistration> folders, CancellationToken token = default)
    {
        if (!CaseContext.TryHold(out var caseContext))
            return;

        using (caseContext)
        {
            foreach (var f in folders.Where(f => string.IsNullOrWhiteSpace(f.L1Media.Id)))
                f.Status |= MediaRegistrationStatus.IdInvalid;

            var titledFolders = folders.Where(f => !string.IsNullOrWhiteSpace(f.L1Media.Id)).ToReadOnly();

            // Check for conflicts on registered folders not yet added
            var groups = titledFolders.GroupBy(f => f.L1Media.MediaId).ToList();
            foreach (var newId in groups.Where(g => g.Count() > 1).SelectMany(f => f))
                newId.Status |= MediaRegistrationStatus.IdConflictWithNew;

            // One entry per distinct MediaId; these are the IDs checked against the cache and the
            // database.
            var caseIds = groups.Select(group => group.Key).ToList();

            // Check a local cache of IDs
            IReadOnlyArray<MediaId> uncheckedL1Ids = ReadOnlyArray<MediaId>.Empty;
            using (TimedLocker.Lock(SyncLock))
            {
                // Cached and uncached IDs are split under the lock, and uncached IDs are stored as
                // false before the query runs, the same scheme as the Bates cache.
                var checkedL1Ids = caseIds.Where(_isL1IdInDatabase.ContainsKey).ToReadOnly();
                uncheckedL1Ids = caseIds.Where(i => !_isL1IdInDatabase.ContainsKey(i)).ToReadOnly();

                foreach (var exists in titledFolders.Where(f => checkedL1Ids.Contains(f.L1Media.MediaId)))
                {
                    if (_isL1IdInDatabase[exists.L1Media.MediaId])
                        exists.Status |= MediaRegistrationStatus.IdConflictWithExisting;
                }

                foreach (var id in uncheckedL1Ids)
                    _isL1IdInDatabase.AddOrUpdate(id, false, (k, v) => false);
            }

            token.ThrowIfCancellationRequested();

            // Get cases matching the unchecked IDs
            var matching = await caseContext.Repository.Read(r => r.FindByMediaId(uncheckedL1Ids, token: token), token: token);
            // Only IL1Media results count as existing IDs.
            var conflictIds = matching.OfType<IL1Media>().Select(r => r.MediaId).Distinct().ToReadOnly();

            using (TimedLocker.Lock(SyncLock))
            {
                foreach (var match in titledFolders.Where(f => conflictIds.Contains(f.L1Media.MediaId)))
                {
                    match.Status |= MediaRegistrationStatus.IdConflictWithExisting;
                    // A matching registration is always flagged, but the cache is set to true only
                    // if it still holds the ID.
                    if (_isL1IdInDatabase.ContainsKey(match.L1Media.MediaId))
                        _isL1IdInDatabase[match.L1Media.MediaId] = true;
                }
            }
        }
    }
    // Empties both caches under the same lock the validations use, so the next validation of any
    // ID or Bates number queries the database again.
    public void ClearIdCache()
    {
        using (TimedLocker.Lock(SyncLock))
        {
            _isBatesNumberInDatabase.Clear();
            _isL1IdInDatabase.Clear();
        }
    }
    // A null list gives false; otherwise true as soon as any one path holds registrable media.
    public bool HasValidMediaRegistrationPath(IReadOnlyArray<string>? paths)
    {
        if (paths is null)
            return false;

        return paths.Any(HasValidMediaRegistrationPath);
    }
    // A file counts when it is a registrable file; a folder counts when any entry inside it, at
    // any depth, counts. Excluded folder names are rejected before any scan, and access or COM
    // failures while listing a folder make that folder count as false.
    public bool HasValidMediaRegistrationPath(string path)
    {
        if (IsValidRegistrationFolderPath(path))
        {
            try
            {
                var paths = Directory.EnumerateFileSystemEntries(path);
                foreach (var childPath in paths)
                {
                    if (HasValidMediaRegistrationPath(childPath))
                        return true;
                }
            }
            catch (COMException) { }
            catch (Exception ex) when (ex.Unwrap() is UnauthorizedAccessException) { }

            return false;
        }
        else if (IsValidRegistrationFilePath(path))
        {
            return true;
        }

        return false;
    }
    public bool IsValidRegistrationFolderPath(string path)
    {
        // Only the last path segment is compared, using ordinal equality.
        var dirName = Path.GetFileName(path);
        if (dirName == "$RECYCLE.BIN" || dirName == ".cache")
            return false;

        return FileManager.IsFolder(path);
    }
    // A file is registrable only if it exists and maps to a known L1 media type through
    // GetL1MediaType.
    public bool IsValidRegistrationFilePath(string path)
    {
        if (!FileManager.IsFile(path))
            return false;

        return GetL1MediaType(path) != MediaType.Unknown;
    }
    // Typed wrapper that adds page files to a document through the generic implementation.
    public async Task<IReadOnlyArray<Page>> AddChildren(IReadOnlyList<string> paths, Document parent)
    {
        return await AddChildrenInternal(paths, parent);
    }
    // Typed wrapper that adds segment files to an audiovisual record through the generic
    // implementation.
    public async Task<IReadOnlyArray<AudiovisualSegment>> AddChildren(IReadOnlyList<string> paths, Audiovisual parent)
    {
        return await AddChildrenInternal(paths, parent);
    }
    // Adds files as new children of an existing L1 and returns only the new children. Files
    // outside the case media folder for the parent's type are copied into the parent's folder
    // under a free name. All copying finishes before the repository is opened, and the children
    // are then inserted and the parent saved in one commit. If the case cannot be held, it returns
    // empty and copies nothing.
    protected async Task<IReadOnlyArray<TChild>> AddChildrenInternal<TParent, TAttr, TChild>(IReadOnlyList<string> paths, L1MediaWithFile<TParent, TAttr, TChild> parent)
        where TParent : L1MediaWithFile<TParent, TAttr, TChild>
        where TAttr : MediaAttributes<TAttr>, new()
        where TChild : class, IL2MediaWithFile
    {
        if (!CaseContext.TryHold(out var caseContext))
            return ReadOnlyArray<TChild>.Empty;

        using (caseContext)
        {
            var children = new List<TChild>();
            var absolutePath = parent.GetAbsoluteFolderPath();
            Guard.IsNotNull(absolutePath);

            var status = new ExecutionStatus();

            foreach (var p in paths)
            {
                // A file already inside the media folder is used where it is, and its record just
                // takes its name.
                var copyPage = !IsInMediaFolder(p, parent.MediaType, caseContext.CasePaths);

                var filename = Path.GetFileName(p);
                if (copyPage)
                {
                    var newPath = Path.Combine(absolutePath, filename);
                    // A free name is chosen so an existing file in the parent folder is not
                    // overwritten, and the child record takes that name.
                    newPath = FileManager.GetFirstAvailableFilePath(newPath);
                    filename = Path.GetFileName(newPath);
                }
                var child = caseContext.Repository.CreateRecord<TChild>();
                child.RelativePath = parent.RelativePath;
                child.Filename = filename;
                child.L1Id = parent.AutoId;
                children.Add(child);

                // No copy needed, the caller is adding a media file externally
                if (!copyPage)
                    continue;

                // Create the copy
                var destinationPath = Path.Combine(absolutePath, child.Filename!);
                // Each copy gets an equal share of the progress range; with 4 paths, each copy
                // covers a quarter.
                await OblaRoContext.FileManager.CopyFile(p, destinationPath, status.ToRange(1f / paths.Count));
            }

            using (var repo = await caseContext.Repository.OpenReadWrite())
            {
                // Holds only the new children, taken before they join the parent's full child
                // list.
                var added = children.AsReadOnlyArray();

                // Make sure the existing children are loaded
                await parent.LoadChildren(repo);

                // Add the children
                parent.Children.AddRange(children.AsReadOnlyArray());
                // Only the new children are inserted; the children loaded above are already
                // stored.
                await repo.Insert(children.AsReadOnlyArray());

                // Save the parent (update child count)
                await repo.Save(parent);
                // A single commit covers the child inserts and the parent save.
                await repo.CommitChanges();

                return added;
            }
        }
    }
    // Registers a batch and returns every registration's L1, including failed ones. Each
    // registration is either replaced (when a replace method is set and an existing L1 has its ID)
    // or prepared as new with file copying. A failure in one registration is logged, collected and
    // marked FileInvalid, and the loop moves on. Afterwards the new phantom records of
    // registrations without errors are inserted in one commit, and an AggregateException is thrown
    // if any errors were collected. If the case cannot be held, it throws
    // OperationCanceledException.
    public async Task<IReadOnlyArray<IL1MediaWithFile>> RegisterMedia(IReadOnlyArray<MediaRegistration> registrations, IExecutionStatus status)
    {
        var total = 0;
        var completed = 0;

        if (!CaseContext.TryHold(out var caseContext))
            throw new OperationCanceledException();

        using (caseContext)
        {
            try
            {
                Log.Info($"Registering {"items".ToQuantity(registrations.Count)}...");

                // Make sure none of the registrations have errors
                foreach (var registration in registrations)
                {
                    // An ID that clashes with an existing record is allowed only when a resolution
                    // method was chosen; either guard fails the whole batch before any file or
                    // record is touched.
                    var hasError = registration.HasError;
                    var hasUnresolvedConflict = registration.Status.HasFlag(MediaRegistrationStatus.IdConflictWithExisting) && registration.ConflictResolutionMethod == MediaRegistrationConflictResolutionMethod.None;
                    Guard.IsFalse(hasError);
                    Guard.IsFalse(hasUnresolvedConflict);
                }

                // Add cases
                status.Message = "Adding Files...";
                // One step per registration plus one for the final save; 5 registrations give a
                // total of 6.
                total += registrations.Count + 1;
                status.SetPercentComplete(completed, total);

                // Clear the cache so that we don't lock existing file infos
                MediaContext.MediaProvider.ClearCache();

                // Clear the cache of registration items to be replaced
                await UnloadReplacedMedia(registrations);

                // Collects the IDs assigned in this run and is passed to GetFirstAvailableId, so
                // IDs already taken in the batch but not yet stored are known to it.
                var pendingIds = new List<string>();

                // Each registration gets an equal share of the progress, with one share left for
                // the save; 4 registrations get 0.2 each.
                var percentEach = 1f / (registrations.Count + 1);
                foreach (var registration in registrations)
                {
                    try
                    {
                        status.ThrowIfCancellationRequested();

                        // Replace
                        if (registration.ConflictResolutionMethod is MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords or MediaRegistrationConflictResolutionMethod.ReplaceAndDeleteAssociatedRecords)
                        {
                            // Get the existing case by ID
                            var replaced = (await caseContext.Repository.Read(r => r.FindByMediaId(registration.L1Media.Id, FindMediaOptions.FirstResult, status.CancellationToken))).FirstOrDefault() as IL1MediaWithFile;
                            // If no existing L1 has this ID, a replace request falls through and
                            // the registration is added as new.
                            if (replaced is not null)
                            {
                                // Replaced registrations commit their own records, so the add step
                                // is skipped for them.
                                await ReplaceMedia(registration, replaced, pendingIds, caseContext, status.ToRange(percentEach));
                                continue;
                            }
                        }

                        // Add new record to DB
                        await caseContext.Repository.Read(r => PrepareForAdd(registration, pendingIds, true, r, caseContext, status.ToRange(percentEach)));
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        // A failed registration is kept out of the final insert through its
                        // FileInvalid flag, and its exception is reported after the save.
                        Log.Handle(ex);
                        status.Exceptions.Add(ex);
                        registration.Status |= MediaRegistrationStatus.FileInvalid;
                    }
                }

                // Cancellation inside a single registration is swallowed by the loop's catch, so
                // it is checked again here before anything is inserted.
                status.ThrowIfCancellationRequested();
                status.Message = "Saving changes...";

                // Add all the results to the database
                using (var repo = await caseContext.Repository.OpenReadWrite())
                {
                    // Only records still marked phantom are inserted here; records handled by the
                    // replace path do not need inserting again, and a registration whose file step
                    // failed is not inserted.
                    var added = registrations.Where(r => !r.HasError).ToReadOnly();
                    // Only phantom records are inserted. Records the replace path already stored,
                    // and anything else no longer phantom, are skipped.
                    var l1sToInsert = added.Select(r => r.L1Media).Where(a => a.IsPhantom).ToReadOnly();
                    var l2sToInsert = added.SelectMany(r => r.L2Media.ReadOnly).Where(a => a.IsPhantom).ToReadOnly();
                    // Limits are taken from the segment L2s being inserted, so each limit goes in
                    // after its segment.
                    var limitsToInsert = l2sToInsert.OfType<ISegmentRecord>().Select(s => s.Limit).WhereNotNull().ToReadOnly();

                    // L1s are inserted first; the loop that follows reads each L2's Parent.AutoId
                    // after this insert.
                    await repo.Insert(l1sToInsert);

                    // Assign parent IDs to L2s
                    foreach (var l2 in l2sToInsert)
                        l2.L1Id = l2.Parent.AutoId;

                    await repo.Insert(l2sToInsert);

                    // Insert limits for L2s
                    await repo.Insert(limitsToInsert);
                    // One commit covers the L1s, L2s and limits of the whole batch.
                    await repo.CommitChanges();
                }

                // Report any exceptions
                if (status.HasErrors)
                {
                    // The exceptions are marked handled before being rethrown together, after the
                    // successful records have already been committed.
                    var ex = status.Exceptions.ReadOnly;
                    status.AreExceptionsHandled = true;
                    throw new AggregateException("Errors occurred while registering media.", ex);
                }

                // Counted only when no exception was thrown above.
                completed++;
            }
            finally
            {
                total -= registrations.Count + 1;
                completed -= registrations.Count + 1;
                status.SetPercentComplete(completed, total);
            }

            // Return all the media
            return registrations.SelectToReadOnly(r => r.L1Media);
        }
    }
    // Clears the media provider cache a second time when any registration may replace an existing
    // file; it runs synchronously and returns a completed task.
    private Task UnloadReplacedMedia(IReadOnlyArray<MediaRegistration> sources)
    {
        // If any files could be replacing an existing one, we must clear the cache so that we aren't working with an existing file
        if (sources.Any(s => s.ConflictResolutionMethod is MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords or MediaRegistrationConflictResolutionMethod.ReplaceAndDeleteAssociatedRecords))
            MediaContext.MediaProvider.ClearCache();

        return Task.CompletedTask;
    }
    // Replaces an existing L1 with a new registration. The old L1's ID is renamed so the new one
    // can take it, the new L1 and L2s are inserted, and values the new children lack are copied
    // from old children at the same position. Associations move across only for the update method
    // with the same media type. The old record is then deleted unless a suffix is kept, and files
    // are copied last unless old and new resolve to the same file.
    private async Task ReplaceMedia(MediaRegistration replacement, IL1MediaWithFile replaced, List<string> pendingIds, ICaseContext caseContext, IExecutionStatus status)
    {
        var newL1 = replacement.L1Media;
        var oldL1 = replaced;

        // Association moving and reuse of the old folder path both require the old and new L1 to
        // have the same media type.
        var isReplacingSameMediaType = oldL1.MediaType == newL1.MediaType;
        var copyFiles = true;
        // True only for ReplaceAndUpdateAssociatedRecords; the delete variant leaves associations
        // on the old record.
        var keepAssociatedRecords = replacement.ConflictResolutionMethod == MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords;
        // Null means the old record is deleted after the replace; any other value keeps it under a
        // renamed ID.
        var keepReplacedSuffix = replacement.KeepReplacedMediaAndAddSuffix;

        using (var repo = await caseContext.Repository.OpenReadWrite(status.CancellationToken))
        {
            // The old children are read before any change, in the order GetChildren returns, and
            // are matched to new L2s by position below.
            var oldChildren = (await oldL1.GetChildren(repo, false)).ToReadOnly();

            // Release the ID
            oldL1.Id = await BarcodeHelper.GetFirstAvailableId($"{oldL1.Id}{keepReplacedSuffix ?? "_replaced"}", repo, true, pendingIds);
            // Saving the renamed old L1 before the new one is prepared frees the original ID. For
            // example, ID "X" becomes the first free ID starting from "X_replaced", or from "X"
            // plus the given suffix.
            await repo.Save(oldL1);

            // The new L1 keeps the old admission date when both records are admittable.
            if (newL1 is IAdmittableRecord newAdmittable && oldL1 is IAdmittableRecord oldAdmittable)
                newAdmittable.AdmittedOn = oldAdmittable.AdmittedOn;

            // An unnamed new L1 takes the old L1's name.
            if (string.IsNullOrEmpty(newL1.Name))
                newL1.Name = oldL1.Name;

            // Prepare the L1 and its children
            await PrepareForAdd(replacement, pendingIds, false, repo, caseContext, status);
            // PrepareForAdd ran with copying off, so files are copied only after the old record is
            // deleted below.
            await repo.Save(newL1);

            // These L2s are inserted here, so they are no longer phantom when RegisterMedia
            // inserts its batch.
            var l2sToInsert = replacement.L2Media.ReadOnly;
            var childLimits = l2sToInsert.OfType<ISegmentRecord>().Select(s => s.Limit).WhereNotNull().ToReadOnly();

            var i = 0;
            // Values are copied by position: with 3 old children and 5 new ones, new L2s 1 to 3
            // copy the admission date, and the Bates number and name only where they are empty,
            // while L2s 4 and 5 keep their own values.
            foreach (var l2 in l2sToInsert)
            {
                l2.L1Id = newL1.AutoId;

                if (i < oldChildren.Count)
                {
                    var oldChild = oldChildren[i];

                    if (l2 is IAdmittableRecord newChildAdmittable && oldChild is IAdmittableRecord oldChildAdmittable)
                        newChildAdmittable.AdmittedOn = oldChildAdmittable.AdmittedOn;

                    if (string.IsNullOrEmpty(l2.BatesNumber))
                        l2.BatesNumber = oldChild.BatesNumber;

                    if (string.IsNullOrEmpty(l2.Name))
                        l2.Name = oldChild.Name;
                }

                i++;
            }

            // The L2s are inserted first and then their limits, inside the same transaction as the
            // L1 save.
            await repo.Insert(l2sToInsert);
            await repo.Insert(childLimits);

            // Associations move only when the update method was chosen and the media types match,
            // since the annotations and attachments are re-parented onto matching new records.
            if (keepAssociatedRecords && isReplacingSameMediaType)
                await UpdateAssociations(replacement, oldL1, repo, status.CancellationToken);

            // Check if holding file location in media folder
            if (IsInMediaFolder(newL1.RegisteredFrom, newL1.MediaType, caseContext.CasePaths))
            {
                // When the new file was registered from inside the case media folder and resolves
                // to the same file as the old one, nothing is copied. This also turns off
                // DeleteFiles, so deleting the old record keeps the shared file.
                var oldFilePath = oldL1.GetAbsoluteFilePath();
                var newFilePath = newL1.GetAbsoluteFilePath();

                // If files are the same, no copy needed
                if (OblaRoContext.Paths.Comparer.IsSameFile(oldFilePath, newFilePath))
                    copyFiles = false;
            }
            // Not stored in media folder, moving file in place
            else
            {
                // Update the rename the child parent to the original name if the new media type matches
                if (isReplacingSameMediaType)
                {
                    // For a file outside the media folder, a same-type replacement reuses the old
                    // L1's folder, and non-shared L2s are moved to the same folder.
                    newL1.RelativePath = oldL1.RelativePath;
                    await repo.Save(newL1);

                    // Update children too
                    if (!newL1.IsFileShared)
                    {
                        foreach (var l2 in replacement.L2Media)
                            l2.RelativePath = oldL1.RelativePath;

                        await repo.Update(replacement.L2Media);
                    }
                }
            }

            // Commits the ID rename, the inserts, the association updates and the path changes
            // together, before the old record is deleted.
            await repo.CommitChanges();
        }

        // Deleting old record
        if (keepReplacedSuffix is null)
        {
            // Runs without prompts or notifications. Old files are deleted only when new files
            // will be copied in, so a shared file is never removed from under the new record.
            var parameter = new DeleteRecordsCommandParameter()
            {
                Records = ReadOnlyArray.AsReadOnlyArrayOf(oldL1),
                SuppressConfirmationPrompt = true,
                SuppressNotifications = true,
                DeleteFiles = copyFiles,
            };
            await DeleteRecords.Execute(parameter);
        }

        if (copyFiles)
        {
            var changed = new List<IL1Media>();

            // Get the current filename
            var filename = newL1.Filename;
            // The L2 file names are recorded before copying, because CopyFiles can rename a file
            // to a free name; the list is compared with the L2s by index afterwards.
            var l2Filenames = replacement.L2Media.Select(m => m.Filename).ToReadOnly();

            // Update the record based on changes that occur in the copy
            await CopyFiles(replacement, caseContext, status);

            // Cause an update the records, too
            if (filename != newL1.Filename)
                changed.Add(newL1);

            // Only records whose file name the copy changed are written back.
            if (changed.Count > 0)
                await caseContext.Repository.Write(w => w.Update(changed.AsReadOnlyArray()));

            // Children renamed by the copy must be updated as well
            var changedL2s = replacement.L2Media.Where((m, idx) => m.Filename != l2Filenames[idx]).ToReadOnly();
            if (changedL2s.Count > 0)
                await caseContext.Repository.Write(w => w.Update(changedL2s));
        }
    }
    // Moves the old L1's annotations and attachments onto the new records. Old L2s are matched to
    // new ones by BarcodeId, but only those whose barcode does not exceed the new batch's highest.
    // Their L3s are re-parented, get new default file names and have their annotation files moved;
    // shared partners are updated to the new IDs; and attachment records pointing at the old L1,
    // matched L2s or moved L3s are pointed at the new records.
    private async Task UpdateAssociations(MediaRegistration replacement, IL1MediaWithFile replaced, IRepositoryReadWriteContext repo, CancellationToken token = default)
    {
        // Find and update all of the associated records
        var replacedL1Key = replaced.DatabaseId;
        // DefaultIfEmpty gives 0 when there are no new L2s, so no old L2 is matched; new barcodes
        // 1 to 3 match old L2s 1 to 3, and an old L2 with barcode 4 stays on the old L1.
        var maxL2BarcodeId = replacement.L2Media.Select(m => m.BarcodeId).DefaultIfEmpty().Max();

        // Get a list of all associated records
        var descendents = await repo.FindDescendantDatabaseIds(replacedL1Key.AsReadOnlyArrayOf(), token);

        // Get L2s (to see low barcode ids need to be re-assigned to a different parent)
        var l2Keys = new PrimaryKeyInFilter(descendents.Where(i => i.Is<IL2Media>()).ToReadOnly().SelectToReadOnly(i => i.PrimaryKey));
        // Sorted by barcode and limited to barcodes the new registration can match.
        var replacedL2s = (await repo.Select<IL2Media>(new RecordRange(l2Keys)))
            .Where(m => m.BarcodeId <= maxL2BarcodeId)
            .OrderBy(m => m.BarcodeId)
            .ToReadOnly();

        var replacedL2Keys = replacedL2s.Select(m => m.DatabaseId).ToReadOnly();

        // Get L3s (annotations)
        var l3Keys = new PrimaryKeyInFilter(descendents
            .Where(i => i.Is<IL3Media>() && replacedL2Keys.Contains(i.Parent))
            .ToReadOnly()
            .SelectToReadOnly(i => i.PrimaryKey));

        // Only L3s whose parent is one of the matched old L2s are loaded.
        var l3s = await repo.Select<IL3Media>(new RecordRange(l3Keys));

        // Copy file paths for annotations (if any)
        var l3PathsByOldKey = new Dictionary<DatabaseId, string>();
        // The annotation file paths are recorded before re-parenting; each file is moved from this
        // path to the record's new path further down.
        foreach (var old in l3s.OfType<IAnnotationRecord>())
        {
            if (old.TryFindExistingMediaPath(out var oldPath))
                l3PathsByOldKey.Add(old.DatabaseId, oldPath!);
        }

        var l3sByOldKey = new Dictionary<DatabaseId, IL3Media>();
        foreach (var l3 in l3s)
        {
            // An L3 moves only when a new L2 has its old parent's barcode; L3s without a match
            // stay where they are and are not updated.
            var newParent = replacement.L2Media.FirstOrDefault(i => i.BarcodeId == l3.Parent?.BarcodeId);
            if (newParent is not null)
            {
                l3sByOldKey.Add(l3.DatabaseId, l3);
                l3.Parent = newParent;
                l3.L2Id = newParent.AutoId;
            }
        }

        // Get cases with attachments that may need to be updated
        var keys = new List<DatabaseId>() { replaced.DatabaseId };
        // Attachments are looked up for the old L1, the matched old L2s and the moved L3s, which
        // are the keys mapped to new records below.
        keys.AddRange(replacedL2s.ToDatabaseIds());
        keys.AddRange(l3sByOldKey.Keys.ToArray());

        var associated = await repo.FindRecordsHavingAttachment(keys.AsReadOnlyArray(), false);

        /*
         * Update L3 media IDs and original filenames
         * When calling DB Update(), the original filename is changed too
         */
        await repo.Update(l3sByOldKey.Values.ToReadOnly());
        // File names are reset after the database update and saved later with each annotation, so
        // each gets the default name for its new parent.
        foreach (var l3 in l3sByOldKey.Values.OfType<IAnnotationRecord>())
        {
            l3.Filename = null;
            l3.SetDefaultFilename();
        }

        // Update limits of annotation children
        var oldClips = l3sByOldKey.Values.OfType<IClipRecord>().ToReadOnly();
        // Each moved clip's limit gets the clip's new L2Id and its AutoId, and is then updated in
        // the database.
        foreach (var oldClip in oldClips)
        {
            // L2 id needs to change from an L1 barcode (i.e. 1, 2, 3) to an L2 barcode (i.e. 10000, 10001, 10002)
            var existingLimit = oldClip.Limit;
            if (existingLimit is not null)
            {
                existingLimit.L2Id = oldClip.L2Id;
                existingLimit.L3Id = oldClip.AutoId;
            }
        }
        var l3Limits = oldClips.SelectToReadOnlyWhereNotNull(c => c.Limit);
        await repo.Update(l3Limits);

        // Update child counts
        var l2Counts = replacement.L2Media.Select(m => m.DatabaseId).ToReadOnly();
        // Child counts are refreshed in the database, and the in-memory counts are set to the
        // number of moved L3s under each new L2; two L3s moved under barcode 2 give that L2 a
        // count of 2.
        await repo.UpdateChildCounts(l2Counts, token);

        foreach (var m in replacement.L2Media)
            m.ChildCount = l3sByOldKey.Values.Count(l => l.Parent == m);

        // Now update any attachment records to point to the new records
        var newRecordsByOldKey = new Dictionary<DatabaseId, IMediaRecord>()
        {
            { replacedL1Key, replacement.L1Media },
        };

        // Only old L2s with a same-barcode new L2 are mapped; other old L2s keep their
        // attachments.
        foreach (var replacedL2 in replacedL2s)
        {
            var l2 = replacement.L2Media.FirstOrDefault(i => i.BarcodeId == replacedL2.BarcodeId);
            if (l2 is not null)
                newRecordsByOldKey.Add(replacedL2.DatabaseId, l2);
        }

        // Moved L3s stay the same objects, so each old key maps to the re-parented record itself.
        foreach (var l3 in l3sByOldKey)
            newRecordsByOldKey.Add(l3.Key, l3.Value);

        foreach (var kv in l3sByOldKey)
        {
            var l3 = kv.Value;
            if (l3 is IAnnotationRecord item)
            {
                // If the source annotation media file exists, rename it in the live case folder
                if (l3PathsByOldKey.TryGetValue(kv.Key, out var oldPath))
                {
                    var newPath = item.GetAbsoluteFilePath();

                    // A file is moved only when the old file exists, the new path is known and no
                    // file is already there; in any other case the existing files are left alone.
                    if (FileManager.IsFile(oldPath) && newPath is not null && !FileManager.IsFile(newPath))
                    {
                        FileManager.EnsureFolder(Path.GetDirectoryName(newPath)!);
                        File.Move(oldPath, newPath);
                    }
                }

                // Update shared annotations
                foreach (var shared in item.SharedAnnotations.Skip(1))
                {
                    var sharedTreatments = shared.Attributes?.SharedTreatments;
                    if (sharedTreatments is not null)
                    {
                        // Only the first occurrence of the old key in each shared list is replaced
                        // with the record's current ID.
                        var iTreatment = sharedTreatments.IndexOf(kv.Key);
                        if (iTreatment >= 0)
                            sharedTreatments[iTreatment] = item.DatabaseId;
                    }

                    var sharedClips = shared.Attributes?.SharedClips;
                    if (sharedClips is not null)
                    {
                        var iClip = sharedClips.IndexOf(kv.Key);
                        if (iClip >= 0)
                            sharedClips[iClip] = item.DatabaseId;
                    }

                    // The partner's own link is replaced through IsEquivalent, and its first entry
                    // is skipped as in the other SharedAnnotations reads.
                    var sharedL3 = shared.SharedAnnotations.Skip(1).FirstOrDefault(a => a.IsEquivalent(item));
                    if (sharedL3 is not null)
                        shared.SharedAnnotations.ReplaceFirst(sharedL3, item);

                    await repo.Save(shared);
                }

                // Save
                await repo.Save(item);
            }
        }

        // Update the record attachments with the cloned records
        foreach (var record in associated)
        {
            // Attachments whose target is not in the map keep their old target.
            var key = record.AttachmentDatabaseId;
            if (newRecordsByOldKey.TryGetValue(key, out var newRecord))
                record.Attachment = newRecord;
        }

        // Save attachment records
        await repo.Update(associated);
    }
    // Prepares one new L1 and its L2s before they are inserted. It can assign a generated ID,
    // records the ID as pending, optionally copies the files, and fills type-specific data:
    // audiovisual segment time limits, document page count and file size, or model scene clip
    // data. Probe failures for single segments or scenes go into status.Exceptions instead of
    // being thrown, so the remaining children are still processed.
    private async Task PrepareForAdd(MediaRegistration registration, List<string> pendingIds, bool copyFiles, IRepositoryReadContext repo, ICaseContext caseContext, IExecutionStatus status)
    {
        var l1Media = registration.L1Media;

        // Assign a new ID
        if (registration.ConflictResolutionMethod == MediaRegistrationConflictResolutionMethod.AddAndAutoUpdateId)
            l1Media.Id = await BarcodeHelper.GetFirstAvailableId(l1Media.Id ?? "ID", repo, true, pendingIds);

        // Added even when the ID was not regenerated, so generated IDs later in the batch avoid
        // it.
        pendingIds.Add(l1Media.Id);

        // Begin
        status.Message = $"Adding \"{l1Media.Id}\"...";
        status.ThrowIfCancellationRequested();

        // Copy the media file
        if (copyFiles)
            await CopyFiles(registration, caseContext, status);

        // Check for duration limits on audiovisual
        switch (l1Media)
        {
            case Audiovisual _:
                // Segments are laid out one after another in L2 order; durations of 90s and 30s
                // give limits of 0 to 90s and 90 to 120s.
                var beginOffset = TimeSpan.Zero;
                foreach (var segment in registration.L2Media.OfType<AudiovisualSegment>())
                {
                    status.ThrowIfCancellationRequested();
                    try
                    {
                        if (segment.TryFindExistingMediaPath(out var path))
                            FillLimit(segment, path!, ref beginOffset);
                    }
                    catch (Exception ex)
                    {
                        status.Exceptions.Add(ex);
                    }
                }
                break;

            // Set the attributes count
            case Document doc:
                // Page count and size are set only for a shared document whose file can be found,
                // and replace any attributes already on it; the page count is the number of L2s
                // built from the PDF.
                if (doc.IsFileShared)
                {
                    if (doc.TryFindExistingMediaPath(out var path))
                    {
                        var fileInfo = new FileInfo(path);
                        doc.Attributes = new DocumentAttributes
                        {
                            FilePageCount = registration.L2Media.Count,
                            FileSize = fileInfo.Length,
                        };
                    }
                }
                break;

            // Calculate the bounds for model scenes
            case Model _:
                // Scenes without a locatable file keep their attributes unchanged.
                foreach (var scene in registration.L2Media.OfType<ModelScene>())
                {
                    status.ThrowIfCancellationRequested();
                    try
                    {
                        if (scene.TryFindExistingMediaPath(out var path))
                            FillAnimation(scene, path);
                    }
                    catch (Exception ex)
                    {
                        status.Exceptions.Add(ex);
                    }
                }
                break;
        }

        // This call marks the whole share given to the registration as done.
        status.SetPercentComplete(1, 1);
    }
    // Puts a registration's files in the case. If the L1 was registered from inside the case media
    // folder, it only checks that the L1 file, or the first L2 file when not shared, exists.
    // Otherwise it copies the shared file, or each child file in index order, to a free path and
    // records the name that was used. A missing file replaces the whole status with FileMissing.
    private async Task CopyFiles(MediaRegistration registration, ICaseContext caseContext, IExecutionStatus progress)
    {
        MediaContext.MediaProvider.ClearCache();

        var absoluteFile = registration.L1Media.GetAbsoluteFilePath();
        // The L1 folder is created with the L2 folders before any copy starts.
        var l1TargetDir = Path.GetDirectoryName(absoluteFile);

        // Skip moving folders once in place (i.e. as part of file replacement)
        if (IsInMediaFolder(registration.L1Media.RegisteredFrom, registration.L1Media.MediaType, caseContext.CasePaths))
        {
            if (registration.L1Media.IsFileShared)
            {
                // Process file(s)
                if (!OblaRoContext.FileManager.IsFile(absoluteFile))
                    registration.Status = MediaRegistrationStatus.FileMissing;
            }
            else
            {
                // Process files
                if (!OblaRoContext.FileManager.IsFile(registration.L2Media.FirstOrDefault()?.GetAbsoluteFilePath()))
                    registration.Status = MediaRegistrationStatus.FileMissing;
            }
        }
        else
        {
            // Ensure the source file exists
            var firstSource = registration.AllSourcePaths.FirstOrDefault();
            // Only the first source path is checked; if it is missing, nothing is copied.
            if (!OblaRoContext.FileManager.IsFile(firstSource))
            {
                registration.Status = MediaRegistrationStatus.FileMissing;
                return;
            }

            // Copy files from source to destination
            progress.Message = $"Copying \"{registration.L1Media.Id}\"...";

            // Create the target folders
            foreach (var directoryPath in registration.L2Media.Select(r => r.GetAbsoluteFolderPath()!).Prepend(l1TargetDir!).Distinct())
                FileManager.EnsureFolder(directoryPath);

            // Copy L1 file
            if (registration.L1Media.IsFileShared)
            {
                // The L1 file name changes only when a free name other than the planned one had to
                // be chosen.
                var sourcePath = registration.SourcePath;
                var destPath = absoluteFile;

                // Create a unique file
                destPath = FileManager.GetFirstAvailableFilePath(destPath);
                var destFilename = Path.GetFileName(destPath);
                if (destPath != absoluteFile)
                    registration.L1Media.Filename = destFilename;

                // Source files can be null if media is phantom, no import on discovery was performed
                if (sourcePath is not null && destPath is not null)
                    await OblaRoContext.FileManager.CopyFile(sourcePath, destPath, progress);
            }

            // Copy L2 files
            else
            {
                var l2s = registration.L2Media;
                var l2SourcePaths = registration.AllSourcePaths;

                // L2 records and source paths are paired by index, so an empty list or a
                // mismatched count throws before any file is copied.
                if (l2SourcePaths.Count == 0)
                    throw new ArgumentException("Non-shared file registrations must have child source paths set.");

                if (l2s.Count != l2SourcePaths.Count)
                    throw new ArgumentException("Count mismatch on source file and media records.");

                for (var i = 0; i < l2SourcePaths.Count; i++)
                {
                    var l2 = l2s[i];

                    var sourcePath = l2SourcePaths[i];
                    // A child without a path throws here, after any earlier children have already
                    // been copied.
                    var destPath = l2.GetAbsoluteFilePath() ?? throw new ArgumentException("Media registration has no path assigned.");

                    // Create a unique file
                    destPath = FileManager.GetFirstAvailableFilePath(destPath);
                    // The child's file name is always set to the free name, even when it is
                    // unchanged.
                    var destFilename = Path.GetFileName(destPath);
                    l2.Filename = destFilename;

                    // Source files can be null if media is phantom, no import on discovery was performed
                    if (sourcePath is not null && destPath is not null)
                        await OblaRoContext.FileManager.CopyFile(sourcePath, destPath, progress.ToRange(1f / l2s.Count));
                }
            }
        }
    }
    // Builds the absolute case folder for the media type and asks the file manager whether the
    // path lies relative to it; this decides whether files are used in place or copied.
    private bool IsInMediaFolder(string path, MediaType mediaTypeFolder, ICasePaths casePaths)
    {
        var mediaFolder = casePaths.GetAbsoluteFolderPath(mediaTypeFolder.ToCaseFolder());
        return OblaRoContext.FileManager.IsRelativePath(mediaFolder, path);
    }
    // Probes the scene file and merges the result into the scene's attributes, creating them when
    // there are none.
    private void FillAnimation(ModelScene scene, string? absoluteFilePath)
    {
        var info = MediaContext.ModelLoader.Probe(absoluteFilePath);

        var attr = scene.Attributes ?? new();
        attr.SetClips(info, false);
        scene.Attributes = attr;
    }
    // Gives a segment a limit that starts at the running offset and lasts the probed duration,
    // then moves the offset forward by that duration. A segment without a limit gets a new one
    // with SegmentBarcodeId 1. A probe that returns the maximum duration throws only when the
    // offset has already reached that maximum.
    private void FillLimit(AudiovisualSegment segment, string absoluteFilePath, ref TimeSpan beginOffset)
    {
        var limit = segment.Limit;
        if (limit == null)
        {
            limit = segment.CreateLimit();
            limit!.SegmentBarcodeId = 1;
        }

        var info = MediaContext.AudiovisualProbe.GetMediaInfo(absoluteFilePath);
        if (info.Duration == Constants.AudiovisualMaxDuration && beginOffset >= Constants.AudiovisualMaxDuration)
            throw new Exception($"The media file '{segment.Filename!}' has an invalid duration.");

        limit.StartTime = beginOffset;
        limit.StopTime = limit.StartTime + info.Duration;
        segment.Limit = limit;
        beginOffset += info.Duration;
    }
    // Checks run in order and the first match wins: audiovisual segment files map to Audiovisual,
    // document or image files map to Document, model scene files map to Model, and anything else
    // is Unknown.
    private MediaType GetL1MediaType(string path)
    {
        if (FileManager.IsMediaPath(path, MediaType.AudiovisualSegment))
            return MediaType.Audiovisual;

        if (FileManager.IsMediaPath(path, MediaType.Document) || FileManager.IsMediaPath(path, MediaType.Image))
            return MediaType.Document;

        if (FileManager.IsMediaPath(path, MediaType.ModelScene))
            return MediaType.Model;

        return MediaType.Unknown;
    }
    // Only PDFs are treated as shared files, meaning one file holds every L2.
    private bool IsSharedFile(string path)
    {
        return FileManager.IsPdfPath(path);
    }
    // Turns each path into registrations. Folders are scanned recursively and files become single
    // registrations, and paths that are neither are skipped silently. When a root path is given,
    // every path is scanned relative to it and single files are treated as coming from a folder;
    // otherwise each path is its own root. If the case cannot be held, it throws
    // OperationCanceledException.
    public IReadOnlyArray<MediaRegistration> CreateRegistrations(IReadOnlyArray<string> paths, string? registrationRootPath = null, CancellationToken token = default)
    {
        var registrations = new List<MediaRegistration>();

        // We need to hold the case for access to creating L1s and L2s via "CreateRecord()" below
        if (!CaseContext.TryHold(out var caseContext))
            throw new OperationCanceledException();

        using (caseContext)
        {
            foreach (var p in paths)
            {
                // Set the appropriate root path for scanning
                var currentRootPath = registrationRootPath ?? p;

                token.ThrowIfCancellationRequested();
                if (IsValidRegistrationFolderPath(p))
                {
                    registrations.AddRange(CreateRegistrationsFromFolder(p, currentRootPath, caseContext, token));
                }
                else if (IsValidRegistrationFilePath(p))
                {
                    var isSourceFoldered = registrationRootPath is not null;
                    registrations.Add(CreateRegistrationFromSingleFile(p, currentRootPath, isSourceFoldered, caseContext, token));
                }
            }

            token.ThrowIfCancellationRequested();

            return registrations.AsReadOnlyArray();
        }
    }
    // Scans a folder depth first. If any subfolder produced registrations, every valid file here
    // becomes its own registration. If not, PDFs become single registrations and the other files
    // are grouped by L1 type, each group becoming one combined registration or one per file
    // depending on CombineFolderedMediaAsL1. A folder that denies access gives no registrations,
    // and the parent folder carries on.
    private IReadOnlyArray<MediaRegistration> CreateRegistrationsFromFolder(string folderPath, string registrationRootPath, ICaseContext caseContext, CancellationToken token = default)
    {
        try
        {
            var registrations = new List<MediaRegistration>();

            // Get the subfolders and files
            var fileSystemEntries = Directory.GetFileSystemEntries(folderPath).ToReadOnly();
            // Entries are split by whether they are folders; the true group holds the subfolders.
            var groups = fileSystemEntries.GroupBy(a => FileManager.IsFolder(a));

            var subFolders = groups.FirstOrDefault(a => a.Key)?.Where(a => IsValidRegistrationFolderPath(a)).ToReadOnly()
                ?? ReadOnlyArray<string>.Empty;

            var allFiles = groups.FirstOrDefault(a => !a.Key)?.Where(a => IsValidRegistrationFilePath(a)).ToReadOnly()
                ?? ReadOnlyArray<string>.Empty;
            var files = allFiles;

            IReadOnlyDictionary<MediaType, IReadOnlyArray<string>>? foldersByMedia = null;

            // Search subfolders first
            foreach (var child in subFolders)
            {
                token.ThrowIfCancellationRequested();
                registrations.AddRange(CreateRegistrationsFromFolder(child, registrationRootPath, caseContext, token));
            }

            // If nothing was discovered in subfolders, try the files. Shared files (documents) are sub-files of themselves.
            if (registrations.Count <= 0)
            {
                // Get documents and image folders
                files = allFiles.Where(f => IsSharedFile(f)).ToReadOnly();

                // When the non-PDF files map to two or more L1 types, hasMultipleFileTypes is set
                // below so each combined registration can add its media type to its ID.
                foldersByMedia = allFiles.Where(f => !IsSharedFile(f)).GroupBy(f => GetL1MediaType(f)).ToReadOnlyDictionary();
            }

            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                registrations.Add(CreateRegistrationFromSingleFile(file, registrationRootPath, false, caseContext, token));
            }

            if (foldersByMedia is not null)
            {
                var hasMultipleFileTypes = foldersByMedia.Count > 1;

                foreach (var group in foldersByMedia)
                {
                    token.ThrowIfCancellationRequested();

                    // Create the L1 from combined child path names
                    var sortedPaths = group.Value.OrderBy(s => s, IdComparer.Default).ToReadOnly();

                    // Combining gives one L1 per media type holding every sorted file as an L2
                    // source; otherwise each file gets its own L1.
                    if (Settings.CombineFolderedMediaAsL1)
                    {
                        // The sorted order becomes the order of the source paths, and so the order
                        // of the L2s.
                        var registration = CreateRegistrationFromFolderedFiles(sortedPaths, group.Key, hasMultipleFileTypes, registrationRootPath, caseContext);
                        registrations.Add(registration);
                    }
                    else
                    {
                        // Create separate L1s from the the Bates documents in the folder
                        foreach (var singlePath in sortedPaths)
                            registrations.Add(CreateRegistrationFromSingleFile(singlePath, registrationRootPath, true, caseContext, token));
                    }
                }
            }

            return registrations.AsReadOnlyArray();
        }
        catch (UnauthorizedAccessException)
        {
            return ReadOnlyArray<MediaRegistration>.Empty;
        }
    }
    // Builds one L1 registration for a set of files in the same folder. The folder is the
    // registration source, the first file gives the file name, and the relative path is taken from
    // the parent of the root. For a root "In\Case" and files in "In\Case\Box1", the relative path
    // is taken from "In", which keeps the root folder's name. An empty list or a folder outside
    // the root throws ArgumentException.
    private MediaRegistration CreateRegistrationFromFolderedFiles(IReadOnlyArray<string> filePaths, MediaType mediaType, bool appendMediaTypeToId, string registrationRootPath, ICaseContext caseContext)
    {
        if (filePaths.Count == 0)
            throw new ArgumentException("At least one file path must be specified.", nameof(filePaths));

        var firstFilePath = filePaths[0];
        var fileDirPath = Path.GetDirectoryName(firstFilePath)!;
        var registrationRootFolderPath = Path.GetDirectoryName(registrationRootPath)!;

        // Get the fodler path relative to the destination media type folder
        if (!FileManager.TryGetRelativePath(registrationRootFolderPath, fileDirPath, out var relativePath))
            throw new ArgumentException("File path must be within registration root path");

        // Note that Filename is the directory name because there are multiple files (Bates number documents are unlike other L2 media).
        // The same goes for the relative path. The L2 will calculate its own path by adding the first media file
        var filename = Path.GetFileName(firstFilePath);

        var registration = new MediaRegistration(CreateRegistrationRecord(fileDirPath, relativePath, filename, mediaType, caseContext), fileDirPath, filePaths, relativePath);

        // Reset the ID 
        char? delimiterText = Settings.DelimiterText is { Length: > 0 } delimiter ? delimiter[0] : null;
        // Only the first character of the DelimiterText setting is used, and an empty or missing
        // setting passes null.
        registration.ResetIdAndName(delimiterText, Settings.DelimiterOccurrence, appendMediaTypeToId);

        return registration;
    }
    // Builds a registration for one file, with the source path list set only when the file came
    // from a folder. The relative path gets the file name appended unless the file came from a
    // folder and combining is on. For example, relative path "Case\Box1" and file "a.pdf" become
    // "Case\Box1\a.pdf".
    private MediaRegistration CreateRegistrationFromSingleFile(string filePath, string registrationRootPath, bool isSourceFoldered, ICaseContext caseContext, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        var mediaType = GetL1MediaType(filePath);
        var filename = Path.GetFileName(filePath);
        var l1SourceDir = Path.GetDirectoryName(filePath)!;
        var registrationRootFolderPath = Path.GetDirectoryName(registrationRootPath)!;

        // Get the media type folder (or subfolder when copying Bates documents; media type path is combined with file name).
        if (!FileManager.TryGetRelativePath(registrationRootFolderPath, l1SourceDir, out var relativePath))
            throw new ArgumentException("File path must be within registration root path");

        // Create the record
        var record = CreateRegistrationRecord(l1SourceDir, relativePath, filename, mediaType, caseContext);
        // Single files outside a folder scan have no source path list; PrepareRegistration then
        // relies on the L1 being a shared file.
        var sourcePaths = isSourceFoldered ? filePath.AsReadOnlyArrayOf() : null;

        // If the media was not part of a folder-based import, combine the target path and file name (i.e. <media type>/image.png).
        // On single-file import registration folder (i.e. Bates documents), use the file path as-is.
        // Imported movie archive folders are first copied to a temporary location, so they will not be under the "Movies/" target folder
        relativePath = isSourceFoldered && Settings.CombineFolderedMediaAsL1 ? relativePath : Path.Combine(relativePath, filename);

        // Create the registration
        var registration = new MediaRegistration(record, filePath, sourcePaths, relativePath);

        // Reset the ID 
        char? delimiterText = Settings.DelimiterText is { Length: > 0 } delimiter ? delimiter[0] : null;
        registration.ResetIdAndName(delimiterText, Settings.DelimiterOccurrence);

        return registration;
    }
    // Creates the L1 record for a registration. If the source folder is already inside the case
    // folder for the media type, its relative path there is kept. Otherwise the given relative
    // path is used and the file name is re-derived from the resulting absolute path. A media type
    // with no case folder, or one whose record is not file-backed, throws ArgumentException.
    private IL1MediaWithFile CreateRegistrationRecord(string registeredFrom, string relativePath, string firstFilename, MediaType mediaType, ICaseContext caseContext)
    {
        var l1 = caseContext.Repository.CreateRecord(mediaType);
        var mediaFolder = mediaType.ToCaseFolder();
        if (l1 is not IL1MediaWithFile l1File || mediaFolder == CaseFolder.Unknown)
            throw new ArgumentException("Invalid media type.", nameof(mediaType));

        var casePath = caseContext.CasePaths.GetAbsoluteFolderPath(mediaFolder);
        l1File.RegisteredFrom = registeredFrom;
        l1File.Filename = firstFilename;
        // Only a PDF first file marks the L1 as shared, and PrepareRegistration reads this flag to
        // choose how L2s are created.
        l1File.IsFileShared = IsSharedFile(firstFilename);

        // If the file is already uploaded to the case (normal add/drag-drop workflow),
        // then get the relative path and filename from the physical file.
        if (MediaContext.FileManager.TryGetRelativePath(casePath, registeredFrom, out var originalRelativePath))
        {
            l1File.RelativePath = originalRelativePath;
        }
        // Otherwise, presume that the file is transient, emplaced by an external import,
        // such that the original file should be stored in the case folder.
        else
        {
            l1File.RelativePath = relativePath; // i.e. "Pages/" or combined in the case of registation of Bates files (i.e. "My Folder/My.png")
            var absoluteFilePath = l1File.GetAbsoluteFilePath();
            // The name is taken back from the combined absolute path, so it follows whatever
            // GetAbsoluteFilePath builds from the relative path.
            l1File.Filename = Path.GetFileName(absoluteFilePath);
        }

        return l1File;
    }
    // Creates the L2 numbered childNumber, used as both BarcodeId and DisplayOrder, and copies the
    // parent's admission date. The Bates number comes from the file name when FilenamesAreBates is
    // on and a path is given. Children of a shared file have no file name or folder, because their
    // content lives in the parent's file.
    private IL2MediaWithFile CreateRegistrationRecord(IL1MediaWithFile parent, int childNumber, string? path)
    {
        var child = (IL2MediaWithFile)parent.CreateChild();
        child.Parent = parent;
        child.L1Id = parent.AutoId;
        child.BarcodeId = childNumber;
        child.DisplayOrder = childNumber;

        if (child is IAdmittableRecord childAdmittable)
            childAdmittable.AdmittedOn = parent.AdmittedOn;

        if (Settings.FilenamesAreBates && !string.IsNullOrWhiteSpace(path))
            child.BatesNumber = Path.GetFileNameWithoutExtension(path);

        if (parent.IsFileShared)
        {
            child.Filename = null;
            child.RelativePath = null;
        }
        else
        {
            child.Filename = Path.GetFileName(path);
            child.RelativePath = parent.RelativePath;
        }

        return child;
    }

    #endregion

    #region Services

    // Read on each access, so settings changes take effect on the next registration step.
    protected Settings.RegistrationSettings Settings => OblaRoContext.AppSettings.MediaRegistration;
    protected IMediaContext MediaContext => _mediaContext.Value;
    protected IFileManager FileManager => OblaRoContext.FileManager;
    // Set once in the constructor from the command set and used only by the replace path.
    protected IDeleteRecordsCommand DeleteRecords { get; }

    #endregion

    #region Records

    private readonly struct UpdateAssociationsResult
    {
        #region Constructors

        public UpdateAssociationsResult(IReadOnlyArray<IRecord> replacedToDelete)
        {
            ReplacedToDelete = replacedToDelete;
        }

        #endregion

        #region Properties

        public IReadOnlyArray<IRecord> ReplacedToDelete { get; }

        #endregion
    }

    #endregion
}
