using System.Linq;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Themes;

namespace OblaRo.Services;

using Application = System.Windows.Application;

/// <summary>
/// Applies the UI theme and the accent to the application's resources. A theme id "Family.Variant"
/// names the theme assembly OblaRo.Themes.Wpf.Family, whose platform dictionary (Win or Mac) is merged in.
/// The one instance serves the view models as <see cref="Themes.IThemeManager"/> over the same state.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(Themes.IThemeManager))]
public class ThemeManager : ServiceBase, Themes.IThemeManager
{
    private const string AccentColorKey = "OblaRo.Color.Accent";

    private static ResourceDictionary? _theme;

    private static Drawing.Color? _accentOverride;

    /// <summary>Raised after the theme or the accent changed.</summary>
    private static event Action? Changed;

    public ThemeManager(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        // A null name tells listeners that every property changed.
        Changed += () => OnPropertyChanged(null);
    }

    /// <summary>The id of the theme in effect.</summary>
    public static string ThemeId { get; private set; } = Constants.DefaultUIThemeId;

    /// <summary>
    /// Merges the theme's dictionary in place of the previous one. An id that names no theme assembly
    /// falls back to the default theme.
    /// </summary>
    /// <returns>The id of the theme applied.</returns>
    public static string SetTheme(string themeId)
    {
        var dictionary = LoadTheme(themeId);

        if (dictionary is null)
        {
            themeId = Constants.DefaultUIThemeId;
            dictionary = LoadTheme(themeId)!;
        }

        var merged = Application.Current.Resources.MergedDictionaries;

        if (_theme is not null)
        {
            merged.Remove(_theme);
        }

        merged.Add(dictionary);
        _theme = dictionary;
        ThemeId = themeId;
        Changed?.Invoke();

        return themeId;
    }

    /// <summary>Sets the accent colour over the theme's own; <see langword="null"/> returns to the theme's accent.</summary>
    public static void SetAccent(Drawing.Color? accent)
    {
        if (accent is { } color)
        {
            Application.Current.Resources[AccentColorKey] = color.ToWpfColor();
        }
        else
        {
            Application.Current.Resources.Remove(AccentColorKey);
        }

        _accentOverride = accent;
        Changed?.Invoke();
    }

    public IReadOnlyList<UITheme> Themes { get; } =
    [
        new() { Id = Constants.UIThemeId_SkyrocketDark, DisplayName = "Skyrocket Dark" },
        new() { Id = Constants.UIThemeId_OnyxDark, DisplayName = "Onyx Dark" },
    ];

    public string CurrentThemeId
    {
        get => ThemeId;
        set => SetTheme(value);
    }

    /// <summary>The variant of the theme id tells it, e.g. "Onyx.Dark".</summary>
    public bool IsDark => ThemeId.EndsWith(".Dark", StringComparison.OrdinalIgnoreCase);

    /// <summary>WPF windows draw their own caption buttons, so content needs no offset.</summary>
    public double Window_TrafficLightOffsetX => 0;

    public double Window_TrafficLightOffsetY => 0;

    /// <summary>The main menu always offers to hide the workflow ribbon.</summary>
    public bool CanHideWorkflowRibbon => true;

    public Drawing.Color AccentColor => _accentOverride ?? DefaultAccentColor;

    public Drawing.Color? AccentOverride
    {
        get => _accentOverride;
        set => SetAccent(value);
    }

    /// <summary>Applies the accent saved for the current theme, or the theme's own when none is.</summary>
    public Task SetAccentsAsync(IEnumerable<ThemeAccent> accents)
    {
        SetAccent(accents.Where(a => a.ThemeId == ThemeId).Select(a => (Drawing.Color?)a.Color).FirstOrDefault());
        return Task.CompletedTask;
    }

    /// <summary>The accent of the theme in effect, before any override.</summary>
    public Drawing.Color DefaultAccentColor =>
        _theme?[AccentColorKey] is System.Windows.Media.Color color ? color.ToOblaRoColor() : Drawing.Colors.Blue;

    public Drawing.Color Presentation_OnAirIndicatorColor => Drawing.Colors.Red;

    public Drawing.Color Presentation_OffAirIndicatorColor => Drawing.Colors.Orange;

    public Drawing.Color Presentation_OnAirIndicator_BackgroundColor => Drawing.Colors.Red;

    public Drawing.Color Presentation_OffAirIndicator_BackgroundColor => Drawing.Colors.Orange;

    public Drawing.Color StatusBar_PresentationPatternColor => Drawing.Colors.Red;

    private static ResourceDictionary? LoadTheme(string themeId)
    {
        var family = themeId.Split('.')[0];
        var platform = OperatingSystem.IsWindows() ? "Win" : "Mac";

        try
        {
            var assembly = System.Reflection.Assembly.Load($"OblaRo.Themes.Wpf.{family}");
            var type = assembly.GetTypes().FirstOrDefault(t => t.Name == platform && typeof(ResourceDictionary).IsAssignableFrom(t));

            return type is null ? null : (ResourceDictionary)Activator.CreateInstance(type)!;
        }
        catch (System.IO.FileNotFoundException)
        {
            return null;
        }
    }
}
