/*
 * Non-modal window base typed to IProSyncQueueViewModel, giving the queue view a non-generic
 * parent.
 */
namespace OblaRo.Views.Designations;

using ViewModels.Designations;

[WindowPresentation(Modal = false)]
public abstract class ProSyncQueueViewBase : WindowViewBase<IProSyncQueueViewModel>
{
    #region Construction

    protected ProSyncQueueViewBase()
    {
    }

    #endregion
}
