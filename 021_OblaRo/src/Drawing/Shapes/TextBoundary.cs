namespace OblaRo.Drawing.Shapes;

/// <summary>
///    Represents a text boundary.
/// </summary>
public class TextBoundary : RectangularShape<TextBoundary>
{
   private string _text = string.Empty;

   /// <summary>
   ///    Initializes a <see cref="TextBoundary"/> object.
   /// </summary>
   public TextBoundary()
      : this(new Extent(), default, new TextFormat()) { }

   /// <summary>
   ///    Initializes a <see cref="TextBoundary"/> object.
   /// </summary>
   public TextBoundary(float x, float y, float width, float height)
      : this(new Extent(x, y, width, height), default, new TextFormat()) { }

   /// <summary>
   ///    Initializes a <see cref="TextBoundary"/> object.
   /// </summary>
   public TextBoundary(Extent rect)
      : this(rect, default, new TextFormat()) { }

   /// <summary>
   ///    Initializes a <see cref="TextBoundary"/> object.
   /// </summary>
   public TextBoundary(Extent rect, string? text, TextFormat format)
      : base(rect)
   {
      // A null text is stored as an empty string, so Text is never null.
      Text = text ?? string.Empty;
      Format = format;
   }

   /// <summary>
   ///    Determines if the other object is equivalent to this object.
   /// </summary>
   public override bool IsEquivalent(object? other, Tolerance tolerance)
   {
      if (other is not TextBoundary objTextBoundary)
      {
         return false;
      }
      if (!base.IsEquivalent(objTextBoundary, tolerance))
      {
         return false;
      }
      // Text is compared by exact, case-sensitive string equality. Format takes no part in
      // equivalence.
      return Text == objTextBoundary.Text;
   }

   /// <summary>
   ///    Gets the format of this text boundary.
   /// </summary>
   public TextFormat Format { get; }

   /// <summary>
   ///    Gets or sets the text contained in this text boundary.
   /// </summary>
   public string Text
   {
      get => _text;
      set
      {
         // SetProperty returns false for an unchanged value, so OnChanged runs only on a real
         // change.
         if (!Notifier.SetProperty(ref _text!, value, true))
         {
            return;
         }
         OnChanged();
      }
   }

   /// <summary>
   ///   Sets the bounds of this text boundary.
   /// </summary>
   /// <param name="bounds">
   ///   The bounds.
   /// </param>
   /// <returns>
   ///   True if this text boundary was resized; otherwise, false if
   ///   <paramref name="bounds"/> is equivalent to this object.
   /// </returns>
   public bool SetBounds(Extent bounds)
   {
      return FitWithinBounds(bounds, maintainAspectRatio: false);
   }

   protected override void FillSerializableFields(IDataFields fields)
   {
      base.FillSerializableFields(fields);
      // Text is serialized alongside the Path inherited from Shape.
      fields.ForType<TextBoundary>()
            .Add(nameof(Text), r => r.Text, (r, v) => r.Text = v);
   }
}
