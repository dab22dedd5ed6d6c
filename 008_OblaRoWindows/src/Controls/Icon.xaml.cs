/*
 * A ContentControl that carries an extra Highlight brush for its template to use, and looks up its
 * theme style by its own type rather than by ContentControl's.
 */
using System.Windows;
using System.Windows.Media;

namespace OblaRo.Windows.Controls
{
    public class Icon : System.Windows.Controls.ContentControl
    {
        public static readonly System.Windows.DependencyProperty HighlightProperty;

        static Icon()
        {
            // Highlight defaults to null, and AffectsRender makes any change of brush trigger a
            // new render pass.
            Icon.HighlightProperty = System.Windows.DependencyProperty.Register("Highlight", typeof(System.Windows.Media.Brush), typeof(Icon), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));
            System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(Icon), new System.Windows.FrameworkPropertyMetadata(typeof(Icon)));
        }

        public System.Windows.Media.Brush Highlight
        {
            get
            {
                return GetValue(HighlightProperty) as System.Windows.Media.Brush;
            }
            set
            {
                SetValue(HighlightProperty, value);
            }
        }
    }
}
