/*
 * Base class for dialogs that work on case data. It keeps the case context passed to its
 * constructor for subclasses to read.
 */
using OblaRo.Services;

namespace OblaRo.ViewModels
{
    public abstract class CaseScopedDialogViewModel : DialogViewModelBase, ICaseScopedViewModel
    {
        protected CaseScopedDialogViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            CaseContext = caseContext;
        }

        protected ICaseContext CaseContext { get; }
    }
}
