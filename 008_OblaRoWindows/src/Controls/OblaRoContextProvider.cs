using System.Windows;

using OblaRo.Services;

namespace OblaRo.Windows.Controls {
    /// <summary>
    /// Provides a custom context object for the sequencer, instead of using
    /// the DataContext, which in our case probably won't be set.
    /// </summary>
    public class OblaRoContextProvider : Freezable{

        /// <summary>
        /// The context to use.
        /// </summary>
        public IOblaRoContext OblaRoContext 
        {
            get
            {
                // An unset or null property falls back to the static Instance read at this moment,
                // so later changes to Instance still reach providers that hold no value of their
                // own.
                return GetValue(OblaRoContextProperty) as IOblaRoContext ?? Instance;
            }
            set
            {   
                SetValue(OblaRoContextProperty, value);
            }
        }

        /// <summary>
        /// An instance of IOblaRoContext that contains the view model.
        /// </summary>
        public static IOblaRoContext Instance { get; set; }
        public static readonly DependencyProperty OblaRoContextProperty = DependencyProperty.Register
            (
                "OblaRoContext",
                typeof(IOblaRoContext),
                typeof(OblaRoContextProvider),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender)
            );

        public OblaRoContextProvider()
        {
            // Copies whatever Instance is when the provider is built, so CreateInstanceCore clones
            // also start from the current default.
            OblaRoContext = Instance;
        }

        /// <summary>
        /// Freezable needs this to create clones; without it cloning and freezing in WPF fail.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new OblaRoContextProvider();
        }

    }
}
