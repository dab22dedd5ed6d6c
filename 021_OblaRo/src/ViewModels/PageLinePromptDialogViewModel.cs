using OblaRo.Services;

namespace OblaRo.ViewModels
{
  /// <summary>
  /// Represents the view-model in a page/line prompt dialog.
  ///
  /// Combines a page field and a line field into a composed "page:line" value.
  /// </summary>
  [ServiceRegistration(
      CreationPolicy.PerDependency,
      new[] { typeof(IPageLinePromptDialogViewModel) }
  )]
  public class PageLinePromptDialogViewModel
    : PromptDialogViewModel
    , IPageLinePromptDialogViewModel
  {

    #region Constructors

    public PageLinePromptDialogViewModel( IViewModelContext viewModelContext )
      : base( viewModelContext )
    {
      Prompt = "Please enter a page and line:";
      DisplayName = "Edit Page/Line";
      Value = string.Empty;
    }

    #endregion

    #region Methods

    // Accepts "P:L" or a bare "P" pushed in externally. Preserves the
    // invariant Value == Compose( PageText, LineText ).
    protected override string PrepareValue( string v )
    {
      // While ComposeValue is writing Value, the fields are already the source, so splitting is
      // skipped and the user's text is not rewritten. The equality check also skips the split when
      // an outside value already matches the fields.
      if( !_isComposingValue && v != Compose( _pageText, _lineText ) )
      {
        // Writes the backing fields directly to avoid recursing into ComposeValue. That is why the
        // change notifications are raised by hand.
        Split( v, out _pageText, out _lineText );
        OnPropertyChanged( nameof( PageText ) );
        OnPropertyChanged( nameof( LineText ) );
      }
      // Runs on every path, including composed values, so the flags always follow the current
      // fields.
      Validate();
      return v;
    }

    // Recomputes the validation flags and the caption
    // from the current PageText/LineText.
    private void Validate()
    {
      string p = _pageText.Trim();
      string l = _lineText.Trim();

      // Checks run in this order: empty, format, line within page, then range. Each early exit
      // clears the later flags, so at most one failure reason is raised and the caption is blank.
      IsEmpty = p.Length == 0 || l.Length == 0;
      if( IsEmpty )
      {
        IsBadFormat = false;
        IsLineOutOfPage = false;
        IsOutOfRangeBelow = false;
        IsOutOfRangeAbove = false;
        PageLineCaption = string.Empty;
        return;
      }

      // A page below 1 counts as bad format. A line of 0 parses and is reported as out of page
      // instead.
      bool pageOk = int.TryParse( p, out int page ) && page >= 1;
      bool lineOk = int.TryParse( l, out int line );
      IsBadFormat = !pageOk || !lineOk;
      if( IsBadFormat )
      {
        IsLineOutOfPage = false;
        IsOutOfRangeBelow = false;
        IsOutOfRangeAbove = false;
        PageLineCaption = string.Empty;
        return;
      }

      // Example: with LinesPerPage 25, line 26 is out of page, while line 25 goes on to the range
      // check.
      IsLineOutOfPage = line < 1 || line > MaxLine;
      if( IsLineOutOfPage )
      {
        IsOutOfRangeBelow = false;
        IsOutOfRangeAbove = false;
        PageLineCaption = string.Empty;
        return;
      }

      PageLine candidate = new PageLine( page, line );
      // Both range flags are set only for an otherwise well-formed pair. The caption is filled
      // even when the pair is out of range.
      IsOutOfRangeBelow = candidate < Minimum;
      IsOutOfRangeAbove = candidate > Maximum;

      PageLineCaption = $"Page { page }, line { line }";
    }

    // Composes a wire/display representation from the two field values.
    // Empty fields compose to the empty wire representation (""), not "0:0".
    private static string Compose( string page, string line )
    {
      // Only both fields empty gives "". A single empty field still composes, e.g. "12:".
      if( page.Length == 0 && line.Length == 0 )
        return string.Empty;

      return page + ":" + line;
    }

    // Splits any incoming string into the two edit fields.
    private static void Split( string value, out string page, out string line )
    {
      if( string.IsNullOrWhiteSpace( value ) )
      {
        page = line = string.Empty;
        return;
      }

      // Parsable input gets its page and line back as plain integer text. Otherwise the raw parts
      // are kept, so bad input stays visible for correction.
      if( PageLine.TryParse(
        value,
        out int parsedPage,
        out int parsedLine ) )
      {
        page = parsedPage.ToString();
        line = parsedLine.ToString();
        return;
      }

      int colon = value.IndexOf( ':' );
      if( colon >= 0 )
      {
        page = value.Substring( 0, colon ).Trim();
        line = value.Substring( colon + 1 ).Trim();
        return;
      }

      // No colon: treat the whole thing as the page; line stays empty.
      page = value.Trim();
      line = string.Empty;
    }

    // Triggers re-composition of Value from the two fields without re-Splitting.
    private void ComposeValue()
    {
      // The finally block resets the flag even if the Value setter throws. Otherwise PrepareValue
      // would never split again.
      _isComposingValue = true;
      try
      {
        Value = Compose( _pageText, _lineText );
      }
      finally
      {
        _isComposingValue = false;
      }
    }

    #endregion

    #region Properties

    public bool IsValid
    {
      get { return ( !IsEmpty && !IsBadFormat && !IsLineOutOfPage && !IsOutOfRange ); }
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

    public bool IsLineOutOfPage
    {
      get { return _isLineOutOfPage; }
      set
      {
        if( Notifier.SetProperty(
          ref _isLineOutOfPage,
          value
        ) )
        {
          OnPropertyChanged( "IsValid" );
          OnPropertyChanged( "IsLineOutOfPage" );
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

    public PageLine Minimum
    {
      get { return _minimum; }
      set
      {
        if( Notifier.SetProperty(
          ref _minimum,
          value
        ) )
        {
          OnPropertyChanged( "MinimumCaption" );
          OnPropertyChanged( "Minimum" );
          // A bound change can flip validity without any new input, so validation reruns.
          Validate();
        }
      }
    }

    public PageLine Maximum
    {
      get { return _maximum; }
      set
      {
        if( Notifier.SetProperty(
          ref _maximum,
          value
        ) )
        {
          OnPropertyChanged( "MaximumCaption" );
          OnPropertyChanged( "Maximum" );
          Validate();
        }
      }
    }

    /// <summary>
    /// Gets or sets the lines-per-page used to bound the line field. Zero is
    /// treated as "no page-height limit"; line is then clamped to PageLine.MaxValue.Line.
    /// </summary>
    public int LinesPerPage
    {
      get { return _linesPerPage; }
      set
      {
        if( Notifier.SetProperty(
          ref _linesPerPage,
          value
        ) )
        {
          OnPropertyChanged( "MaxLine" );
          OnPropertyChanged( "LinesPerPage" );
          // MaxLine depends on this value, so the line check must be redone.
          Validate();
        }
      }
    }

    /// <summary>
    /// Gets the current maximum line, derived from <see cref="LinesPerPage"/>.
    /// Falls back to <see cref="PageLine.MaxValue"/>.Line when LinesPerPage is
    /// not positive.
    /// </summary>
    public int MaxLine
    {
      get
      {
        if( LinesPerPage <= 0 )
          return PageLine.MaxValue.Line;
        // Example: if PageLine.MaxValue.Line were 60, a LinesPerPage of 100 would still cap lines
        // at 60.
        return System.Math.Min( LinesPerPage, PageLine.MaxValue.Line );
      }
    }

    public string MinimumCaption
    {
      get { return Minimum.PageLineText; }
    }

    public string MaximumCaption
    {
      get { return Maximum.PageLineText; }
    }

    /// <summary>
    /// Gets or sets the page field. Updates Value (the composed wire string).
    /// </summary>
    public string PageText
    {
      get { return _pageText; }
      set
      {
        if( value == null )
          value = string.Empty;

        if( !Notifier.SetProperty(
          ref _pageText,
          value
        ) )
          return;

        // Value is recomposed before PageText is announced, so listeners see the updated flags and
        // Value together.
        ComposeValue();
        OnPropertyChanged( "PageText" );
      }
    }

    /// <summary>
    /// Gets or sets the line field. Updates Value (the composed wire string).
    /// </summary>
    public string LineText
    {
      get { return _lineText; }
      set
      {
        if( value == null )
          value = string.Empty;

        if( !Notifier.SetProperty(
          ref _lineText,
          value
        ) )
          return;

        ComposeValue();
        OnPropertyChanged( "LineText" );
      }
    }

    /// <summary>
    /// Gets or sets the composed typed value. Setter populates the page/line
    /// text fields. An empty struct clears both fields.
    /// </summary>
    public PageLine PageLineValue
    {
      get
      {
        // int.Parse runs only when IsValid holds, and IsValid implies both fields parsed. So these
        // calls cannot throw.
        if( !IsValid )
          return PageLine.Empty;

        return new PageLine(
          int.Parse( _pageText.Trim() ),
          int.Parse( _lineText.Trim() )
        );
      }
      set
      {
        if( value.IsEmpty )
        {
          // The fields are set one at a time, so an intermediate Value such as the new page with
          // the old line is composed and validated in between.
          PageText = string.Empty;
          LineText = string.Empty;
          return;
        }

        PageText = value.Page.ToString();
        LineText = value.Line.ToString();
      }
    }

    /// <summary>
    /// Gets or sets the caption for the composed page/line.
    /// </summary>
    public string PageLineCaption
    {
      get { return _pageLineCaption; }
      set
      {
        Notifier.SetProperty(
          ref _pageLineCaption,
          value
        );
      }
    }

    #endregion

    #region Data

    private int _linesPerPage;
    private bool _isBadFormat;
    private bool _isLineOutOfPage;
    private bool _isOutOfRangeAbove;
    private bool _isOutOfRangeBelow;
    private bool _isComposingValue;
    private PageLine _minimum = PageLine.MinValue;
    private PageLine _maximum = PageLine.MaxValue;
    private string _pageText = string.Empty;
    private string _lineText = string.Empty;
    // Starts true to match the empty fields before any Value has been prepared.
    private bool _isEmpty = true;
    private string _pageLineCaption = string.Empty;

    #endregion
  }
}
