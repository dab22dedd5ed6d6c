/*
 * Ellipse annotation whose constructors pass an existing ellipse, or one built from an extent, to
 * the base.
 */
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations;

public class EllipseAnnotation : RectangleAnnotationBase<EllipseAnnotation, FilledStyle, Ellipse> {
	public EllipseAnnotation() { }
	public EllipseAnnotation(Ellipse ellipse) : base(ellipse) { }
	/// <summary>
	/// The extent is wrapped in a new Ellipse.
	/// </summary>
	public EllipseAnnotation(Extent rect) : base(new Ellipse(rect)) { }
};
