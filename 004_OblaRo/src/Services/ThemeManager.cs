using System.Linq;
using System.Windows;
using OblaRo.Extensions;

namespace OblaRo.Services;

using Application = System.Windows.Application;

/// <summary>
/// Applies the UI theme and the accent to the application's resources. A theme id "Family.Variant"
/// names the theme assembly OblaRo.Themes.Wpf.Family, whose platform dictionary (Win or Mac) is merged in.
/// </summary>
public static class ThemeManager
{
    private const string AccentColorKey = "OblaRo.Color.Accent";

    private static ResourceDictionary? _theme;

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
    }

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
