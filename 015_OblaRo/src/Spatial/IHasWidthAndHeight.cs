namespace OblaRo.Spatial;

/// <summary>
/// Represents a simple two-dimensional shape with defined height, width, and aspect ratio.
/// </summary>
public interface IHasWidthAndHeight : ICanBeEmpty
{
   /// <summary>
   /// Gets the length along the horizontal axis of this instance.
   /// </summary>
   float Width { get; }

   /// <summary>
   /// Gets the length along the vertical axis of this instance.
   /// </summary>
   float Height { get; }

   /// <summary>
   /// Gets the largest dimension of width and height.
   /// </summary>
   float LargestDimension { get; }

   /// <summary>
   /// Gets the smallest dimension of width and height.
   /// </summary>
   float SmallestDimension { get; }

   /// <summary>
   /// Gets the shape of this instance.
   /// </summary>
   Aspect Aspect { get; }
}
