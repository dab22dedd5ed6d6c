/*
 * Abstract base for prompt dialogs that holds the prompt text, the entered value, a caption after
 * the field and the visibility of the yes, no and cancel options. Each property raises change
 * notification through Notifier. By default the yes and cancel options are shown, the no option is
 * hidden and the yes button reads "OK". Value passes incoming text through the overridable
 * PrepareValue before storing it, which lets subclasses validate and set derived state.
 */
namespace OblaRo.ViewModels;

public abstract class PromptDialogViewModel : DialogViewModelBase, IPromptDialogViewModel
{

#region Fields

  private string _prompt;
  private string _value = string.Empty;
  private string _fieldCaptionAfter;
  private bool _isYesOptionVisible = true;
  private bool _isNoOptionVisible;
  private bool _isCancelOptionVisible = true;

#endregion

#region Initialization

  public PromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
  {
    DisplayName = "Prompt";
    Prompt = "Please provide a value:";
    FieldCaptionAfter = string.Empty;
    YesOkCaption = "OK";
  }

#endregion

#region Methods

  /// <summary>
  /// The default stores text unchanged. Overrides in this code set their flags here and return the
  /// text as given.
  /// </summary>
  protected virtual string PrepareValue(string v) => v;

#endregion

#region IPromptDialogViewModel members

  /// <inheritdoc/>
  public string Prompt
  {
    get => _prompt;
    set => Notifier.SetProperty(ref _prompt, value);
  }

  /// <inheritdoc/>
  public string FieldCaptionAfter
  {
    get => _fieldCaptionAfter;
    set => Notifier.SetProperty(ref _fieldCaptionAfter, value);
  }

  /// <inheritdoc/>
  public string Value
  {
    get => _value;
    // PrepareValue runs before SetProperty compares values, so validation runs even when the text
    // has not changed.
    set => Notifier.SetProperty(ref _value, PrepareValue(value));
  }

  /// <inheritdoc/>
  public bool IsYesOptionVisible
  {
    get => _isYesOptionVisible;
    set => Notifier.SetProperty(ref _isYesOptionVisible, value);
  }

  /// <inheritdoc/>
  public bool IsNoOptionVisible
  {
    get => _isNoOptionVisible;
    set => Notifier.SetProperty(ref _isNoOptionVisible, value);
  }

  /// <inheritdoc/>
  public bool IsCancelOptionVisible
  {
    get => _isCancelOptionVisible;
    set => Notifier.SetProperty(ref _isCancelOptionVisible, value);
  }

#endregion

}
