namespace OblaRo.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// True for the integer types (enums excluded).
    /// </summary>
    public static bool IsIntType(this Type type)
        => type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
        || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte);

    /// <summary>
    /// True for the floating point and decimal types.
    /// </summary>
    public static bool IsFloatType(this Type type)
        => type == typeof(float) || type == typeof(double) || type == typeof(decimal);

    public static bool IsNumericType(this Type type) => type.IsIntType() || type.IsFloatType();
}
