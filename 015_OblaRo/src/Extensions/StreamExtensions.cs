using System.Text;

namespace OblaRo.Extensions;

public static class StreamExtensions
{
    /// <summary>
    /// A UTF-8 writer on the stream; unless <paramref name="leaveOpen"/>, disposing it closes the
    /// stream.
    /// </summary>
    public static StreamWriter CreateTextWriter(this Stream stream, bool leaveOpen)
        => new(stream, new UTF8Encoding(false), -1, leaveOpen);
}
