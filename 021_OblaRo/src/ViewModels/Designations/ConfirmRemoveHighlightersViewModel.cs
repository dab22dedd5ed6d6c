using OblaRo.Logging;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations;

/// <summary>
///   Represents a widget view model for confirming designation highlighters.
/// </summary>
[ServiceRegistration(typeof(IConfirmRemoveHighlightersViewModel), CreationPolicy.PerDependency)]
public class ConfirmRemoveHighlightersViewModel : DialogViewModelBase, IConfirmRemoveHighlightersViewModel
{
  /// <summary>
  /// Only this caption starts empty; the other two captions and the selected highlighter stay null
  /// until assigned.
  /// </summary>
  private string           _affectedDesigantionsCaption = string.Empty;
  private bool             _assignHighlighter;
  private string           _deletedHighlightersCaption;
  private bool             _deleteDesignations;
  private string           _associatedScriptsCaption;
  private IItemViewModel<Highlighter> _selectedHighlighter;

  /// <summary>
  ///   Gets or sets the caption of the removed highlighters message.
  /// </summary>
  public string DeletedHighlightersCaption
  {
    get => _deletedHighlightersCaption;
    set => Notifier.SetProperty(ref _deletedHighlightersCaption, value);
  }

  /// <summary>
  ///   Gets or sets the caption of the associated scripts message.
  /// </summary>
  public string AssociatedScriptsCaption
  {
    get => _associatedScriptsCaption;
    set => Notifier.SetProperty(ref _associatedScriptsCaption, value);
  }

  /// <summary>
  ///   Gets a value indicating whether to assign designations to the selected highlighter.
  /// </summary>
  public bool AssignHighlighter
  {
    get => _assignHighlighter;
    // AssignHighlighter and DeleteDesignations are independent flags, and nothing in this class
    // keeps them mutually exclusive.
    set => Notifier.SetProperty(ref _assignHighlighter, value);
  }

  /// <summary>
  ///   Gets a value indicating whether to delete any designations assigned that highlighter.
  /// </summary>
  public bool DeleteDesignations
  {
    get => _deleteDesignations;
    set => Notifier.SetProperty(ref _deleteDesignations, value);
  }

  /// <summary>
  ///   Gets the caption of the affected designations message.
  /// </summary>
  public string AffectedDesignationsCaption
  {
    get => _affectedDesigantionsCaption;
    set => Notifier.SetProperty(ref _affectedDesigantionsCaption, value);
  }

  /// <summary>
  ///   Gets or sets the highlighter to assign to designations.
  /// </summary>
  public IItemViewModel<Highlighter> SelectedHighlighter
  {
    get => _selectedHighlighter;
    set => Notifier.SetProperty(ref _selectedHighlighter, value);
  }

  /// <summary>
  ///   Gets the highlighters to remove.
  /// </summary>
  public ObservableList<IItemViewModel<Highlighter>> Highlighters { get; } = [];

  /// <summary>
  ///   Initializes a new instance of the <see cref="ConfirmRemoveHighlightersViewModel" /> type.
  /// </summary>
  /// <param name="viewModelContext"> The view model context for the view model. </param>
  public ConfirmRemoveHighlightersViewModel(IViewModelContext viewModelContext)
    : base(viewModelContext)
  {
    DisplayName = "Remove Designation Highlighters";
    // Cancel gets its own caption here, while the confirm button keeps whatever caption the base
    // dialog provides.
    CancelCaption = "Go Back";

    // Enabled in the constructor so view synchronization is in place before any highlighter is
    // added to the list.
    this.SetViewSynchronizationEnabled(Highlighters);
  }
}
