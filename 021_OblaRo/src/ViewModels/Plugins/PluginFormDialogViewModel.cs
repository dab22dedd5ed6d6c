/*
 * Turns a plugin form definition into editable field models and serializes the entered values back
 * into a JSON object keyed by field name. Each field lowercases its type, takes its starting value
 * from an optional JSON default, and converts its edited value back into a typed settings value.
 * Setting Definition rebuilds Fields and skips fields whose names are blank. SettingsJson reads
 * the fields again each time it is requested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Plugins;

namespace OblaRo.ViewModels.Plugins;

/// <summary>
/// Form value for one plugin form field.
/// </summary>
public sealed class PluginFormFieldViewModel : ObservableObject
{
    string _stringValue = "";
    bool _boolValue;
    string? _selectedChoice;

    public PluginFormFieldViewModel(PluginFormField field)
    {
        Name = field.Name ?? "";
        Label = string.IsNullOrWhiteSpace(field.Label) ? Name : field.Label!;
        // Lowercased so that the Is* checks and ToSettingsValue match regardless of case. A type
        // not listed in ToSettingsValue is returned as its string value.
        Type = field.Type.ToLowerInvariant();
        Choices = field.Choices ?? Array.Empty<string>();
        // Starts on the first choice, or null when there are none.
        _selectedChoice = Choices.FirstOrDefault();

        if (field.Default is JsonElement dv)
        {
            switch (dv.ValueKind)
            {
                case JsonValueKind.String:
                    _stringValue = dv.GetString() ?? "";
                    // A string default selects a choice only if it is in the list; otherwise the
                    // first choice stays selected.
                    if (Type == "choice" && Choices.Contains(_stringValue))
                        _selectedChoice = _stringValue;
                    break;
                case JsonValueKind.Number:
                    // Numbers are stored as invariant text, so a default of 2.5 becomes "2.5".
                    // Defaults of other kinds, such as null, arrays or objects, leave the starting
                    // values as they are.
                    _stringValue = dv.GetDouble().ToString(CultureInfo.InvariantCulture);
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    _boolValue = dv.GetBoolean();
                    break;
            }
        }
    }

    public string Name { get; }

    public string Label { get; }

    public string Type { get; }

    public IReadOnlyList<string> Choices { get; }

    public bool IsString => Type == "string";

    public bool IsNumber => Type == "number";

    public bool IsBoolean => Type == "boolean";

    public bool IsChoice => Type == "choice";

    public string StringValue
    {
        get => _stringValue;
        set => SetProperty(ref _stringValue, value);
    }

    public bool BoolValue
    {
        get => _boolValue;
        set => SetProperty(ref _boolValue, value);
    }

    public string? SelectedChoice
    {
        get => _selectedChoice;
        set => SetProperty(ref _selectedChoice, value);
    }

    public object? ToSettingsValue()
    {
        return Type switch
        {
            "boolean" => BoolValue,
            "number" => double.TryParse(StringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? (object?)d
                : null,
            "choice" => SelectedChoice,
            _ => StringValue,
        };
    }
}

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPluginFormDialogViewModel))]
public class PluginFormDialogViewModel
    : DialogViewModelBase, IPluginFormDialogViewModel
{
    PluginFormDefinition? _definition;

    public PluginFormDialogViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        Fields = new ObservableList<PluginFormFieldViewModel>();
    }

    public ObservableList<PluginFormFieldViewModel> Fields { get; }

    public PluginFormDefinition? Definition
    {
        get => _definition;
        set
        {
            _definition = value;
            // A null definition or a null title keeps the current display name.
            DisplayName = value?.Title ?? DisplayName;
            Fields.Clear();
            foreach (var formField in value?.Fields ?? Array.Empty<PluginFormField>())
            {
                // Fields with blank names are skipped because Name becomes the JSON key in
                // SettingsJson.
                if (string.IsNullOrWhiteSpace(formField.Name))
                    continue;
                Fields.Add(new PluginFormFieldViewModel(formField));
            }
        }
    }

    /// <summary>
    /// The collected field values as a JSON object.
    /// </summary>
    public string SettingsJson
    {
        get
        {
            // ToDictionary throws ArgumentException if two fields share a name.
            var dict = Fields.ToDictionary(f => f.Name, f => f.ToSettingsValue());
            return JsonSerializer.Serialize(dict);
        }
    }

    /// <summary>
    /// Accepts every Yes result; no field is validated.
    /// </summary>
    protected override Task<bool> ValidateYesResult() => Task.FromResult(true);
}
