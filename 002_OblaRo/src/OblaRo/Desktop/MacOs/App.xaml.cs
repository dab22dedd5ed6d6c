/*
 * Starts the desktop app. The constructor patches pane minimum-size coercion, parses command-line
 * launch options, loads the XAML components, sets up global feature state, and starts Sentry only
 * when a telemetry feature is enabled. It then reads the saved UI state and applies the theme and
 * accent. Both theme steps read `Globals.LaunchOptions` and `Globals.UserInterfaceState`, so they
 * must run after those are assigned.
 */
using System;
using System.Windows;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DockManager;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Sku;

namespace OblaRo.Desktop.MacOs;

public partial class App : MacOblaRoApp
{
  public App()
  {
    // Runs first because WPF metadata overrides must be registered before the property system
    // seals metadata for the type.
    PatchFloatingPaneMinSizeCoercion();

    Globals.LaunchOptions = LaunchOptions.Parse(Environment.GetCommandLineArgs());

    InitializeComponent();

    var isMasBuild = true;
    var skuInfo = new SkuInfo();

    Globals.Init(skuInfo, isMasBuild);

    // Any one of the three telemetry features is enough to start diagnostics.
    var isTelemetryEnabled = Globals.HasFeature_Telemetry_Diagnostic
                             || Globals.HasFeature_Telemetry_ErrorReporting
                             || Globals.HasFeature_Telemetry_Feedback;
    if (isTelemetryEnabled)
    {
      DiagnosticsBootstrapper.InitSentry();
    }

    Globals.UserInterfaceState = UserInterfaceFile.Read(Paths.DefaultUserInterfaceFile);

    SetTheme(skuInfo.DefaultThemeId);
    SetAccent();
  }

  static void SetAccent()
  {
    if (!Globals.HasFeature_UI_Themes)
    {
      return;
    }

    // A command-line accent wins over the saved one, and when neither is set the accent is left
    // untouched.
    var accent = Globals.LaunchOptions.ThemeAccent
                 ?? Globals.UserInterfaceState.ThemeAccent;

    if (accent.HasValue)
    {
      ThemeManager.SetAccent(accent);
    }
  }

  string SetTheme(string defaultThemeId)
  {
    // A null, empty or whitespace saved id falls back to the SKU's default theme.
    var themeId = Globals.UserInterfaceState.ThemeId ?? string.Empty;

    if (string.IsNullOrWhiteSpace(themeId))
    {
      themeId = defaultThemeId;
    }

    return ThemeManager.SetTheme(themeId);
  }

  static void PatchFloatingPaneMinSizeCoercion()
  {
    SanitizeNaN(FrameworkElement.MinWidthProperty, 0);
    SanitizeNaN(FrameworkElement.MinHeightProperty, 0);
  }

  /// <summary>
  /// Wraps the `ToolWindow` coercion for `PaneToolWindow`. The base callback runs first, or the
  /// value passes through if there is none, and a NaN result is then replaced. For example, a
  /// coerced NaN `MinWidth` becomes 0, while 120 stays 120.
  /// </summary>
  static void SanitizeNaN(DependencyProperty dp, double fallback)
  {
    var baseMetadata   = (FrameworkPropertyMetadata)dp.GetMetadata(typeof(ToolWindow));
    var baseCoerce     = baseMetadata.CoerceValueCallback;

    dp.OverrideMetadata(typeof(PaneToolWindow), new FrameworkPropertyMetadata(
      baseMetadata.DefaultValue,
      FrameworkPropertyMetadataOptions.None,
      null,
      (d, value) =>
      {
        var coerced = baseCoerce?.Invoke(d, value) ?? value;
        return coerced is double numeric && double.IsNaN(numeric) ? fallback : coerced;
      }));
  }
}
