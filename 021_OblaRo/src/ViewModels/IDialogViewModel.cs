using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Devices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// A dialog that closes with a <see cref="DialogResult"/>.
/// </summary>
public interface IDialogViewModel : IDialogViewModel<DialogResult>
{
}

/// <summary>
/// A contract for view models with a view that can be shown and closed like a modal dialog.
/// </summary>
public interface IDialogViewModel<TResult> : IWindowViewModel
{

    /// <summary>
    /// Shows the view as a modal dialog.
    /// </summary>
    /// <returns>The result of the dialog.</returns>
    public Task<TResult> ShowDialog();

    /// <returns><see langword="true"/> if the dialog is closed, <see langword="false"/> otherwise.</returns>
    public Task<bool> TryClose(TResult result);

    /// <summary>
    /// Gets the result of the dialog.
    /// </summary>
    /// <remarks>If the dialog has not yet closed, the result is undefined.</remarks>
    public TResult Result { get; }

    /// <summary>
    /// Completion source for the dialog's close; settable, so each showing can be given a fresh
    /// source.
    /// </summary>
    public TaskCompletionSource<object?> CloseCompletionSource { get; set; }
}
