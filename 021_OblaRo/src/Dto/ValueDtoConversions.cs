namespace OblaRo.Dto;

public static class ValueDtoConversions
{
    /// <summary>
    /// The value as a present <see cref="ValueDto{T}"/>, the form settings are written in.
    /// </summary>
    public static ValueDto<T> ToDto<T>(this T value) where T : struct => new(value);
}
