/*
 * Holds the user-adjustable options for highlight annotations: fill and recent colors, rounded
 * corners, follow-along, and text snapping. SetDefaults resets everything to a yellow,
 * multiply-blended fill with no stroke and word snapping. CopyTo either clones these settings into
 * another HighlightAnnotationSettings or applies them to an annotation's shape. SnapMode,
 * LastSnapMode and IsSnapping share state. Changing SnapMode records the last non-default mode,
 * refreshes each snap option's selection state and raises a change for IsSnapping, so a toggle can
 * bring back the earlier mode after snapping is switched off.
 */
using System.ComponentModel;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Rectangle = OblaRo.Drawing.Shapes.Rectangle;

namespace OblaRo.Settings;

public class HighlightAnnotationSettings : FilledAnnotationSettings
{
    /// <summary>
    /// Most recently used fill colors, newest first; OnFillColorChanged caps the list at five
    /// entries.
    /// </summary>
    public ObservableList<Color> RecentColors { get; } = new ObservableList<Color>();
    /// <summary>
    /// Palette seeded from the static DefaultColors; only its CustomColors are cleared and copied
    /// by this class.
    /// </summary>
    public ColorPalette Colors { get; } = new ColorPalette(DefaultColors);

    /// <summary>
    /// Menu entries for the three snap modes; None has no entry here and is reached through
    /// IsSnapping.
    /// </summary>
    public Options<HighlightSnapMode> SnapModeOptions { get; } = new Options<HighlightSnapMode>();

    private bool _useRoundedCorners;
    private bool _useFollowAlong;
    private Size _roundedCornerRadius;
    private HighlightSnapMode _snapMode;
    /// <summary>
    /// Last non-default snap mode, kept so that setting IsSnapping to true can return to it.
    /// </summary>
    private HighlightSnapMode _lastSnapMode;
    private HighlightSnapSource _snapSource;
    private float _snapGapClosing;
    
    public const float SnapGapClosingDefault = 0.6f;

    public HighlightAnnotationSettings()
    {
        // Each option writes SnapMode when chosen and reports itself selected while SnapMode
        // equals its mode. The SnapMode setter raises an IsSelected change on every option, so
        // only the matching one shows as selected.
        Option<HighlightSnapMode> Option(HighlightSnapMode mode, string name)
        {
            return new Option<HighlightSnapMode>(name, mode, v => { SnapMode = v; }, v => SnapMode == v);
        }

        SnapModeOptions.SetItems(new ReadOnlyArray<Option<HighlightSnapMode>>([
            Option(HighlightSnapMode.Word, "Snap to Word"),
            Option(HighlightSnapMode.Sentence, "Snap to Sentence"),
            Option(HighlightSnapMode.Paragraph, "Snap to Paragraph")]));
    }

    public override void SetDefaults()
    {
        // Base defaults run first so that the highlight-specific values below override shared ones
        // such as FillColor and StrokeThickness.
        base.SetDefaults();
        
        this.Colors.CustomColors.Clear();
        this.RecentColors.SetItems(new ReadOnlyArray<Color>([OblaRo.Drawing.Colors.BrightYellow]));
        
        this.FillColor = OblaRo.Drawing.Colors.BrightYellow;
        this.StrokeThickness = 0;
        this.BlendMode = BlendMode.Multiply;
        this.UseRoundedCorners = false;
        this.UseFollowAlong = true;
        this.RoundedCornerRadius = new Size(3, 6);
        // LastSnapMode is set explicitly because the SnapMode assignment below only updates it
        // when the stored mode actually changes.
        this.LastSnapMode = HighlightSnapMode.Word;
        this.SnapMode = HighlightSnapMode.Word;
        this.SnapSource = HighlightSnapSource.PreferOcr;
        this.SnapGapClosing = SnapGapClosingDefault;
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // Highlight-only values are copied only when the destination is also a
        // HighlightAnnotationSettings; any other settings type receives just the base values.
        if (destination is HighlightAnnotationSettings s)
        {
            s.Colors.CustomColors.SetItems(Colors.CustomColors.ReadOnly);
            s.UseRoundedCorners = UseRoundedCorners;
            s.UseFollowAlong = UseFollowAlong;
            s.RoundedCornerRadius = RoundedCornerRadius;
            s.RecentColors.SetItems(RecentColors.ReadOnly);
            s.LastSnapMode = LastSnapMode;
            s.SnapMode = SnapMode;
            s.SnapSource = SnapSource;
            s.SnapGapClosing = SnapGapClosing;
        }
    }

    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        // The radius is applied only to rectangle shapes and only while rounded corners are on;
        // otherwise the shape keeps whatever radius it already had.
        if (destination.Shape is Rectangle r && UseRoundedCorners)
        {
            r.CornerRadius = RoundedCornerRadius;
        }
    }

    protected override void OnFillColorChanged()
    {
        var color = FillColor;
        // Rebuilds the list with the new color in front. Except removes it (and any duplicates)
        // from its old place, Prepend puts it first, and Take keeps five. Example: [A,B,C,D,E]
        // with C becomes [C,A,B,D,E]; with a new F it becomes [F,A,B,C,D], dropping E.
        var recentColors = RecentColors.ToList();
        var max = 5;
        
        var result = recentColors
            .Except(color.Yield())
            .Prepend(color)
            .Take(max)
            .ToReadOnly();
        
        RecentColors.SetItems(result);
        
        base.OnFillColorChanged();
    }
    
    public bool UseRoundedCorners
    {
        get => this._useRoundedCorners;
        set => Notifier.SetProperty(ref this._useRoundedCorners, value);
    }

    public bool UseFollowAlong
    {
        get => this._useFollowAlong;
        set => Notifier.SetProperty(ref this._useFollowAlong, value);
    }

    public Size RoundedCornerRadius
    {
        get => this._roundedCornerRadius;
        set => Notifier.SetProperty(ref this._roundedCornerRadius, value);
    }
    
    public HighlightSnapMode SnapMode
    {
        get => this._snapMode;
        set
        {
            // The follow-up notifications run only when SetProperty reports that the stored mode
            // changed.
            if (Notifier.SetProperty(ref this._snapMode, value))
            {
                if (value != default)
                    LastSnapMode = value;
                
                foreach (var mode in SnapModeOptions.ReadOnly)
                    mode?.RaiseIsSelectedPropertyChanged();
                
                Notifier.RaisePropertyChanged(new PropertyChangedEventArgs(nameof(IsSnapping)), false);
            }
        }
    }

    public bool IsSnapping
    {
        get => SnapMode != HighlightSnapMode.None;
        // Turning snapping on restores LastSnapMode, falling back to Word if that is None; turning
        // it off sets SnapMode to None.
        set => SnapMode = value ? LastSnapMode != HighlightSnapMode.None ? LastSnapMode : HighlightSnapMode.Word : HighlightSnapMode.None;
    }
    
    public HighlightSnapMode LastSnapMode
    {
        get => this._lastSnapMode;
        set
        {
            // Default values are ignored, so assigning the default leaves the previously recorded
            // mode in place.
            if (value != default)
                Notifier.SetProperty(ref this._lastSnapMode, value);
        }
    }
    
    public HighlightSnapSource SnapSource
    {
        get => this._snapSource;
        set => Notifier.SetProperty(ref this._snapSource, value);
    }
    
    public float SnapGapClosing
    {
        get => this._snapGapClosing;
        set => Notifier.SetProperty(ref this._snapGapClosing, value);
    }

    /// <summary>
    /// Built-in palette of 35 colors used to seed Colors.
    /// </summary>
    public static IReadOnlyArray<Color> DefaultColors { get; } = new ReadOnlyArray<Color>(
    [
        new Color("#ea6e6c"),
        new Color("#fca44e"),
        new Color("#f9db42"),
        new Color("#c1d960"),
        new Color("#8dd578"),
        new Color("#6cd2b4"),
        new Color("#55adf1"),
        new Color("#6570D0"),
        new Color("#A062C2"),
        new Color("#e265ac"),
        new Color("#ff0000"),
        new Color("#ff9900"),
        new Color("#ffee00"),
        new Color("#7bcb07"),
        new Color("#1bcc3e"),
        new Color("#06c69b"),
        new Color("#0180f9"),
        new Color("#2437c6"),
        new Color("#7823b0"),
        new Color("#d90d84"),
        new Color("#a50b0d"),
        new Color("#bf6002"),
        new Color("#948b0a"),
        new Color("#558b19"),
        new Color("#24972f"),
        new Color("#108e78"),
        new Color("#0e5ca6"),
        new Color("#2b388b"),
        new Color("#5e2a7c"),
        new Color("#99155b"),
        new Color("#4f4f4f"),
        new Color("#6c6c6c"),
        new Color("#7c7c7c"),
        new Color("#939393"),
        new Color("#ababab"),
    ]);
}
