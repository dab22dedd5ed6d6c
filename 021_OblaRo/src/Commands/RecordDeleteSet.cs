/*
 * Collects every database key that must be removed when a group of records is deleted, plus the
 * designation ids that deletion would leave orphaned. Build seeds one shared key list from the
 * parent records, then widens it stage by stage with repository queries: descendants, released
 * impeachment lists, scene attachments, limits, transcripts, optional shared treatments,
 * attachment holders and emptied lists. Each stage reads the keys gathered so far, so the order of
 * stages matters. Progress is reported after each stage, and a timer marks the stages and is
 * stopped in finally even when a query throws.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Commands;

internal sealed class RecordDeleteSet
{
    /// <summary>
    /// Private, so instances come only from Build with an already sorted and deduplicated key
    /// array.
    /// </summary>
    private RecordDeleteSet(IReadOnlyArray<DatabaseId> ids, IReadOnlyArray<DatabaseId> orphanedDesignationIds)
    {
        Ids = ids;
        OrphanedDesignationIds = orphanedDesignationIds;
    }

    public IReadOnlyArray<DatabaseId> Ids { get; }
    public IReadOnlyArray<DatabaseId> OrphanedDesignationIds { get; }

    public static async Task<RecordDeleteSet> Build(IReadOnlyArray<IRecord> records, bool deleteOtherTreatments, IRepositoryReadContext repo, IExecutionStatus status)
    {
        var perf = PerformanceTimer.StartNew(minLogDurationMs: 1000);
        perf.Mark("Begin");

        try
        {
            var keys = new List<DatabaseId>();

            // Weights for each stage's share of progress: five stages of 0.1 plus 0.5 add up to
            // about 1.0, which is reached after the attachment stage; this first weight also
            // covers the descendant and released-list queries.
            var progressSearchExcerpts = 0.1f;
            var progressSearchAttachments = 0.1f;
            var progressLimits = 0.1f;
            var progressTranscripts = 0.1f;
            var progressOtherTreatments = 0.1f;
            var progressHasAttachments = 0.5f;

            // Only records that are IParentRecord contribute their own keys; other input records
            // matter only in the annotation step below.
            var parents = records.ToReadOnlyWhereOfType<IParentRecord>();
            var parentKeys = parents.SelectToReadOnly(p => p.DatabaseId);
            keys.AddRange(parentKeys);

            perf.Mark("querying descendant keys");
            var descendantKeys = await repo.FindDescendantDatabaseIds(parentKeys, status.CancellationToken);
            keys.AddRange(descendantKeys);
            perf.Mark($"found {parentKeys.Count} parent and {descendantKeys.Count} descendant keys");

            // The lookup sees parents and descendants; descendantKeys is extended too, so the
            // scene step below also covers descendants of released lists.
            var releasedLists = await ImpeachmentLists.FindReleased(keys, repo, status.CancellationToken);
            if (releasedLists.Count > 0)
            {
                keys.AddRange(releasedLists);
                var releasedListDescendants = await repo.FindDescendantDatabaseIds(releasedLists, status.CancellationToken);
                keys.AddRange(releasedListDescendants);
                descendantKeys = descendantKeys.Concat(releasedListDescendants);
                perf.Mark($"found {releasedLists.Count} released impeachment lists");
            }

            status.PercentComplete = progressSearchExcerpts;

            var sceneKeys = parents.OfType<ISceneRecord>().Select(r => r.DatabaseId).ToReadOnly();

            // Each descendant scene key is mapped to its Parent and joined with the keys of scene
            // records passed in, then ordered and made distinct, so several scene keys sharing one
            // Parent give a single lookup key.
            var ownedSceneScopedRecordKeys = descendantKeys.Where(k => k.IsScene()).Select(k => k.Parent).ToReadOnly().Concat(sceneKeys).OrderBy(s => s).Distinct().ToReadOnly();
            if (ownedSceneScopedRecordKeys.Any())
            {
                perf.Mark("querying owned attachment keys");
                var ownedSceneScopedRecordKeysAttachments = await repo.FindOwnedAttachmentDatabaseIdsByScene(ownedSceneScopedRecordKeys, status.CancellationToken);
                keys.AddRange(ownedSceneScopedRecordKeysAttachments);
                perf.Mark($"found {ownedSceneScopedRecordKeysAttachments.Count} owned attachment keys");
            }

            status.PercentComplete = progressSearchExcerpts + progressSearchAttachments;

            // Runs after the attachment keys were added, so limits held by those attachments are
            // found as well.
            var limitIDs = keys.Where(k => k.HasLimit()).ToReadOnly();

            if (limitIDs.Any())
            {
                perf.Mark("querying limit keys");
                var limitHolderL2Ids = limitIDs.Where(l => l.IsL2Media()).Select(h => h.PrimaryKey).ToArray();
                var limitHolderL3Ids = limitIDs.Where(l => l.IsL3Media()).Select(h => h.PrimaryKey).ToArray();

                // Or-combined, so a limit is selected when it matches either holder list; a filter
                // is added only when its list is non-empty.
                var filterList = new RecordFilterList(RecordFilterCombineMethod.Or);

                if (limitHolderL2Ids.Any())
                {
                    filterList.Add(new LimitL2Filter(limitHolderL2Ids));
                }

                if (limitHolderL3Ids.Any())
                {
                    filterList.Add(new LimitL3Filter(limitHolderL3Ids));
                }

                var limitKeys = await repo.SelectPrimaryKeys<Limit>(new RecordRange(filterList));
                var limitType = typeof(Limit);
                // The query returns bare primary keys, which are wrapped as Limit-typed database
                // ids.
                var limitDbRecordIds = limitKeys.Select(p => new DatabaseId(limitType, p)).ToReadOnly();
                keys.AddRange(limitDbRecordIds);
                perf.Mark($"found {limitDbRecordIds.Count} limit keys");
            }

            status.PercentComplete = progressSearchExcerpts + progressSearchAttachments + progressLimits;

            // Depositions without a transcript map to DatabaseId.Empty and are filtered out.
            var transcriptKeys = parents.OfType<Deposition>().Select(d => d.Transcript?.DatabaseId ?? DatabaseId.Empty).Where(k => !k.IsEmpty).ToReadOnly();
            keys.AddRange(transcriptKeys);

            status.PercentComplete = progressSearchExcerpts + progressSearchAttachments + progressLimits + progressTranscripts;

            // Shared treatments and annotation shares are deleted only when the caller asks for
            // it.
            if (deleteOtherTreatments)
            {
                var designationKeys = parents.OfType<Document>().Select(r => r.DatabaseId).ToReadOnly();
                var pageKeys = parents.OfType<Page>().Select(r => r.DatabaseId).ToReadOnly();
                var treatmentAncestorKeys = designationKeys.Concat(pageKeys);

                if (treatmentAncestorKeys.Count > 0)
                {
                    perf.Mark("querying shared treatments");
                    var sharedTreatmentKeys = await repo.FindTreatmentPrimaryKeysBySharedTreatmentAncestor(treatmentAncestorKeys, status.CancellationToken);
                    keys.AddRange(sharedTreatmentKeys);
                    perf.Mark($"found {sharedTreatmentKeys.Count} shared treatment keys");
                }

                var annotationSharedKeys = records.OfType<IAnnotationRecord>().SelectMany(r => r.GetSharedDatabaseIds()).ToReadOnly();
                keys.AddRange(annotationSharedKeys);
            }

            status.PercentComplete = progressSearchExcerpts + progressSearchAttachments + progressLimits + progressTranscripts + progressOtherTreatments;

            perf.Mark("querying has-attachment keys");
            // Descendant media keys are left out of the input to the has-attachment query.
            var keysWithoutMedia = keys.ExceptDescendantMedia().AsReadOnlyArray();
            var hasAttachmentKeys = await repo.FindDatabaseIdsHavingAttachments(keysWithoutMedia, true, status.CancellationToken);
            keys.AddRange(hasAttachmentKeys);
            perf.Mark($"found {hasAttachmentKeys.Count} has-attachment keys");

            // Runs last so it sees the complete key set; its orphaned designation ids are returned
            // separately rather than merged into Ids.
            var emptiedLists = await ImpeachmentLists.FindEmptied(keys, repo, status.CancellationToken);
            keys.AddRange(emptiedLists.Ids);

            status.PercentComplete = progressSearchExcerpts + progressSearchAttachments + progressLimits + progressTranscripts + progressOtherTreatments + progressHasAttachments;

            // Stages can find the same key more than once, so the list is sorted and then
            // deduplicated.
            keys.Sort();
            keys.Dedupe();

            return new RecordDeleteSet(keys.AsReadOnlyArray(), emptiedLists.OrphanedDesignationIds);
        }
        finally
        {
            perf.Stop();
        }
    }
}
