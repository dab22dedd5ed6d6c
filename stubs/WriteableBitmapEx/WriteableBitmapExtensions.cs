// Stand-in for WriteableBitmapEx (not served here): the extension class of WriteableBitmap, with the two
// drawing members OblaRo's waveform renderer calls, Clear and DrawLine, on 32-bit BGRA bitmaps (colors are
// ARGB ints); the macOS program also names the class to find this assembly.
namespace System.Windows.Media.Imaging;

public static class WriteableBitmapExtensions
{
    /// <summary>Sets every pixel to transparent black.</summary>
    public static unsafe void Clear(this WriteableBitmap bmp)
    {
        bmp.Lock();
        try
        {
            var length = bmp.BackBufferStride * bmp.PixelHeight;
            new Span<byte>((void*)bmp.BackBuffer, length).Clear();
            bmp.AddDirtyRect(new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
        }
        finally
        {
            bmp.Unlock();
        }
    }

    /// <summary>
    /// Draws a one-pixel line from (x1, y1) to (x2, y2); pixels outside the bitmap, or outside
    /// <paramref name="clipRect"/> when one is given, are skipped.
    /// </summary>
    public static unsafe void DrawLine(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, int color, Rect? clipRect = null)
    {
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        var clip = clipRect ?? new Rect(0, 0, w, h);
        bmp.Lock();
        try
        {
            var pixels = (int*)bmp.BackBuffer;
            var stride = bmp.BackBufferStride / 4;
            int dx = Math.Abs(x2 - x1), dy = -Math.Abs(y2 - y1);
            int sx = x1 < x2 ? 1 : -1, sy = y1 < y2 ? 1 : -1;
            int err = dx + dy, x = x1, y = y1;
            while (true)
            {
                if (x >= 0 && y >= 0 && x < w && y < h && clip.Contains(x, y))
                    pixels[y * stride + x] = color;
                if (x == x2 && y == y2)
                    break;
                var e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
            }

            int left = Math.Clamp(Math.Min(x1, x2), 0, w), top = Math.Clamp(Math.Min(y1, y2), 0, h);
            int right = Math.Clamp(Math.Max(x1, x2) + 1, 0, w), bottom = Math.Clamp(Math.Max(y1, y2) + 1, 0, h);
            if (right > left && bottom > top)
                bmp.AddDirtyRect(new Int32Rect(left, top, right - left, bottom - top));
        }
        finally
        {
            bmp.Unlock();
        }
    }
}
