/*
 * Decides whether a publish may go ahead when the publish restriction to admitted records is on;
 * when the restriction is off, every overload returns true at once. Media record lists and
 * compositions are first turned into MediaRecordSets, and the set-based overload does the actual
 * check. That overload collects admittable records under one read-only repository, removes
 * equivalent duplicates, and shows a dialog only when some are unadmitted. The dialog's choices
 * can mark records as admitted or change the settings. Only a cancelled dialog blocks the publish.
 */
using System.Collections.Concurrent;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// Default implementation of <see cref="IPublishLockGate"/>.
/// </summary>
/// <remarks>
/// Resolves a publish target's <see cref="IMediaRecord"/>s into <see cref="MediaRecordSet"/>s and gathers
/// every <see cref="IAdmittableRecord"/> they lead to, including the remaining scenes of a script and the
/// links of their designations. The records are deduplicated and checked for their admission state. If any
/// are unadmitted, an <see cref="IPublishLockDialogViewModel"/> prompt lets the user cancel, mark the
/// records (or their L1 media) as admitted, or turn the publish lock off.
/// </remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPublishLockGate))]
public sealed class PublishLockGate : IPublishLockGate
{
    private readonly IOblaRoContext _oblaRoContext;
    private readonly ICommandManager _commandManager;
    private readonly Func<IPublishLockDialogViewModel> _dialogFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="PublishLockGate"/> class.
    /// </summary>
    /// <param name="oblaRoContext">Context that owns the per-app <see cref="PresentationSettings"/>.</param>
    /// <param name="commandManager">Command manager that exposes the mark-as-admitted command.</param>
    /// <param name="dialogFactory">
    /// Factory yielding a fresh <see cref="IPublishLockDialogViewModel"/> per gate evaluation.
    /// </param>
    public PublishLockGate(
        IOblaRoContext oblaRoContext,
        ICommandManager commandManager,
        Func<IPublishLockDialogViewModel> dialogFactory)
    {
        _oblaRoContext = oblaRoContext;
        _commandManager = commandManager;
        _dialogFactory = dialogFactory;
    }

    /// <summary>
    /// Read through the context on every access, so a settings change applies to the next call
    /// without rebuilding this singleton.
    /// </summary>
    private PresentationSettings Settings => _oblaRoContext.AppSettings.Presentation;

    private bool IsRestrictedToAdmitted
        => Settings.PublishRestrictions.HasFlag(PublishRestrictions.Flag_Admitted);

    /// <inheritdoc />
    public async Task<bool> CanPublish(IReadOnlyList<IMediaRecord> records, ICaseContext caseContext)
    {
        // Checked before any repository work, so an unrestricted publish never opens the
        // repository.
        if (!IsRestrictedToAdmitted)
        {
            return true;
        }

        var recordSets = await CreateRecordSets(records, caseContext);

        return await CanPublish(recordSets, caseContext);
    }

    /// <inheritdoc />
    public async Task<bool> CanPublish(Composition content, ICaseContext caseContext)
    {
        // An empty composition, or one that resolves to no records, has nothing to admit and
        // passes without opening the repository.
        if (!IsRestrictedToAdmitted || content == Composition.Empty)
        {
            return true;
        }

        var records = await PresentationSceneReader.ResolveAllRecords(content, caseContext.Repository);
        if (records.Count == 0)
        {
            return true;
        }

        var recordSets = await CreateRecordSets(records, caseContext);

        return await CanPublish(recordSets, caseContext);
    }

    /// <inheritdoc />
    public async Task<bool> CanPublish(
        IReadOnlyList<MediaRecordSet> media,
        ICaseContext caseContext)
    {
        if (!IsRestrictedToAdmitted)
        {
            return true;
        }

        var admittables = new List<IAdmittableRecord>();

        // Each set contributes its most specific record: the scene record first, then the media
        // record, then the media source. Sets where all three are null are dropped.
        var toPublish = media.Select(m => m.SceneRecord as IMediaRecord ??
                                          (IMediaRecord?)m.MediaRecord ??
                                          m.MediaSourceRecord!)
            .WhereNotNull();

        // A single read scope serves all child loading and is disposed before the dialog opens, so
        // it is not held open while the user decides.
        using (var repo = await caseContext.Repository.OpenRead())
        {
            foreach (var record in toPublish)
            {
                // For a scene inside a script, the scene and every later scene are checked. For
                // example, a scene at index 2 of five scenes brings in scenes 2, 3 and 4.
                if (record is ISceneRecord scene && scene.Parent is { } script)
                {
                    await script.LoadChildren(repo);
                    var allScenes = script.Children.ToReadOnly<ISceneRecord>();
                    var sceneIndex = allScenes.IndexOfEquivalent(scene);
                    // The scene must be found among its script's reloaded children; an index of -1
                    // falls outside the guarded range.
                    Guard.IsBetween(0, allScenes.Count - 1, sceneIndex, nameof(sceneIndex));
                    allScenes = allScenes.Skip(sceneIndex).ToReadOnly();

                    foreach (var scriptScene in allScenes)
                    {
                        IAdmittableRecord? adm = scriptScene.FindAdmittable();
                        if (adm is not null)
                        {
                            admittables.Add(adm);
                        }

                        IMediaRecord? attach = scriptScene.Attachment;
                        // Children of designation attachments are loaded only when the designation
                        // reports having any, which saves a repository round trip.
                        if (attach is Designation designation && designation.HasChildren)
                        {
                            await designation.LoadChildren(repo);
                            foreach (var child in designation.Children)
                            {
                                var admChild = child.FindAdmittable();
                                if (admChild is not null)
                                {
                                    admittables.Add(admChild);
                                }
                            }
                        }
                    }
                }

                // For a scene, this adds the same record the loop above already added; the
                // deduplication below removes the repeat.
                var admMedia = record.FindAdmittable();
                if (admMedia is not null)
                {
                    admittables.Add(admMedia);
                }
            }
        }

        admittables.DedupeByEquivalence();

        // Only records whose IsAdmitted is exactly true pass, so any other value counts as
        // unadmitted.
        var unadmitted = admittables.Where(r => r.IsAdmitted is not true).ToReadOnly();

        if (unadmitted.Count > 0)
        {
            var dialog = _dialogFactory();
            dialog.RecordsToPublish = unadmitted;
            var result = await dialog.ShowDialog();

            if (result.IsCancelled)
            {
                return false;
            }

            // When both admit options are set, the L1 replacement wins and the published records
            // themselves are not marked.
            if (result.AdmitPublished || result.AdmitL1)
            {
                if (result.AdmitL1)
                {
                    unadmitted = unadmitted.SelectToReadOnly(u => (IAdmittableRecord)u.FindL1Media()!);
                }

                var parameter = new RecordCommandParameter
                {
                    Records = unadmitted,
                };

                await _commandManager.Commands.MarkMediaAsAdmitted.Execute(parameter);
            }

            // Applied independently of the admit choices, and the method still returns true.
            if (result.TurnOffPublishLock)
            {
                Settings.IsPublishRestrictedToAdmittedOnly = false;
            }
        }

        return true;
    }

    /// <summary>
    /// Shares one read scope across all input records. A single record may expand into several
    /// sets, which is why each result is appended with AddRange.
    /// </summary>
    private static async Task<IReadOnlyList<MediaRecordSet>> CreateRecordSets(
        IReadOnlyList<IMediaRecord> records,
        ICaseContext caseContext)
    {
        var media = new List<MediaRecordSet>();
        using var repo = await caseContext.Repository.OpenRead();
        foreach (var mediaRecord in records)
        {
            media.AddRange(await MediaRecordSet.Create(mediaRecord, repo));
        }

        return media;
    }
}
