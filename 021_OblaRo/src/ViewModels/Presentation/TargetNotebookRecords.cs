using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.ViewModels.Presentation {
    /// <summary>
    /// Prepares records to be filed as entries of a notebook.
    /// </summary>
    internal static class TargetNotebookRecords {
        /// <summary>
        /// The rows with every designation row replaced by its item, each item once and in order; a designation left with no item is not a target and is left out.
        /// </summary>
        public static async Task<IReadOnlyArray<IMediaRecord>> WithDesignationsAsScenes(IReadOnlyArray<IMediaRecord> records, IRepository repository, Action<Designation>? leftOut = null) {
            // No designation rows means the same array is returned unchanged, not a copy.
            if (!records.Any(r => r is Designation)) {
                return records;
            }

            var kept = new List<IMediaRecord>(records.Count);
            var fromDesignations = new List<ISceneRecord>();

            foreach (var record in records) {
                if (record is not Designation designation) {
                    if (!fromDesignations.Any(s => record.IsEquivalent(s))) {
                        kept.Add(record);
                    }

                    continue;
                }

                var scene = await FindScene(designation, repository);

                if (scene is null) {
                    leftOut?.Invoke(designation);
                    continue;
                }

                // Several designations under one item, or an item already among the rows, add it
                // only once, at its first position.
                if (!kept.Any(r => r.IsEquivalent(scene))) {
                    kept.Add(scene);
                    fromDesignations.Add(scene);
                }
            }

            return ReadOnlyArray.AsReadOnlyArray(kept);
        }

        /// <summary>
        /// The item this target designation is attached under, once and only once; attached nowhere, or under more than one item, it targets nothing.
        /// </summary>
        public static async Task<ISceneRecord?> FindScene(Designation designation, IRepository repository) {
            // A phantom designation has no saved id to look up, so it targets nothing.
            if (designation.IsPhantom) {
                return null;
            }

            var attachers = await repository.Read(r => r.FindRecordsHavingAttachment([designation.DatabaseId], false));

            ISceneRecord? scene = null;

            foreach (var attacher in attachers.OfType<ISceneRecord>()) {
                // A second attaching item makes the target ambiguous, so the result is null rather
                // than the first found.
                if (scene is not null) {
                    return null;
                }

                scene = attacher;
            }

            return scene;
        }

        /// <summary>
        /// The rows with leftover rows of removed hidden lists rebuilt as copies of those lists, one copy per list and in the same order; a row of a list whose segments are not all there is left out.
        /// </summary>
        public static async Task<IReadOnlyArray<IMediaRecord>> WithRemovedImpeachmentsRebuilt(IReadOnlyArray<IMediaRecord> records, IRepository repository, Action<IMediaRecord>? left = null) {
            var removed = new List<DesignationScript>();

            foreach (var record in records) {
                // A list counts as removed only when hidden, saved before and no longer existing;
                // each list is checked against the repository once.
                if (record is DesignationScene scene && scene.Parent is { IsHidden: true, IsPhantom: false } list && !removed.Contains(list) && !await repository.Read(r => r.Exists(list))) {
                    removed.Add(list);
                }
            }

            if (removed.Count == 0) {
                return records;
            }

            var copies = new Dictionary<DesignationScript, (IReadOnlyList<DesignationScene> Sources, DesignationScript Copy)>();
            var withoutTranscript = new List<DesignationScript>();

            foreach (var list in removed) {
                var sources = FindScenesToCopy(list, records);

                // A list is rebuilt only when every segment its designations sit under still
                // exists; otherwise all its rows are reported to left and dropped.
                if (await HasEverySegment(sources, repository)) {
                    copies.Add(list, (sources, CopyAsNeverSaved(sources, repository)));
                }
                else {
                    withoutTranscript.Add(list);
                }
            }

            var rebuilt = new List<IMediaRecord>(records.Count);

            foreach (var record in records) {
                // A scene whose list was not removed, or with no matching copy position, is kept
                // as it was.
                if (record is DesignationScene scene && scene.Parent is { } list) {
                    if (withoutTranscript.Contains(list)) {
                        left?.Invoke(scene);
                        continue;
                    }

                    if (copies.TryGetValue(list, out var pair) && FindCopy(scene, pair.Sources, pair.Copy) is { } copy) {
                        rebuilt.Add(copy);
                        continue;
                    }
                }

                rebuilt.Add(record);
            }

            return ReadOnlyArray.AsReadOnlyArray(rebuilt);
        }

        /// <summary>
        /// Whether every scene's designation still has its segment in the repository.
        /// </summary>
        private static async Task<bool> HasEverySegment(IReadOnlyList<DesignationScene> scenes, IRepository repository) {
            var checkedSegments = new List<IRecord>();

            foreach (var scene in scenes) {
                // A scene without a designation, or a designation without a segment, fails the
                // whole list.
                if (scene.Attachment is not Designation designation || designation.Parent is not { } segment) {
                    return false;
                }

                if (checkedSegments.Contains(segment)) {
                    continue;
                }

                if (!await repository.Read(r => r.Exists(segment))) {
                    return false;
                }

                checkedSegments.Add(segment);
            }

            return true;
        }

        /// <summary>
        /// The scenes to rebuild a removed list from: the ones recorded against it, or its own direct children when every recorded one is among them.
        /// </summary>
        private static IReadOnlyList<DesignationScene> FindScenesToCopy(DesignationScript list, IReadOnlyArray<IMediaRecord> records) {
            var recorded = new List<DesignationScene>();

            foreach (var record in records) {
                if (record is DesignationScene scene && ReferenceEquals(scene.Parent, list) && !recorded.Contains(scene)) {
                    recorded.Add(scene);
                }
            }

            var own = list.Children.ReadOnly.ToList();

            // Whole own children are copied only when each recorded scene is among them, so the
            // copy keeps the list's full order; otherwise only recorded scenes are used.
            return recorded.All(s => own.Any(o => ReferenceEquals(o, s) || o.IsEquivalent(s))) ? own : recorded;
        }

        /// <summary>
        /// The scene of the rebuilt list at the same position as the given one in its own, or <see langword="null"/> when there is none there.
        /// </summary>
        private static DesignationScene? FindCopy(DesignationScene scene, IReadOnlyList<DesignationScene> sources, DesignationScript copy) {
            var copyScenes = copy.Children.ReadOnly;

            // Positions pair by index: source three maps to copy scene three, bounded by the
            // shorter list.
            for (var i = 0; i < sources.Count && i < copyScenes.Count; i++) {
                if (ReferenceEquals(sources[i], scene) || sources[i].IsEquivalent(scene)) {
                    return copyScenes[i];
                }
            }

            return null;
        }

        /// <summary>
        /// A hidden copy of a source list, never written to the repository: its scenes, attributes and wait times copied, each designation attachment a clone with its barcode and display order reset.
        /// </summary>
        private static DesignationScript CopyAsNeverSaved(IReadOnlyList<DesignationScene> scenes, IRepository repository) {
            var copy = repository.CreateRecord<DesignationScript>();
            copy.IsHidden = true;

            foreach (var scene in scenes) {
                var sceneCopy = repository.CreateRecord<DesignationScene>();
                scene.Attributes?.CopyTo(sceneCopy.GetAttributes(), false);
                sceneCopy.WaitTime = scene.WaitTime;

                if (scene.Attachment is Designation designation) {
                    var designationCopy = designation.Clone(true, true);
                    // The clone keeps the original segment as parent, so it still reads as the
                    // same excerpt.
                    designationCopy.Parent = designation.Parent;
                    // Barcode and display order are zeroed so the clone does not reuse the
                    // source's values.
                    designationCopy.BarcodeId = 0;
                    designationCopy.DisplayOrder = 0;

                    // The limit is cloned separately so the copy never shares one with the source.
                    if (designation.Limit is Limit limit) {
                        designationCopy.Limit = limit.Clone(true, true);
                    }

                    sceneCopy.Attachment = designationCopy;
                }

                copy.Children.Add(sceneCopy);
            }

            return copy;
        }

        /// <summary>
        /// Files records as entries of a notebook, saved with the notebook in one write and added to its children.
        /// </summary>
        public static async Task<IReadOnlyArray<Notebook>> AddEntries(Notebook target, IReadOnlyArray<IMediaRecord> records, IRepository repository) {
            var repo = await repository.OpenReadWrite();

            try {
                // Every phantom list behind a scene row is saved first so its scenes can be filed
                // as entries.
                foreach (var leftOver in records.OfType<DesignationScene>().Select(s => s.Parent).Where(p => p is { IsPhantom: true }).Select(p => p!).Distinct().ToList()) {
                    // The list gets the first free id from its own, or from the base used when it
                    // has none.
                    leftOver.Id = await BarcodeHelper.GetFirstAvailableId(string.IsNullOrWhiteSpace(leftOver.Id) ? "IM1" : leftOver.Id, repo);
                    await repo.Save(leftOver);

                    var scenes = leftOver.Children.ReadOnly;
                    var designations = ReadOnlyArray.ToReadOnly(scenes.Select(s => s.Attachment).OfType<Designation>());
                    // Designations are saved before their scenes so each database id exists to
                    // write into SourceId.
                    await repo.Save(designations);

                    foreach (var scene in scenes) {
                        if (scene.Attachment is Designation designation) {
                            scene.SourceId = designation.DatabaseId.ToString();
                        }
                    }

                    // Limits and scenes are saved last, after SourceId is set on every scene.
                    await repo.Save(designations.Select(d => (IRecord?)d.Limit).WhereNotNull().Concat(scenes).ToList());
                }

                var added = new List<Notebook>(records.Count);

                foreach (var record in records) {
                    var entry = repository.CreateRecord<Notebook>();
                    entry.Attachment = record;
                    entry.ParentId = target.AutoId;
                    entry.Parent = target;
                    added.Add(entry);
                }

                var entries = ReadOnlyArray.AsReadOnlyArray(added);

                // Adding the children, inserting, saving the notebook and committing happen inside
                // one scope with notifications held back.
                using (target.BeginNotifySynchronizationScope(false)) {
                    target.Children.AddRange(entries);
                    await repo.Insert(entries);
                    await repo.Save(target);
                    await repo.CommitChanges();
                }

                return entries;
            }
            finally {
                repo.Dispose();
            }
        }
    }
}
