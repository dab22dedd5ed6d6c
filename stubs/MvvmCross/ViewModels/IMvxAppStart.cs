// Stand-in for MvvmCross (not served here): only the members OblaRo calls.
namespace MvvmCross.ViewModels;

/// <summary>
/// Starts the application once the host is set up.
/// </summary>
public interface IMvxAppStart
{
    void Start(object? hint = null);
    Task StartAsync(object? hint = null);
    void ResetStart();
    bool IsStarted { get; }
}
