using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using OblaRo.Logging;

namespace OblaRo.Services;

/// <summary>
/// Windows is the only platform that exposes a per-application graphics
/// adapter selector: <c>HKCU\Software\Microsoft\DirectX\UserGpuPreferences</c>
/// holds a semicolon separated <c>Name=Value</c> string per executable, which
/// is the documented store behind the Graphics settings page. There is no DXGI
/// call to switch adapters in place, so the choice takes effect the next time
/// the process starts.
/// </summary>
public partial class WindowsGpuPreferenceStore : IGpuPreferenceStore
{
    private const string PreferenceName = "GpuPreference";
    private const string AdapterName = "SpecificAdapter";
    private const long SpecificAdapterValue = 0x4000_0000;

    internal const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";

    public WindowsGpuPreferenceStore (string executablePath) {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        ExecutablePath = executablePath;
    }

    public string ExecutablePath { get; }

    public static WindowsGpuPreferenceStore? ForCurrentProcess () {
        string? path = Environment.ProcessPath;
        // ProcessPath is the executable the user launched, or dotnet when a
        // framework-dependent build is run through the muxer. A preference
        // stored against dotnet would not belong to this application, so no
        // store is offered in that case.
        if (string.IsNullOrWhiteSpace(path)
            || Path.GetFileNameWithoutExtension(path).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return null;

        return new WindowsGpuPreferenceStore(path);
    }

    public GpuPreference Read () {
        try {
            return Parse(ReadValue());
        } catch (Exception ex) {
            // A failure to read is logged and treated as the default, so callers always get a
            // value.
            Log.Warning("Could not read the Windows graphics preference.", LogAspect.Hardware, ex.ToString());
            return GpuPreference.SystemDefault;
        }
    }

    public bool TryWrite (GpuPreference preference) {
        try {
            // The existing string is read first so Compose can keep entries it does not manage; a
            // failed read aborts the write.
            WriteValue(Compose(ReadValue(), preference));
            return true;
        } catch (Exception ex) {
            Log.Error("Could not write the Windows graphics preference.", LogAspect.Hardware, ex.ToString());
            return false;
        }
    }

    internal virtual string? ReadValue () {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // A missing key, missing value or non-string value all yield null, which Parse reads as
        // SystemDefault.
        return key?.GetValue(ExecutablePath) as string;
    }

    internal virtual void WriteValue (string value) {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
        key.SetValue(ExecutablePath, value, RegistryValueKind.String);
    }

    internal static GpuPreference Parse (string? value) {
        var entries = Split(value);

        // When GpuPreference appears more than once, the last entry wins; a missing or non-numeric
        // value falls back to SystemDefault.
        if (!long.TryParse(entries.LastOrDefault(p =>
            p.Name.Equals(PreferenceName, StringComparison.OrdinalIgnoreCase)).Value,
            NumberStyles.Integer, CultureInfo.InvariantCulture, out long preference))
            return GpuPreference.SystemDefault;

        switch (preference) {
            case 1:
                return GpuPreference.PowerSaving;
            case 2:
                return GpuPreference.HighPerformance;
            // A specific-adapter choice is only honoured together with a SpecificAdapter entry;
            // without one it reads back as SystemDefault.
            case SpecificAdapterValue: {
                string adapter = entries.LastOrDefault(p =>
                    p.Name.Equals(AdapterName, StringComparison.OrdinalIgnoreCase)).Value;

                return string.IsNullOrWhiteSpace(adapter)
                    ? GpuPreference.SystemDefault : GpuPreference.Specific(adapter);
            }
            default:
                return GpuPreference.SystemDefault;
        }
    }

    /// <summary>
    /// Folds the choice into the string already on disk rather than replacing
    /// it, so that any other entries Windows keeps there are preserved.
    /// </summary>
    internal static string Compose (string? existing, GpuPreference preference) {
        // Both managed names are removed before re-adding, so repeated writes never pile up
        // duplicates and unrelated entries keep their order.
        var entries = Split(existing)
            .Where(p => !p.Name.Equals(PreferenceName, StringComparison.OrdinalIgnoreCase)
                && !p.Name.Equals(AdapterName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        switch (preference.Mode) {
            case GpuPreferenceMode.PowerSaving:
                entries.Add(new(PreferenceName, "1"));
                break;
            case GpuPreferenceMode.HighPerformance:
                entries.Add(new(PreferenceName, "2"));
                break;
            // A Specific choice with a blank adapter id drops to the default branch and is written
            // as GpuPreference=0.
            case GpuPreferenceMode.SpecificAdapter when !string.IsNullOrWhiteSpace(preference.AdapterId):
                // The adapter id is stored trimmed and upper-cased, the same form
                // AdapterIdFromPnpDeviceId returns.
                entries.Add(new(AdapterName, preference.AdapterId!.Trim().ToUpperInvariant()));
                entries.Add(new(PreferenceName,
                    SpecificAdapterValue.ToString(CultureInfo.InvariantCulture)));
                break;
            default:
                entries.Add(new(PreferenceName, "0"));
                break;
        }

        // Every pair ends with a semicolon, e.g. "GpuPreference=2;"; Split ignores the trailing
        // empty piece.
        return string.Concat(entries.Select(p => p.Name + "=" + p.Value + ";"));
    }

    private static List<(string Name, string Value)> Split (string? value) {
        var entries = new List<(string, string)>();

        foreach (string pair in (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
            int separator = pair.IndexOf('=');
            // Pieces with no '=' or an empty name before it are skipped rather than failing the
            // whole read.
            if (separator <= 0)
                continue;

            // Only the first '=' separates, so a value may itself contain '='.
            entries.Add((pair.Substring(0, separator).Trim(), pair.Substring(separator + 1).Trim()));
        }

        return entries;
    }

    /// <summary>
    /// Reduces a Plug and Play device id to the <c>VVVV&amp;DDDD&amp;SSSSSSSS</c>
    /// id that adapter selection uses: the vendor and device ids together with
    /// the subsystem id.
    /// </summary>
    internal static string? AdapterIdFromPnpDeviceId (string? pnpDeviceId) {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
            return null;

        var match = PnpIds().Match(pnpDeviceId);
        if (!match.Success)
            return null;

        // For example VEN_10de&DEV_1c8d&SUBSYS_12345678 becomes "10DE&1C8D&12345678".
        return $"{match.Groups["ven"].Value}&{match.Groups["dev"].Value}&{match.Groups["subsys"].Value}"
            .ToUpperInvariant();
    }

    /// <summary>
    /// The match may sit anywhere in the device id, and case is ignored so lower-case hex ids also
    /// match.
    /// </summary>
    [GeneratedRegex(@"VEN_(?<ven>[0-9A-F]{4})&DEV_(?<dev>[0-9A-F]{4})&SUBSYS_(?<subsys>[0-9A-F]{8})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PnpIds ();
}
