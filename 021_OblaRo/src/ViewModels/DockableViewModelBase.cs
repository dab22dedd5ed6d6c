/*
 * Closeable view model base that always reports itself as able to take input focus.
 */
namespace OblaRo.ViewModels
{
    public abstract class DockableViewModelBase : CloseableViewModelBase, IDockableViewModel
    {
        protected DockableViewModelBase(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
        }

        public override bool IsInputFocusable => true;
    }
}
