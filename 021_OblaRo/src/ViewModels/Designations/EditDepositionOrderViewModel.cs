/*
 * Lets the user reorder a list of depositions in a dialog, either by sorting the whole list on ID,
 * deponent name or transcript date, or by moving the selected entry one slot up or down. Callers
 * fill the list through AddDepositions and read the final order back through the interface's
 * Depositions property, which unwraps the item view models into plain Deposition models. Every
 * step that changes the order or the selection raises change notifications for CanMoveSelectedUp
 * and CanMoveSelectedDown so that bound move buttons refresh their state.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditDepositionOrderViewModel))]
    public class EditDepositionOrderViewModel : CaseScopedDialogViewModel, IEditDepositionOrderViewModel, IYesNoCancelCaptionConfig
    {
        public ObservableList<IItemViewModel<Deposition>> Depositions { get; } = [];

        public EditDepositionOrderViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
            : base(caseContext, viewModelContext)
        {
            DisplayName = "Sort Transcripts";
            YesOkCaption = "OK";
            Caption = string.Empty;

            SetViewSynchronizationEnabled(Depositions, true);
        }

        public void AddDepositions(IReadOnlyList<Deposition> depos)
        {
            foreach (var depo in depos)
            {
                var vm = ViewModelContext.CreateItem(depo);
                Depositions.Add(vm);
            }

            // Selecting the first entry makes the move commands usable at once; when the input
            // list is empty, FirstOrDefault yields null and both moves stay disabled.
            SelectedDeposition = Depositions.FirstOrDefault();
        }

        public void SortById()
        {
            Depositions.Sort(SortByIdDelegate);
            // Sorting moves the selected entry without changing SelectedDeposition, so its setter
            // does not fire; the flags must be raised here by hand or the buttons would show stale
            // state.
            OnPropertyChanged(nameof(CanMoveSelectedUp));
            OnPropertyChanged(nameof(CanMoveSelectedDown));
        }

        public void SortByDeponentName()
        {
            Depositions.Sort(SortByNameDelegate);
            OnPropertyChanged(nameof(CanMoveSelectedUp));
            OnPropertyChanged(nameof(CanMoveSelectedDown));
        }

        public void SortByDate()
        {
            Depositions.Sort(SortByDateDelegate);
            OnPropertyChanged(nameof(CanMoveSelectedUp));
            OnPropertyChanged(nameof(CanMoveSelectedDown));
        }

        private static int SortByIdDelegate(IItemViewModel<Deposition> x, IItemViewModel<Deposition> y) =>
            IdComparer.Default.Compare(x.Item.Id, y.Item.Id);

        /// <summary>
        /// The default string comparer places depositions whose deponent name is null before any
        /// named one.
        /// </summary>
        private static int SortByNameDelegate(IItemViewModel<Deposition> x, IItemViewModel<Deposition> y) =>
            Comparer<string>.Default.Compare(x.Item.Transcript.Deponent, y.Item.Transcript.Deponent);

        /// <summary>
        /// Comparing nullable dates places depositions with no transcript date ahead of dated ones.
        /// </summary>
        private static int SortByDateDelegate(IItemViewModel<Deposition> x, IItemViewModel<Deposition> y) =>
            Comparer<DateTime?>.Default.Compare(x.Item.Transcript.Date, y.Item.Transcript.Date);

        public void MoveSelectedUp()
        {
            var selected = SelectedDeposition;
            if (selected == null)
                return;

            // IndexOf returns -1 when the selection is not in the list, which the idx > 0 test
            // rejects.
            var idx = Depositions.IndexOf(selected);
            if (idx > 0)
            {
                // Shifts the one index by -1, swapping the entry with its predecessor; an entry at
                // index 3 ends up at index 2.
                Depositions.ShiftItems(idx.AsReadOnlyArrayOf(), -1);
                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }
        }

        public void MoveSelectedDown()
        {
            var selected = SelectedDeposition;
            if (selected == null)
                return;

            var idx = Depositions.IndexOf(selected);
            if (idx < Depositions.Count - 1)
            {
                Depositions.ShiftItems(idx.AsReadOnlyArrayOf(), 1);
                OnPropertyChanged(nameof(CanMoveSelectedUp));
                OnPropertyChanged(nameof(CanMoveSelectedDown));
            }
        }

        /// <summary>
        /// Returns the underlying models in the current on-screen order, which is the order the
        /// caller receives after the dialog closes.
        /// </summary>
        IReadOnlyList<Deposition> IEditDepositionOrderViewModel.Depositions
            => Depositions.ReadOnly.ToItems();

        private IItemViewModel<Deposition>? _selectedDeposition;

        public IItemViewModel<Deposition>? SelectedDeposition
        {
            get => _selectedDeposition;
            set
            {
                if (Notifier.SetProperty(ref _selectedDeposition, value))
                {
                    OnPropertyChanged(nameof(CanMoveSelectedUp));
                    OnPropertyChanged(nameof(CanMoveSelectedDown));
                }
            }
        }

        public bool CanMoveSelectedUp
        {
            get
            {
                var selected = SelectedDeposition;
                if (selected == null)
                    return false;

                if (Depositions.IndexOf(selected) > 0)
                    return true;

                return false;
            }
        }

        public bool CanMoveSelectedDown
        {
            get
            {
                var selected = SelectedDeposition;
                if (selected == null)
                    return false;

                var maxIndex = Depositions.Count - 1;
                var index = Depositions.IndexOf(selected);

                // With four entries maxIndex is 3, so only entries at indexes 0 to 2 can move
                // down.
                if (index < maxIndex)
                    return true;

                return false;
            }
        }

        public string? Caption { get; set; }
    }
}
