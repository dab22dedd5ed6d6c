// Stand-in for MvvmCross (not served here): only the members OblaRo calls.
namespace MvvmCross.ViewModels;

/// <summary>
/// The application: initialized by the host, it registers the object that starts it.
/// </summary>
public abstract class MvxApplication
{
    /// <summary>
    /// Gets the object registered to start the application; <c>null</c> until one is registered.
    /// </summary>
    public IMvxAppStart? AppStart { get; private set; }

    /// <summary>
    /// Initializes the application; overrides register the app start.
    /// </summary>
    public virtual void Initialize()
    {
    }

    /// <summary>
    /// Registers the object that starts the application.
    /// </summary>
    protected void RegisterAppStart(IMvxAppStart appStart) => AppStart = appStart;
}
