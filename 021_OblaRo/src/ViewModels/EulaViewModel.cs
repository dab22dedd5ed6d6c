/*
 * Holds the state of a license-agreement dialog: where the agreement document is, built from the
 * configured path when the object is created, and whether the user has agreed or declined.
 */
using OblaRo;
using OblaRo.Devices;
using Autofac;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, Contract = typeof(IEulaViewModel))]
    public class EulaViewModel : DialogViewModelBase, IEulaViewModel
    {
        private Uri? _eulaUri;
        private bool _agrees;
        private bool _doesNotAgree;

        public EulaViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
        {
            DisplayName = "License Agreement";
            // The Uri constructor throws if the configured path is not a valid URI.
            _eulaUri = new Uri(OblaRoContext.Paths.Eula);
        }
        
        public Uri? EulaUri
        {
            get => _eulaUri;
            set => Notifier.SetProperty(ref _eulaUri, value);
        }

        /// <summary>
        /// True once either choice is set; the two flags are kept separately.
        /// </summary>
        public bool HasResponded => Agrees || DoesNotAgree;

        public bool Agrees
        {
            get => _agrees;
            set
            {
                // HasResponded is notified after every assignment, even when the value is
                // unchanged.
                Notifier.SetProperty(ref _agrees, value);
                OnPropertyChanged(nameof(HasResponded));
            }
        }

        public bool DoesNotAgree
        {
            get => _doesNotAgree;
            set
            {
                Notifier.SetProperty(ref _doesNotAgree, value);
                OnPropertyChanged(nameof(HasResponded));
            }
        }
    }
}
