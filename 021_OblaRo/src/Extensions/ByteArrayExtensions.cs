namespace OblaRo.Extensions;

public static class ByteArrayExtensions
{
    /// <summary>
    /// The bytes as lowercase hexadecimal, two digits a byte (an MD5 hash gives 32 characters).
    /// </summary>
    public static string ToHex(this byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
