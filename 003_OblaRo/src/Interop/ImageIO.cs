/*
 * Exposes ImageIO image sources and destinations and the CoreGraphics image accessors as thin
 * wrappers over functions and option-key constants resolved through Dlsym. Callers use the source
 * functions and keys to read images, thumbnails and properties, and use EncodePng to turn a
 * CGImage into PNG bytes. EncodePng creates a mutable CFData, points a one-image PNG destination
 * at it, adds the image and finalizes it. It then copies the bytes into a read-only MemoryStream
 * and releases the CoreFoundation objects it created.
 */
using System;

namespace OblaRo.Interop;

/// <summary>
/// Bindings to ImageIO's image source and destination API, plus the CoreGraphics image accessors.
/// </summary>
internal static class ImageIO
{
    private const string Lib = "/System/Library/Frameworks/ImageIO.framework/ImageIO";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    /// <summary>
    /// These keys are CFString constants owned by the framework. They are passed as dictionary keys
    /// and are not released.
    /// </summary>
    public static readonly nint kCGImageSourceCreateThumbnailFromImageAlways =
        Dlsym.Constant(Lib, "kCGImageSourceCreateThumbnailFromImageAlways");
    public static readonly nint kCGImageSourceCreateThumbnailWithTransform =
        Dlsym.Constant(Lib, "kCGImageSourceCreateThumbnailWithTransform");
    public static readonly nint kCGImageSourceThumbnailMaxPixelSize =
        Dlsym.Constant(Lib, "kCGImageSourceThumbnailMaxPixelSize");

    public static readonly nint kCGImagePropertyPixelWidth = Dlsym.Constant(Lib, "kCGImagePropertyPixelWidth");
    public static readonly nint kCGImagePropertyPixelHeight = Dlsym.Constant(Lib, "kCGImagePropertyPixelHeight");
    public static readonly nint kCGImagePropertyOrientation = Dlsym.Constant(Lib, "kCGImagePropertyOrientation");

    private static readonly CreateWithFn _createWithUrl = Dlsym.Function<CreateWithFn>(Lib, "CGImageSourceCreateWithURL");
    private static readonly CreateWithFn _createWithData = Dlsym.Function<CreateWithFn>(Lib, "CGImageSourceCreateWithData");
    private static readonly CreateAtIndexFn _createThumbnail = Dlsym.Function<CreateAtIndexFn>(Lib, "CGImageSourceCreateThumbnailAtIndex");
    private static readonly CreateAtIndexFn _createImage = Dlsym.Function<CreateAtIndexFn>(Lib, "CGImageSourceCreateImageAtIndex");
    private static readonly CreateAtIndexFn _copyProperties = Dlsym.Function<CreateAtIndexFn>(Lib, "CGImageSourceCopyPropertiesAtIndex");

    private static readonly DestinationCreateFn _destinationCreate = Dlsym.Function<DestinationCreateFn>(Lib, "CGImageDestinationCreateWithData");
    private static readonly DestinationAddImageFn _destinationAddImage = Dlsym.Function<DestinationAddImageFn>(Lib, "CGImageDestinationAddImage");
    private static readonly DestinationFinalizeFn _destinationFinalize = Dlsym.Function<DestinationFinalizeFn>(Lib, "CGImageDestinationFinalize");

    private static readonly ImageGetDimensionFn _imageGetWidth = Dlsym.Function<ImageGetDimensionFn>(CoreGraphics, "CGImageGetWidth");
    private static readonly ImageGetDimensionFn _imageGetHeight = Dlsym.Function<ImageGetDimensionFn>(CoreGraphics, "CGImageGetHeight");
    private static readonly ImageReleaseFn _imageRelease = Dlsym.Function<ImageReleaseFn>(CoreGraphics, "CGImageRelease");

    /// <summary>
    /// The PNG type identifier is created once when the class initializes and is shared by every
    /// EncodePng call.
    /// </summary>
    private static readonly nint _pngType = CF.String("public.png");

    public static nint CGImageSourceCreateWithURL(nint url, nint options) => _createWithUrl(url, options);
    public static nint CGImageSourceCreateWithData(nint data, nint options) => _createWithData(data, options);
    /// <summary>
    /// The index is the zero-based image position within the source. Each returned object follows
    /// CoreFoundation's create and copy rule, so the caller releases it.
    /// </summary>
    public static nint CGImageSourceCreateThumbnailAtIndex(nint source, nint index, nint options) => _createThumbnail(source, index, options);
    public static nint CGImageSourceCreateImageAtIndex(nint source, nint index, nint options) => _createImage(source, index, options);
    public static nint CGImageSourceCopyPropertiesAtIndex(nint source, nint index, nint options) => _copyProperties(source, index, options);

    public static nint CGImageDestinationCreateWithData(nint data, nint type, nint count, nint options) => _destinationCreate(data, type, count, options);
    public static void CGImageDestinationAddImage(nint dest, nint image, nint properties) => _destinationAddImage(dest, image, properties);
    /// <summary>
    /// The native Boolean arrives as a byte, and any nonzero value counts as success.
    /// </summary>
    public static bool CGImageDestinationFinalize(nint dest) => _destinationFinalize(dest) != 0;

    public static nint CGImageGetWidth(nint image) => _imageGetWidth(image);
    public static nint CGImageGetHeight(nint image) => _imageGetHeight(image);
    public static void CGImageRelease(nint image) => _imageRelease(image);

    /// <summary>
    /// Encodes the image as PNG in memory.
    /// </summary>
    public static System.IO.MemoryStream EncodePng(nint image)
    {
        // A capacity of zero lets the data grow without a fixed limit.
        var data = CF.CFDataCreateMutable(IntPtr.Zero, 0);
        try
        {
            // A count of 1 declares that exactly one image is added before finalizing.
            var destination = CGImageDestinationCreateWithData(data, _pngType, 1, IntPtr.Zero);
            if (destination == IntPtr.Zero)
            {
                throw new Exception("Failed to create PNG encoder.");
            }
            try
            {
                CGImageDestinationAddImage(destination, image, IntPtr.Zero);
                // Finalize writes the encoded PNG into data. A false result throws, and the
                // finally still releases the destination.
                if (!CGImageDestinationFinalize(destination))
                {
                    throw new Exception("Failed to encode the image as PNG.");
                }
            }
            finally
            {
                CF.CFRelease(destination);
            }

            // The data is read after the destination is released. Its bytes are copied into a
            // managed array so the stream stays usable once data is released below.
            var length = (int)CF.CFDataGetLength(data);
            var bytes = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(CF.CFDataGetBytePtr(data), bytes, 0, length);
            // The stream is read-only, starts at position zero and covers the whole copied array.
            return new System.IO.MemoryStream(bytes, writable: false);
        }
        finally
        {
            CF.CFRelease(data);
        }
    }

    private delegate nint CreateWithFn(nint urlOrData, nint options);

    private delegate nint CreateAtIndexFn(nint source, nint index, nint options);

    private delegate nint DestinationCreateFn(nint data, nint type, nint count, nint options);

    private delegate void DestinationAddImageFn(nint dest, nint image, nint properties);

    /// <summary>
    /// The C Boolean return is declared as a single byte, which EncodePng's wrapper turns into
    /// bool.
    /// </summary>
    private delegate byte DestinationFinalizeFn(nint dest);

    private delegate nint ImageGetDimensionFn(nint image);

    private delegate void ImageReleaseFn(nint image);
}
