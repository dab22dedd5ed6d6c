/*
 * Holds the appearance and timing options of a scrolling text display: line counts, spacing,
 * transition timing, placement, brushes and two text styles. Nearly every setter raises
 * PresentationSettingsChanged once Notifier.SetProperty reports a change. Edits made inside either
 * text style reach the same event through the handler the constructor attaches. SetDefaults,
 * CopyTo and IsEquivalent each cover the same twenty properties, so a new property belongs in all
 * three.
 */
using System;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Settings;

public class ScrollingTextSettings : Settings<ScrollingTextSettings>
{
    private TimeSpan _lineTransitionOffset;
    private TimeSpan _lineTransitionDuration;
    private bool _useSmoothScrolling;
    private bool _isVisible;
    private bool _includePageLines;
    private float _lineSpacing;
    private int _lineCount;
    private int _emphasizedLineCount;
    private bool _useHighlighterColor;
    private Thickness _padding;
    private Brush _backgroundFill;
    /// <summary>
    /// Backs EmphasizedBackgroundFill.
    /// </summary>
    private Brush _emphsizedBackgroundFill;
    private ScrollingTextCurrentLinePosition _currentLinePosition;
    private ScrollingTextPosition _position;
    private bool _showAdjacentDesignationText;
    /// <summary>
    /// Backs PageLineGapWidth; no property of this name exists.
    /// </summary>
    private float _pageLineGapSize;
    private float _scrollingTextStepSize;
    private float _speakerOutdent;

    public ScrollingTextSettings()
    {
        // SetDefaults runs before the style handlers are attached, so its edits to the text styles
        // never pass through HandleTextStyleChanged. The two styles already exist here because
        // property initializers run before the constructor body.
        SetDefaults();

        // Both styles forward to the same event, so listeners cannot tell which style changed or
        // which of its values changed.
        TextStyle.Changed += HandleTextStyleChanged;
        EmphasizedTextStyle.Changed += HandleTextStyleChanged;
    }

    /// <summary>
    /// Drops the sender and arguments and re-raises the change as a general presentation change.
    /// </summary>
    private void HandleTextStyleChanged( object sender, EventArgs e ) => OnPresentationSettingsChanged();

    /// <summary>
    /// It is sealed because the constructor calls it, and an override would otherwise run before
    /// the subclass's own constructor body.
    /// </summary>
    public override sealed void SetDefaults()
    {
        IsVisible = true;
        LineTransitionDuration = TimeSpan.FromSeconds( 0.3 );
        LineTransitionOffset = TimeSpan.Zero;
        IncludePageLines = true;
        UseSmoothScrolling = true;
        PageLineGapWidth = 20;

        TextStyle.Fill = new SolidColorBrush( "#7F7F7F" );
        TextStyle.Format.FontSize = 40;
        TextStyle.Format.FontFamily = FontFamily.SourceSans.PersistedName;
        TextStyle.Format.Weight = TextWeight.Normal;

        // EmphasizedTextStyle starts as a copy of TextStyle, so it takes on font size 40, Source
        // Sans and normal weight, and only its Fill is then changed.
        TextStyle.CopyTo( EmphasizedTextStyle );
        
        EmphasizedTextStyle.Fill = new SolidColorBrush( "#FFFFFF" );
        BackgroundFill = new SolidColorBrush( "#000000" );
        EmphasizedBackgroundFill = new SolidColorBrush( "#000000" );
        LineSpacing = 0.9f;
        LineCount = 3;
        EmphasizedLineCount = 1;
        UseHighlighterColor = false;
        CurrentLinePosition = ScrollingTextCurrentLinePosition.Middle;
        Position = ScrollingTextPosition.Below;
        ShowAdjacentDesignationText = false;
        ScrollingTextStepSize = 50f;
        SpeakerOutdent = 0f;
        Padding = new Thickness( 8, 0f );
    }

    /// <summary>
    /// Value properties are assigned directly. deepCopy only decides whether the two background
    /// brushes are shared with the source or cloned through Clone(true); a null brush stays null
    /// either way.
    /// </summary>
    public override void CopyTo( ScrollingTextSettings destination, bool deepCopy = false )
    {
        destination.UseSmoothScrolling = UseSmoothScrolling;
        destination.IsVisible = IsVisible;
        destination.LineTransitionDuration = LineTransitionDuration;
        destination.LineTransitionOffset = LineTransitionOffset;
        destination.LineSpacing = LineSpacing;
        destination.LineCount = LineCount;
        destination.EmphasizedLineCount = EmphasizedLineCount;
        destination.UseHighlighterColor = UseHighlighterColor;
        destination.Padding = Padding;
        destination.BackgroundFill = deepCopy ? BackgroundFill?.Clone( true ) : BackgroundFill;
        destination.EmphasizedBackgroundFill = deepCopy ? EmphasizedBackgroundFill?.Clone( true ) : EmphasizedBackgroundFill;
        destination.ShowAdjacentDesignationText = ShowAdjacentDesignationText;
        destination.CurrentLinePosition = CurrentLinePosition;
        destination.Position = Position;
        destination.IncludePageLines = IncludePageLines;
        destination.PageLineGapWidth = PageLineGapWidth;
        destination.SpeakerOutdent = SpeakerOutdent;
        // The text styles are getter-only, so they are always deep-copied into the destination's
        // own instances, which keeps the Changed handlers that its constructor attached.
        EmphasizedTextStyle.CopyTo( destination.EmphasizedTextStyle, true );
        TextStyle.CopyTo( destination.TextStyle, true );
        destination.ScrollingTextStepSize = ScrollingTextStepSize;
    }

    /// <summary>
    /// Returns false at the first property that differs and true only when all twenty match; the
    /// brushes, text styles, timings and numbers are compared through their own IsEquivalent
    /// methods.
    /// </summary>
    public override bool IsEquivalent( object other, Tolerance tolerance )
    {
        if ( !( other is ScrollingTextSettings otherSettings ) )
            return false;

        if ( CurrentLinePosition != otherSettings.CurrentLinePosition )
            return false;

        if ( Position != otherSettings.Position )
            return false;

        // A null fill on exactly one side counts as different. When both fills are null, the next
        // check is skipped and they count as equal.
        if ( ( EmphasizedBackgroundFill == null && otherSettings.EmphasizedBackgroundFill != null ) ||
             ( EmphasizedBackgroundFill != null && otherSettings.EmphasizedBackgroundFill == null ) )
            return false;

        if ( EmphasizedBackgroundFill != null &&
             !EmphasizedBackgroundFill.IsEquivalent( otherSettings.EmphasizedBackgroundFill ) )
            return false;

        if ( UseSmoothScrolling != otherSettings.UseSmoothScrolling )
            return false;

        if ( IsVisible != otherSettings.IsVisible )
            return false;

        if ( !LineTransitionDuration.IsEquivalent( otherSettings.LineTransitionDuration ) )
            return false;

        if ( !LineTransitionOffset.IsEquivalent( otherSettings.LineTransitionOffset ) )
            return false;

        if ( !LineSpacing.IsEquivalent( otherSettings.LineSpacing ) )
            return false;

        if ( !LineCount.IsEquivalent( otherSettings.LineCount ) )
            return false;

        if ( !EmphasizedLineCount.IsEquivalent( otherSettings.EmphasizedLineCount ) )
            return false;

        if ( UseHighlighterColor != otherSettings.UseHighlighterColor )
            return false;

        if ( !Padding.IsEquivalent( otherSettings.Padding ) )
            return false;

        // Applies the same null rule in a single condition: when BackgroundFill is null the ?.
        // yields null rather than false, so two null fills fall through as equal.
        if ( ( BackgroundFill != null && otherSettings.BackgroundFill == null ) ||
             ( BackgroundFill == null && otherSettings.BackgroundFill != null ) ||
             BackgroundFill?.IsEquivalent( otherSettings.BackgroundFill ) == false )
            return false;

        if ( ShowAdjacentDesignationText != otherSettings.ShowAdjacentDesignationText )
            return false;

        if ( IncludePageLines != otherSettings.IncludePageLines )
            return false;

        if ( !PageLineGapWidth.IsEquivalent( otherSettings.PageLineGapWidth ) )
            return false;

        if ( !EmphasizedTextStyle.IsEquivalent( otherSettings.EmphasizedTextStyle ) )
            return false;

        if ( !TextStyle.IsEquivalent( otherSettings.TextStyle ) )
            return false;

        if ( !SpeakerOutdent.IsEquivalent( otherSettings.SpeakerOutdent ) )
            return false;

        if ( !otherSettings.ScrollingTextStepSize.IsEquivalent( ScrollingTextStepSize ) )
            return false;

        return true;
    }

    /// <summary>
    /// Notifier.RaiseEvent is handed the event field itself. During construction, no outside code
    /// can have subscribed yet.
    /// </summary>
    private void OnPresentationSettingsChanged() => Notifier.RaiseEvent( PresentationSettingsChanged );

    public float SpeakerOutdent
    {
        get => _speakerOutdent;
        set
        {
            // This setter, like the similar ones below, raises PresentationSettingsChanged only
            // when SetProperty returns true; a false result notifies nobody.
            if ( !Notifier.SetProperty( ref _speakerOutdent, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public ScrollingTextCurrentLinePosition CurrentLinePosition
    {
        get => _currentLinePosition;
        set
        {
            if ( !Notifier.SetProperty( ref _currentLinePosition, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public ScrollingTextPosition Position
    {
        get => _position;
        set
        {
            if ( !Notifier.SetProperty( ref _position, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    /// <summary>
    /// Raised by every property setter in this class except ScrollingTextStepSize, and by Changed
    /// on either text style after construction.
    /// </summary>
    public event EventHandler PresentationSettingsChanged;

    /// <summary>
    /// Both styles are created once per instance and cannot be replaced, so callers edit them in
    /// place and CopyTo copies into them.
    /// </summary>
    public global::OblaRo.Drawing.TextStyle EmphasizedTextStyle { get; } = new();
    public global::OblaRo.Drawing.TextStyle TextStyle { get; } = new();

    public TimeSpan LineTransitionDuration
    {
        get => _lineTransitionDuration;
        set
        {
            if ( !Notifier.SetProperty( ref _lineTransitionDuration, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public TimeSpan LineTransitionOffset
    {
        get => _lineTransitionOffset;
        set
        {
            if ( !Notifier.SetProperty( ref _lineTransitionOffset, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if ( !Notifier.SetProperty( ref _isVisible, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public bool UseSmoothScrolling
    {
        get => _useSmoothScrolling;
        set
        {
            if ( !Notifier.SetProperty( ref _useSmoothScrolling, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public bool IncludePageLines
    {
        get => _includePageLines;
        set
        {
            if ( !Notifier.SetProperty( ref _includePageLines, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public float LineSpacing
    {
        get => _lineSpacing;
        set
        {
            if ( !Notifier.SetProperty( ref _lineSpacing, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    /// <summary>
    /// There is no range check, so zero or a negative count is stored and raises the event like any
    /// other value.
    /// </summary>
    public int LineCount
    {
        get => _lineCount;
        set
        {
            if ( !Notifier.SetProperty( ref _lineCount, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public int EmphasizedLineCount
    {
        get => _emphasizedLineCount;
        set
        {
            if ( !Notifier.SetProperty( ref _emphasizedLineCount, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public bool UseHighlighterColor
    {
        get => _useHighlighterColor;
        set
        {
            if ( !Notifier.SetProperty( ref _useHighlighterColor, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public Brush EmphasizedBackgroundFill
    {
        get => _emphsizedBackgroundFill;
        set
        {
            if ( !Notifier.SetProperty( ref _emphsizedBackgroundFill, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public Brush BackgroundFill
    {
        get => _backgroundFill;
        set
        {
            if ( !Notifier.SetProperty( ref _backgroundFill, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    /// <summary>
    /// This is the only property whose change does not raise PresentationSettingsChanged, although
    /// CopyTo and IsEquivalent still include it.
    /// </summary>
    public float ScrollingTextStepSize
    {
        get => _scrollingTextStepSize;
        set => Notifier.SetProperty( ref _scrollingTextStepSize, value );
    }

    public bool ShowAdjacentDesignationText
    {
        get => _showAdjacentDesignationText;
        set
        {
            if ( !Notifier.SetProperty( ref _showAdjacentDesignationText, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    public Thickness Padding
    {
        get => _padding;
        set
        {
            if ( !Notifier.SetProperty( ref _padding, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }

    /// <summary>
    /// Stored in _pageLineGapSize; SetDefaults sets it to 20.
    /// </summary>
    public float PageLineGapWidth
    {
        get => _pageLineGapSize;
        set
        {
            if ( !Notifier.SetProperty( ref _pageLineGapSize, value ) )
                return;

            OnPresentationSettingsChanged();
        }
    }
}
