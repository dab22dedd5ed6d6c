/*
 * Backs a color dialog where the user edits a list of custom colors. Colors holds the committed
 * values, and CustomColors is rebuilt from it as color view models each time the view appears. On
 * Yes, the non-null values are written back to Colors in list order. SelectedColorModel holds the
 * color being edited. Drag and drop adds colors to the custom list or reorders it, and falls back
 * to the selected color when the drag carries no color view model.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditColorViewModel))]
    public class EditColorViewModel : DialogViewModelBase, IEditColorViewModel
    {
        private readonly Func<IColorViewModel> _colorModelFactory;

        public EditColorViewModel(Func<IColorViewModel> colorModelFactory, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            _colorModelFactory = colorModelFactory;

            DisplayName = "Colors";

            SelectedColorModel = _colorModelFactory.Invoke();
            IsDropAllowed = true;

            this.SetViewSynchronizationEnabled(Colors, true);
            this.SetViewSynchronizationEnabled(CustomColors, true);
            this.SetViewSynchronizationEnabled(SelectedCustomColors, true);

            SelectedCustomColors.SynchronizeNotificationsPermanently();
        }

        public ObservableList<IColorViewModel> CustomColors { get; } = new ObservableList<IColorViewModel>();
        public ObservableList<IColorViewModel> SelectedCustomColors { get; } = new ObservableList<IColorViewModel>();
        public ObservableList<Color> Colors { get; } = new ObservableList<Color>();

        public IColorViewModel SelectedColorModel { get; }

        public bool HasSelectedCustomColors => SelectedCustomColors.Count > 0;

        public void AddSelectedToCustomColors()
        {
            // Does nothing when no color is selected. Otherwise it appends a new view model
            // holding that color.
            if (SelectedColor is not { } color)
                return;

            var colorModel = _colorModelFactory();
            colorModel.Item = color.Box();
            CustomColors.Add(colorModel);
        }

        public void RemoveSelectedCustomColors()
        {
            var colorsToRemove = SelectedCustomColors.ReadOnly;
            CustomColors.RemoveRange(colorsToRemove);
        }

        /// <summary>
        /// Colors is replaced only here, so No or Cancel leave the committed colors untouched.
        /// Custom entries whose Item is null are dropped.
        /// </summary>
        protected override async Task<bool> ValidateYesResult()
        {
            var colors = CustomColors
                .Select(c => c.Item?.Value)
                .WhereHasValue()
                .ToReadOnly();

            Colors.SetItems(colors);
            return await base.ValidateYesResult();
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();

            // The handler is added on appear and removed on disappear, so HasSelectedCustomColors
            // notifications only flow while the view is shown.
            SelectedCustomColors.ItemsChanged += SelectedCustomColors_ItemsChanged;

            // Rebuilding from Colors discards custom-color edits from an earlier showing that were
            // never confirmed with Yes.
            CustomColors.SetItems(
                Colors.ReadOnly.SelectToReadOnly(c =>
                {
                    var cvm = _colorModelFactory();
                    cvm.Item = c.Box();
                    cvm.Collection = CustomColors;

                    return cvm;
                }));
        }

        protected override void OnViewDisappeared()
        {
            base.OnViewDisappeared();

            SelectedCustomColors.ItemsChanged -= SelectedCustomColors_ItemsChanged;
        }

        protected override void OnDragOver(DragDropEventArgs e)
        {
            base.OnDragOver(e);

            var dragItem = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
            // This is computed before the fallback to SelectedColorModel, so a drag that carries
            // no color view model is never offered a reorder.
            var dragItemIsInCustomColors = dragItem != null && CustomColors.Contains(dragItem);

            // Over a color target, only a drag of an existing custom color is handled, as a Move.
            // Removing OnItem leaves it to land before or after the target.
            if (TryGetDragDropInfo(e.DragDrop, out var dropTarget))
            {
                dragItem ??= SelectedColorModel;

                if (dragItem != null)
                {
                    if (dragItemIsInCustomColors)
                    {
                        e.DragDrop.DropPosition &= ~DropPosition.OnItem;
                        e.DragDrop.Operation = DragDropOperation.Reorder;
                        e.DragDrop.Message = "Move";
                        e.IsHandled = true;
                    }
                }
            }
            else if (!dragItemIsInCustomColors)
            {
                e.DragDrop.Operation = DragDropOperation.Copy;
                e.DragDrop.Message = "Add to Custom Colors";
                e.IsHandled = true;
            }
        }

        protected override void OnDropped(DragDropEventArgs e)
        {
            if (TryGetDragDropInfo(e.DragDrop, out var dropTarget))
            {
                e.IsHandled = true;

                var dragItem = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
                dragItem ??= SelectedColorModel;

                if (dragItem != null)
                {
                    var dragItemIsInCustomColors = CustomColors.Contains(dragItem);
                    // A drop still flagged OnItem ends here, without inserting anything or calling
                    // AcceptDrop.
                    if (e.DragDrop.DropPosition.HasFlag(DropPosition.OnItem))
                        return;

                    // The target index is taken before the list changes. AfterItem moves the
                    // insert point one place further.
                    var index = CustomColors.IndexOf(dropTarget);

                    var colorModel = _colorModelFactory();

                    colorModel.Item = dragItem.Item;

                    if (e.DragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
                        index++;

                    CustomColors.Insert(index, colorModel);

                    // Removing the original after inserting its replacement turns the copy into a
                    // move. With [A,B,C], dropping A after C inserts at index 3, giving
                    // [A,B,C,A'], and removing A leaves [B,C,A'].
                    if (dragItemIsInCustomColors)
                        CustomColors.Remove(dragItem);
                }

                // The task returned by AcceptDrop is not awaited and is passed through
                // HandleFaulted.
                _ = dropTarget.AcceptDrop(e.DragDrop).HandleFaulted();
            }
            else
            {
                // Dropped outside a color target: the dragged or selected color is appended as a
                // new entry.
                e.IsHandled = true;

                var dragItem = e.DragDrop.Dragging.OfType<IColorViewModel>().FirstOrDefault();
                dragItem ??= SelectedColorModel;

                if (dragItem != null)
                {
                    var colorModel = _colorModelFactory();

                    colorModel.Item = dragItem.Item;

                    CustomColors.Add(colorModel);
                }
            }
        }

        /// <summary>
        /// Returns true only when the drop lands on a color view model that accepts the drag.
        /// Otherwise the position and operation are reset to None, though dropTarget may still hold
        /// the rejected target.
        /// </summary>
        private bool TryGetDragDropInfo(DragDropInfo dragDrop, out IColorViewModel dropTarget)
        {
            dropTarget = null;

            if (dragDrop.DroppedOnto is IColorViewModel target)
            {
                dropTarget = target;

                if (dropTarget.TryGetDragDropInfo(dragDrop))
                    return true;
            }

            dragDrop.DropPosition = DropPosition.None;
            dragDrop.Operation = DragDropOperation.None;
            return false;
        }

        private void SelectedCustomColors_ItemsChanged(object sender, CollectionChangeEventArgs<IColorViewModel> e) => OnPropertyChanged(nameof(HasSelectedCustomColors));

        public Color? SelectedColor
        {
            get => SelectedColorModel.Item?.Value;
            set
            {
                SelectedColorModel.Item = value?.Box();

                OnPropertyChanged(nameof(SelectedColorModel));
                // The dotted name lets bindings to SelectedColorModel.Item refresh along with the
                // top-level properties. A null value clears the selected color.
                OnPropertyChanged($"{nameof(SelectedColorModel)}.{nameof(SelectedColorModel.Item)}");
                OnPropertyChanged(nameof(SelectedColor));
            }
        }
    }
}
