using OblaRo.Collections;
using OblaRo.Properties;

namespace OblaRo.ViewModels.MediaRegistration;

/// <summary>
/// A view model for a dialog that appears if any media item has a Bates number conflict.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IBatesConflictDialogViewModel))]
public class BatesConflictDialogViewModel : DialogViewModelBase, IBatesConflictDialogViewModel
{
    /// <summary>
    /// Gets the list of Bates numbers that had conflicts.
    /// </summary>
    /// <value>
    /// An observable list that contains the Bates numbers that had conflicts.
    /// </value>
    public IObservableList<string> BatesNumbers { get; }

    /// <summary>
    /// Initializes a new instance of the BatesConflictDialogViewModel class.
    /// </summary>
    /// <param name="viewModelContext">
    /// A value that provides access to common services required by the view and view model
    /// infrastructure.
    /// </param>
    public BatesConflictDialogViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // The title comes from resources, unlike the ID conflict dialog, which sets a literal
        // caption.
        DisplayName = Resources.MediaRegistration_ConflictBates_TitleBatesNumberConflict;
        // The list starts empty and is not filled anywhere in this class. The numbers to show must
        // be added to it by whoever opens the dialog.
        BatesNumbers = new ObservableList<string>();
    }
}
