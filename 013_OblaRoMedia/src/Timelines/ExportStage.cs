using OblaRo.Spatial;

namespace OblaRo.Media.Timelines;

/// <summary>
/// Where and how big the presentation surface is on the exported picture.
/// </summary>
/// <remarks>
/// <para>
/// The live canvas scales the project stage by <c>canvas / stage</c>. The export must
/// land the same rect in picture pixels, or what was rehearsed isn't what was shipped.
/// The live canvas <em>fits</em> (<c>StageLayout.FromCanvas</c>), so a host with a wider
/// or taller frame gets a face that doesn't fill the encode; the export then
/// <b>insets</b> it to the presentation aspect and centres it in the picture.
/// </para>
/// </remarks>
public readonly record struct ExportStage(SizeI Frame, SizeI Size, int X, int Y)
{
   /// <summary>
   /// Ratios within this of each other need no inset.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Float rounding between a frame's size and a project aspect must not count as a
   /// mismatch; treating it as one padded 1920×1080 out to a different raster.
   /// </para>
   /// </remarks>
   public const float AspectTolerance = .01f;

   /// <summary>
   /// The whole picture.
   /// </summary>
   public static ExportStage Full(SizeI frame) => new(frame, frame, 0, 0);

   /// <summary>
   /// Insets <paramref name="presentation"/> into <paramref name="frame"/>.
   /// </summary>
   public static ExportStage Fit(SizeI frame, Aspect presentation)
   {
      if (frame.Width <= 0 || frame.Height <= 0 || presentation.IsEmpty)
         return Full(frame);

      var target = presentation.Ratio;
      // Written as !(target > 0) so NaN also falls back to the whole frame.
      if (!(target > 0) || float.IsInfinity(target))
         return Full(frame);

      var source = (float) frame.Width / frame.Height;
      // The difference is relative to the target: 1920×1080 gives 1.7778 against 1.77, about
      // 0.44%, so there is no inset.
      if (Math.Abs(source - target) / target <= AspectTolerance)
         return Full(frame);

      int width, height;
      if (target < source)
      {
         /*
          * The host is wider than the presentation, so height is the binding edge. The
          * width comes from the presentation's vertical lines, rounded up to even.
          */
         height = Even(frame.Height);
         // Rounding up to even could pass the frame's width, so it is capped at the even frame
         // width.
         width = Math.Min(SurfaceWidth(height, target), Even(frame.Width));
      }
      else
      {
         width = Even(frame.Width);
         // Height is width / ratio rounded to the nearest even: 1440 / (16/9) = 810.
         height = Math.Min(
            2 * (int) Math.Round(frame.Width / target / 2, MidpointRounding.AwayFromZero),
            Even(frame.Height)
         );
      }

      // Very small frames can round to zero or one line, so these use the whole frame.
      if (width < 2 || height < 2)
         return Full(frame);

      return Centered(frame, new(width, height));
   }

   /// <summary>
   /// <paramref name="size"/> dead centre of <paramref name="frame"/>, even on both axes.
   /// </summary>
   /// <remarks>
   /// <para>
   /// Chroma is subsampled on both axes on almost every codec, so an odd offset smears a
   /// column or row of colour.
   /// </para>
   /// </remarks>
   public static ExportStage Centered(SizeI frame, SizeI size) => new(
      frame,
      size,
      Even((frame.Width - size.Width) / 2),
      Even((frame.Height - size.Height) / 2)
   );

   private static int SurfaceWidth(int lines, float ratio)
   {
      // Casting after adding .5 rounds half up for positive products, and an odd result is bumped
      // up to even: 1082 lines at ratio 1.5 give 1623, stored as 1624.
      var width = (int) (lines * ratio + .5f); // round(lines × ratio)
      return width % 2 is 0 ? width : width + 1;
   }

   /// <summary>
   /// Clearing the low bit rounds down to even (7 becomes 6), and negatives clamp to 0.
   /// </summary>
   private static int Even(int value) => value < 0 ? 0 : value & ~1;

   public SizeI Frame { get; init; } = Frame;
   public SizeI Size { get; init; } = Size;
   public int X { get; init; } = X;
   public int Y { get; init; } = Y;

   /// <summary>
   /// True when the picture isn't the frame.
   /// </summary>
   public bool IsInset => Size.Width != Frame.Width || Size.Height != Frame.Height;
}
