namespace OblaRo.Drawing.Shapes;

/// <summary>
///   Represents a viewable area of an <see cref="IDisplayTarget"/>. Provides
///   a resolution-independent definition for the viewport's size and location.
///   The absolute bounds are determined by combining the the normalized bounds
///   with the size of the viewport.
/// </summary>
public class Viewport : SerializableObject<Viewport>, ICanTransform<Viewport>
{
   private Size _fullSize;
   private Extent _normalizedBounds;

   /// <summary>
   ///   Initializes a <see cref="Viewport"/> object.
   /// </summary>
   public Viewport(Viewport viewport)
      : this(viewport.FullSize, viewport.NormalizedBounds) { }

   /// <summary>
   ///   Initializes a <see cref="Viewport"/> object.
   /// </summary>
   public Viewport()
      : this(new Size(0, 0), FullNormalizedBounds) { }

   /// <summary>
   ///   Initializes a <see cref="Viewport"/> object.
   /// </summary>
   public Viewport(SizeI fullSize)
      : this(fullSize.ToSize()) { }

   /// <summary>
   ///   Initializes a <see cref="Viewport"/> object.
   /// </summary>
   public Viewport(SizeI fullSize, ExtentI normalizedBounds)
      : this(fullSize.ToSize(), normalizedBounds.ToExtent()) { }

   /// <summary>
   ///   Initializes a <see cref="Viewport"/> object.
   /// </summary>
   public Viewport(SizeI fullSize, Extent normalizedBounds)
      : this(fullSize.ToSize(), normalizedBounds) { }

   /// <summary>
   ///   Initializes a <see cref="Viewport"/> object.
   /// </summary>
   public Viewport(Size fullSize)
      : this(fullSize, FullNormalizedBounds) { }

   /// <summary>
   ///   Initializes a <see cref="Viewport"/> object.
   /// </summary>
   public Viewport(Size fullSize, Extent normalizedBounds)
      : base(DataObjectType.Viewport)
   {
      _fullSize = fullSize;
      _normalizedBounds = normalizedBounds;
   }

   /// <summary>
   ///   Raised when the viewport has changed.
   /// </summary>
   public event EventHandler Changed;

   /// <summary>
   ///   Gets the full bounds of a fully normalized viewport.
   /// </summary>
   public static Extent FullNormalizedBounds => new Extent(0, 0, 1, 1);

   /// <summary>
   ///   Gets whether or not the viewport is at full size.
   /// </summary>
   public bool IsFullBounds => NormalizedBounds.IsEquivalent(FullNormalizedBounds);

   /// <summary>
   ///   Gets whether or not the viewport is at full height.
   /// </summary>
   public bool IsFullHeight => NormalizedBounds.Height.IsEquivalent(1);

   /// <summary>
   ///   Gets whether or not the viewport is at the top boundary.
   /// </summary>
   public bool IsAtTop => NormalizedBounds.Top.IsEquivalentToZero();

   /// <summary>
   ///   Gets whether or not the viewport is at the bottom boundary.
   /// </summary>
   public bool IsAtBottom => NormalizedBounds.Bottom.IsEquivalent(1);

   /// <summary>
   ///   Gets or sets the actual pixel size of this viewport.
   /// </summary>
   public Size FullSize
   {
      get => _fullSize;
      set
      {
         if (!Notifier.SetProperty(ref _fullSize, value, true))
         {
            return;
         }
         // Bounds is derived from both FullSize and NormalizedBounds, so it is announced as
         // changed here as well.
         OnChanged();
         OnPropertyChanged(nameof(Bounds));
         OnPropertyChanged(nameof(FullSize));
      }
   }

   /// <summary>
   ///   Gets or sets the resolution-independent bounds of this viewport
   ///   on a system display device. The bounds define the (0, 0) coordinate
   ///   of the viewport relative to the (0, 0) coordinate of the display device,
   ///   usually the top-left corner of the viewport.
   /// </summary>
   public Extent NormalizedBounds
   {
      get => _normalizedBounds;
      set
      {
         if (!Notifier.SetProperty(ref _normalizedBounds, value, true))
         {
            return;
         }
         OnChanged();
         OnPropertyChanged(nameof(Bounds));
         OnPropertyChanged(nameof(NormalizedBounds));
      }
   }

   /// <summary>
   ///   Gets or sets the actual pixel bounds of this viewport.
   /// </summary>
   public Extent Bounds
   {
      get
      {
         Size full = FullSize;
         // An empty or invalid full size gives default bounds rather than a scaled extent.
         if (full.IsEmpty || !full.IsValid)
         {
            return default;
         }
         // Example: normalized (0.25, 0, 0.5, 1) with FullSize 1920x1080 gives pixel bounds (480,
         // 0, 960, 1080).
         return NormalizedBounds.Scale(full.Width, full.Height);
      }
      set
      {
         Size full = FullSize;
         if (full.IsEmpty || !full.IsValid)
         {
            return;
         }
         // Pixel values are divided by the current FullSize. Example: (480, 0, 960, 1080) on
         // 1920x1080 gives normalized (0.25, 0, 0.5, 1).
         float normX = value.X / full.Width;
         float normY = value.Y / full.Height;
         float normWidth = value.Width / full.Width;
         float normHeight = value.Height / full.Height;
         NormalizedBounds = new Extent(normX, normY, normWidth, normHeight);
      }
   }

   /// <summary>
   ///   Gets whether or not the viewport is empty.
   /// </summary>
   public bool IsEmpty => FullSize.IsEmpty;

   /// <summary>
   ///   Sets the bounds of the viewport.
   /// </summary>
   /// <param name="bounds">
   ///   The bounds relative to the <see cref="Viewport"/> (full bounds == 0, 0, 1, 1).
   /// </param>
   /// <param name="fullSize">
   ///   The full size of the viewport.
   /// </param>
   /// <returns>
   ///   true if the bounds were retained and the viewport was changed; otherwise, false.
   /// </returns>
   public bool SetBounds(Extent bounds, Size fullSize)
   {
      float normX = bounds.X / fullSize.Width;
      float normY = bounds.Y / fullSize.Height;
      float normWidth = bounds.Width / fullSize.Width;
      float normHeight = bounds.Height / fullSize.Height;

      Extent nbounds = fullSize.IsEmpty || !fullSize.IsValid ? _normalizedBounds : new Extent(normX, normY, normWidth, normHeight);
      // Both fields are assigned before any notification, so handlers never see a new size paired
      // with old bounds. Changed is raised once, not once per field.
      bool sizeChanged = Notifier.SetProperty(ref _fullSize, fullSize, true);
      bool bndChanged = Notifier.SetProperty(ref _normalizedBounds, nbounds, true);

      if (!sizeChanged && !bndChanged)
      {
         return false;
      }
      OnChanged();
      OnPropertyChanged(nameof(FullSize));
      OnPropertyChanged(nameof(NormalizedBounds));
      OnPropertyChanged(nameof(Bounds));
      return true;
   }

   /// <summary>
   ///    Returns the string representation of this object.
   /// </summary>
   /// <returns>
   ///    A human readable string that represents of this object.
   /// </returns>
   public override string ToString()
   {
      return this.ToDiagnostic(NormalizedBounds, FullSize);
   }

   public Viewport Transform(ITransform matrix)
   {
      // Only the pixel size is transformed. Normalized bounds are relative to the size and carry
      // over unchanged.
      return new Viewport(FullSize.Transform(matrix), NormalizedBounds);
   }

   protected override void FillSerializableFields(IDataFields fields)
   {
      base.FillSerializableFields(fields);
      fields.ForType<Viewport>()
            .Add(nameof(FullSize), r => r.FullSize, (r, v) => r.FullSize = v)
            .Add(nameof(NormalizedBounds), r => r.NormalizedBounds, (r, v) => r.NormalizedBounds = v);
   }

   public override bool IsEquivalent(object? other, Tolerance tolerance)
   {
      if (other is not Viewport objViewport)
      {
         return false;
      }
      if (!FullSize.IsEquivalent(objViewport.FullSize, tolerance))
      {
         return false;
      }
      return NormalizedBounds.IsEquivalent(objViewport.NormalizedBounds, tolerance);
   }

   /// <summary>
   ///   Occurs when a property in this object has changed.
   /// </summary>
   private void OnChanged()
   {
      // Changed is raised asynchronously, so handlers may run after the setter returns.
      Notifier.RaiseEvent(Changed, synchronous: false);
   }
}
