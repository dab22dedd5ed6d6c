namespace OblaRo;

using OblaRo.Extensions;
using OblaRo.Settings;

using GfxColor = OblaRo.Drawing.Color;

/// <summary>
/// Captures command-line overrides supplied when OblaRo launches and applies them on demand.
/// </summary>
public sealed class LaunchOptions {
    /// <summary>
    /// Short form accepted by the Mac/Linux launch scripts to enable full keyboard navigation.
    /// </summary>
    public const string FullKeyboardNavigationShort = "-fkn";

    /// <summary>
    /// Long form accepted by the Mac/Linux launch scripts to enable full keyboard navigation.
    /// </summary>
    public const string FullKeyboardNavigationLong = "--full-keyboard-navigation";

    /// <summary>
    /// Short form accepted by the launch scripts to disable all telemetry.
    /// </summary>
    public const string NoTelemetryShort = "-nt";

    /// <summary>
    /// Long form accepted by the launch scripts to disable all telemetry.
    /// </summary>
    public const string NoTelemetryLong = "--no-telemetry";

    /// <summary>
    /// Short form accepted by the launch scripts to override the UI accent colour.
    /// </summary>
    public const string ThemeAccentShort = "-ua";

    /// <summary>
    /// Long form accepted by the launch scripts to override the UI accent colour.
    /// </summary>
    public const string ThemeAccentLong = "--ui-accent";

    /// <summary>
    /// Represents the absence of any explicitly supplied launch arguments.
    /// </summary>
    public static readonly LaunchOptions None = new ();

    /// <summary>
    /// Indicates whether full keyboard navigation was requested for this launch.
    /// </summary>
    public bool IsFullKeyboardNavigationEnabled { get; init; }

    /// <summary>
    /// Indicates whether all telemetry must be suppressed for this launch.
    /// Parsed from the <c>-nt</c>/<c>--no-telemetry</c> switches. Per session, never persisted.
    /// </summary>
    public bool IsTelemetryDisabled { get; init; }

    /// <summary>
    /// The accent colour requested via <c>-ua</c> / <c>--ui-accent</c>.
    /// <see langword="null"/> when not supplied.
    /// </summary>
    public GfxColor? ThemeAccent { get; init; }

    /// <summary>
    /// Indicates whether any overrides were explicitly provided.
    /// </summary>
    public bool HasOverrides => IsFullKeyboardNavigationEnabled;

    /// <summary>
    /// Parses arguments supplied by the process launch script.
    /// </summary>
    /// <param name="args">The arguments captured from the command line.</param>
    /// <returns>A populated <see cref="LaunchOptions"/> instance or <see cref="None"/>.</returns>
    public static LaunchOptions Parse(IEnumerable<string>? args) {
        // A null argument list yields the shared None instance rather than a new empty one.
        if (args == null) {
            return None;
        }

        // Null entries are dropped before indexing, so later lookups by position never see a null
        // token.
        var arguments = args
            .WhereNotNull()
            .ToList();
        // Switches are matched after lowercasing, so "--No-Telemetry" and "--no-telemetry" count
        // as the same; repeats collapse into one entry.
        var normalized = new HashSet<string>(StringComparer.Ordinal);
        GfxColor? themeAccent = null;

        for (int i = 0; i < arguments.Count; i++) {
            // Only the switch token is lowercased; the accent value is read from the raw argument.
            var token = arguments[i].ToLowerInvariant();
            _ = normalized.Add(token);

            // `-ua`/`--ui-accent` takes the requested colour as its own argument
            // (`OblaRo -ua red`).
            if ((token == ThemeAccentShort || token == ThemeAccentLong)
                && i + 1 < arguments.Count) {
                // A value that fails to parse leaves any earlier accent in place; a later valid
                // "-ua" overrides an earlier one.
                if (GfxColor.TryParse(arguments[i + 1].Trim(), out var accent)) {
                    themeAccent = accent;
                }
                // Skipping the value keeps a colour name from being read as a switch, e.g. "-ua
                // -nt" treats "-nt" as the colour.
                i++; // consume the value whether or not it parsed
            }
        }

        // Presence alone enables a switch; no value is read, so "-fkn false" still enables it.
        bool hasFullKeyboardNavigation = normalized.Contains(FullKeyboardNavigationShort) || normalized.Contains(FullKeyboardNavigationLong);
        bool noTelemetry = normalized.Contains(NoTelemetryShort) || normalized.Contains(NoTelemetryLong);

        // With nothing requested, callers get the None instance, which lets them compare against
        // None.
        if (!hasFullKeyboardNavigation && !noTelemetry && themeAccent == null) {
            return None;
        }

        return new LaunchOptions {
            IsFullKeyboardNavigationEnabled = hasFullKeyboardNavigation,
            IsTelemetryDisabled = noTelemetry,
            ThemeAccent = themeAccent,
        };
    }

    /// <summary>
    /// Applies the requested overrides to the supplied settings instance.
    /// </summary>
    /// <param name="settings">The settings that should receive the overrides.</param>
    /// <returns><see langword="true"/> when any setting value changed; otherwise <see langword="false"/>.</returns>
    public bool ApplyTo(IAppSettings settings) {
        // Only keyboard navigation is written to settings; telemetry and accent stay on this
        // instance for the session.
        ArgumentNullException.ThrowIfNull(settings);

        bool hasChanges = false;

        // Settings are only ever switched on here, never off, so a launch without the switch keeps
        // a stored true.
        if (IsFullKeyboardNavigationEnabled) {
            if (!settings.UserInterface.IsFullKeyboardNavigationEnabled) {
                settings.UserInterface.IsFullKeyboardNavigationEnabled = true;
                hasChanges = true;
            }

            // The global flag is set even when the stored setting was already true, so the running
            // session always reflects the switch.
            Globals.IsFullKeyboardNavigationEnabled = true;
        }

        return hasChanges;
    }
}
