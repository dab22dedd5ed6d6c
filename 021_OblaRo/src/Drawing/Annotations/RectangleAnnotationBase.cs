/*
 * Two bases for rectangle-shaped annotations. The three-parameter one lets the shape type be any
 * RectangularShape, and the two-parameter one fixes that type to Rectangle.
 */
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public abstract class RectangleAnnotationBase<TSelf, TStyle> : RectangleAnnotationBase<TSelf, TStyle, Rectangle>
        where TSelf : RectangleAnnotationBase<TSelf, TStyle, Rectangle>, new() 
        where TStyle : Style, new()
    {
        protected RectangleAnnotationBase()
        {
        }

        protected RectangleAnnotationBase(Shape shape) : base(shape)
        {
        }
        
        protected RectangleAnnotationBase(Extent extent) : base(new Rectangle(extent))
        {
        }
    }

    public abstract class RectangleAnnotationBase<TSelf, TStyle, TRectangle> : Annotation<TSelf, TStyle, TRectangle>
        where TSelf : RectangleAnnotationBase<TSelf, TStyle, TRectangle>, new()
        where TStyle : Style, new()
        where TRectangle : RectangularShape, new()
    {
        protected RectangleAnnotationBase()
        {
        }

        protected RectangleAnnotationBase(Shape shape) : base(shape)
        {
        }
    
        /// <summary>
        /// A Rectangle is built from the extent, whatever TRectangle is.
        /// </summary>
        protected RectangleAnnotationBase(Extent extent) : base(new Rectangle(extent))
        {
        }
    }
}
