using OblaRo.Drawing;
using OblaRo.Models;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace OblaRo.Themes;

/// <summary>
/// Maintains the active UI theme and the user accent colors.
/// </summary>
public interface IThemeManager : INotifyPropertyChanged
{
    /// <summary>
    /// Raises PropertyChanged so bound UI refreshes when the theme or accent changes.
    /// </summary>
    IReadOnlyList<UITheme> Themes { get; }
    /// <summary>
    /// Must match the Id of one of Themes.
    /// </summary>
    string CurrentThemeId { get; set; }
    /// <summary>
    /// Whether the current theme is a dark one.
    /// </summary>
    bool IsDark { get; }
    /// <summary>
    /// Window control button offsets, used to keep content clear of them.
    /// </summary>
    double Window_TrafficLightOffsetX { get; }
    double Window_TrafficLightOffsetY { get; }
    bool CanHideWorkflowRibbon { get; }

    /// <summary>
    /// The effective accent: AccentOverride when set, otherwise the theme's accent.
    /// </summary>
    Color AccentColor { get; }

    /// <summary>
    /// Null clears the override and returns to the theme accent.
    /// </summary>
    Color? AccentOverride { get; set; }
    Task SetAccentsAsync(IEnumerable<ThemeAccent> accents);

    Color DefaultAccentColor { get; }

    Color Presentation_OnAirIndicatorColor { get; }
    Color Presentation_OffAirIndicatorColor { get; }
    Color Presentation_OnAirIndicator_BackgroundColor { get; }
    Color Presentation_OffAirIndicator_BackgroundColor { get; }

    Color StatusBar_PresentationPatternColor { get; }
}
