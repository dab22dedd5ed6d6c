/*
 * Validates a date-and-time text entry for a prompt dialog. Each assignment to Value runs
 * PrepareValue, which resets the empty and bad-format flags and sets them from the text. On a
 * successful parse it also sets DateTimeCaption to the long date and long time. IsValid combines
 * the two flags, and DateTimeValue parses Value only while it is valid.
 */
using System;

using OblaRo.Extensions;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IDateTimePromptDialogViewModel) })]
public class DateTimePromptDialogViewModel : PromptDialogViewModel, IDateTimePromptDialogViewModel
{

#region Fields

  private bool _isEmpty;
  private bool _isBadFormat;
  private string _dateTimeCaption = string.Empty;

#endregion

#region Initialization

  public DateTimePromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
  {
  }

#endregion

#region PromptDialogViewModel members

  protected override string PrepareValue(string v)
  {
    IsBadFormat = false;
    IsEmpty = false;

    if (string.IsNullOrWhiteSpace(v))
    {
      IsEmpty = true;
      return v;
    }

    // TryParse with no format provider reads the text by the current culture's date and time
    // rules.
    if (!DateTime.TryParse(v, out var dt))
    {
      IsBadFormat = true;
      return v;
    }
    DateTimeCaption = dt.ToLongDateString() + " " + dt.ToLongTimeString();

    return v;
  }

#endregion

#region IDateTimePromptDialogViewModel members

  public bool IsValid => !IsBadFormat && !IsEmpty;

  public bool IsBadFormat
  {
    get => _isBadFormat;
    set
    {
      // A false result means the flag already held this value, so no notifications are raised.
      if (!Notifier.SetProperty(ref _isBadFormat, value))
        return;

      // IsValid is computed from the flags, so a change to either flag must also announce it.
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

  public DateTime DateTimeValue
  {
    get
    {
      // An empty or unparseable entry yields DateTime.MinValue instead of throwing from Parse.
      if (!IsValid)
        return DateTime.MinValue;

      return DateTime.Parse(Value);
    }
    // Assigning Value runs PrepareValue, so the flags and caption follow the new date.
    set => Value = value.ToTranscriptDateTimeString(false);
  }

  public string DateTimeCaption
  {
    get => _dateTimeCaption;
    set => Notifier.SetProperty(ref _dateTimeCaption, value);
  }

#endregion

}
