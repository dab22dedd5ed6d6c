/*
 * Turns text typed into a prompt dialog into a signed time offset and reports whether it is
 * usable. PrepareValue resets the state flags, parses the text with StringToOffset and then sets
 * the caption and the range flags against Minimum and Maximum. StringToOffset removes one leading
 * sign and hands the rest to TimecodePromptDialogViewModel.StringToTimecode. OffsetValue converts
 * both ways through StringToOffset and OffsetToString, so a typed offset round-trips through the
 * text Value.
 */
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
  /// <summary>
  /// Represents the view-model in a timecode offset prompt dialog.
  /// </summary>
  [ServiceRegistration(
      CreationPolicy.PerDependency,
      new[] { typeof(ITimecodeOffsetPromptDialogViewModel) }
  )]
  public class TimecodeOffsetPromptDialogViewModel
    : PromptDialogViewModel
    , ITimecodeOffsetPromptDialogViewModel
  {

    #region Constructors

    public TimecodeOffsetPromptDialogViewModel( IViewModelContext viewModelContext )
      : base( viewModelContext )
    {
      Value = string.Empty;
    }

    #endregion

    #region Methods

    protected override string PrepareValue( string v )
    {
      // Clearing every flag first keeps an earlier error from surviving a corrected entry; each
      // setter raises IsValid only when its flag actually changes.
      IsOutOfRangeAbove = false;
      IsOutOfRangeBelow = false;
      IsBadFormat = false;
      IsEmpty = false;

      if( string.IsNullOrWhiteSpace( v ) )
      {
        IsEmpty = true;
        return v;
      }

      TimeSpan? offset = StringToOffset( v );
      if( offset == null )
      {
        IsBadFormat = true;
        return v;
      }

      // Only a strictly positive offset counts as forward, so zero reads as "backward"; Duration()
      // drops the sign, so -5 seconds is captioned "Shift backward by" the length of 5 seconds.
      string direction = offset.Value > TimeSpan.Zero ? "forward" : "backward";
      OffsetCaption = "Shift " + direction + " by " +
          offset.Value.Duration().ToDurationString( 3, false );

      // The caption is set even when the offset is out of range, and the two bounds are tested
      // independently against the current Minimum and Maximum.
      if( offset.Value > Maximum )
        IsOutOfRangeAbove = true;
      if( offset.Value < Minimum )
        IsOutOfRangeBelow = true;

      return v;
    }

    private static TimeSpan? StringToOffset( string s )
    {
      string ts = s.Trim();
      // 'x' marks "no sign given"; only '-' negates the result, so unsigned and '+' inputs both
      // give a non-negative offset.
      char offsetSignType = 'x';
      bool hasSign = ts.StartsWith( "+" ) || ts.StartsWith( "-" );
      if( hasSign )
      {
        offsetSignType = ts[ 0 ];
        ts = ts.Trim().Substring( 1 );
      }

      // A sign with nothing after it, or a second sign as in "+-5", is rejected.
      if( string.IsNullOrWhiteSpace( ts ) ||
          ts.StartsWith( "+" ) || ts.StartsWith( "-" ) )
        return null;

      TimeSpan? tc = TimecodePromptDialogViewModel.StringToTimecode( ts );
      // A negative timecode is refused so that the sign can only come from the prefix.
      if( tc == null || tc.Value.TotalMilliseconds < 0 )
        return null;

      return offsetSignType == '-' ? tc.Value.Negate() : tc;
    }

    private static string OffsetToString( TimeSpan offset )
    {
      // Zero is written with "+".
      string s = "-";
      if( offset >= TimeSpan.Zero )
        s = "+";

      // TimeSpan.MinValue has no positive counterpart and Duration() would overflow, so it is
      // shown with the magnitude of TimeSpan.MaxValue, one tick less.
      return s + TimecodePromptDialogViewModel.TimecodeToString(
          offset == TimeSpan.MinValue ? TimeSpan.MaxValue : offset.Duration() );
    }

    #endregion

    #region Properties

    public bool IsValid
    {
      get { return !IsBadFormat && !IsOutOfRange &&!IsEmpty; }
    }

    public bool IsBadFormat
    {
      get { return _isBadFormat; }
      set
      {
        if( Notifier.SetProperty(
          ref _isBadFormat,
          value
        ) )
        {

          OnPropertyChanged( "IsValid" );
          OnPropertyChanged( "IsBadFormat" );
        }
      }
    }

    public bool IsEmpty
    {
      get { return _isEmpty; }
      set
      {
        if( Notifier.SetProperty(
          ref _isEmpty,
          value
        ) )
        {
          OnPropertyChanged( "IsValid" );
          OnPropertyChanged( "IsEmpty" );
        }
      }
    }

    public bool IsOutOfRangeAbove
    {
      get { return _isOutOfRangeAbove; }
      set
      {
        if( Notifier.SetProperty(
          ref _isOutOfRangeAbove,
          value
        ) )
        {
          OnPropertyChanged( "IsValid" );
          OnPropertyChanged( "IsOutOfRange" );
          OnPropertyChanged( "IsOutOfRangeAbove" );
        }
      }
    }

    public bool IsOutOfRangeBelow
    {
      get { return _isOutOfRangeBelow; }
      set
      {
        if( Notifier.SetProperty(
          ref _isOutOfRangeBelow,
          value
        ) )
        {
          OnPropertyChanged( "IsValid" );
          OnPropertyChanged( "IsOutOfRange" );
          OnPropertyChanged( "IsOutOfRangeBelow" );
        }
      }
    }

    public bool IsOutOfRange
    {
      get { return ( IsOutOfRangeAbove || IsOutOfRangeBelow ); }
    }

    public TimeSpan Maximum
    {
      get { return _maximum; }
      set
      {
        Notifier.SetProperty(
          ref _maximum,
          value
        );
      }
    }

    public TimeSpan Minimum
    {
      get { return _minimum; }
      set
      {
        Notifier.SetProperty(
          ref _minimum,
          value
        );
      }
    }

    public string MinimumCaption
    {
      get { return OffsetToString( Minimum ); }
    }

    public string MaximumCaption
    {
      get { return OffsetToString( Maximum ); }
    }

    public TimeSpan OffsetValue
    {
      // Empty or unparsable text reads as a zero offset rather than failing.
      get { return StringToOffset( Value ) ?? TimeSpan.Zero; }
      set { Value = OffsetToString( value ); }
    }

    /// <summary>
    /// Gets or sets the caption for the composed offset.
    /// </summary>
    public string OffsetCaption
    {
      get { return _offsetCaption; }
      set
      {
        Notifier.SetProperty(
          ref _offsetCaption,
          value
        );
      }
    }

    #endregion

    #region Data

    private bool _isBadFormat;
    private bool _isEmpty;
    private bool _isOutOfRangeAbove;
    private bool _isOutOfRangeBelow;
    // The widest possible bounds mean no offset is out of range until a caller narrows them.
    private TimeSpan _maximum = TimeSpan.MaxValue;
    private TimeSpan _minimum = TimeSpan.MinValue;
    private string _offsetCaption = string.Empty;

    #endregion
  }
}
