/*
 * Builds a new designation script from existing scenes whose attachments are designations.
 * CreateNewDesignationScript derives a unique id from the deponent's initials and the first
 * designation's page-line, lets the user edit the new record, then opens a read-write repository,
 * hands off to AddNewDesignationScript and commits. AddNewDesignationScript clones each
 * designation with its limit and links under the same segment and wraps each clone in a new scene.
 * It then inserts everything in dependency order, and on cancellation it detaches the in-memory
 * clones before rethrowing.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;
using CommunityToolkit.Mvvm.Messaging;
using OblaRo.Services;
using OblaRo.Extensions;

namespace OblaRo.Transcripts;

public partial class TranscriptToolkit
{
    public async Task<DesignationScript?> CreateNewDesignationScript(
        IReadOnlyList<ISceneRecord> scenesToClone,
        IExecutionStatus status)
    {
        // If the case cannot be held, null is returned before any work; the using below releases
        // the hold on every exit path.
        if (!OblaRoContext.Case.TryHold(out var @case))
        { return null; }

        using (@case)
        {
            // Only the first scene carrying a Designation drives the naming, and its parent's
            // parent is the deposition; without one, or without a limit, null is returned.
            var firstDesignation = scenesToClone.FirstOrDefault(s => s.Attachment is Designation)?.Attachment as Designation;
            var limit = firstDesignation?.Limit;
            var deposition = firstDesignation?.Parent?.Parent;
            if (deposition is null || limit is null)
            { return null; }

            var transcript = deposition.Transcript;
            Guard.IsNotNull(transcript, nameof(transcript));

            // The candidate name joins the deponent's initials with the limit's first page-line,
            // then is replaced by the first id not already taken in the repository.
            var name = $"{TranscriptToolkit.GetLastFirstInitials(transcript.Deponent ?? string.Empty, null, true)}-{limit.FirstPgLn}";
            // This context is disposed before the edit dialog runs, so no write context stays open
            // while the user edits.
            using (var repo = await @case.Repository.OpenReadWrite())
            {
                name = await BarcodeHelper.GetFirstAvailableId(name, repo, true);
            }
            var newScript = DataContext.CreateRecord<DesignationScript>();
            newScript.Id = name;

            status.Message = "Preparing...";
            var result = await CommandManager.Commands.EditRecords.Execute(new EditRecordsCommandParameter
            {
                Records = newScript.AsReadOnlyArrayOf()
            });
            // A cancelled edit surfaces as OperationCanceledException rather than null, so callers
            // can tell cancellation apart from having no designations.
            if (result.IsCancelled)
            {
                throw new OperationCanceledException(status.CancellationToken);
            }

            // Changes are committed only after AddNewDesignationScript returns; if it throws, the
            // commit is skipped.
            using var repo2 = await @case.Repository.OpenReadWrite();
            var newDesignationScript = await AddNewDesignationScript(scenesToClone, newScript, repo2, status);
            await repo2.CommitChanges();
            return newDesignationScript;
        }
    }

    public async Task<DesignationScript?> AddNewDesignationScript(
        IReadOnlyList<ISceneRecord> scenesToClone,
        DesignationScript newScriptWithoutChildren,
        IRepositoryReadWriteContext repo,
        IExecutionStatus status)
    {
        var firstDesignation = scenesToClone.Select(s => s.Attachment as Designation).WhereNotNull().FirstOrDefault();
        if (firstDesignation is null)
        { return null; }

        var deposition = firstDesignation.Parent?.Parent;
        var transcript = deposition?.Transcript;
        var newScript = newScriptWithoutChildren;
        Guard.IsNotNull(transcript, nameof(transcript));

        status.PercentComplete = 0;
        status.Message = "Adding designations...";

        // Scene barcode ids run 1, 2, 3 in input order, counting only scenes that are actually
        // cloned.
        int barcodeId = 1;
        List<Designation> designations = new(scenesToClone.Count);
        List<Limit> limits = new(scenesToClone.Count);
        List<Link> links = [];
        List<DesignationScene> designationScenes = new(scenesToClone.Count);
        List<DepositionSegment> transcriptSegments = [];
        // Cloning covers the first 66% of progress, so with 3 scenes each step adds 0.22. Count
        // cannot be zero here because the earlier check requires at least one designation.
        float foregroundIncrement = 0.66f / scenesToClone.Count;
        float totalIncrement = 0;
        status.ThrowIfCancellationRequested();
        try
        {
            foreach (var sceneToClone in scenesToClone)
            {
                var oldDesignation = sceneToClone.Attachment as Designation;
                var addedLimit = oldDesignation?.Limit;
                var addedSegment = oldDesignation?.Parent;
                // Scenes lacking a designation, limit or parent segment are skipped and do not
                // consume a barcode id.
                if (addedLimit is null || addedSegment is null)
                { continue; }

                await addedSegment.LoadChildren(repo);

                var newDesignation = oldDesignation!.Clone(true, true);
                newDesignation.BarcodeId = 0;
                newDesignation.DisplayOrder = 0;
                addedSegment.Children.Add(newDesignation);

                designations.Add(newDesignation);
                // Each segment is collected once, so the later update runs once per segment even
                // when several designations share it.
                if (!transcriptSegments.ContainsEquivalent(addedSegment))
                {
                    transcriptSegments.Add(addedSegment);
                }

                var newLimit = (Limit)addedLimit.Clone();
                newDesignation.Limit = newLimit;
                limits.Add(newLimit);

                await oldDesignation.LoadChildren(repo);

                // The same cloned link instances are attached to the new designation and queued
                // for insertion.
                var oldLinks = oldDesignation.Children.ReadOnly
                    .SelectToReadOnly(l => l.Clone());
                newDesignation.Children.SetItems(oldLinks);
                newDesignation.Children.ReassignDisplayOrder();
                links.AddRange(oldLinks);

                var newScene = newScript.CreateChild();
                newScene.Attachment = newDesignation;
                newScene.BarcodeId = barcodeId++;
                sceneToClone.Attributes?.CopyTo(newScene.GetAttributes());
                newScript.Children.Add(newScene);
                designationScenes.Add(newScene);

                status.ThrowIfCancellationRequested();
                totalIncrement += foregroundIncrement;
                // Progress is written only when it lags by more than 0.02, which throttles status
                // updates.
                if (status.PercentComplete < totalIncrement - 0.02f)
                {
                    status.PercentComplete = totalIncrement;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Notifications are suspended while the clones are detached from their segments and
            // the script; the scopes end when the catch exits after rethrowing.
            using var _1 = transcriptSegments.BeginNotifySuspensionScopeOnEach();
            using var _2 = newScript.BeginNotifySuspensionScope();
            foreach (var designation in designations)
            {
                designation.Parent?.Children.Remove(designation);
            }
            foreach (var designationScene in designationScenes)
            {
                designationScene.Parent?.Children.Remove(designationScene);
            }

            Messenger.Notify($"Cancelled creating '{newScript.Id}'.");
            throw;
        }

        status.Message = "Saving...";
        status.PercentComplete = 0.66f;

        newScript.Children.ReassignDisplayOrder();
        // Designations are inserted first so that their DatabaseId, L2Id and AutoId exist when the
        // loop below copies them into scenes and limits.
        await repo.Insert(designations.AsReadOnlyArray());

        foreach (var scene in designationScenes)
        {
            var designation = (Designation?)scene?.Attachment;
            var limit = designation?.Limit;
            if (scene is null || designation is null || limit is null)
            { continue; }

            scene.SourceId = designation.DatabaseId.ToString();
            scene.SourceType = MediaType.Designation;
            limit.L2Id = designation.L2Id;
            limit.L3Id = designation.AutoId;
        }

        status.PercentComplete = 0.6f;
        await repo.Insert(limits.AsReadOnlyArray());
        status.PercentComplete = 0.7f;
        await repo.Insert(links.AsReadOnlyArray());
        // Segments are updated after their new children have been inserted.
        await repo.Update(transcriptSegments.AsReadOnlyArray());
        status.PercentComplete = 0.8f;
        await repo.Save(newScript);
        status.PercentComplete = 0.9f;
        // Scenes are inserted last, after the script they belong to has been saved.
        await repo.Insert(designationScenes.AsReadOnlyArray());

        status.Message = $"Saved '{newScript.GetLabel()}'";
        status.PercentComplete = 1;
        Messenger.Notify($"Created '{newScript.Id}'.");

        return newScript;
    }
}
