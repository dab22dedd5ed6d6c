/*
 * Plain text prompt that adds nothing to the base: Value is stored as entered, with no validation,
 * flags or caption.
 */
namespace OblaRo.ViewModels;

/// <summary>
///   Contains the behavior for the TextPromptDialogView.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(ITextPromptDialogViewModel) })]
public class TextPromptDialogViewModel : PromptDialogViewModel, ITextPromptDialogViewModel
{

#region Initialization

  public TextPromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
  {
  }

#endregion

}
