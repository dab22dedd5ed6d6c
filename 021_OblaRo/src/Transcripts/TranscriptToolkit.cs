/*
 * Keeps an in-memory cache of the open case's highlighters and depositions and keeps it in step
 * with the app messenger: opening a case loads both lists, closing clears them, highlighter
 * inserts or deletes reload the highlighters, deposition inserts reload the depositions, and
 * deposition deletes prune the cached list. HighlightersChanged and DepositionsChanged are raised
 * after each refresh, reload or prune. The save workflow first works out which cached highlighters
 * the edited list drops and asks the user what to do with designations that still use them.
 * Depending on the answer, it cancels, deletes those records or reassigns them to another
 * highlighter, and only then replaces the stored highlighter set. A static helper also parses a
 * leading speaker caption from transcript text.
 */
using System.Diagnostics;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts
{
    /// <summary>
    /// Common behaviors and properties for creating and editing designation lists.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(ITranscriptToolkit))]
    public partial class TranscriptToolkit : ContextBase, ITranscriptToolkit
    {
        private readonly Func<IConfirmRemoveHighlightersViewModel> _confirmRemoveHighlightersModelFactory;
        private readonly Func<IConfirmAddHighlightersViewModel> _confirmAddHighlightersModelFactory;
        private readonly Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> _confirmUpdateModelFactory;
        private readonly Func<IDesignationPreviewViewModel> _previewModelFactory;
        private readonly Func<IEditTranscriptInfoViewModel> _editTranscriptInfoModelFactory;
        private readonly Func<ICaseContext, IRemoveDesignationOverlapsViewModel> _removeOverlappingDesignationsModelFactory;
        private readonly Func<Deposition, ITranscriptLineViewModel> _lineFactory;
        private readonly Func<DepositionSegment, ITranscriptSegmentViewModel> _segmentFactory;
        private readonly Func<ICaseContext, IEditDepositionOrderViewModel> _depoOrderFactory;
        private readonly Func<TranscriptSyncProblem, string, IReadOnlyList<ITranscriptLineViewModel>, PageLineRange, ITranscriptSyncProblemViewModel> _syncProblemModelFactory;
        private readonly IFeatureActivationService _featureActivationService;
        /// <summary>
        /// Hue of the previous random color. It starts at 0, so the first generated hue is 50.
        /// </summary>
        private float _lastRandomHighlighterColorHue = 0;

        /// <summary>
        /// Raised after Highlighters and DefaultHighlighter have both been replaced.
        /// </summary>
        public event AsyncEventHandler? HighlightersChanged;
        /// <summary>
        /// Raised after Depositions is replaced, whether by a full reload or by pruning deleted
        /// keys.
        /// </summary>
        public event AsyncEventHandler? DepositionsChanged;

        public TranscriptToolkit(
            Func<IConfirmRemoveHighlightersViewModel> confirmRemoveHighlightersModelFactory,
            Func<IConfirmAddHighlightersViewModel> confirmAddHighlightersModelFactory,
            Func<IDesignationPreviewViewModel> previewModelFactory,
            Func<IEditTranscriptInfoViewModel> editNameDateModelFactory,
            Func<TuningMode, Change<TimeSpan>, IConfirmUpdateTunePositionViewModel> confirmUpdateModelFactory,
            Func<ICaseContext, IRemoveDesignationOverlapsViewModel> removeOverlappingDesignationsModelFactory,
            Func<Deposition, ITranscriptLineViewModel> lineFactory,
            Func<DepositionSegment, ITranscriptSegmentViewModel> segmentFactory,
            Func<ICaseContext, IEditDepositionOrderViewModel> depoOrderFactory,
            Func<TranscriptSyncProblem, string, IReadOnlyList<ITranscriptLineViewModel>, PageLineRange, ITranscriptSyncProblemViewModel> syncProblemModelFactory,
            IFeatureActivationService featureActivationService,
            IWorkList workList,
            INavigationService navigationService,
            IDataContext dataContext,
            ICommandManager commandManager,
            IOblaRoContext oblaRoContext) : base(oblaRoContext)
        {
            _confirmRemoveHighlightersModelFactory = confirmRemoveHighlightersModelFactory;
            _confirmAddHighlightersModelFactory = confirmAddHighlightersModelFactory;
            _confirmUpdateModelFactory = confirmUpdateModelFactory;
            _previewModelFactory = previewModelFactory;
            _editTranscriptInfoModelFactory = editNameDateModelFactory;
            _removeOverlappingDesignationsModelFactory = removeOverlappingDesignationsModelFactory;
            _lineFactory = lineFactory;
            _segmentFactory = segmentFactory;
            _depoOrderFactory = depoOrderFactory;
            _syncProblemModelFactory = syncProblemModelFactory;
            _featureActivationService = featureActivationService;

            CreateDesignationListOp = new CaseScopedOperation("Create designation list", TaskDispatcher.LongRunning, workList);
            CommandManager = commandManager;
            DataContext = dataContext;
            NavigationService = navigationService;

            // Insert notifications are received only on the Deposition media-type channel. Both
            // highlighter messages share one handler because it reloads the whole list rather than
            // applying a delta.
            OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
            OblaRoContext.AppMessenger.Register<CaseOpeningMessage>(this, HandleCaseOpening);
            OblaRoContext.AppMessenger.Register<RootMediaInsertedMessage, MediaTypeChannel>(this, new MediaTypeChannel(MediaType.Deposition), HandleDepositionsInserted);
            OblaRoContext.AppMessenger.Register<RootMediaDeletedMessage>(this, HandleDepositionsDeleted);
            OblaRoContext.AppMessenger.Register<HighlightersInsertedMessage>(this, HandleHighlightersChanged);
            OblaRoContext.AppMessenger.Register<HighlightersDeletedMessage>(this, HandleHighlightersChanged);

            // Both lists start empty rather than null, so readers get empty collections before any
            // case has been opened.
            Highlighters = ReadOnlyArray<Highlighter>.Empty;
            Depositions = ReadOnlyArray<Deposition>.Empty;
        }

        protected IMessenger Messenger
        {
            get => OblaRoContext.AppMessenger;
        }

        protected IDataContext DataContext { get; }

        protected ICommandManager CommandManager { get; }

        public INavigationService NavigationService { get; }

        public IFileManager FileManager
        {
            get => OblaRoContext.FileManager;
        }

        /// <summary>
        /// Set to the first highlighter in DisplayOrder-then-Id order after each refresh. It is
        /// null while no case is open or when the case has no highlighters.
        /// </summary>
        public Highlighter? DefaultHighlighter { get; private set; }
        public IReadOnlyArray<Highlighter> Highlighters { get; private set; }
        public IReadOnlyArray<Deposition> Depositions { get; private set; }
        private IDesignationPreviewViewModel? PreviewModel { get; set; }

        public CaseScopedOperation CreateDesignationListOp { get; }

        public Color GetRandomHighlighterColor()
        {
            // Each call steps the hue by 50 degrees and wraps at 360, for example 0, 50, 100, …,
            // 350, then 400 % 360 = 40, so consecutive colors differ visibly.
            var hue = (_lastRandomHighlighterColorHue + 50).ToInt32() % 360;
            var lightness = (float)new Random().NextDouble();
            // Maps the random value from [0, 1) into [0.25, 0.75) so the color is never near black
            // or white, for example 0.6 / 2 + 0.25 = 0.55.
            lightness = lightness / 2.0f + 0.25f;
            _lastRandomHighlighterColorHue = hue;
            return Color.FromHsl(hue, 1, lightness);
        }

        /// <summary>
        /// The caller has already decided what happens to affected designations, so no confirmation
        /// dialog is shown.
        /// </summary>
        public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior removedBehavior, ICaseContext caseContext)
        {
            return SaveHighlighters(editedHighlighters, removedBehavior, null, caseContext);
        }

        /// <summary>
        /// The removal behavior is left null, so the confirmation dialog runs with the given button
        /// captions.
        /// </summary>
        public Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext)
        {
            return SaveHighlighters(editedHighlighters, null, captions, caseContext);
        }

        // Confirm removal or reassignment if there are designations with highlighters that will be deleted.
        protected async Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior? removedBehavior, IOkCancelCaptionConfig? captions, ICaseContext caseContext)
        {
            // The confirmation only runs when no behavior was supplied.
            removedBehavior ??= await ConfirmHighlighterEdits(editedHighlighters, captions, caseContext);

            // Returning here happens before any repository write, so on cancel both designations
            // and highlighters stay unchanged.
            if (removedBehavior.Value.Cancel)
            {
                return;
            }

            if (removedBehavior.Value.DeleteAssociated)
            {
                // File deletion is included and the command's own prompt is suppressed because the
                // user's choice was already made by this point.
                var p = new DeleteRecordsCommandParameter
                {
                    Records = removedBehavior.Value.Associated,
                    DeleteFiles = true,
                    SuppressConfirmationPrompt = true
                };
                await CommandManager.Commands.DeleteRecords.Execute(p);
            }
            else if (removedBehavior.Value.ReassignAssociatedToHighlighterId.HasValue)
            {
                var newHighlighterId = removedBehavior.Value.ReassignAssociatedToHighlighterId.Value;
                var limitsToUpdate = new List<ILimit>();

                // Reassignment is committed in its own read-write context before the highlighter
                // set is replaced. Null entries and scenes whose attachment is not a Designation
                // are skipped.
                using (var r = await caseContext.Repository.OpenReadWrite())
                {
                    foreach (ISceneRecord s in removedBehavior.Value.Associated)
                    {
                        if (s is not null)
                        {
                            if (s.Attachment is Designation d)
                            {
                                d.Limit.HighlighterId = newHighlighterId;
                                limitsToUpdate.Add(d.Limit);
                            }
                        }
                    }

                    // All changed limits are written in one save call and then committed together.
                    await r.Save(limitsToUpdate.AsReadOnlyArray());
                    await r.CommitChanges();
                }
            }

            // The stored set is replaced wholesale: every cached highlighter is deleted and the
            // edited list inserted. The edited list must therefore hold every highlighter to keep,
            // and the cache must reflect the repository.
            using var repo = await caseContext.Repository.OpenReadWrite();
            var previouslyDefinedHighlighters = Highlighters;
            await repo.Delete(previouslyDefinedHighlighters);
            await repo.Insert(editedHighlighters);
            await repo.CommitChanges();
        }

        /// <summary>
        /// Works out the deleted highlighters by comparing the edited IDs with the cached
        /// Highlighters. It then looks up the scenes that still use them and shows the dialog only
        /// when at least one affected scene is found.
        /// </summary>
        public async Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig? captions, ICaseContext caseContext)
        {
            var affectedScripts = ReadOnlyArray<IScriptRecord>.Empty;
            var affectedScenes = ReadOnlyArray<ISceneRecord>.Empty;
            var editedHighlighterIds = editedHighlighters.OrderBy(h => h.DisplayOrder).Select(h => h.Id).ToReadOnly();
            var previouslyDefinedHighlighters = Highlighters;
            // For example, cached IDs 1, 2, 3 and edited IDs 1, 3 give deleted highlighter 2.
            var deletedHighlighters = previouslyDefinedHighlighters.Where(h => !editedHighlighterIds.Contains(h.Id)).ToReadOnly();
            var deletedHighlighterIds = deletedHighlighters.Select(h => h.Id).ToReadOnly();

            // If none were deleted, simply return
            if (deletedHighlighterIds.Count == 0)
            {
                return RemovedHighlighterBehavior.FromNoneAssociated();
            }

            using (var repo = await caseContext.Repository.OpenRead())
            {
                // Gather a list of scenes within scripts that has the removed highlighters.
                var sceneIdsByHighlighter = await repo.FindSceneIdsByHighlighter(deletedHighlighterIds);
                var affectedSceneIds = sceneIdsByHighlighter.Keys.ToReadOnly();

                Debug.WriteLineIf(affectedSceneIds.Count > 0,
                    $"{affectedSceneIds.Count} designations associated with 1 or more highlighters" +
                    $"can be found within the following scripts: {affectedSceneIds.Select(s => s.Parent).Where(s => !s.IsEmpty).Select(s => s.PrimaryKey).Join(", ")}");


                // Select all parents that have associated scenes with the highlighter IDs
                var scriptKeys = affectedSceneIds.Select(s => s.Parent).Where(s => !s.IsEmpty).Select(s => s.PrimaryKey).ToList();
                var primaryKeysFilter = new PrimaryKeyInFilter(scriptKeys);
                var scriptsFilter = new RecordRange(primaryKeysFilter);

                if (scriptKeys.Count > 0)
                {
                    var scripts = await repo.Select<IL1Media>(scriptsFilter);
                    affectedScripts = scripts.ToReadOnly<IScriptRecord>();
                    // Once at least one parent script exists, every affected scene key is loaded,
                    // including scenes whose parent was empty.
                    var scenesFilter = new RecordRange(new PrimaryKeyInFilter(affectedSceneIds.Select(s => s.PrimaryKey).ToArray()));
                    var scenes = await repo.Select<IL2Media>(scenesFilter);
                    affectedScenes = scenes.ToReadOnly<ISceneRecord>();
                }
            }

            if (affectedScenes.Count == 0)
            {
                return RemovedHighlighterBehavior.FromNoneAssociated();
            }

            var vm = _confirmRemoveHighlightersModelFactory();
            var editedHighlightersFactoryVms = editedHighlighters.Select(h => vm.ViewModelContext.CreateItem(h)).ToReadOnly();
            vm.Highlighters.SetItems(editedHighlightersFactoryVms);
            vm.DeletedHighlightersCaption = deletedHighlighters.Select(h => h.Id.ToString()).Join(", ");
            // The verb and the Humanizer quantity agree in number: 1 gives "There is 1
            // designation", and 3 gives "There are 3 designations".
            var verb = affectedScenes.Count == 1 ? "is" : "are";
            vm.AffectedDesignationsCaption =
                $"There {verb} {"designation".ToQuantity(affectedScenes.Count)} within the following lists/scripts that {verb} assigned one of the" +
                $" removed highlighter IDs";

            vm.AssociatedScriptsCaption = affectedScripts.Select(d => d.Id).Join(Str.Nl, 5);
            // With no highlighter left to assign, deleting the designations is preselected.
            vm.AssignHighlighter = editedHighlightersFactoryVms.Count > 0;
            vm.DeleteDesignations = !vm.AssignHighlighter;
            // Preselects the first edited highlighter as the reassignment target when the edited
            // list holds at least one highlighter.
            if (editedHighlightersFactoryVms.Count > 0)
            {
                vm.SelectedHighlighter = editedHighlightersFactoryVms[0];
            }
            if (captions is not null)
            {
                vm.CancelCaption = captions.CancelCaption;
                vm.YesOkCaption = captions.YesOkCaption;
            }
            // Any result other than Yes, including closing the dialog, is treated as cancel.
            if (await vm.ShowDialog() != DialogResult.Yes)
            {
                return RemovedHighlighterBehavior.FromCancel();
            }
            if (vm.DeleteDesignations)
            {
                return RemovedHighlighterBehavior.FromDeleteAssociated(affectedScenes);
            }
            // Reassignment uses whichever highlighter is selected when the dialog closes, together
            // with all affected scenes.
            return RemovedHighlighterBehavior.FromReassignAssociated(vm.SelectedHighlighter.Item.Id, affectedScenes);
        }

        /// <summary>
        /// On success, the caption is the text up to and including the first colon, for example
        /// "MR. LEE: Yes" gives "MR. LEE:". When a colon is found but the check after it fails, the
        /// out value still holds that prefix, so callers should go by the return value.
        /// </summary>
        public static bool TryGetSpeakerCaption(string text, out string speakerCaption)
        {
            speakerCaption = string.Empty;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // first letter must be A to Z
            var c = text.FirstOrDefault(char.IsLetter);

            // The test applies to the first letter, not the first character, so "1. WITNESS:"
            // passes. A first letter that is lowercase or outside ASCII A–Z rejects the text, and
            // text with no letter gives '\0', which is also rejected.
            if (c == 0 || c < 'A' || c > 'Z')
            {
                return false;
            }

            // :  magic speaker character
            var i = text.IndexOf(':');

            // Rejects text without a colon and text whose first character is a colon.
            if (i <= 0)
            {
                return false;
            }

            speakerCaption = text.Substring(0, i + 1);

            // A colon at the very end counts as a speaker caption, so a line like "THE WITNESS:"
            // is accepted.
            if (i == text.Length - 1)
            {
                return true;
            }

            // :  must be delimited with a space :  to be valid
            if (text[i + 1] == ' ')
            {
                return true;
            }

            return false;
        }

        #region event handlers
        #region Highlighters
        /// <summary>
        /// Refreshes the case's highlighters. Should be run on a background thread due to file reading.
        /// </summary>
        private async Task RefreshHighlighters(IRepositoryReadContext repo)
        {
            var highlighters = await repo.Select<Highlighter>();
            Highlighters = highlighters.OrderBy(h => h.DisplayOrder).ThenBy(h => h.Id).ToReadOnly();
            DefaultHighlighter = Highlighters.FirstOrDefault();
            await HighlightersChanged.InvokeAsync(this, EventArgs.Empty);
        }

        private async Task HandleHighlightersChanged(object a, AsyncMessage e, CancellationToken t)
        {
            // Reading runs on the thread pool and only if the case can be held. The hold is
            // released after the refresh, and when no case is held the message is ignored.
            await TaskHelper.InvokeOnThreadPool(async () =>
            {
                if (OblaRoContext.Case.TryHold(out var caseContext))
                {
                    using (caseContext)
                    {
                        using var repo = await caseContext.Repository.OpenRead();
                        await RefreshHighlighters(repo);
                    }
                }
            });
        }
        #endregion

        #region Depositions
        private async Task RefreshDepositions(IRepositoryReadContext repo)
        {
            // Depositions are kept in the order the repository returns them, with no sorting.
            var depositions = await repo.Select<Deposition>();
            Depositions = depositions.ToReadOnly();
            await DepositionsChanged.InvokeAsync(this, EventArgs.Empty);
        }

        private async Task HandleDepositionsInserted(object a, RootMediaInsertedMessage e, CancellationToken t)
        {
            // The contents of the message are ignored: any inserted deposition triggers a full
            // reload.
            await TaskHelper.InvokeOnThreadPool(async () =>
            {
                if (OblaRoContext.Case.TryHold(out var caseContext))
                {
                    using (caseContext)
                    {
                        using var repo = await caseContext.Repository.OpenRead();
                        await RefreshDepositions(repo);
                    }
                }
            });
        }

        private async Task HandleDepositionsDeleted(object a, RootMediaDeletedMessage e, CancellationToken t)
        {
            await TaskHelper.InvokeOnThreadPool(async () =>
            {
                // no need to refresh the database when already holding on to a case
                if (OblaRoContext.Case.TryHold(out var caseContext))
                {
                    using (caseContext)
                    {
                        // The cache is pruned in place rather than reloaded. Deleted keys that are
                        // not cached are ignored, and when none match, no event is raised.
                        var depositions = Depositions;
                        var deletedPrimaryKeys = e.PrimaryKeys;
                        var intersectedPrimaryKeys = depositions.Select(d => d.PrimaryKey).ToList().Intersect(deletedPrimaryKeys).ToList();

                        if (intersectedPrimaryKeys.Count == 0)
                        {
                            return;
                        }

                        // The cache is keyed by primary key so that each matched deposition can be
                        // removed directly.
                        var dict = depositions.ToDictionary(d => d.PrimaryKey);

                        foreach (var pk in intersectedPrimaryKeys)
                        {
                            dict.Remove(pk);
                        }

                        Depositions = dict.Values.ToReadOnly();
                        await DepositionsChanged.InvokeAsync(this, EventArgs.Empty);
                    }
                }
            });
        }
        #endregion

        /// <summary>
        /// Clears everything synchronously and raises neither change event, so subscribers are not
        /// told that the lists were emptied.
        /// </summary>
        private Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
        {
            DefaultHighlighter = null;
            Highlighters = ReadOnlyArray<Highlighter>.Empty;
            Depositions = ReadOnlyArray<Deposition>.Empty;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on the caller's thread, unlike the other handlers. One read context serves both
        /// refreshes: highlighters first, then depositions. The token only reaches the repository
        /// open call.
        /// </summary>
        private async Task HandleCaseOpening(object sender, CaseOpeningMessage message, CancellationToken token)
        {
            if (!OblaRoContext.Case.TryHold(out var caseContext))
            {
                return;
            }

            using (caseContext)
            {
                using var repo = await caseContext.Repository.OpenRead(token);
                await RefreshHighlighters(repo);
                await RefreshDepositions(repo);
            }
        }
        #endregion 
    }
}
