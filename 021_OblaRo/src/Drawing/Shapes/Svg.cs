namespace OblaRo.Drawing.Shapes;

/// <summary>
///   Represents a rectangular scalable vector graphics object.
/// </summary>
public class Svg : RectangularShape<Svg>
{
   /// <summary>
   ///    Initializes a <see cref="Svg"/> object.
   /// </summary>
   public Svg() { }

   /// <summary>
   ///    Initializes a <see cref="Svg"/> object.
   /// </summary>
   public Svg(float x, float y, float width, float height)
      : base(x, y, width, height) { }

   /// <summary>
   ///    Initializes a <see cref="Svg"/> object.
   /// </summary>
   public Svg(Extent rect)
      : base(rect) { }

   /// <summary>
   ///    Initializes a <see cref="Svg"/> object.
   /// </summary>
   public Svg(Extent rect, string? data)
      : base(rect)
   {
      // Data is a plain property, so setting it raises no change notification.
      Data = data;
   }

   /// <summary>
   ///   Gets or sets the serialized (XML in the case of SVG) data
   ///   representing this SVG object.
   /// </summary>
   public string? Data { get; set; }

   /// <summary>
   ///   Sets the bounds of the SVG object.
   /// </summary>
   /// <param name="bounds">
   ///   The bounds of the image.
   /// </param>
   /// <returns>
   ///   True if the size has changed; otherwise, false.
   /// </returns>
   /// <remarks>
   ///   This method may break the image aspect ratio.
   /// </remarks>
   public bool SetBounds(Extent bounds)
   {
      // Width and height are fitted independently, so the aspect ratio can change. Example: a
      // 100x50 image set to 100x100 is stretched vertically.
      return FitWithinBounds(bounds, maintainAspectRatio: false);
   }
}
