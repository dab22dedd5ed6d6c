/*
 * Code-behind for the menu button view, typed to IMenuViewModel through ViewBase, that only loads
 * its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class MenuButtonView : ViewBase<ViewModels.IMenuViewModel>
{
    public MenuButtonView()
    {
        InitializeComponent();
    }
}
