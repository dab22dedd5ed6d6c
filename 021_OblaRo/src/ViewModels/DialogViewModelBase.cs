/*
 * Specializes the generic dialog base for Yes, No and Cancel results and exposes bindable captions
 * for the three buttons. Validation and result handling are sealed and dispatched to per-button
 * hooks, which subclasses override. By default, every validation hook accepts and every result
 * hook does nothing.
 */
using OblaRo.Properties;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    public abstract class DialogViewModelBase : DialogViewModelBase<DialogResult>, IDialogViewModel
    {
        private string _yesCaption;
        private string _noCaption;
        private string _cancelCaption;

        protected DialogViewModelBase(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            IsAlwaysOnTop = true;
            // The Yes button starts with the OK caption resource.
            _yesCaption = Resources.Caption_OK;
            _noCaption = Resources.Caption_No;
            _cancelCaption = Resources.Caption_Cancel;
        }

        protected virtual Task<bool> ValidateYesResult() => Task.FromResult(true);
        protected virtual Task<bool> ValidateNoResult() => Task.FromResult(true);
        protected virtual Task<bool> ValidateCancelResult() => Task.FromResult(true);

        /// <summary>
        /// Any value other than Yes or No goes to the cancel hooks. OnResult below dispatches the
        /// same way.
        /// </summary>
        protected sealed override async Task<bool> ValidateResult(DialogResult result)
        {
            if (result == DialogResult.Yes)
            {
                return await ValidateYesResult();
            }
            else if (result == DialogResult.No)
            {
                return await ValidateNoResult();
            }

            return await ValidateCancelResult();
        }

        protected sealed override Task OnResult(DialogResult result)
        {
            if (result == DialogResult.Yes)
            {
                return OnYesResult();
            }
            else if (result == DialogResult.No)
            {
                return OnNoResult();
            }

            return OnCancelResult();
        }

        protected virtual Task OnYesResult() => Task.CompletedTask;
        protected virtual Task OnNoResult() => Task.CompletedTask;
        protected virtual Task OnCancelResult() => Task.CompletedTask;

        public string YesOkCaption
        {
            get => _yesCaption;
            set => Notifier.SetProperty(ref _yesCaption, value);
        }

        public string NoCaption
        {
            get => _noCaption;
            set => Notifier.SetProperty(ref _noCaption, value);
        }

        public string CancelCaption
        {
            get => _cancelCaption;
            set => Notifier.SetProperty(ref _cancelCaption, value);
        }
    }
}
