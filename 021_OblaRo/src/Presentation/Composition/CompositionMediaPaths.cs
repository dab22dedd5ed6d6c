using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media.Prefetch;

namespace OblaRo.Presentation.Composition;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Whether a composition references any of a set of media paths.
/// </summary>
internal static class CompositionMediaPaths {
    /// <summary>Whether the composition's prefetch hints or visual media descriptors name any of the paths.</summary>
    public static bool References(Composition? composition, params string[] paths) {
        // A null composition references nothing.
        if (composition is null) return false;
        foreach (PrefetchHint hint in composition.PrefetchHints)
            if (IsAny(hint.Descriptor.Path, paths)) return true;
        // Prefetch hints are checked before the tree walk, which visits every visual, hidden ones
        // included.
        return composition.Root is { } root && References(root, paths);
    }

    static bool References(Visual visual, string[] paths) {
        // The first match ends the search.
        if (visual.Key.TryGetMediaDescriptor(out var descriptor) && IsAny(descriptor.Path, paths)) return true;
        foreach (Visual child in visual.Children)
            if (References(child, paths)) return true;
        return false;
    }

    static bool IsAny(string descriptorPath, string[] paths) {
        // An empty or null descriptor path never matches, even when an empty path is asked for.
        if (string.IsNullOrEmpty(descriptorPath)) return false;
        // Paths match case-insensitively and exactly; no normalization of separators or relative
        // parts is done.
        foreach (string path in paths)
            if (string.Equals(descriptorPath, path, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
