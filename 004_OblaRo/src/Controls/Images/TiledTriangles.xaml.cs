/*
 * Grid-based image control whose visual content comes wholly from its paired XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace OblaRo.Controls.Images
{
    /// <summary>
    /// Interaction logic for TiledTriangles.xaml
    /// </summary>
    public partial class TiledTriangles : Grid
    {
        public TiledTriangles()
        {
            // Builds the XAML-defined children; without this call the grid stays empty.
            InitializeComponent();
        }
    }
}
