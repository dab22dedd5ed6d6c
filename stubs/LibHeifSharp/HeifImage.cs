// Stand-in for LibHeifSharp (not served here): decoded pixels in unmanaged memory, freed on Dispose.
using System.Runtime.InteropServices;

namespace LibHeifSharp;

public sealed class HeifImage : IDisposable
{
    private IntPtr _pixels;

    internal HeifImage(int width, int height, byte[] rgba)
    {
        Width = width;
        Height = height;
        _pixels = Marshal.AllocHGlobal(rgba.Length);
        Marshal.Copy(rgba, 0, _pixels, rgba.Length);
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>The interleaved RGBA plane, 4 bytes a pixel, rows without padding.</summary>
    public HeifPlaneData GetPlane(HeifChannel channel)
    {
        ObjectDisposedException.ThrowIf(_pixels == IntPtr.Zero, this);
        return new HeifPlaneData(_pixels, Width * 4);
    }

    public void Dispose()
    {
        Marshal.FreeHGlobal(_pixels);
        _pixels = IntPtr.Zero;
    }
}
