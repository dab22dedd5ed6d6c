/*
 * Code-behind that only loads this dictionary's XAML.
 */
using System.Windows;

namespace OblaRo.Themes.Wpf.Onyx.Components;

public partial class DesignationEditor : ResourceDictionary
{
    public DesignationEditor()
    {
        InitializeComponent();
    }
}
