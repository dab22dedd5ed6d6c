// Stand-in for LibHeifSharp (not served here): where a plane's pixels start and how many bytes a row takes.
namespace LibHeifSharp;

public readonly struct HeifPlaneData
{
    internal HeifPlaneData(IntPtr scan0, int stride)
    {
        Scan0 = scan0;
        Stride = stride;
    }

    public IntPtr Scan0 { get; }

    public int Stride { get; }
}
