using System.ComponentModel;

namespace OblaRo.ViewModels.Designations;

/// <summary>
///   Represents a widget view model for confirming designation highlighters.
/// </summary>
[ServiceRegistration(typeof(IConfirmAddHighlightersViewModel), CreationPolicy.PerDependency)]
public class ConfirmAddHighlightersViewModel : DialogViewModelBase, IConfirmAddHighlightersViewModel
{
  /// <summary>
  ///   Gets or sets the highlighters that will be added.
  /// </summary>
  public IReadOnlyArray<Highlighter> Highlighters { get; set; } = ReadOnlyArray<Highlighter>.Empty;

  /// <summary>
  ///   Initializes a new instance of the <see cref="ConfirmAddHighlightersViewModel" /> type.
  /// </summary>
  /// <param name="viewModelContext"> The view model context for the view model. </param>
  public ConfirmAddHighlightersViewModel(IViewModelContext viewModelContext)
    : base(viewModelContext)
  {
    // Highlighters starts as an empty array rather than null, so a dialog shown before the list is
    // assigned simply lists nothing.
    DisplayName = "Add Designation Highlighters";
  }
}
