/*
 * Closes DialogViewBase over IRemoveDesignationOverlapsViewModel for the overlap dialog's XAML
 * class.
 */
namespace OblaRo.Views.Designations;

using ViewModels.Designations;

public class RemoveDesignationOverlapsViewBase : DialogViewBase<IRemoveDesignationOverlapsViewModel>
{
    #region Construction

    public RemoveDesignationOverlapsViewBase()
    {
    }

    #endregion
}
