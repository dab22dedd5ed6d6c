/*
 * Narrows the parameterized close pipeline of CloseableViewModelInternal to parameterless CanClose
 * and OnClosing hooks. It seals TryClose and RequestClose, so subclasses can veto or prepare a
 * close but cannot change how the close is carried out.
 */
namespace OblaRo.ViewModels;

public abstract class CloseableViewModelBase : CloseableViewModelInternal
{
  protected CloseableViewModelBase(IViewModelContext viewModelContext) : base(viewModelContext) { }

  public sealed override async Task<bool> TryClose()
  {
    return await base.TryClose();
  }

  protected sealed override async Task<bool> RequestClose(object parameter)
  {
    return await base.RequestClose(parameter);
  }

  protected virtual Task<bool> CanClose()
  {
    return Task.FromResult(true);
  }

  /// <summary>
  /// The parameter is dropped here, so any value passed through TryCloseInternal never reaches
  /// subclasses of this type.
  /// </summary>
  protected sealed override Task<bool> CanClose(object parameter)
  {
    return CanClose();
  }

  protected virtual Task OnClosing()
  {
    return Task.CompletedTask;
  }

  protected sealed override Task OnClosing(object parameter)
  {
    return OnClosing();
  }
}
