/*
 * Imports a script export read from XML: depositions first, then the first script's highlighters,
 * clip records, treatments, designations, scenes and the script record itself. Import drives the
 * stages in a fixed order because later stages look up records made by earlier ones. A growing
 * list of media keys is passed from stage to stage so that clips, links and scenes can find their
 * segments and attachments. ImportedMedia and ImportedMediaKeys gather every stage's results
 * through Concat. TotalCount and RemainingCount feed the progress shown while clip records are
 * processed.
 */
using OblaRo.Commands;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels;
using System.Linq;
using TreatmentDto = OblaRo.Dto.Drawing.TreatmentDto;

namespace OblaRo.IO.Import
{
    /// <summary>
    /// TScript must be a ScriptBase over TScene, so the script created by
    /// CreateRecord&lt;TScript&gt; and the scenes built by CreateScenes match each other.
    /// </summary>
    public class ScenesXmlImport<TScript, TScene> : XmlImport<TScript>, IMediaImport
        where TScript : ScriptBase<TScript, TScene>
        where TScene : class, ISceneRecord
    {
        #region - - - - - Constructors - - - - -

        /// <summary>
        /// Both short constructors delegate to the four-argument one with no notebook, and the
        /// first also passes no parent.
        /// </summary>
        public ScenesXmlImport(string path, IImportContext importContext) : this(path, default(TScript), null, importContext) { }
        public ScenesXmlImport(string path, TScript parent, IImportContext importContext) : this(path, parent, null, importContext) { }

        /// <summary>
        /// AddToNotebook may be null, and then Import skips the notebook insert. Both imported
        /// lists start empty and only grow by Concat, so a new instance reports IsEmpty as true.
        /// </summary>
        public ScenesXmlImport(string path, TScript parent, Notebook addToNotebook, IImportContext importContext) : base(path, parent, importContext)
        {
            AddToNotebook = addToNotebook;

            ImportedMedia = ReadOnlyArray<IMediaRecord>.Empty;
            ImportedMediaKeys = ReadOnlyArray<MediaDatabaseKey>.Empty;
        }

        #endregion

        #region - - - - - Methods - - - - -

        /// <summary>
        /// The base entry point starts with no keys from earlier imports.
        /// </summary>
        public sealed override Task Import(IExecutionStatus status)
        {
            return Import(ReadOnlyArray<MediaDatabaseKey>.Empty, status);
        }

        /// <summary>
        /// importedMediaIds lets a caller seed keys of media imported before, so that clip and
        /// scene lookups can resolve them. Any exception, including a cancellation from the
        /// highlighter dialog or the ID prompt, is recorded in status and not rethrown. Depositions
        /// imported before a failure therefore remain in ImportedMedia.
        /// </summary>
        public async Task Import(IReadOnlyArray<MediaDatabaseKey> importedMediaIds, IExecutionStatus status)
        {
            IReadOnlyArray<IScriptRecord> scripts;

            status.PercentComplete = 0.0f;
            status.Message = Filename;

            try
            {
                // When TryLoad fails, the import ends here and records nothing in status.
                if (!TryLoad<ScriptExportDto>(out var dto))
                    return;

                // Only the first script is counted, because ImportScripts uses only the first.
                // Example: 2 depositions, 3 treatments and 5 clip records give a TotalCount of 10.
                TotalCount = ((dto.Depositions?.Length ?? 0) + (dto.Scripts?.FirstOrDefault()?.Treatments?.Length ?? 0)) + (dto.Scripts?.FirstOrDefault()?.ClipRecords?.Length ?? 0);
                RemainingCount = TotalCount;
                // This list is mutable because later stages append the keys of segments and clips
                // they find or create.
                var mediaKeys = importedMediaIds.ToList();
                
                // Depositions run before scripts so that their L1 keys are in the list when clip
                // records search for their segments.
                mediaKeys.AddRange(await ImportDepositions(dto.Depositions, status.ToRange(0.3f)));
                scripts = await ImportScripts(dto.Scripts, mediaKeys, status.ToRange(0.7f));

                // Scripts is empty when nothing was imported or no scene could be built, so no
                // empty notebook entry is written.
                if (AddToNotebook != null && scripts.Count > 0)
                    await ImportContext.Repository.Write(w => w.InsertNotebooks(scripts, AddToNotebook));
            }
            catch (Exception ex)
            {
                status.Exceptions.AddImportExceptions(ex, this);
            }
        }

        /// <summary>
        /// This is the first pass. Clip scenes that have no treatment become clip records, and the
        /// non-designation treatments go through TreatmentMediaImport. Both results are merged into
        /// one. It returns empty when there are no scenes, or when there are neither clips nor
        /// treatments.
        /// </summary>
        private async Task<IMediaImportResult> ImportClipsAndTreatments(ClipRecordDto[] clipDtos, SceneTreatmentDto[] treatmentDtos, SceneDto[] sceneDtos, IReadOnlyList<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
        {
            var result = MediaImportResult.Empty;

            if (sceneDtos == null || (treatmentDtos == null && clipDtos == null))
                return result;

            var sceneDtosWithoutTreatment = new List<SceneDto>();
            // Only clip scenes qualify, because the caller has already removed the designation
            // scenes.
            var dtosSceneClip = sceneDtos?.Where(c => c.AttachmentType == MediaType.Clip.ToString()).ToList();

            if ((clipDtos != null))
            {
                foreach (var dsceneClip in dtosSceneClip)
                {
                    // A clip scene with no matching treatment and a valid index is imported as a
                    // clip record. Scenes that have a treatment are left to the treatment import.
                    var dclip = treatmentDtos?.FirstOrDefault(d => d.MediaId == dsceneClip.AttachmentMediaId);

                    // Example: Index "3" with 5 clip DTOs passes. "5", "-1" or a non-number is
                    // dropped here without any error, whereas ImportClipRecords reports a bad
                    // index.
                    if (dclip == null && int.TryParse(dsceneClip.Index, out var itemIndex) && itemIndex >= 0 && itemIndex < clipDtos.Length)
                        sceneDtosWithoutTreatment.Add(dsceneClip);
                }

                if (sceneDtosWithoutTreatment.Count > 0)
                {
                    var clips = new List<MediaDatabaseKey>();

                    // A fresh list is passed as the key list, so the keys that ImportClipRecords
                    // appends for found segments stay local. The caller adds
                    // result.ImportedMediaKeys to the shared list itself.
                    result = await ImportClipRecords(clipDtos, treatmentDtos, sceneDtosWithoutTreatment.ToArray(), clips, status);
                }
            }

            // This is one tick for the clip pass as a whole, on top of the per-scene ticks inside
            // ImportClipRecords.
            RemainingCount--;

            if (treatmentDtos != null)
            {
                try
                {
                    // Only non-designation treatments are imported here. Designation treatments are written
                    // after their designations exist.
                    var dtosWithTreatment = treatmentDtos.Select(d => d.Treatment).WhereNotNull().Where(t => t != null && t.MediaType.TryGetValue(out var mediaType) && mediaType != MediaType.Designation).ToReadOnly();
                    var import = new TreatmentMediaImport(dtosWithTreatment, this);

                    // The treatment import gets the shared keys, which include the depositions. If
                    // it fails, the error is recorded and the clip result is still returned.
                    await import.Import(mediaKeys.ToReadOnly(), status);
                    result = import.Concat(result);
                }
                catch (Exception ex)
                {
                    status.Exceptions.AddImportExceptions(ex, this);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates clip or designation records under the segment each scene's attachment ID points
        /// at. It inserts them with their limits and links in one commit, then rewrites the media
        /// IDs in the DTOs to the new records' IDs. A scene that fails is reported and skipped, and
        /// the others still commit.
        /// </summary>
        private async Task<IMediaImportResult> ImportClipRecords(ClipRecordDto[] clipDtos, SceneTreatmentDto[] treatmentDtos, SceneDto[] sceneDtos, List<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
        {
            if (clipDtos == null || sceneDtos == null)
                return MediaImportResult.Empty;

            var clipRecords = new List<IClipRecord>();
            var limits = new List<ILimit>();
            var links = new List<Link>();
            var segments = new List<ISegmentRecord>();
            // Maps each created or reused clip to its scene DTO. After the commit this is used to
            // rewrite the IDs.
            var sceneDtosByClipRecord = new Dictionary<IClipRecord, SceneDto>();

            foreach (var sceneDto in sceneDtos)
            {
                // Only designation and clip scenes carry clip records. Other attachment types
                // are skipped.
                if (sceneDto.AttachmentType != MediaType.Designation.ToString() && sceneDto.AttachmentType != MediaType.Clip.ToString())
                    continue;

                ISegmentRecord segment = null;
                IClipRecord clipRecord = null;

                try
                {
                    // Index selects the clip DTO. A non-numeric, out-of-range or null entry is
                    // reported and skipped.
                    if (!int.TryParse(sceneDto.Index, out var itemIndex) || itemIndex < 0 || itemIndex >= clipDtos.Length || clipDtos[itemIndex] == null)
                    {
                        status.Exceptions.Add(new ImportException($"Invalid scene media index for imported clip record: '{sceneDto.Index}'.", this));
                        continue;
                    }

                    var clipDto = clipDtos[itemIndex];

                    // The parse ignores case. An unknown type name throws, and the catch below
                    // reports it for this scene only.
                    var clipMediaType = Enum.Parse<MediaType>(sceneDto.AttachmentType, true);
                    clipMediaType.GetParentMediaType();
                    // The parent media type narrows the L1 search by primary key further down.
                    var l1MediaType = clipMediaType.GetParentMediaType();

                    if (!MediaId.TryParse(sceneDto.AttachmentMediaId, out var clipRecordMediaId))
                    {
                        status.Exceptions.Add(new ImportException($"Invalid scene media ID ({sceneDto.Index}).", this));
                        continue;
                    }

                    status.PercentComplete = PercentComplete;
                    status.Message = clipRecordMediaId.ToString();

                    // The segment's ID is derived from the clip's media ID by
                    // BarcodeHelper.ReduceBarcode. A result that MediaId can't parse is reported.
                    var segmentIdRaw = BarcodeHelper.ReduceBarcode(clipRecordMediaId.ToString(), 2, 1);

                    if (!MediaId.TryParse(segmentIdRaw, out var segmentMediaId))
                    {
                        status.Exceptions.Add(new ImportException($"Invalid segment media ID: '{segmentIdRaw}'.", this));
                        continue;
                    }

                    // videoId identifies the segment within its L1 media. It is also compared with
                    // clip barcodes when an existing clip is reused.
                    var videoId = segmentMediaId.L2BarcodeId;
                    // A missing key yields an AutoId of 0 or less, so the cached segments are only
                    // searched for a positive AutoId.
                    var matchSegmentAutoId = mediaKeys.Find(k => segmentMediaId == k.MediaId).AutoId;

                    // segments holds only the segments loaded earlier in this call. A second clip
                    // on the same segment therefore reuses the loaded instance and its children
                    // instead of loading another copy.
                    if (matchSegmentAutoId > 0)
                        segment = segments.FirstOrDefault(s => s.AutoId == matchSegmentAutoId);

                    using (var roRepo = await ImportContext.Repository.OpenRead())
                    {
                        // Get existing segment based on media id from bundle.
                        // Search for L1/L2 media, which may not be in imported bundle...
                        // We CAN assume L1 media will be imported at this point,
                        //  so just search for the media by ID... 
                        if (segment == null)
                        {
                            // Reduce(1) gives the clip's L1 media ID. It is tried first through
                            // the known keys and then by barcode.
                            var l1Id = clipRecordMediaId.Reduce(1);
                            IAudiovisualRecord av = null;
                            var attachedL1Key = mediaKeys.Find(k => l1Id == k.MediaId);
                            var attachedL1AutoId = attachedL1Key.AutoId;

                            if (attachedL1AutoId > 0)
                            {
                                // Filters on both the parent media type and the primary key,
                                // limited to one record.
                                var filter = new RecordFilterList(new MediaTypeInFilter(l1MediaType), new PrimaryKeyFilter(attachedL1AutoId));
                                var medias = await roRepo.Select<IL1Media>(new RecordRange(filter, 1));

                                av = medias.FirstOrDefault() as IAudiovisualRecord;
                            }

                            // No cached attachedL1Key, this means there's already an attachment (interview?) in the repo with this L2 barcode...
                            if (av == null)
                            {
                                var barcodeFilter = new L1BarcodeFilter(l1Id);
                                var medias = await roRepo.Select<IL1Media>(new RecordRange(barcodeFilter, 1));

                                av = medias.FirstOrDefault() as IAudiovisualRecord;
                            }
                            
                            if (av != null)
                            {
                                await av.LoadChildren(roRepo);

                                // Deposition is tested first. Depositions match segments by their
                                // limit's segment barcode, other audiovisual records by the
                                // segment's own barcode. Any other record type leaves segment
                                // null.
                                if (av is Deposition)                                
                                    segment = av.Children.OfType<ISegmentRecord>().FirstOrDefault(c => c.Limit != null && c.Limit.SegmentBarcodeId == videoId);

                                else if (av is Audiovisual)                                
                                    segment = av.Children.OfType<ISegmentRecord>().FirstOrDefault(c => c.BarcodeId == videoId);

                                if (segment != null)
                                {
                                    await segment.LoadChildren(roRepo);
                                    segments.Add(segment);
                                    // Recording this key lets later scenes in the same call find
                                    // the segment through matchSegmentAutoId.
                                    mediaKeys.Add(new MediaDatabaseKey(segment.DatabaseId, segmentMediaId));
                                }
                            }
                            
                            av = null;
                        }

                        if (segment == null)
                        {
                            status.Exceptions.Add(new ImportException($"Unable to locate segment for clip: '{clipRecordMediaId}'", this));
                            continue;
                        }

                        // A clip that matches an existing clip within 0.01 of its time range is
                        // reused, not duplicated. A clip with the same barcode is preferred,
                        // otherwise the first match is taken.
                        if (clipMediaType == MediaType.Clip)
                        {
                            await segment.LoadChildren(roRepo);

                            // DTO start and stop times are in seconds and become TimeSpans for the
                            // tolerance comparison.
                            var range = new TimeRange(TimeSpan.FromSeconds(clipDto.StartTime), TimeSpan.FromSeconds(clipDto.StopTime));
                            var segClips = segment.Children.ReadOnly.Cast<Clip>().Where(c => c.TimeRange.IsEquivalent(range, Tolerance.Offset(0.01f))).ToList();
                            var foundClip = segClips.Where(c => c.BarcodeId == videoId).FirstOrDefault() ?? segClips.FirstOrDefault();

                            if (foundClip != null)
                            {
                                // Set AttachmentMediaId so that treatments are imported with
                                // the correct media ID.
                                sceneDto.AttachmentMediaId = foundClip.MediaId.ToString();
                                sceneDtosByClipRecord.Add(foundClip, sceneDto);
                                // A reused clip gets no new record, limit or link, and is not
                                // added to clipRecords. It is therefore missing from
                                // ImportedMedia, but its scene is still remapped after the commit.
                                continue;
                            }
                        }
                    }

                    // Otherwise a new child of the segment is created. CreateChild's type decides
                    // whether it is a Clip or a Designation.
                    clipRecord = (IClipRecord)segment.CreateChild();

                    clipDto.CopyTo(clipRecord);

                    clipRecord.L2Id = segment.AutoId;
                    clipRecord.Parent = segment;

                    // When the DTO carries no limit, the clip spans the whole segment, from zero
                    // to segment.Duration, on the segment's barcode. limits.Add below reads
                    // clipRecord.Limit, so this relies on CreateLimit attaching the new limit to
                    // the clip.
                    if (clipRecord.Limit == null)
                    {
                        var limit = clipRecord.CreateLimit();
                        limit.SegmentBarcodeId = segment.Limit.SegmentBarcodeId;
                        limit.StartTime = TimeSpan.Zero;
                        limit.StopTime = segment.Duration;
                    }

                    if (clipRecord is Designation designation)
                        designation.SetMaxLineTime();

                    // The clip is added to the segment's children before its links are made, so
                    // the catch block can remove it again if a later step fails.
                    segment.Children.Add(clipRecord);

                    sceneDtosByClipRecord.Add(clipRecord, sceneDto);

                    // Only designations get links. Their link DTOs resolve against the shared
                    // keys, which in the designation pass include the clips from the first pass.
                    if (clipRecord is Designation)
                    {
                        var d = await CreateLinks(clipDto.Links, mediaKeys.AsReadOnlyArray(), status);

                        if (d.Count > 0)
                        {
                            clipRecord.Children.SetItems(d);
                            clipRecord.Children.ReassignDisplayOrder();
                        }

                        links.AddRange(d);
                    }

                    limits.Add(clipRecord.Limit);
                    clipRecords.Add(clipRecord);
                }
                catch (Exception ex)
                {
                    // A clip that was added to the segment but failed later is removed, so the
                    // segment update below does not carry it.
                    if (clipRecord != null)
                        segment?.Children?.Remove(clipRecord);

                    status.Exceptions.AddImportExceptions(ex, this);
                }
                finally
                {
                    // This runs on every path, including each continue inside the try, so every
                    // clip or designation scene counts as one tick.
                    RemainingCount--;
                }
            }

            // Everything created in the loop is written in one commit: clips, limits, links, and
            // the updated segments.
            using (var repo = await ImportContext.Repository.OpenReadWrite())
            {
                await repo.Insert(clipRecords.AsReadOnlyArray());
                await repo.Insert(limits.AsReadOnlyArray());
                await repo.Insert(links.AsReadOnlyArray());
                await repo.Update(segments.AsReadOnlyArray());
                await repo.CommitChanges();
            }

            // New MediaIds exist only after the commit. Treatment, clip and scene DTOs that
            // pointed at the old attachment ID are rewritten, so scene creation and treatment
            // re-serialization can find the new records. Treatments are matched by the IDs they
            // came with, so one renamed to a later scene's old ID is not renamed again.
            var treatmentsByMediaId = treatmentDtos?.ToLookup(t => t.MediaId);
            foreach (var sceneClip in sceneDtosByClipRecord)
            {
                // Update associated DTOs mediaIds after save/import
                var originalSceneAttachmentMediaId = sceneClip.Value.AttachmentMediaId;
                var mid = sceneClip.Key.MediaId;

                if (treatmentsByMediaId != null)
                {
                    // A lookup on a missing key yields an empty sequence, so scenes without
                    // treatments are passed over.
                    foreach (var treatment in treatmentsByMediaId[originalSceneAttachmentMediaId])
                    {
                        treatment.MediaId = mid.ToString();

                        if (treatment.Treatment != null)
                            treatment.Treatment.MediaId = mid.ToString();
                    }
                }

                // Every entry in this map passed the index check in the loop above, so this index
                // into the clip DTO array is in range.
                if (int.TryParse(sceneClip.Value.Index, out var itemIndex))
                {
                    var clipDto = clipDtos[itemIndex];

                    if (clipDto != null)
                        clipDto.MediaId = mid.ToString();
                }

                sceneClip.Value.AttachmentMediaId = mid.ToString();
            }

            // Keys are built only from the new records, after the commit, once their IDs exist.
            var newClipKeys = clipRecords.Select(d => new MediaDatabaseKey(d)).ToReadOnly();

            mediaKeys.AddRange(newClipKeys);

            // Loads the records each link points at, now that the links are committed.
            await ImportContext.Repository.Read(r => r.LoadAssociatedRecords(links));

            foreach (var kvp in sceneDtosByClipRecord)
            {
                var sc = kvp.Value;
                var m = kvp.Key.MediaId;
                sc.AttachmentMediaId = m.ToString();
            }

            return new MediaImportResult()
            {
                ImportedMedia = clipRecords.AsReadOnlyArray(),
                ImportedMediaKeys = newClipKeys
            };
        }

        /// <summary>
        /// Makes sure every highlighter ID used by the script's clip records exists before they are
        /// saved. Each missing ID gets a new highlighter, filled from the file's DTO when it
        /// defines one, otherwise given defaults and a random color. The user must confirm, or the
        /// import is cancelled.
        /// </summary>
        private async Task ImportHighlighters(ScriptDto scriptDto, IExecutionStatus status)
        {
            status.ThrowIfCancellationRequested();

            // Don't bother skipping highlighter import If Id exists - just let CopyTo handle descriptions/colors...
            var currentHighlighters = ImportContext.TranscriptToolkit.Highlighters;
            var currentHighlighterIds = currentHighlighters.Select(h => h.Id).ToList();
            var highlighterIdsInUse = scriptDto.ClipRecords?.Select(r => r.HighlighterId).Where(i => i > 0).ToList() ?? new List<int>();
            // Example: current IDs are 1 and 2, and clip records use 2, 5, 3 and 0. The in-use IDs
            // are then 2, 5 and 3, with 0 dropped, and the missing IDs are 3 and 5 in sorted
            // order.
            var missingHighlighterIds = highlighterIdsInUse.Except(currentHighlighterIds).OrderBy(i => i).ToList();

            if (missingHighlighterIds.Count == 0)
                return; // Implies all highlighters in scripDto are accounted for..
           
            // Walk highlighters set in script dto (treatments included), which will be re-created and used when imported
            var highlighterIdsFromDto = scriptDto.Highlighters?.Select(h =>
            {
                if (h.Id.TryGetValue(out var id))
                    return (int?)id;

                return null;
            })
            .WhereHasValue()
            .Where(i => missingHighlighterIds.Contains(i))
            .ToList() ?? 
            new List<int>();

            // Missing = A set of highlighter ids in use, that will not be imported with the file.
            // So, just make sure saving it (CommitChanges) won't fail.
            var unresolvedMissingHighlighterIds = missingHighlighterIds.Except(highlighterIdsFromDto).ToList();

            var newHighlighters = new List<Highlighter>();
            // New highlighters go after the highest current DisplayOrder. With no highlighters,
            // DefaultIfEmpty gives 0 and numbering starts at 1. Example: existing orders 0 and 4
            // give 5 and 6 to two new ones.
            var displayOrder = currentHighlighters.Select(h => h.DisplayOrder).DefaultIfEmpty().Max() + 1;

            foreach (var highlighterId in missingHighlighterIds)
            {
                var highlighter = ImportContext.Repository.CreateRecord<Highlighter>();
                highlighter.Id = highlighterId;
                highlighter.Description = highlighter.GetDefaultDescription();
                highlighter.Color = ImportContext.TranscriptToolkit.GetRandomHighlighterColor();
                highlighter.DisplayOrder = displayOrder;

                displayOrder++;

                // highlighterIdsFromDto holds only IDs that are also missing, so this picks those
                // the file can describe.
                if (highlighterIdsFromDto.Contains(highlighterId))
                {
                    var highlighterDto = scriptDto.Highlighters?.FirstOrDefault(d => d.Id.TryGetValue(out var id) && id == highlighterId);

                    // Otherwise just rely on the default values...
                    if (highlighterDto != null)
                        highlighterDto.CopyTo(highlighter);
                }

                newHighlighters.Add(highlighter);
            }

            var confirmVm = ImportContext.TranscriptToolkit.CreateConfirmAddHighlightersDialog();

            confirmVm.Highlighters = newHighlighters.AsReadOnlyArray();

            // Any answer other than Yes aborts the whole import. Depositions were already imported
            // in the earlier stage, but nothing of the script has been written yet.
            if (await confirmVm.ShowDialog() != DialogResult.Yes)
                throw new OperationCanceledException();

            using (var repo = await ImportContext.Repository.OpenReadWrite())
            {
                await repo.Save(newHighlighters);
                await repo.CommitChanges();
            }
        }

        /// <summary>
        /// Imports only the first script in the file. The order is: highlighters, clips and
        /// treatments, designation clip records, designation treatment files, scenes, ID
        /// confirmation, saving the script, and attachment property updates.
        /// </summary>
        async Task<IReadOnlyArray<IScriptRecord>> ImportScripts(ScriptDto[] dtoScripts, List<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
        {
            var scriptDto = dtoScripts?.FirstOrDefault();

            if (scriptDto == null)
                return ReadOnlyArray<IScriptRecord>.Empty;

            await ImportHighlighters(scriptDto, status);

            // Non-designation scenes go through clip and treatment import first. Designation scenes follow
            // after the media keys include what the first pass created.
            var importResult = await ImportClipsAndTreatments(scriptDto.ClipRecords, scriptDto.Treatments, scriptDto.Scenes.Where(c => c.AttachmentType != MediaType.Designation.ToString()).ToArray(), mediaKeys, status);

            // The first pass's keys go into the shared list so that designation links and scene
            // lookups can resolve the clips just created.
            mediaKeys.AddRange(importResult.ImportedMediaKeys);
            ImportedMediaKeys = ImportedMediaKeys.Concat(importResult.ImportedMediaKeys);
            ImportedMedia = ImportedMedia.Concat(importResult.ImportedMedia);
            // This result replaces the first one, so the treatment loop below only sees the
            // designations made here.
            importResult = await ImportClipRecords(scriptDto.ClipRecords, scriptDto.Treatments, scriptDto.Scenes.Where(c => c.AttachmentType == MediaType.Designation.ToString()).ToArray(), mediaKeys, status);
            ImportedMediaKeys = ImportedMediaKeys.Concat(importResult.ImportedMediaKeys);
            ImportedMedia = ImportedMedia.Concat(importResult.ImportedMedia);

            // Re-serialize treatment dtos for the newly imported media...
            var importedTreatments = scriptDto.Treatments?
                .Select(d => d.Treatment)
                .Where(t => t != null && t.MediaType.TryGetValue(out var mediaType) && mediaType == MediaType.Designation)
                .ToReadOnly() ?? ReadOnlyArray<TreatmentDto>.Empty;

            // After the post-commit rewrite, each designation treatment DTO carries the new media
            // ID. It is matched to its new Designation and saved as XML at that record's file
            // path. Treatments whose ID did not map are skipped.
            foreach (var treatmentDto in importedTreatments)
            {
                if (!MediaId.TryParse(treatmentDto?.MediaId, out var daMediaId))
                    continue;

                var key = importResult.ImportedMediaKeys
                    .FirstOrDefault(m => m.MediaId == daMediaId);

                if (key.IsEmpty)
                    continue;

                var d = importResult.ImportedMedia.FirstOrDefault(m => m.DatabaseId == key.DatabaseId) as Designation;

                if (d == null)
                    continue;

                var path = d.GetAbsoluteFilePath();

                XmlUtil.Save(treatmentDto, path, ImportContext.FileManager);
            }

            // Conver Dtos to Records...
            var script = ImportContext.Repository.CreateRecord<TScript>();
            script.Name = scriptDto.Name;
            script.Id = scriptDto.MediaId; // Set this now in case there's a hand back barcode prompt, we can set the new ID later...
            var sceneAttachProperties = new Dictionary<ISceneRecord, SceneMediaProperties>();
            // Scene attachment names and Bates numbers are collected into sceneAttachProperties.
            // They are applied after the scenes are saved and their attachments loaded.
            var scenes = await CreateScenes(scriptDto.Scenes, mediaKeys.AsReadOnlyArray(), sceneAttachProperties, status);

            // With no scene created, nothing of the script is saved, though clip records and
            // designations from the earlier passes are already committed.
            if (scenes.Count == 0)
            {
                status.PercentComplete = 1.0f;
                return ReadOnlyArray<IScriptRecord>.Empty;
            }
            
            // ConfirmId may prompt and may change script.Id, so id is read only after it returns.
            var idStatus = await ImportContext.ConfirmId(script);

            if (idStatus.HasFlag(IdImportStatus.Flag_DoNotImport))
                throw new OperationCanceledException("Import cancelled.");

            var id = script.Id;
            var dsBackup = new List<IL1Media>();

            script.Children.SetItems(scenes);
            script.Children.ReassignDisplayOrder();

            // When the original ID is kept, media already using it is either renamed to a free
            // "_backup" ID, which is saved with the script below, or deleted without a prompt.
            if (idStatus.HasFlag(IdImportStatus.Flag_UsingOriginalId))
            {
                var existingMedia = await ImportContext.Repository.Read(r => r.FindByMediaId(id, null, status.CancellationToken));
                var existing = ReadOnlyArray.ToReadOnlyWhereOfType<IL1Media>(existingMedia);

                if (idStatus.HasFlag(IdImportStatus.Flag_CreateBackup))
                {
                    using (var repo = await ImportContext.Repository.OpenRead())
                    {
                        foreach (var item in existing)
                        {
                            item.Id = await BarcodeHelper.GetFirstAvailableId($"{item.Id}_backup", repo);
                            dsBackup.Add(item);
                        }
                    }
                }
                else if (existing.Count > 0)
                {
                    var dmlCmd = new DeleteRecordsCommandParameter()
                    {
                        Records = existing,
                        SuppressConfirmationPrompt = true
                    };

                    await ImportContext.CommandManager.Commands.DeleteRecords.Execute(dmlCmd);
                }
            }

            // Backups, the script and its scenes are committed together.
            using (var repo = await ImportContext.Repository.OpenReadWrite())
            {
                await repo.Update(dsBackup.AsReadOnlyArray());
                await repo.Save(script);
                await repo.Insert(scenes);
                await repo.CommitChanges();
            }

            // Loads each scene's Attachment, which the next loop needs.
            await ImportContext.Repository.Read(r => r.LoadAssociatedRecords(scenes));

            using (var repo = await ImportContext.Repository.OpenReadWrite())
            {
                foreach (var kvp in sceneAttachProperties)
                {
                    var scene = kvp.Key;
                    var values = kvp.Value;
                    var am = scene.Attachment;
                    var modified = false;

                    // A blank value leaves the attachment unchanged, and Bates numbers apply only
                    // to L2 media. Only attachments that changed are saved.
                    if (!string.IsNullOrWhiteSpace(values.Name))
                    {
                        am.Name = values.Name;
                        modified = true;
                    }

                    if (!string.IsNullOrWhiteSpace(values.BatesNumber))
                    {
                        if (am is IL2Media l2m)
                        {
                            l2m.BatesNumber = values.BatesNumber;
                            modified = true;
                        }
                    }

                    if (!modified)
                        continue;

                    await repo.Save(am);
                }

                await repo.CommitChanges();
            }

            // The script key uses the file's original ID even if ConfirmId changed script.Id, so
            // callers can map IDs from the file to new database IDs. Scene keys combine that ID
            // with each scene's barcode.
            var originalId = new MediaId(dtoScripts[0].MediaId);
            var newSceneKeys = scenes.Select(s => new MediaDatabaseKey(s.DatabaseId, new MediaId(originalId.ToString(), s.BarcodeId))).ToReadOnly();

            // The script and scenes are appended after the clip and designation media from the
            // earlier passes.
            ImportedMedia = ImportedMedia.Append(script).Concat(scenes);
            ImportedMediaKeys = ImportedMediaKeys.Append(new MediaDatabaseKey(script.DatabaseId, originalId)).Concat(newSceneKeys);

            status.PercentComplete = 1.0f;

            return ReadOnlyArray.AsReadOnlyArrayOf<TScript>(script);
        }

        /// <summary>
        /// Imports the depositions through DepositionMediaImport and returns only this stage's
        /// keys, which Import adds to the shared list.
        /// </summary>
        private async Task<IReadOnlyArray<MediaDatabaseKey>> ImportDepositions(DepositionDto[] dtoDepos, IExecutionStatus status)
        {
            if (dtoDepos == null || dtoDepos.Length == 0)
                return ReadOnlyArray<MediaDatabaseKey>.Empty;

            // Avoids duplicates without having to double check scripts and depositions...
            ImportContext.IdConflictHandlingMode = IdImportStatus.DoNotImport_MatchesExisting;

            var mediaImport = new DepositionMediaImport(dtoDepos.AsReadOnlyArray(), this);
            await mediaImport.Import(status);

            this.ImportedMedia = ImportedMedia.Concat(mediaImport.ImportedMedia);
            ImportedMediaKeys = ImportedMediaKeys.Concat(mediaImport.ImportedMediaKeys);

            return mediaImport.ImportedMediaKeys;
        }

        /// <summary>
        /// Builds one unsaved scene for each DTO whose attachment ID resolves to a database key.
        /// Unresolved ones are reported and skipped. An exception ends the loop, and the scenes
        /// built so far are returned.
        /// </summary>
        private async Task<IReadOnlyArray<TScene>> CreateScenes(SceneDto[] dtos, IReadOnlyArray<MediaDatabaseKey> mediaKeys, Dictionary<ISceneRecord, SceneMediaProperties> attachmentProperties, IExecutionStatus status)
        {
            if (dtos == null || dtos.Length == 0)
                return ReadOnlyArray<TScene>.Empty;

            var scenes = new List<TScene>();

            try
            {
                // Distinct attachment IDs are resolved in one repository read, which is also given
                // the known keys.
                var keysToFind = dtos
                    .Select(d => MediaId.TryParse(d.AttachmentMediaId, out var id) ? (MediaId?)id : null)
                    .WhereHasValue()
                    .Distinct(MediaIdComparer.Default)
                    .ToReadOnly();

                var keysFound = await ImportContext.Repository.Read(r => r.FindMediaKeys(keysToFind, mediaKeys));

                foreach (var dto in dtos)
                {
                    var sm = MediaId.TryParse(dto.AttachmentMediaId, out var sceneId) ? keysFound.Find(sceneId) : default;

                    if (sm.IsEmpty)
                    {
                        status.Exceptions.Add(new ImportException($"No media found for scene: '{dto.AttachmentMediaId}'", this));
                        continue;
                    }

                    var scene = ImportContext.Repository.CreateRecord<TScene>();
                    scene.BarcodeId = dto.BarcodeId;
                    scene.WaitSeconds = dto.WaitSeconds;

                    // Enum.Parse throws on an unknown type name. Because the catch is outside the
                    // loop, that also stops the remaining DTOs.
                    var sceneAttachType = (MediaType)Enum.Parse(typeof(MediaType), dto.AttachmentType, true);

                    // A designation scene type accepts only designation attachments.
                    if (sceneAttachType != MediaType.Designation && scene is DesignationScene)
                    {
                        status.Exceptions.Add(new ImportException($"Can't import non-designation media: '{dto.AttachmentMediaId}'", this));
                        continue;
                    }

                    var attributes = scene.GetAttributes();
                    // AutoAdvance is lowered and compared with true.ToYesNo(), and null counts as
                    // false.
                    attributes.IsAutoAdvance = dto.AutoAdvance?.ToLower() == true.ToYesNo();

                    // This is the opposite of what you might expect...
                    if (scene is DesignationScene)
                        attributes.IsAutoAdvance = !attributes.IsAutoAdvance;

                    // The scene points at its attachment by database ID, not by media ID.
                    scene.SourceId = sm.DatabaseId.ToString();
                    scene.SourceType = sceneAttachType;

                    SceneMediaProperties properties = null;
                    var attachmentName = string.Empty;
                    var attachmentBatesNumber = string.Empty;

                    if (!string.IsNullOrWhiteSpace(dto.AttachmentName))
                    {
                        attachmentName = dto.AttachmentName;
                    }

                    if (!string.IsNullOrWhiteSpace(dto.AttachmentBatesNumber))
                    {
                        attachmentBatesNumber = dto.AttachmentBatesNumber;
                    }

                    properties = new SceneMediaProperties(attachmentName, attachmentBatesNumber);
                    scenes.Add(scene);

                    // Every added scene gets an entry, possibly with both values empty. The update
                    // loop then saves nothing for it.
                    if (properties != default(SceneMediaProperties) && attachmentProperties != null)
                        attachmentProperties.Add(scene, properties);
                }
            }
            catch (Exception ex)
            {
                status.Exceptions.AddImportExceptions(ex, this);
            }

            return scenes.AsReadOnlyArray();
        }

        /// <summary>
        /// A hidden link needs no media. Any other link must resolve, or it is skipped with an
        /// error.
        /// </summary>
        private async Task<IReadOnlyArray<Link>> CreateLinks(LinkDto[] dtos, IReadOnlyArray<MediaDatabaseKey> mediaKeys, IExecutionStatus status)
        {
            if (dtos == null || dtos.Length == 0)
                return ReadOnlyArray<Link>.Empty;

            var links = new List<Link>();

            try
            {
                // Only the IDs of visible links are looked up.
                var keysToFind = dtos
                    .Where(d => d.HideLink != true.ToYesNo())
                    .Select(d => MediaId.TryParse(d.AttachmentMediaId, out var id) ? (MediaId?)id : null)
                    .WhereHasValue()
                    .Distinct(MediaIdComparer.Default)
                    .ToReadOnly();

                var keysFound = await ImportContext.Repository.Read(r => r.FindMediaKeys(keysToFind, mediaKeys));
                // Example: with three DTOs where the second fails to resolve, the links are
                // numbered 1 and 2, because barcode increments only after a link is created.
                var barcode = 1;

                foreach (var dto in dtos)
                {
                    var hideLink = dto.HideLink?.ToLower() == true.ToYesNo();
                    var attachKey = !hideLink && MediaId.TryParse(dto.AttachmentMediaId, out var linkId) ? keysFound.Find(linkId) : default;

                    if (!hideLink && attachKey.IsEmpty)
                    {
                        status.Exceptions.Add(new ImportException($"No media found for link: '{dto.AttachmentMediaId}'", this));
                        continue;
                    }

                    var link = ImportContext.Repository.CreateRecord<Link>();
                    link.BarcodeId = barcode;
                    link.DisplayOrder = barcode;
                    link.Line = dto.Line;
                    link.Page = dto.Page;
                    link.PgLn = dto.PgLn;
                    link.Start = dto.VideoTime;
                    barcode++;

                    if (!hideLink)
                    {
                        link.SourceId = attachKey.DatabaseId.ToString();
                        // An unknown type name throws here, and the catch outside the loop then
                        // returns the links made so far.
                        link.SourceType = (MediaType)Enum.Parse(typeof(MediaType), dto.AttachmentType);
                    }

                    var attributes = link.GetAttributes();
                    attributes.IsSplitScreen = dto.SplitScreen?.ToLower() == true.ToYesNo();
                    attributes.HideVideo = dto.HideVideo?.ToLower() == true.ToYesNo();
                    attributes.HideText = dto.HideText?.ToLower() == true.ToYesNo();
                    // Unlink mirrors HideLink, so a hidden link carries no source.
                    attributes.Unlink = hideLink;
                    attributes.IsTuned = dto.IsTuned?.ToLower() == true.ToYesNo();
                    links.Add(link);
                }
            }
            catch (Exception ex)
            {
                status.Exceptions.AddImportExceptions(ex, this);
            }

            return links.AsReadOnlyArray();
        }

        #endregion

        #region - - - - - Properties - - - - -

        private Notebook AddToNotebook { get; }

        private int TotalCount { get; set; }
        private int RemainingCount { get; set; }
        /// <summary>
        /// Example: a TotalCount of 10 and a RemainingCount of 4 give 0.6. The result is clamped to
        /// the range 0 to 1.
        /// </summary>
        private float PercentComplete => ((float)(TotalCount - RemainingCount) / (float)TotalCount).Constrain(0f, 1f);

        #endregion

        #region - - - - - IMediaImport Implementation - - - - -

        public IReadOnlyArray<IMediaRecord> ImportedMedia { get; protected set; }
        public IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; protected set; }
        /// <summary>
        /// True only when both imported lists are still empty.
        /// </summary>
        public bool IsEmpty => ImportedMedia.Count == 0 && ImportedMediaKeys.Count == 0;
        #endregion

        /// <summary>
        /// Holds a scene's attachment name and Bates number until the attachment is loaded after
        /// the save.
        /// </summary>
        private sealed record SceneMediaProperties(string Name, string BatesNumber);
    }
}
