/*
 * View model for a contextual menu. A new instance is created for each request, and it holds the
 * target view model it was built for. Subclasses can veto showing the menu through
 * PrepareForShowOverride.
 */
using System;
using OblaRo.Commands;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Plugins;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IContextualMenuViewModel))]
    public class ContextualMenuViewModel : ViewModelBase, IContextualMenuViewModel
    {
        public ContextualMenuViewModel(IViewModel target, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            Target = target;
        }

        public bool PrepareForShow()
        {
            try
            {
                // Returns true only when the view isn't ready yet and the override agrees. Any
                // exception is logged under the user-interface aspect and turned into false.
                if (!IsViewReady && PrepareForShowOverride())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.UserInterface);
            }

            return false;
        }

        protected virtual bool PrepareForShowOverride()
        {
            return true;
        }

        public IViewModel Target { get; }
    }
}
