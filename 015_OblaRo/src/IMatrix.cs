/*
 * Declares a matrix with six float components, multiplication, inversion, and export to
 * row-ordered or column-ordered float arrays.
 */
namespace OblaRo;

public interface IMatrix
    : ITransform, IEquivalence
{
    Matrix Multiply(IMatrix post);
    float[][] ToColumnArrays();
    float[][] ToRowArrays(bool homogenize = false);
    float[] ToColumnMajorArray();
    float[] ToRowMajorArray(bool homogenize = false);
    Matrix Invert();

    float M11 { get; }
    float M21 { get; }
    float M12 { get; }
    float M22 { get; }
    float M13 { get; }
    float M23 { get; }
}
