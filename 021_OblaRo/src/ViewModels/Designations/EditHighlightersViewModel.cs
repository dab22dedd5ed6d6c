/*
 * Edits the case's set of designation highlighters in a dialog: the list is loaded from the case
 * repository when the view appears, and the user can add, remove or reorder entries or reset them
 * to the application's default highlighters. Confirming runs in two stages: ValidateYesResult
 * checks the list, then asks the transcript toolkit how removed highlighters should be handled and
 * stores that answer; OnYesResult then renumbers the display order, saves through the toolkit with
 * the stored answer, and reloads from the repository. Selection changes raise notifications for
 * the move and remove availability flags.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditHighlightersViewModel))]
    public class EditHighlightersViewModel : CaseScopedDialogViewModel, IEditHighlightersViewModel, IYesNoCancelCaptionConfig
    {
        /// <summary>
        /// Data context handed to every Highlighter model this dialog creates.
        /// </summary>
        private readonly IDataContext _dataContext;

        public ObservableList<IItemViewModel<Highlighter>> Highlighters { get; } = [];

        public EditHighlightersViewModel(
            ICaseContext caseContext,
            ITranscriptToolkit transcriptToolkit,
            IDataContext dataContext,
            IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            DisplayName = "Designation Highlighters";
            YesOkCaption = "Save Changes";
            TranscriptToolkit = transcriptToolkit;
            _dataContext = dataContext;

            SetViewSynchronizationEnabled(Highlighters, true);
        }

        public void SetDefaultHighlighters()
        {
            var items = Highlighters;
            var defaults = OblaRoContext.AppSettings.Designations.DefaultHighlighters.ReadOnly;

            // Reset discards the current entries, including unsaved edits, before copying in the
            // defaults.
            items.Clear();

            foreach (HighlighterSettings item in defaults)
            {
                // A default setting with no Group takes the default value of the group's type.
                var src = new Highlighter(_dataContext)
                {
                    Group = item.Group.GetValueOrDefault(),
                    Description = item.Description,
                    Color = item.Color,
                    Id = item.Id
                };

                items.Add(ViewModelContext.CreateItem(src));
            }
        }

        public void AddHighlighter()
        {
            var ids = Highlighters.Select(h => h.Item.Id).ToReadOnly();

            // Picks the lowest positive ID not in use: with existing IDs 1, 2 and 4 the loop stops
            // at 3.
            var id = 1;
            while (ids.Contains(id))
                id++;

            var items = Highlighters;
            var newItem = new Highlighter(_dataContext)
            {
                Color = TranscriptToolkit.GetRandomHighlighterColor(),
                Id = id
            };

            newItem.Description = newItem.GetDefaultDescription();

            items.Add(ViewModelContext.CreateItem(newItem));
        }

        public void RemoveSelectedHighlighter()
        {
            var selected = SelectedHighlighter;
            var items = Highlighters;
            if (selected == null)
                return;

            // Removes the first entry whose DatabaseId matches the selection; breaking right after
            // Remove stops the foreach from continuing over a collection it has just changed.
            var id = selected.Item.DatabaseId;
            foreach (var item in items)
            {
                if (item.Item.DatabaseId == id)
                {
                    items.Remove(item);
                    break;
                }
            }
        }

        protected async Task<bool> ValidateHighlighters()
        {
            string? message = null;

            var highlighters = Highlighters.ReadOnly.ToItems();
            if (highlighters.Count == 0)
            {
                message = $"No highlighters have been set.{Str.Nl2}Please add at least one highlighter and try again.";
            }
            else
            {
                var ids = highlighters.Select(h => h.Id).ToList();
                // Despite its name, this is true when the IDs are invalid: any ID of zero or
                // below, or a duplicate, as in 1, 2, 2 where three IDs give only two distinct
                // values.
                var uniqueIds = ids.Any(i => i <= 0) || ids.Count != ids.Distinct().Count();
                if (uniqueIds)
                {
                    message = $"Highlighter IDs are invalid.{Str.Nl2}Please ensure all IDs are unique and set to 1 or above.";
                }

                // The checks run in order and each overwrites message, so when both the IDs and
                // the names are bad only the name warning is shown.
                var nameMissing = highlighters.Any(h => string.IsNullOrWhiteSpace(h.Description));
                if (nameMissing)
                {
                    message = $"Highlighter names are invalid.{Str.Nl2}Please ensure all highlighters have a name set.";
                }
            }

            if (message != null)
            {
                // Returning false after the warning keeps the dialog open so the user can correct
                // the list.
                await NavigationService.CreateMessageDialog(MessageBox.Warning(message, "Error")).ShowDialog();
                return false;
            }

            return true;
        }

        protected override async Task<bool> ValidateYesResult()
        {
            if (!await ValidateHighlighters())
            {
                return false;
            }

            var highlighters = Highlighters.ReadOnly.ToItems();
            var captionConfig = new OkCancelCaptionConfig { CancelCaption = "Go Back", YesOkCaption = "Continue" };
            // The toolkit asks the user how to treat highlighters that were removed; choosing Go
            // Back cancels and returns to editing without saving.
            var result = await TranscriptToolkit.ConfirmHighlighterEdits(highlighters, captionConfig, CaseContext);
            if (result.Cancel)
            {
                return false;
            }

            // Kept so OnYesResult can pass the same choice to the save.
            RemovedHighlighterBehavior = result;
            return true;
        }

        protected override async Task OnYesResult()
        {
            try
            {
                // Disables the dialog for the duration of the save; the finally block re-enables
                // it even when the save or reload throws.
                IsEnabled = false;

                var highlighters = Highlighters.ReadOnly.ToItems();
                // DisplayOrder is rewritten 1-based from the current list position, so the
                // on-screen order is the order ReloadHighlighters later sorts by.
                for (var i = 0; i < highlighters.Count; i++)
                    highlighters[i].DisplayOrder = i + 1;

                // Set only when ValidateYesResult accepts. Reading .Value relies on
                // validation having run first.
                var removedBehavior = RemovedHighlighterBehavior.Value;

                await TranscriptToolkit.SaveHighlighters(highlighters, removedBehavior, CaseContext);

                // Reloading replaces the edited entries with what the repository now holds before
                // the base class completes the confirmation.
                await ReloadHighlighters();
                await base.OnYesResult();
            }
            finally
            {
                IsEnabled = true;
            }
        }

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();
            // Not awaited; any fault of the load is routed to database logging instead of
            // propagating to the caller.
            ReloadHighlighters().HandleFaulted(LogAspect.Database);
        }

        protected async Task ReloadHighlighters()
        {
            var data = CaseContext.Repository;
            // Sorted by DisplayOrder, with ties broken by Id so records sharing an order still
            // load in a stable sequence.
            var items = (await data.Read(r => r.Select<Highlighter>())).OrderBy(j => j.DisplayOrder).ThenBy(j => j.Id);
            // Each view model wraps the result of Clone(true) rather than the instance read from
            // the repository.
            var highlighters = items.Select(i => ViewModelContext.CreateItem(i.Clone(true))).ToReadOnly();

            // Replaces the whole list in one step rather than adding entries one by one.
            Highlighters.SetItems(highlighters);
        }

        public void MoveSelectedUp()
        {
            var selected = SelectedHighlighter;
            if (selected == null)
                return;

            var idx = Highlighters.IndexOf(selected);
            if (idx > 0)
            {
                // Swaps the selected entry with its predecessor; the idx > 0 test also rejects -1
                // from a selection that is not in the list.
                Highlighters.ShiftItems(idx.AsReadOnlyArrayOf(), -1);
                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }
        }

        public void MoveSelectedDown()
        {
            var selected = SelectedHighlighter;
            if (selected == null)
                return;

            var idx = Highlighters.IndexOf(selected);
            if (idx < Highlighters.Count - 1)
            {
                Highlighters.ShiftItems(idx.AsReadOnlyArrayOf(), 1);
                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }
        }

        private ITranscriptToolkit TranscriptToolkit { get; }

        private RemovedHighlighterBehavior? RemovedHighlighterBehavior { get; set; }

        private IItemViewModel<Highlighter>? _selectedHighlighter;

        public bool CanMoveSelectedUp
        {
            get
            {
                var selected = SelectedHighlighter;
                if (selected == null)
                    return false;

                if (Highlighters.IndexOf(selected) > 0)
                    return true;

                return false;
            }
        }

        public bool CanMoveSelectedDown
        {
            get
            {
                var selected = SelectedHighlighter;
                if (selected == null)
                    return false;

                var maxIndex = Highlighters.Count - 1;
                var index = Highlighters.IndexOf(selected);

                if (index < maxIndex)
                    return true;

                return false;
            }
        }

        public bool CanRemoveSelected => SelectedHighlighter != null;

        public IItemViewModel<Highlighter>? SelectedHighlighter
        {
            get => _selectedHighlighter;
            set
            {
                // All three flags are raised only when the selection actually changes.
                if (Notifier.SetProperty(ref _selectedHighlighter, value))
                {
                    OnPropertyChanged(nameof(CanMoveSelectedUp));
                    OnPropertyChanged(nameof(CanMoveSelectedDown));
                    OnPropertyChanged(nameof(CanRemoveSelected));
                }
            }
        }
    }
}
