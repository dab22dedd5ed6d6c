/*
 * Builds the per-camera render menu as a fixed list of twelve entries and later rewrites that same
 * list in place. Build turns a quality and the effective pass flags into a header, the four
 * quality choices, a separator, a second header and the five passes. Update walks the built list
 * and reassigns each entry's check and enabled state. Both go through Set, which raises
 * PropertyChanged only for values that actually change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

/// <summary>
/// The per camera model render menu's entries — a quality section above an
/// Options section of the five opt-in passes. The pass entries are disabled
/// while quality is not Custom, so the menu reports the quality's own
/// pipeline and not a stored set of toggles.
/// </summary>
public sealed class ModelRenderMenuEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Section headers.
    /// </summary>
    public const string QualityHeader = "QUALITY";
    public const string OptionsHeader = "OPTIONS";
    public const string AutomaticLabel = "Automatic";
    public const string QualityLabel = "Best Quality";
    public const string PerformanceLabel = "Best Performance";
    public const string CustomLabel = "Custom";

    /// <summary>
    /// Backing fields for the two states that can change after construction; Update writes them
    /// through the property setters.
    /// </summary>
    private bool _isChecked;
    private bool _isEnabled;

    private ModelRenderMenuEntry(
        object? owner,
        ModelRenderMenuEntryKind kind,
        string label,
        ModelRenderQuality? quality,
        ModelRenderPass? pass,
        bool isChecked,
        bool isEnabled)
    {
        Owner = owner;
        Kind = kind;
        Label = label;
        Quality = quality;
        Pass = pass;
        _isChecked = isChecked;
        _isEnabled = isEnabled;
    }

    /// <summary>
    /// Raised by Set with the changed property's name, either "IsChecked" or "IsEnabled".
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>The object the entry's command applies to.</summary>
    public object? Owner { get; }

    public ModelRenderMenuEntryKind Kind { get; }
    public string Label { get; }
    public ModelRenderQuality? Quality { get; }
    public ModelRenderPass? Pass { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }

    /// <summary>
    /// The setter is private, so after Build only Update, in this class, can enable or disable an
    /// entry.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        private set => Set(ref _isEnabled, value);
    }

    /// <summary>
    /// Header and Separator entries are never checkable, so only quality and pass rows act as
    /// choices.
    /// </summary>
    public bool IsCheckable => Kind == ModelRenderMenuEntryKind.Quality || Kind == ModelRenderMenuEntryKind.Pass;

    /// <summary>
    /// Any pass value not named below falls back to the enum member's own name.
    /// </summary>
    public static string LabelOf(ModelRenderPass pass) => pass switch
    {
        ModelRenderPass.Shadows => "Shadows",
        ModelRenderPass.Reflections => "Reflections",
        ModelRenderPass.Bloom => "Bloom",
        ModelRenderPass.FullResolutionInMotion => "Full Resolution in Motion",
        ModelRenderPass.AntiAliasingInMotion => "Anti-Aliasing in Motion",
        _ => pass.ToString()
    };

    public static IReadOnlyList<ModelRenderMenuEntry> Build(
        object? owner,
        ModelRenderQuality quality,
        ModelPassFlags effective)
    {
        bool custom = quality == ModelRenderQuality.Custom;
        // Captures owner, effective and custom, so every pass row shares one enabled state, taken
        // from whether quality is Custom.
        ModelRenderMenuEntry Option(ModelRenderPass pass) => new(
            owner,
            ModelRenderMenuEntryKind.Pass,
            LabelOf(pass),
            null,
            pass,
            Read(effective, pass),
            custom);

        // Update goes by Kind and not by position, so this order can change without breaking it,
        // as long as every kind is kept.
        return
        [
            new(owner, ModelRenderMenuEntryKind.Header, QualityHeader, null, null, false, false),
            new(owner, ModelRenderMenuEntryKind.Quality, AutomaticLabel, ModelRenderQuality.Automatic, null,
                quality == ModelRenderQuality.Automatic, true),
            new(owner, ModelRenderMenuEntryKind.Quality, QualityLabel, ModelRenderQuality.Quality, null,
                quality == ModelRenderQuality.Quality, true),
            new(owner, ModelRenderMenuEntryKind.Quality, PerformanceLabel, ModelRenderQuality.Performance, null,
                quality == ModelRenderQuality.Performance, true),
            new(owner, ModelRenderMenuEntryKind.Quality, CustomLabel, ModelRenderQuality.Custom, null,
                custom, true),
            new(owner, ModelRenderMenuEntryKind.Separator, "", null, null, false, false),
            new(owner, ModelRenderMenuEntryKind.Header, OptionsHeader, null, null, false, false),
            Option(ModelRenderPass.Shadows),
            Option(ModelRenderPass.Reflections),
            Option(ModelRenderPass.Bloom),
            Option(ModelRenderPass.FullResolutionInMotion),
            Option(ModelRenderPass.AntiAliasingInMotion)
        ];
    }

    /// <summary>
    /// Moves a built menu onto another quality's pipeline in place, so the open
    /// menu reflows rather than closing on every change.
    /// </summary>
    public static void Update(
        IReadOnlyList<ModelRenderMenuEntry> entries,
        ModelRenderQuality quality,
        ModelPassFlags effective)
    {
        bool custom = quality == ModelRenderQuality.Custom;
        foreach (ModelRenderMenuEntry entry in entries)
        {
            // Header and Separator entries match no case and are left as built.
            switch (entry.Kind)
            {
                case ModelRenderMenuEntryKind.Quality:
                    // Exactly one quality row ends up checked. Moving from Automatic to Custom,
                    // for example, raises IsChecked on those two rows and on no other quality row.
                    entry.IsChecked = entry.Quality == quality;
                    break;
                case ModelRenderMenuEntryKind.Pass:
                    // Pass is non-null for every Pass row that Build creates. The check follows
                    // the effective flags under any quality, so a fixed quality still shows its
                    // own passes, checked but disabled.
                    entry.IsChecked = Read(effective, entry.Pass!.Value);
                    entry.IsEnabled = custom;
                    break;
            }
        }
    }

    /// <summary>
    /// A pass this switch does not list reads as unchecked.
    /// </summary>
    private static bool Read(ModelPassFlags passes, ModelRenderPass pass) => pass switch
    {
        ModelRenderPass.Shadows => passes.Shadows,
        ModelRenderPass.Reflections => passes.Reflections,
        ModelRenderPass.Bloom => passes.Bloom,
        ModelRenderPass.FullResolutionInMotion => passes.FullResolutionInMotion,
        ModelRenderPass.AntiAliasingInMotion => passes.AntiAliasingInMotion,
        _ => false
    };

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Skipping equal values means calling Update with an unchanged quality and unchanged flags
        // raises no events at all.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
