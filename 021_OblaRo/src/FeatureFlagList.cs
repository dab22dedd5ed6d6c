/*
 * Reads and rewrites a list of feature flags where "name" or "+name" enables a feature, "-name"
 * disables it, and unnamed features keep their default.
 */
using System.Linq;

namespace OblaRo;

public static class FeatureFlagList
{
    /// <summary>
    /// For example, Ab_Cd maps to "Ab.Cd".
    /// </summary>
    public static string NameOf(Feature feature) => feature.ToString().Replace('_', '.');

    public static bool Names(string flag, Feature feature) => string.Equals(flag.TrimStart('+', '-'), NameOf(feature), System.StringComparison.OrdinalIgnoreCase);

    public static bool IsEnabled(System.Collections.Generic.IEnumerable<string> flags, Feature feature, bool skuDefault)
    {
        var enabled = skuDefault;
        foreach (var flag in flags.Where(f => Names(f, feature)))
            enabled = !flag.StartsWith('-');
        return enabled;
    }

    public static System.Collections.Generic.IReadOnlyList<string> With(
        System.Collections.Generic.IEnumerable<string> flags,
        Feature feature, bool enabled, bool skuDefault)
    {
        var flagList = flags.Where(f => !Names(f, feature)).ToList();
        // Existing flags for the feature are dropped, and a new one is added only when it differs
        // from the default.
        if (enabled != skuDefault)
            flagList.Add((enabled ? "" : "-") + NameOf(feature));
        return flagList;
    }
}
