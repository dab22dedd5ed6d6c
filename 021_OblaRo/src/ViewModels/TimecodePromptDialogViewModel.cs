/*
 * Validates a duration typed into a prompt dialog. Each assignment to Value runs PrepareValue,
 * which parses the text with StringToTimecode, builds a readable caption and checks the result
 * against Minimum and Maximum. TimecodeValue converts both ways through StringToTimecode and
 * TimecodeToString. Minimum and Maximum are read only inside PrepareValue, so set them before
 * Value for the range check to use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Humanizer;

using OblaRo.Extensions;

namespace OblaRo.ViewModels;

/// <summary>
///   Contains the behavior for the TimecodePromptDialogView.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(ITimecodePromptDialogViewModel) })]
public class TimecodePromptDialogViewModel : PromptDialogViewModel, ITimecodePromptDialogViewModel
{

#region Fields

  private bool _isOutOfRangeAbove;
  private bool _isOutOfRangeBelow;
  private bool _isEmpty;
  private bool _isBadFormat;
  private TimeSpan _maximum = TimeSpan.MaxValue;
  private TimeSpan _minimum = TimeSpan.MinValue;
  private string _timecodeCaption = string.Empty;

#endregion

#region Initialization

  public TimecodePromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
  {
  }

#endregion

#region PromptDialogViewModel members

  // Runs on every assignment to Value. All flags and the caption are cleared first so neither an
  // error nor the caption of a previous entry survives, and the text is always stored as typed.
  protected override string PrepareValue(string v)
  {
    TimecodeCaption = string.Empty;
    IsOutOfRangeAbove = false;
    IsOutOfRangeBelow = false;
    IsBadFormat = false;
    IsEmpty = false;

    if (string.IsNullOrWhiteSpace(v))
    {
      IsEmpty = true;
      return v;
    }

    var timecode = StringToTimecode(v);
    if (!timecode.HasValue)
    {
      IsBadFormat = true;
      return v;
    }

    // Construct the caption.
    var words = new List<string>();
    // Whole days are floored, so 1.5 days shows "1 day" while the remaining 12 hours come from
    // Hours.
    if (timecode.Value.TotalDays >= 1)
      words.Add("day".ToQuantity(Math.Floor(timecode.Value.TotalDays), "N0"));
    if (timecode.Value.Hours >= 1)
      words.Add("hour".ToQuantity(timecode.Value.Hours, "N0"));
    if (timecode.Value.Minutes >= 1)
      words.Add("minute".ToQuantity(timecode.Value.Minutes, "N0"));
    if (timecode.Value.Seconds > 0 || timecode.Value.Milliseconds > 0)
    {
      var seconds = timecode.Value.Seconds + (timecode.Value.Milliseconds / 1000.0);
      // Precision follows the milliseconds: 30 s with none gives "30 seconds" (N0), 5 ms gives
      // 0.005 (N3), 250 ms gives 0.25 (N2).
      if (timecode.Value.Milliseconds < 1)
        words.Add("second".ToQuantity(seconds, "N0"));
      else if (timecode.Value.Milliseconds < 10)
        words.Add("second".ToQuantity(seconds, "N3"));
      else
        words.Add("second".ToQuantity(seconds, "N2"));
    }

    TimecodeCaption = words.Join(", ");

    // The range check runs after the caption is built, so an out-of-range entry still shows its
    // caption.
    if (timecode.Value > Maximum)
      IsOutOfRangeAbove = true;

    if (timecode.Value < Minimum)
      IsOutOfRangeBelow = true;

    return v;
  }

  internal static TimeSpan? StringToTimecode(string s)
  {
    var timecodeString = s;
    // The colon count decides how many leading fields are missing.
    var parts = timecodeString.Count(c => c == ':');
    // A bare number is taken as seconds, so "90" becomes 0.00:01:30.000. A negative one is left
    // to the parse below, which refuses it, as the format drops its sign.
    if (parts == 0 && double.TryParse(timecodeString, out var time) && time >= 0)
      timecodeString = TimeSpan.FromSeconds(time).ToString(@"d\.hh\:mm\:ss\.fff");
    else if (parts < 2)
    {
      // With one colon, "5:30" becomes "00:5:30", five minutes thirty seconds; TimeSpan.TryParse
      // would otherwise read it as hours and minutes.
      timecodeString = "00:" + timecodeString;
      // Reached with no colon only when the number parse failed or was negative, so both missing
      // fields are added.
      if (parts < 1)
        timecodeString = "00:" + timecodeString;
    }

    // Text that still cannot be parsed gives null, which PrepareValue reports as a bad format.
    if (!TimeSpan.TryParse(timecodeString, out var timecode))
      return null;

    return timecode;
  }

  internal static string TimecodeToString(TimeSpan timecode)
  {
    // The day field appears only from one day up, so 90 seconds gives "00:01:30.000".
    if (timecode.TotalDays >= 1)
      return timecode.ToString(@"d\.hh\:mm\:ss\.fff");
    return timecode.ToString(@"hh\:mm\:ss\.fff");
  }

#endregion

#region ITimecodePromptDialogViewModel members

  // Empty, badly formatted and out-of-range entries are all invalid.
  public bool IsValid => !IsBadFormat && !IsOutOfRange && !IsEmpty;

  public bool IsBadFormat
  {
    get => _isBadFormat;
    set
    {
      if (!Notifier.SetProperty(ref _isBadFormat, value))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsBadFormat));
    }
  }

  public bool IsEmpty
  {
    get => _isEmpty;
    set
    {
      if (!Notifier.SetProperty(ref _isEmpty, value))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsEmpty));
    }
  }

  public bool IsOutOfRangeAbove
  {
    get => _isOutOfRangeAbove;
    set
    {
      // IsOutOfRange is derived from this flag, so it is announced along with IsValid.
      if (!Notifier.SetProperty(ref _isOutOfRangeAbove, value))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsOutOfRange));
      OnPropertyChanged(nameof(IsOutOfRangeAbove));
    }
  }

  public bool IsOutOfRangeBelow
  {
    get => _isOutOfRangeBelow;
    set
    {
      if (!Notifier.SetProperty(ref _isOutOfRangeBelow, value))
        return;

      OnPropertyChanged(nameof(IsValid));
      OnPropertyChanged(nameof(IsOutOfRange));
      OnPropertyChanged(nameof(IsOutOfRangeBelow));
    }
  }

  public bool IsOutOfRange => IsOutOfRangeAbove || IsOutOfRangeBelow;

  public TimeSpan Maximum
  {
    get => _maximum;
    set => Notifier.SetProperty(ref _maximum, value);
  }

  public TimeSpan Minimum
  {
    get => _minimum;
    set => Notifier.SetProperty(ref _minimum, value);
  }

  public TimeSpan TimecodeValue
  {
    // An empty or unparseable Value reads as TimeSpan.Zero.
    get => StringToTimecode(Value) ?? TimeSpan.Zero;
    // Assigning Value runs PrepareValue, so the flags, caption and range check follow the new
    // timecode.
    set => Value = TimecodeToString(value);
  }

  public string TimecodeCaption
  {
    get => _timecodeCaption;
    set => Notifier.SetProperty(ref _timecodeCaption, value);
  }

#endregion

}
