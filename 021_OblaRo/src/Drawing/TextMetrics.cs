/*
 * Base for measured text: derived classes lay out the text, fill the natural metrics and call
 * SetBounds, which records the bounds and a scale-and-translate transform from natural to placed
 * coordinates.
 */
using OblaRo.Spatial;
using OblaRo.Media;
using OblaRo.Drawing;

namespace OblaRo.Drawing
{
  public abstract class TextMetrics
  {
    #region Constructors

    protected TextMetrics(string text, ITextFormat format)
    {
      Text = text;
      Format = format;
      _transform = new ScaleTranslateMatrix();
    }

    #endregion Constructors

    #region Methods

    public override string ToString() => this.ToDiagnostic(Bounds, Format, Text);

    /// <summary>
    /// Places text at its natural size, so the scale is 1 on both axes.
    /// </summary>
    protected void SetBounds(Point position, Size naturalSize)
    {
      SetBounds(position, naturalSize, naturalSize);
    }

    protected void SetBounds(Point position, Size naturalSize, Size scaledSize)
    {
      NaturalSize = naturalSize;
      Bounds = new Extent(position, scaledSize);
      // Scale is scaled size over natural size and translation is the position; e.g. natural
      // 100×20 drawn at 200×40 from (10,5) gives scale (2,2) and offset (10,5).
      _transform = new ScaleTranslateMatrix((Vector)(scaledSize / naturalSize), position.ToVector());
    }

    #endregion Methods

    #region Properties

    public float NaturalLineHeight { get; protected set; }

    public Extent NaturalGlyphBounds { get; protected set; }

    public float NaturalBaseline { get; protected set; }

    public Size NaturalSize { get; private set; }

    public Extent Bounds { get; private set; }

    public IScaleTranslateMatrix Transform => _transform;

    public ITextFormat Format { get; }

    public string Text { get; }

    private ScaleTranslateMatrix _transform;

    #endregion Properties
  }
}
