// Stand-in for LibHeifSharp (not served here): a HEIF/HEIC file read into memory; decoding goes through Magick.NET.
namespace LibHeifSharp;

public sealed class HeifContext : IDisposable
{
    public HeifContext(string fileName) : this(File.ReadAllBytes(fileName))
    {
    }

    public HeifContext(byte[] bytes) => Bytes = bytes;

    internal byte[] Bytes { get; }

    /// <summary>The primary image, the one a viewer shows.</summary>
    public HeifImageHandle GetPrimaryImageHandle() => new(Bytes);

    public void Dispose()
    {
    }
}
