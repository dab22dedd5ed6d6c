using SystemTimeSpan = System.TimeSpan;

namespace OblaRo.ViewModels.Designations;

/// <summary>
///   Represents a window view model for confirming updates to the file or clock tuning positions.
/// </summary>
[ServiceRegistration(typeof(IConfirmUpdateTunePositionViewModel), CreationPolicy.PerDependency)]
public class ConfirmUpdateTunePositionViewModel : DialogViewModelBase, IConfirmUpdateTunePositionViewModel
{
  private string _message;
  private bool   _suppressConfirmation;

  /// <summary>
  ///   Gets the message.
  /// </summary>
  public string Message
  {
    get => _message;
    set => Notifier.SetProperty(ref _message, value);
  }

  /// <summary>
  ///   Gets the current tuning position.
  /// </summary>
  public SystemTimeSpan PreviousPosition { get; }

  /// <summary>
  ///   Gets the proposed tuning position.
  /// </summary>
  public SystemTimeSpan CurrentPosition { get; }

  /// <summary>
  ///   Gets the tuning mode.
  /// </summary>
  public TuningMode TuningMode { get; }

  /// <summary>
  ///   Gets or sets whether to suppress the confirmation.
  /// </summary>
  public bool SupressConfirmation
  {
    get => _suppressConfirmation;
    set => Notifier.SetProperty(ref _suppressConfirmation, value);
  }

  /// <summary>
  ///   Initializes a new instance of the <see cref="ConfirmUpdateTunePositionViewModel" /> type.
  /// </summary>
  /// <param name="tuningMode">  The position tuning mode to save. </param>
  /// <param name="positionChange">
  ///   The proposed position and position that it will change from.
  /// </param>
  /// <param name="viewModelContext"> The view model context for the view model. </param>
  public ConfirmUpdateTunePositionViewModel(TuningMode                tuningMode,
                                            Change<SystemTimeSpan> positionChange,
                                            IViewModelContext         viewModelContext)
    : base(viewModelContext)
  {
    DisplayName     = "Confirm Update";
    TuningMode      = tuningMode;
    // Change.Value is the proposed position and PreviousValue the one it replaces; the message
    // shows the previous one first.
    CurrentPosition = positionChange.Value;
    PreviousPosition = positionChange.PreviousValue;

  }

  /// <inheritdoc />
  protected override void OnViewAppearing()
  {
    base.OnViewAppearing();

    // The enum member name drives both the lower-case wording in the message and the button
    // caption, so renaming a TuningMode member changes the text shown.
    string modeName = TuningMode.ToString();
    string modeDesc = modeName.ToLower();

    // Positions render as hours:minutes:seconds.hundredths, e.g. 1 h 2 min 3.456 s shows as
    // 01:02:03.45; ff truncates rather than rounds, and whole days are not shown.
    Message = $"The {modeDesc} position changed from {PreviousPosition:hh\\:mm\\:ss\\.ff} to {CurrentPosition:hh\\:mm\\:ss\\.ff}."
            + $"{Str.Nl2}Do you want to save the new {modeDesc} position?";

    YesOkCaption = $"Save {modeName} Position";
  }
}
