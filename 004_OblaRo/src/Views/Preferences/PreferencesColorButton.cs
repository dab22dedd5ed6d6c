using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Views.Preferences;

/// <summary>
/// The colour buttons of the preferences panes and of Image Export. Such a button holds a swatch, a Border whose Background is bound two
/// way to the colour (through ColorToBrushConverter, or straight to a hex text), and is named for its setting.
/// </summary>
internal static class PreferencesColorButton
{
    /// <summary>
    /// Opens the program's colour dialog on the swatch's colour, with the program's custom colours, and puts the colour
    /// chosen on the swatch, whose binding writes it to the page model; a cancelled dialog changes nothing.
    /// </summary>
    public static async Task ChooseColor(object sender)
    {
        if (sender is not Button { Content: Border swatch, DataContext: IViewModel model } button)
            return;

        var color = await model.NavigationService.ShowColorDialog(
            (swatch.Background as SolidColorBrush)?.Color.ToOblaRoColor(),
            model.AppSettings.General.Colors.CustomColors,
            AutomationProperties.GetName(button));

        if (color is { } chosen)
            swatch.SetCurrentValue(Border.BackgroundProperty, new SolidColorBrush(chosen.ToWpfColor()));
    }
}
