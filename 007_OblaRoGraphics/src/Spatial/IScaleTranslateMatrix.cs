namespace OblaRo.Spatial;

/// <summary>
/// An affine transform made only of a scale followed by a translation.
/// </summary>
public interface IScaleTranslateMatrix : IMatrix
{
    Vector Scale { get; }

    Vector Translate { get; }

    new IScaleTranslateMatrix Inverse { get; }

    /// <summary>This transform, then <paramref name="next"/>.</summary>
    ScaleTranslateMatrix Apply(IScaleTranslateMatrix next);
}
