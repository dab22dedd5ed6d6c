// Stand-in for MvvmCross (not served here): only the members OblaRo calls.
namespace MvvmCross.ViewModels;

/// <summary>
/// A view model that is closed with a result of the specified type.
/// </summary>
/// <typeparam name="TResult">The type of the result.</typeparam>
public interface IMvxViewModelResult<TResult>
{
}
