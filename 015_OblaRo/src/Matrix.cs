using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;

namespace OblaRo;

/// <summary>
/// Represents an affine transformation matrix for 2D space.
/// </summary>
/// <remarks>
/// The matrix is 3x3 and uses the following format:
/// <!--
/// | a00 a10 a20 |
/// | a01 a11 a21 |
/// | a02 a12 a22 |
/// -->
/// <img src="../media/foundation/matrix-arrangement-0.png"/>
/// <para>This notation includes the third dimension, where the third column represents translation.</para>
/// <img src="../media/foundation/matrix-arrangement-1.png"/>
/// </remarks>
public readonly struct Matrix
	: IMatrix, ITransform, IEquivalence
{
	#region Constructors

	/// <summary>
	/// Only the constructors set _isInitialized. default(Matrix) has every field zero and
	/// _isInitialized false, and every member then treats it as Identity, not as the zero matrix.
	/// </summary>
	public Matrix(float m11, float m12, float m13, float m21, float m22, float m23)
	{
		_m11 = m11;
		_m12 = m12;
		_m13 = m13;
		_m21 = m21;
		_m22 = m22;
		_m23 = m23;
		_isInitialized = true;
	}

	/// <summary>
	/// Creates a <see cref="Matrix"/> by copying the values of the specified <see cref="IMatrix"/>.
	/// </summary>
	/// <param name="matrix"></param>
	public Matrix(IMatrix matrix)
		: this(matrix.M11, matrix.M12, matrix.M13, matrix.M21, matrix.M22, matrix.M23)
	{
	}

	/// <summary>
	/// Creates a <see cref="Matrix"/> using the specified row major array.
	/// </summary>
	/// <param name="rowArrays"></param>
	public Matrix(float[][] rowArrays)
	{
		// Only the row count is checked. Each row needs at least three elements or indexing
		// throws, and extra elements are ignored.
		Guard.AreEqual(rowArrays.Length, 2, "count");

		_m11 = rowArrays[0][0];
		_m12 = rowArrays[0][1];
		_m13 = rowArrays[0][2];
		_m21 = rowArrays[1][0];
		_m22 = rowArrays[1][1];
		_m23 = rowArrays[1][2];
		_isInitialized = true;
	}

	#endregion

	#region IEquivalent, IMatrix implementations

	bool IEquivalence.IsEquivalent(object? other)
	{
		return other is Matrix matrix && IsEquivalent(matrix);
	}

	bool IEquivalence.IsEquivalent(object? other, Tolerance tolerance)
	{
		return other is Matrix matrix && IsEquivalent(matrix, tolerance);
	}

	/// <summary>
	/// Gets whether this instance is equivalent to another.
	/// </summary>
	/// <param name="other"></param>
	/// <returns></returns>
	public bool IsEquivalent(Matrix other)
	{
		return IsEquivalent(other, Tolerance.DefaultOffset);
	}

	/// <summary>
	/// Gets whether this instance is approximately equivalent to the other, using the specified tolerance.
	/// </summary>
	/// <param name="other"></param>
	/// <param name="tolerance"></param>
	/// <returns></returns>
	public bool IsEquivalent(Matrix other, Tolerance tolerance)
	{
		// Compares through the properties, so default(Matrix) is equivalent to Identity.
		return M11.IsEquivalent(other.M11, tolerance) && M12.IsEquivalent(other.M12, tolerance) && M13.IsEquivalent(other.M13, tolerance)
			&& M21.IsEquivalent(other.M21, tolerance) && M22.IsEquivalent(other.M22, tolerance) && M23.IsEquivalent(other.M23, tolerance);
	}

	/// <inheritdoc />
	public Matrix Multiply(IMatrix? post)
	{
		Guard.IsNotNull(post);

		return Multiply(this, post!);
	}

	/// <inheritdoc />
	public Matrix ToMatrix()
	{
		return this;
	}

	#endregion

	#region IPointTransform implementations

	/// <summary>
	/// Transforms the specified extent.
	/// </summary>
	/// <param name="extent"></param>
	/// <returns></returns>
	public Extent Transform(Extent extent)
	{
		// Only TopLeft and BottomRight are mapped, and the result is the axis-aligned box spanned
		// by those two points. Min and Abs normalize flips: scale (-2, 1) about the origin maps
		// (0, 0, 10, 5) to left -20, width 20.
		var np1 = Transform(extent.TopLeft);
		var np2 = Transform(extent.BottomRight);

		var left = Math.Min(np1.X, np2.X);
		var top = Math.Min(np1.Y, np2.Y);
		var width = Math.Abs(np2.X - np1.X);
		var height = Math.Abs(np2.Y - np1.Y);

		return new(left, top, width, height);
	}

	/// <summary>
	/// Transforms the specified point using this instance.
	/// </summary>
	/// <param name="point"></param>
	/// <returns></returns>
	public Point Transform(Point point)
	{
		// Checked before the uninitialized shortcut, so NaN or infinite coordinates are rejected
		// even by default(Matrix), which otherwise returns the point unchanged.
		Guard.IsNotNanOrInfinity(point.X, nameof(point));
		Guard.IsNotNanOrInfinity(point.Y, nameof(point));

		if (!_isInitialized)
		{
			return point;
		}

		// x' = m11*x + m12*y + m13 and y' = m21*x + m22*y + m23; e.g. a translation by (5, -2)
		// maps (1, 1) to (6, -1).
		return new
		(
			_m11 * point.X + _m12 * point.Y + _m13,
			_m21 * point.X + _m22 * point.Y + _m23
		);
	}

	/// <summary>
	/// Transforms multiple points.
	/// </summary>
	/// <param name="points"></param>
	/// <returns></returns>
	public IReadOnlyList<Point> Transform(IReadOnlyList<Point> points)
	{
		var transformed = new List<Point>(points.Count);

		foreach (var point in points)
		{
			transformed.Add(Transform(point));
		}

		return transformed;
	}

	/// <summary>
	/// Transforms the specified point using this instance.
	/// </summary>
	/// <param name="x"></param>
	/// <param name="y"></param>
	/// <returns></returns>
	public Point Transform(float x, float y)
	{
		return Transform(new Point(x, y));
	}

	/// <summary>
	/// Transforms the specified point using this instance (only scaling).
	/// </summary>
	/// <param name="size"></param>
	/// <returns></returns>
	public Size Transform(Size size)
	{
		// Translation shifts both corners equally, so only the linear part changes the size. Abs
		// keeps width and height non-negative under flips.
		return Transform(new Extent(size)).Size;
	}

	/// <summary>
	/// Scaling the specified number of points.
	/// </summary>
	/// <param name="points"></param>
	/// <returns></returns>
	public float Transform(float points)
	{
		if (!_isInitialized)
		{
			return Math.Abs(points);
		}

		// Only the vertical scale M22 is used; M11, rotation and translation are ignored. The
		// result is never negative, e.g. M22 = -2 and 3 points give 6.
		return Math.Abs(_m22 * points);
	}

	#endregion

	#region Equality and Hashing

	/// <inheritdoc/>
	public override bool Equals(object? obj) =>
		obj is Matrix other && Equals(this, other);

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// Hashing the properties, not the raw fields, gives default(Matrix) and Identity the same
		// hash, consistent with Equals treating them as equal.
		return HashCode.Combine(M11, M12, M13, M21, M22, M23);
	}

	/// <inheritdoc />
	public override string ToString()
	{
		// Prints three rows, including the homogeneous 0 0 1 row.
		var array = ToRowArrays(true);

		return MatrixHelper.AsString(array);
	}

	#endregion

	#region Operations

	/// <summary>
	/// Creates a new matrix containing the inverting of this matrix.
	/// </summary>
	/// <returns></returns>
	public Matrix Invert()
	{
		// default(Matrix) stands for Identity, whose inverse is Identity.
		if (!IsInitialized)
		{
			return Identity;
		}

		// Only the 2x2 linear part decides invertibility, so translation never makes a matrix
		// singular. Only an exact zero throws; nearly singular matrices yield very large entries.
		float det = _m11 * _m22 - _m12 * _m21;

		if (det == 0f)
		{
			throw new InvalidOperationException("Cannot invert a singular matrix.");
		}

		// Example: translation (3, 4) has det 1 and inverts to translation (-3, -4), and scale (2,
		// 4) has det 8 and inverts to scale (0.5, 0.25).
		float invDet = 1f / det;
		return new Matrix(
			 _m22 * invDet,
			-_m12 * invDet,
			 (_m12 * _m23 - _m13 * _m22) * invDet,

			-_m21 * invDet,
			 _m11 * invDet,
			 (_m13 * _m21 - _m11 * _m23) * invDet
		);
	}

	#endregion

	#region Statics

	/// <summary>
	/// Indicates whether two matrices exactly match.
	/// </summary>
	/// <returns>
	/// true if the two matrices are the same; otherwise, false.
	/// </returns>
	/// <param name="x">One of the matrices to compare.</param>
	/// <param name="y">The other matrix to compare.</param>
	public static bool Equals(Matrix x, Matrix y)
	{
		// Uses Tolerance.None, unlike IsEquivalent(Matrix), which uses Tolerance.DefaultOffset.
		return x.IsEquivalent(y, Tolerance.None);
	}

	/// <summary>
	/// Creates a new matrix from the specified array.
	/// </summary>
	/// <param name="rowMajorArray">
	/// An array containing 6 values representing the first 2 rows of the 3x3 matrix.
	/// <para>Element | Row | Column</para>
	/// <para>------- | --- | ------ </para>
	/// <para>[0]     | 1   | 1      </para>
	/// <para>[1]     | 1   | 2      </para>
	/// <para>[2]     | 1   | 3      </para>
	/// <para>[3]     | 2   | 1      </para>
	/// <para>[4]     | 2   | 2      </para>
	/// <para>[5]     | 2   | 3      </para>
	/// </param>
	/// <returns></returns>
	public static Matrix FromRowMajorArray(float[] rowMajorArray)
	{
		// Needs at least six elements. Extra elements, such as the homogeneous row from
		// ToRowMajorArray(true), are ignored.
		return new Matrix(
			rowMajorArray[0], rowMajorArray[1], rowMajorArray[2],
			rowMajorArray[3], rowMajorArray[4], rowMajorArray[5]
		);
	}

	/// <summary>
	/// Gets a new matrix by multiplying one matrix by another.
	/// </summary>
	/// <param name="b">
	/// The left-hand side of the multiplication.
	/// [c = b * a] [c = a post b]
	/// </param>
	/// <param name="a">
	/// The right-hand side of the multiplication.
	/// [c = b * a] [c = a post b]
	/// </param>
	/// <returns></returns>
	public static Matrix Multiply(IMatrix b, IMatrix a)
	{
		//  Multiply two matrices together and returns the resulting matrix.
		//  [ b11 b12    [ a11 a12
		//    b21 b22 ];   a21 a22 ]

		float m11 = (a.M11 * b.M11) + (a.M12 * b.M21);
		// The entries form the product a·b, so applying the result equals applying b first and
		// then a.
		float m12 = (a.M11 * b.M12) + (a.M12 * b.M22);
		// The translation is a's linear part applied to b's translation, plus a's own. With b a
		// translation by (5, 0) and a a scale of 2, m13 = 2*5 + 0 = 10, so (1, 0) maps to (12, 0).
		float m13 = (a.M11 * b.M13) + (a.M12 * b.M23) + a.M13;
		float m21 = (a.M21 * b.M11) + (a.M22 * b.M21);
		float m22 = (a.M21 * b.M12) + (a.M22 * b.M22);
		float m23 = (a.M21 * b.M13) + (a.M22 * b.M23) + a.M23;

		return new Matrix(m11, m12, m13, m21, m22, m23);
	}

	/// <summary>
	/// Multiplies a vector by a matrix.
	/// </summary>
	/// <param name="matrix"></param>
	/// <param name="vector"></param>
	/// <returns></returns>
	public static Vector Multiply(Matrix matrix, Vector vector)
	{
		// default(Matrix) leaves the vector unchanged.
		if (!matrix._isInitialized)
		{
			return vector;
		}

		// The translation column is added, so a Vector is mapped like a Point.
		return new Vector
		(
			matrix._m11 * vector.X + matrix._m12 * vector.Y + matrix._m13,
			matrix._m21 * vector.X + matrix._m22 * vector.Y + matrix._m23
		);
	}

	/// <summary>
	/// Creates a new matrix for scaling using the provided values.
	/// </summary>
	/// <param name="scale">An object containing the scale along the x-axis (Scale.X) and y-axis (Scale.Y).</param>
	/// <param name="center">A point that specifies the center of scaling.</param>
	/// <returns></returns>
	public static Matrix CreateScaleMatrix(Vector scale, Point center)
	{
		float m11 = scale.X;
		float m22 = scale.Y;
		// This translation keeps the center fixed: scale (2, 2) about (10, 10) gives m13 = m23 =
		// -10, and (10, 10) maps to (2*10 - 10, 2*10 - 10) = (10, 10).
		float m13 = center.X * (1f - scale.X);
		float m23 = center.Y * (1f - scale.Y);

		return new Matrix(m11, 0, m13, 0, m22, m23);
	}

	/// <summary>
	/// Creates a new matrix for translation using the provided values.
	/// </summary>
	/// <param name="translate">An object containing the offset along the x-axis (Translate.X) and y-axis (Translate.Y) by which to translate the matrix.</param>
	/// <returns></returns>
	public static Matrix CreateTranslationMatrix(Vector translate)
	{
		return new Matrix(1, 0, translate.X, 0, 1, translate.Y);
	}

	/// <summary>
	/// Creates a new matrix for rotation using the provided values.
	/// </summary>
	/// <param name="degreesClockwise">The degrees to rotate.</param>
	/// <param name="center">A point that specifies the center of rotation.</param>
	/// <returns></returns>
	public static Matrix CreateRotationMatrix(float degreesClockwise, Point center)
	{
		// With m12 = -sin and m21 = sin, 90 degrees maps (1, 0) to (0, 1), which is clockwise when
		// y grows downward. The float constant leaves small residues, so multiples of 90 degrees
		// are not exact.
		var qcos = (float)Math.Cos(degreesClockwise * DegreesToRadians);
		var qsin = (float)Math.Sin(degreesClockwise * DegreesToRadians);
		var m11 = qcos;
		var m12 = -qsin;
		// Chosen so the center maps to itself: center (10, 0) at 90 degrees gives m13 = 10 and m23
		// = -10, and (10, 0) maps to (0 + 10, 10 - 10) = (10, 0).
		var m13 = center.X * (1f - qcos) + center.Y * qsin;
		var m21 = qsin;
		var m22 = qcos;
		var m23 = center.Y * (1f - qcos) - center.X * qsin;

		return new Matrix(m11, m12, m13, m21, m22, m23);
	}

	/// <summary>
	/// Gets the translation required for a scale of the desired about the point of center.
	/// </summary>
	/// <param name="scale"></param>
	/// <param name="center"></param>
	/// <returns></returns>
	public static Vector GetTranslationForScale(Vector scale, Point center)
	{
		// Matches m13 and m23 of CreateScaleMatrix for the same arguments.
		return new Vector(
			center.X * (1f - scale.X),
			center.Y * (1f - scale.Y)
		);
	}

	/// <summary>
	/// Retrieves the translation required for a rotation of the desired about the point of center.
	/// </summary>
	/// <param name="degreesClockwise"></param>
	/// <param name="center"></param>
	/// <returns></returns>
	public static Vector GetTranslationForRotate(float degreesClockwise, Point center)
	{
		var qcos = (float)Math.Cos(degreesClockwise * DegreesToRadians);
		var qsin = (float)Math.Sin(degreesClockwise * DegreesToRadians);

		// Matches m13 and m23 of CreateRotationMatrix for the same arguments.
		return new Vector
		(
			center.X * (1f - qcos) + center.Y * qsin,
			center.Y * (1f - qcos) - center.X * qsin
		);
	}

	#endregion

	#region Operator overloads

	/// <inheritdoc cref="Multiply(IMatrix,IMatrix)"/>
	public static Matrix operator *(Matrix x, IMatrix y)
	{
		// x is passed as b, so x * y applies x first and then y.
		return Matrix.Multiply(x, y);
	}

	/// <inheritdoc cref="Multiply(IMatrix,IMatrix)"/>
	public static Matrix operator *(IMatrix x, Matrix y)
	{
		// Same order: x first, then y.
		return Multiply(x, y);
	}

	/// <inheritdoc cref="Multiply(Matrix,Vector)"/>
	public static Vector operator *(Matrix x, Vector v)
	{
		return Matrix.Multiply(x, v);
	}

	/// <inheritdoc/>
	public static bool operator ==(Matrix x, IMatrix y)
	{
		// object.Equals boxes x and calls Matrix.Equals, which matches only a Matrix. Another
		// IMatrix implementation with the same values compares unequal, and so does null.
		return object.Equals(x, y);
	}

	/// <inheritdoc/>
	public static bool operator ==(IMatrix x, Matrix y)
	{
		return object.Equals(x, y);
	}

	/// <inheritdoc/>
	public static bool operator !=(Matrix x, IMatrix y)
	{
		return !object.Equals(x, y);
	}

	/// <inheritdoc/>
	public static bool operator !=(IMatrix x, Matrix y)
	{
		return !object.Equals(x, y);
	}

	#endregion

	#region Properties

	/// <summary>
	/// Gets the identity matrix.
	/// </summary>
	public static Matrix Identity { get; } = new Matrix(1, 0, 0, 0, 1, 0);

	/// <summary>
	/// Gets whether this instance contains any values.
	/// </summary>
	public bool IsInitialized => _isInitialized;

	#endregion

	#region Members

	/// <summary>
	/// Returns a copy of this instance as a group of column arrays representing the whole matrix.
	/// </summary>
	/// <returns></returns>
	public float[][] ToColumnArrays()
	{
		// Three columns of two values each; the homogeneous row is never included.
		return new[] {
			new[] { M11, M21 },
			new[] { M12, M22 },
			new[] { M13, M23 }
		};
	}

	/// <summary>
	/// Returns a copy of this instance as a group of row arrays representing the whole matrix.
	/// </summary>
	/// <param name="homogenize">Indicates whether the array should contain additional columns to include the third dimension.</param>
	/// <returns></returns>
	public float[][] ToRowArrays(bool homogenize = false)
	{
		if (!homogenize)
		{
			return new[] {
				new[] { M11, M12, M13 },
				new[] { M21, M22, M23 }
			};
		}

		return new[] {
			new[] { M11, M12, M13 },
			new[] { M21, M22, M23 },
			new[] { 0f, 0f, 1f }
		};
	}

	/// <summary>
	/// Returns a copy of this instance as a single column major array representing the whole matrix.
	/// <para>Element | Row | Column</para>
	/// <para>------- | --- | ------</para>
	/// <para>[0]     | 1   | 1     </para>
	/// <para>[1]     | 2   | 1     </para>
	/// <para>[2]     | 1   | 2     </para>
	/// <para>[3]     | 2   | 2     </para>
	/// <para>[4]     | 1   | 3     </para>
	/// <para>[5]     | 2   | 3     </para>
	/// </summary>
	/// <returns></returns>
	public float[] ToColumnMajorArray()
	{
		return new[]
		{
			M11, M21, M12, M22, M13, M23
		};
	}

	/// <summary>
	/// Returns a copy of this instance as a single row major array representing the whole matrix.
	/// <para>Element | Row | Column</para>
	/// <para>------- | --- | ------</para>
	/// <para>[0]     | 1   | 1     </para>
	/// <para>[1]     | 1   | 2     </para>
	/// <para>[2]     | 1   | 3     </para>
	/// <para>[3]     | 2   | 1     </para>
	/// <para>[4]     | 2   | 2     </para>
	/// <para>[5]     | 2   | 3     </para>
	/// </summary>
	/// <param name="homogenize">
	/// Indicates whether the array should contain additional columns to include the third dimension.
	/// </param>
	/// <returns></returns>
	public float[] ToRowMajorArray(bool homogenize = false)
	{
		if (!homogenize)
		{
			return new[]
			{
				M11, M12, M13, M21, M22, M23
			};
		}

		return new[]
		{
			M11, M12, M13, M21, M22, M23, 0f, 0f, 1f
		};
	}

	/// <summary>
	/// Throws InvalidOperationException for a singular matrix, as Invert does.
	/// </summary>
	ITransform ITransform.Inverse => Invert();

	/// <summary>
	/// Gets whether this instance represents the default to contain the neutral element of the identity matrix.
	/// </summary>
	public bool IsIdentity
	{
		get
		{
			// default(Matrix) counts as identity. Initialized matrices use the default tolerance,
			// so near-identity values also count.
			return IsInitialized ? IsEquivalent(Identity) : true;
		}
	}

	/// <summary>
	/// Gets the first value of the first row of the matrix.
	/// </summary>
	public float M11
	{
		// Uninitialized getters return identity values: 1 on the diagonal, 0 elsewhere.
		get => _isInitialized ? _m11 : 1f;
	}

	/// <summary>
	/// Gets the first value of the second row of the matrix.
	/// </summary>
	public float M21
	{
		get => _isInitialized ? _m21 : 0f;
	}

	/// <summary>
	/// Gets the second value of the first row of the matrix.
	/// </summary>
	public float M12
	{
		get => _isInitialized ? _m12 : 0f;
	}

	/// <summary>
	/// Gets the second value of the second row of the matrix.
	/// </summary>
	public float M22
	{
		get => _isInitialized ? _m22 : 1f;
	}

	/// <summary>
	/// Gets the third value of the first row of the matrix.
	/// </summary>
	public float M13
	{
		get => _isInitialized ? _m13 : 0f;
	}

	/// <summary>
	/// Gets the third value of the second row of the matrix.
	/// </summary>
	public float M23
	{
		get => _isInitialized ? _m23 : 0f;
	}

	#endregion

	#region Fields

	/// <summary>
	/// π/180 rounded to six significant digits.
	/// </summary>
	private const float DegreesToRadians = 0.0174533f;

	private readonly float _m11;
	private readonly float _m12;
	private readonly float _m13;
	private readonly float _m21;
	private readonly float _m22;
	private readonly float _m23;

	/// <summary>
	/// False only for default(Matrix) or other zero-initialized storage, such as the elements of a
	/// new Matrix[n].
	/// </summary>
	private readonly bool _isInitialized;

	#endregion
}
