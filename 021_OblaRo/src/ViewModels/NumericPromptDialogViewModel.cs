/*
 * Checks the text typed into a prompt dialog as a decimal number. PrepareValue clears the four
 * error flags and then sets at most one of empty, not-a-number or out-of-range. It returns the
 * input unchanged, so only the flags change. Each flag setter also raises notifications for the
 * computed IsValid and IsOutOfRange. NumericValue reads and writes the text as a decimal.
 */
using System;
using Autofac;

using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Media;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(INumericPromptDialogViewModel))]
public class NumericPromptDialogViewModel : PromptDialogViewModel, INumericPromptDialogViewModel
{
    public NumericPromptDialogViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {

    }

    protected override string? PrepareValue(string value)
    {
        // All flags start false so that results from the previous text never carry over.
        IsOutOfRangeAbove = false;
        IsOutOfRangeBelow = false;
        IsNaN = false;
        IsEmpty = false;

        if (String.IsNullOrWhiteSpace(value))
        {
            IsEmpty = true;
            return value;
        }

        // The text is parsed in the current culture; NumericValue parses with the same rules.
        if (Decimal.TryParse(value, out var d) == false)
        {
            IsNaN = true;
            return value;
        }

        var decimals = AllowedDecimalPlaces;

        if (decimals > 0)
        {
            // Truncates toward zero. With 2 places, 3.4567 becomes 3.45;
            // -3.4567 becomes -3.45. So with Maximum 3.45, an entry of 3.459 passes. With 0 places
            // no truncation happens and 3.9 is compared as is.
            d = Math.Round(d, decimals, MidpointRounding.ToZero);
        }

        // The bounds are inclusive: a value equal to Maximum or Minimum passes.
        if (d > Maximum)
            IsOutOfRangeAbove = true;

        if (d < Minimum)
            IsOutOfRangeBelow = true;

        return value;
    }

    #region IsValid
    /// <summary>
    /// Computed from the flags, so each flag setter raises its change notification.
    /// </summary>
    public bool IsValid => !IsNaN && !IsOutOfRange && !IsEmpty;
    #endregion

    #region IsNaN

    bool _isNaN;

    public bool IsNaN
    {
        get => _isNaN;
        set
        {
            if (!Notifier.SetProperty(ref _isNaN, value)) 
                return;
            
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(IsNaN));
        }
    }

    #endregion

    #region IsEmpty

    bool _isEmpty;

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

    #endregion

    #region IsOutOfRangeAbove

    bool _isOutOfRangeAbove;

    public bool IsOutOfRangeAbove
    {
        get => _isOutOfRangeAbove;
        set
        {
            if (!Notifier.SetProperty(ref _isOutOfRangeAbove, value)) 
                return;
            
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(IsOutOfRange));
            OnPropertyChanged(nameof(IsOutOfRangeAbove));
        }
    }

    #endregion

    #region IsOutOfRangeBelow

    bool _isOutOfRangeBelow;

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

    #endregion

    #region IsOutOfRange

    public bool IsOutOfRange => IsOutOfRangeAbove || IsOutOfRangeBelow;

    #endregion

    #region Maximum

    /// <summary>
    /// The defaults allow nine digits on either side of zero until a caller narrows the range.
    /// </summary>
    decimal _maximum = 999999999;

    public decimal Maximum
    {
        get => _maximum;
        set => Notifier.SetProperty(ref _maximum, value);
    }

    #endregion

    #region Minimum

    decimal _minimum = -999999999;

    public decimal Minimum
    {
        get => _minimum;
        set => Notifier.SetProperty(ref _minimum, value);
    }

    #endregion

    /// <summary>
    /// Zero by default, which disables the truncation in PrepareValue.
    /// </summary>
    public int AllowedDecimalPlaces { get; set; }

    public decimal NumericValue
    {
        get
        {
            // Invalid text yields 0 rather than throwing.
            if (!IsValid) return 0m;

            // Parses the full text, not the truncated value used for the range check: with 2
            // places, an entry of 3.459 returns 3.459.
            return decimal.Parse(Value);
        }
        set
        {
            Value = value.ToString();
        }
    }
}
