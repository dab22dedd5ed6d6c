    /*
     * Generic dialog base that carries a struct result through the close sequence. Close requests
     * pass the result as an untyped parameter. RequestClose, CanClose and OnClosing turn any
     * parameter that is not a TResult into default(TResult). CanClose hands the result to
     * ValidateResult, and OnClosing stores it and then runs OnResult. HasResult and Result are
     * read and written under SyncLock.
     */
    using System;
    using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    public abstract partial class DialogViewModelBase<TResult> : WindowViewModelBase, IDialogViewModel<TResult>
        where TResult : struct
    {
        protected DialogViewModelBase(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            IsAlwaysOnTop = true;
        }

        /// <summary>
        /// Closes the dialog, with the <see cref="Result"/> set to default(TResult).
        /// </summary>
        /// <returns><c>true</c> if closed, otherwise <c>false</c>.</returns>
        public override Task<bool> TryClose() => TryClose(default);

        /// <summary>
        /// Closes the dialog, with the <see cref="Result"/> set to the specified <paramref name="result"/>.
        /// </summary>
        /// <param name="result">The result value.</param>
        /// <returns><c>true</c> if closed, otherwise <c>false</c>.</returns>
        public Task<bool> TryClose(TResult result) => TryCloseInternal(result);

        protected sealed override Task<bool> RequestClose(object parameter)
        {
            return NavigationService.Close(this, parameter is TResult resultValue ? resultValue : default);
        }

        protected virtual Task<bool> ValidateResult(TResult result)
        {
            return Task.FromResult(true);
        }
        protected override Task<bool> CanClose(object parameter)
        {
            return ValidateResult(parameter is TResult resultValue ? resultValue : default);
        }

        protected virtual Task OnResult(TResult result)
        {
            return Task.CompletedTask;
        }

        protected sealed override async Task OnClosing(object parameter)
        {
            var value = parameter is TResult resultValue ? resultValue : default;

            if (TrySetResult(value))
            {
                await OnResult(value);
            }
        }

        protected override void OnViewAppearing()
        {
            base.OnViewAppearing();

            ResetResult();
        }

        /// <summary>
        /// Clears a result left from an earlier showing so the dialog can return a fresh one. The
        /// result is kept while a close is still requested.
        /// </summary>
        private void ResetResult(TResult result = default)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                if (HasResult && !IsCloseRequested)
                {
                    Result = result;
                    HasResult = false;
                }
            }
        }

        /// <summary>
        /// Only the first close records a result and triggers OnResult. Later calls return false
        /// and leave Result unchanged.
        /// </summary>
        private bool TrySetResult(TResult result)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                if (!HasResult)
                {
                    Result = result;
                    HasResult = true;
                    return true;
                }
            }

            return false;
        }

        private bool HasResult { get; set; }

        public TResult Result { get; private set; }
    }
}
