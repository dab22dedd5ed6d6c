/*
 * An axis-aligned transform holding only a scale and a translation per axis, with no rotation or
 * shear, exposed through the general matrix interfaces by fixing M12 and M21 at zero. Apply
 * composes two such transforms without a full matrix: scale 2, translate 1 followed by scale 3,
 * translate 5 gives scale 6, translate 8, and both routes take x = 1 to 14. Conversions,
 * multiplication with any IMatrix and equivalence go through Matrix, while Equals compares the two
 * vectors exactly.
 */
namespace OblaRo.Spatial;

/// <summary>
/// Maps a point p to p * Scale + Translate. The parameterless instance is the identity.
/// </summary>
public readonly struct ScaleTranslateMatrix : IScaleTranslateMatrix, IEquatable<ScaleTranslateMatrix>
{
    /// <summary>
    /// Built by the parameterless constructor with scale one; default(ScaleTranslateMatrix) skips
    /// that constructor and has zero scale.
    /// </summary>
    public static ScaleTranslateMatrix Identity { get; } = new();

    public ScaleTranslateMatrix() : this(new Vector(1f), Vector.Zero)
    {
    }

    public ScaleTranslateMatrix(Vector scale) : this(scale, Vector.Zero)
    {
    }

    public ScaleTranslateMatrix(Vector scale, Point translate) : this(scale, translate.ToVector())
    {
    }

    public ScaleTranslateMatrix(IScaleTranslateMatrix matrix) : this(matrix.Scale, matrix.Translate)
    {
    }

    public ScaleTranslateMatrix(Vector scale, Vector translate)
    {
        Scale = scale;
        Translate = translate;
    }

    public Vector Scale { get; init; }

    public Vector Translate { get; init; }

    /// <summary>
    /// Scales by the reciprocal and translates back, so a zero scale gives infinities.
    /// </summary>
    public ScaleTranslateMatrix Invert() =>
        new(new Vector(1f / Scale.X, 1f / Scale.Y), new Vector(-Translate.X / Scale.X, -Translate.Y / Scale.Y));

    /// <summary>
    /// Example: scale 2, translate 4 inverts to scale 0.5, translate -2, and 3 maps to 10 and back
    /// to 3.
    /// </summary>
    public ScaleTranslateMatrix Inverse => Invert();

    IScaleTranslateMatrix IScaleTranslateMatrix.Inverse => Invert();

    ITransform ITransform.Inverse => Invert();

    Matrix IMatrix.Invert() => Invert().ToMatrix();

    /// <summary>
    /// Exact float comparison, so values off by rounding are not treated as identity.
    /// </summary>
    public bool IsIdentity => Scale.X == 1f && Scale.Y == 1f && Translate.X == 0f && Translate.Y == 0f;

    public float M11 => Scale.X;
    public float M12 => 0f;
    public float M13 => Translate.X;
    public float M21 => 0f;
    public float M22 => Scale.Y;
    public float M23 => Translate.Y;

    /// <summary>
    /// The six values are the 2x3 rows [M11 M12 M13] and [M21 M22 M23].
    /// </summary>
    public Matrix ToMatrix() => Matrix.FromRowMajorArray([Scale.X, 0f, Translate.X, 0f, Scale.Y, Translate.Y]);

    /// <summary>
    /// This transform, then <paramref name="next"/>: p * s1 * s2 + t1 * s2 + t2.
    /// </summary>
    public ScaleTranslateMatrix Apply(IScaleTranslateMatrix next) => new(
        new Vector(Scale.X * next.Scale.X, Scale.Y * next.Scale.Y),
        new Vector(Translate.X * next.Scale.X + next.Translate.X, Translate.Y * next.Scale.Y + next.Translate.Y));

    /// <summary>This transform first, then <paramref name="post"/>.</summary>
    public Matrix Multiply(IMatrix post) => Matrix.Multiply(this, post);

    /// <summary>
    /// Example: scale 2, translate 1 takes x = 3 to 7.
    /// </summary>
    public Point Transform(float x, float y) => new(x * Scale.X + Translate.X, y * Scale.Y + Translate.Y);

    public Point Transform(Point point) => Transform(point.X, point.Y);

    /// <summary>
    /// A size ignores translation and uses absolute scales, so a mirrored axis still gives a
    /// positive size.
    /// </summary>
    public Size Transform(Size size) => new(size.Width * Math.Abs(Scale.X), size.Height * Math.Abs(Scale.Y));

    /// <summary>A length scales by the mean of the two axis scales.</summary>
    public float Transform(float points) => points * (Math.Abs(Scale.X) + Math.Abs(Scale.Y)) / 2f;

    /// <summary>
    /// Only the two corners are mapped; the box stays axis-aligned because the transform has no
    /// rotation.
    /// </summary>
    public Extent Transform(Extent extent) => new(Transform(extent.TopLeft), Transform(extent.BottomRight));

    /// <summary>
    /// Returns a new array and leaves the input list unchanged.
    /// </summary>
    public IReadOnlyList<Point> Transform(IReadOnlyList<Point> points)
    {
        var result = new Point[points.Count];
        for (var i = 0; i < result.Length; i++)
            result[i] = Transform(points[i]);
        return result;
    }

    /// <summary>
    /// These conversions build a full Matrix first and share its layout rules.
    /// </summary>
    public float[][] ToColumnArrays() => ToMatrix().ToColumnArrays();

    public float[][] ToRowArrays(bool homogenize = false) => ToMatrix().ToRowArrays(homogenize);

    public float[] ToColumnMajorArray() => ToMatrix().ToColumnMajorArray();

    public float[] ToRowMajorArray(bool homogenize = false) => ToMatrix().ToRowMajorArray(homogenize);

    /// <summary>
    /// Any IMatrix with the same values counts, unlike Equals, which needs a ScaleTranslateMatrix
    /// with identical components.
    /// </summary>
    public bool IsEquivalent(object? other) => other is IMatrix matrix && ToMatrix().IsEquivalent(new Matrix(matrix));

    public bool IsEquivalent(object? other, Tolerance tolerance) => other is IMatrix matrix && ToMatrix().IsEquivalent(new Matrix(matrix), tolerance);

    public bool Equals(ScaleTranslateMatrix other) => Scale.Equals(other.Scale) && Translate.Equals(other.Translate);

    public override bool Equals(object? obj) => obj is ScaleTranslateMatrix other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Scale, Translate);

    public static bool operator ==(ScaleTranslateMatrix left, ScaleTranslateMatrix right) => left.Equals(right);

    public static bool operator !=(ScaleTranslateMatrix left, ScaleTranslateMatrix right) => !left.Equals(right);

    public override string ToString() => $"scale {Scale}, translate {Translate}";
}
