using System.Windows.Controls;

namespace OblaRo.Windows.Setup.Application
{
    /// <summary>
    /// Interaction logic for TiledTriangles.xaml
    /// </summary>
    public partial class TiledTriangles : Grid
    {
        public TiledTriangles()
        {
            // Without this call, the triangle canvases declared in XAML never get built.
            InitializeComponent();
        }
    }
}
