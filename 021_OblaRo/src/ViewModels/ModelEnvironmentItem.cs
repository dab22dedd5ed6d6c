using System.Collections.Generic;
using System.Linq;
using OblaRo.Graphics;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// One row in the model-panel Environment dropdown: a named environment to
/// select. Owner is the VM (so the panel's <c>SelectedComboItem.Owner</c>
/// dispatch can fire <c>ApplyEnvironmentSelectionAsync</c>). The last row is a
/// picker entry that opens the "add environment" window.
/// </summary>
public sealed class ModelEnvironmentItem(
    object owner,
    ModelEnvironment environment,
    string? customName,
    string label,
    bool isSelected,
    bool isPicker = false)
{
    public const string AddLabel = "Add Environment…";

    public object Owner { get; } = owner;
    public ModelEnvironment Environment { get; } = environment;

    /// <summary>The custom environment name; null for built-ins and the picker.</summary>
    public string? CustomName { get; } = customName;

    public string Label { get; } = label;
    public bool IsSelected { get; } = isSelected;
    public bool IsPicker { get; } = isPicker;

    public static IReadOnlyList<ModelEnvironmentItem?> Build(
        object owner,
        IReadOnlyList<string> customNames,
        ModelEnvironment environment,
        string? customName)
    {
        // Custom counts as selected only when the saved name still exists in customNames.
        bool customSelected = environment == ModelEnvironment.Custom
                              && customName is not null
                              && customNames.Contains(customName);
        // A Custom environment whose name is missing or unknown falls back to StudioSoft, so exactly
        // one row is always selected.
        ModelEnvironment selectedEnv = customSelected
            ? ModelEnvironment.Custom
            : environment == ModelEnvironment.Custom ? ModelEnvironment.StudioSoft : environment;

        // Four presets, a separator and the picker need six slots beyond the custom names.
        var items = new List<ModelEnvironmentItem?>(customNames.Count + 6)
        {
            new(owner, ModelEnvironment.StudioSoft, null, "Studio", selectedEnv == ModelEnvironment.StudioSoft),
            new(owner, ModelEnvironment.OpenSky, null, "Nature", selectedEnv == ModelEnvironment.OpenSky),
            new(owner, ModelEnvironment.CityStreet, null, "Urban", selectedEnv == ModelEnvironment.CityStreet),
            new(owner, ModelEnvironment.NightStars, null, "Night", selectedEnv == ModelEnvironment.NightStars),
        };
        foreach (var name in customNames)
            items.Add(new ModelEnvironmentItem(owner, ModelEnvironment.Custom, name,
                ModelEnvironmentStore.Label(name), customSelected && name == customName));

        // The null entry is the separator between saved environments and the picker row.
        items.Add(null);
        // The picker row is never selected, so choosing it never becomes the current environment.
        items.Add(new ModelEnvironmentItem(owner, ModelEnvironment.Custom, null, AddLabel, false, isPicker: true));
        return items;
    }
}
