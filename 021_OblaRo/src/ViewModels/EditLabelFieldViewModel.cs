/*
 * Backs a dialog that edits one label field's text, position and font size. Field is assigned
 * before the view appears. OnViewAppearing then copies its values into the bindable properties,
 * the user edits them, and on a yes result OnYesResult writes them back into the same field
 * object. Position and font size are picked from fixed option lists built in the constructor.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditLabelFieldViewModel))]
public class EditLabelFieldViewModel : DialogViewModelBase, IEditLabelFieldViewModel
{
    private LabelField? _field;

    private Option<LabelPosition>? _selectedPosition;

    private Option<float>? _selectedFontSize;

    private string _value = string.Empty;

    public Options<float> FontSizes { get; } = [];

    public Options<LabelPosition> Positions { get; } = [];

    public EditLabelFieldViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Edit Label";

        Positions.SetItems(ReadOnlyArray.AsReadOnlyArray(
        [
            Option.Create("Top Left", LabelPosition.TopLeft, false),
            Option.Create("Top Center", LabelPosition.TopCenter, false),
            Option.Create("Top Right", LabelPosition.TopRight, false),
            Option.Create("Bottom Left", LabelPosition.BottomLeft, false),
            Option.Create("Bottom Center", LabelPosition.BottomCenter, false),
            Option.Create("Bottom Right", LabelPosition.BottomRight, false)
        ]
        ));

        // Top Left stays selected unless OnViewAppearing finds an option matching the field's
        // position.
        SelectedPosition = Positions[0];

        FontSizes.SetItems(ReadOnlyArray.AsReadOnlyArray(
        [
            Option.Create("Large", 38f, false),
            Option.Create("Medium", 28f, false),
            Option.Create("Small", 22f, false),
            Option.Create("Tiny", 14f, false)
        ]
        ));

        // Index 2 is Small (22f). It stays selected when the field's font size matches none of the
        // four sizes.
        SelectedFontSize = FontSizes[2];
    }

    public string Value
    {
        get => _value;
        set => Notifier.SetProperty(ref _value, value);
    }

    public Option<LabelPosition>? SelectedPosition
    {
        get => _selectedPosition;
        set => Notifier.SetProperty(ref _selectedPosition, value);
    }

    public Option<float>? SelectedFontSize
    {
        get => _selectedFontSize;
        set => Notifier.SetProperty(ref _selectedFontSize, value);
    }

    public LabelField? Field
    {
        get => _field;
        set => Notifier.SetProperty(ref _field, value);
    }

    /// <summary>
    /// Appends the bracketed token for content to the text, adding a space first only when the text
    /// already holds non-whitespace. For example, "Name" becomes "Name " plus the token, while ""
    /// or "  " gets the token right after it.
    /// </summary>
    public void HandleContentAdd(LabelContent content)
    {
        var value = Value;

        if (!string.IsNullOrWhiteSpace(value))
        {
            value += " ";
        }

        value += LabelFieldExtensions.EncloseInBrackets(content);

        Value = value;
    }

    protected override async Task OnYesResult()
    {
        // With no field there is nothing to write back, and base.OnYesResult is skipped as well.
        if (Field is not { } field)
        {
            return;
        }

        field.Value = Value;

        // A null selection leaves the field's current position as it is; the font size below works
        // the same way.
        if (SelectedPosition?.Value is { } position)
        {
            field.Position = position;
        }

        if (SelectedFontSize?.Value is { } fontSize)
        {
            field.TextStyle.Format.FontSize = fontSize;
        }
        
        await base.OnYesResult();
    }


    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        if (Field is not { } field)
        {
            return;
        }

        // A null field value is shown as an empty string.
        Value = field.Value ?? string.Empty;

        var selectedPosition = Positions.FirstOrDefault(p => p?.Value == field.Position);

        if (selectedPosition is not null)
        {
            SelectedPosition = selectedPosition;
        }

        // The comparison is exact float equality, so a font size of 20f matches no option and the
        // earlier selection is kept.
        var selectedFontSize = FontSizes.FirstOrDefault(s => s?.Value == field.TextStyle.Format.FontSize);

        if (selectedFontSize is not null)
        {
            SelectedFontSize = selectedFontSize;
        }
    }
}
