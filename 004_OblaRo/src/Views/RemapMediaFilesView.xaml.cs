/*
 * A dialog view whose code only loads its XAML.
 */
using OblaRo.Graphics;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class RemapMediaFilesView : RemapMediaFilesViewBase
{
    public RemapMediaFilesView()
    {
        InitializeComponent();
    }
}
