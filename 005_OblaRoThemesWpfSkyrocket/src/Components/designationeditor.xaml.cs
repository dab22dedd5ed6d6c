/*
 * Loads the dictionary's XAML through InitializeComponent and adds no behaviour.
 */
using System.Windows;

namespace OblaRo.Themes.Wpf.Skyrocket.Components;

public partial class DesignationEditor : ResourceDictionary
{
    public DesignationEditor() => InitializeComponent();
}
