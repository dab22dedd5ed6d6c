/*
 * Binds CoreGraphics functions for opening PDF documents from data providers, reading page
 * geometry, drawing pages into bitmap contexts and building images from raw pixel memory. Each
 * function is resolved once into a static delegate field at type initialization, and the public
 * methods forward to it, converting bool arguments to the one-byte native Boolean. The two structs
 * mirror CGRect and CGAffineTransform and cross into native code by value, so their field order
 * and double-width fields must match the native layout. Objects from Create calls are released
 * through the matching Release wrapper, while page handles from CGPDFDocumentGetPage are borrowed
 * from their document.
 */
using static OblaRo.Interop.Dlsym;


#pragma warning disable CA1416


namespace OblaRo.Interop;


/// <summary>CoreGraphics primitives needed by the MacOs platform: PDF geometry, contexts, and images.</summary>
internal static class CG
{
   const string Lib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

   /// <summary>
   /// Field order is origin x, origin y, width, height, matching the native origin-then-size
   /// layout; reordering the fields would corrupt every rect that crosses the boundary.
   /// </summary>
   public readonly struct CGRect(double x, double y, double width, double height)
   {
      public readonly double X = x;
      public readonly double Y = y;
      public readonly double Width = width;
      public readonly double Height = height;
   }


   /// <summary>
   /// Fields follow the native order a, b, c, d, tx, ty; there is no constructor, so nonzero values
   /// only come back from native calls such as CGPDFPageGetDrawingTransform.
   /// </summary>
   public readonly struct CGAffineTransform
   {
      public readonly double A, B, C, D, Tx, Ty;
   }


   /// <summary>
   /// Box selectors for CGPDFPageGetBoxRect and CGPDFPageGetDrawingTransform.
   /// </summary>
   public const int kCGPDFMediaBox = 0;
   public const int kCGPDFCropBox = 1;

   public const int kCGInterpolationHigh = 3;

   // kCGBitmapByteOrder32Little with kCGImageAlphaPremultipliedFirst: BGRA.
   public const uint BitmapInfoBgraPremultiplied = 0x2002;

   // kCGBitmapByteOrder32Big with kCGImageAlphaLast: RGBA.
   public const uint BitmapInfoRgbaLast = 0x4003;

   public const int kCGRenderingIntentDefault = 0;

   /// <summary>
   /// The release fields share ReleaseFn but are bound to distinct symbols, so each object kind
   /// must be released through its own wrapper.
   /// </summary>
   static readonly DataProviderCreateWithCFDataFn _dataProviderCreate = Dlsym.Function<DataProviderCreateWithCFDataFn>(Lib, "CGDataProviderCreateWithCFData");
   static readonly ReleaseFn _dataProviderRelease = Dlsym.Function<ReleaseFn>(Lib, "CGDataProviderRelease");
   static readonly PdfDocumentCreateWithProviderFn _pdfDocumentCreate = Dlsym.Function<PdfDocumentCreateWithProviderFn>(Lib, "CGPDFDocumentCreateWithProvider");
   static readonly ReleaseFn _pdfDocumentRelease = Dlsym.Function<ReleaseFn>(Lib, "CGPDFDocumentRelease");
   static readonly PdfDocumentGetNumberOfPagesFn _pdfDocumentGetNumberOfPages = Dlsym.Function<PdfDocumentGetNumberOfPagesFn>(Lib, "CGPDFDocumentGetNumberOfPages");
   static readonly PdfDocumentGetPageFn _pdfDocumentGetPage = Dlsym.Function<PdfDocumentGetPageFn>(Lib, "CGPDFDocumentGetPage");
   static readonly PdfPageGetBoxRectFn _pdfPageGetBoxRect = Dlsym.Function<PdfPageGetBoxRectFn>(Lib, "CGPDFPageGetBoxRect");
   static readonly PdfPageGetRotationAngleFn _pdfPageGetRotationAngle = Dlsym.Function<PdfPageGetRotationAngleFn>(Lib, "CGPDFPageGetRotationAngle");
   static readonly PdfPageGetDrawingTransformFn _pdfPageGetDrawingTransform = Dlsym.Function<PdfPageGetDrawingTransformFn>(Lib, "CGPDFPageGetDrawingTransform");
   static readonly ColorSpaceCreateDeviceRgbFn _colorSpaceCreateDeviceRgb = Dlsym.Function<ColorSpaceCreateDeviceRgbFn>(Lib, "CGColorSpaceCreateDeviceRGB");
   static readonly ReleaseFn _colorSpaceRelease = Dlsym.Function<ReleaseFn>(Lib, "CGColorSpaceRelease");
   static readonly BitmapContextCreateFn _bitmapContextCreate = Dlsym.Function<BitmapContextCreateFn>(Lib, "CGBitmapContextCreate");
   static readonly BitmapContextCreateImageFn _bitmapContextCreateImage = Dlsym.Function<BitmapContextCreateImageFn>(Lib, "CGBitmapContextCreateImage");
   static readonly ReleaseFn _contextRelease = Dlsym.Function<ReleaseFn>(Lib, "CGContextRelease");
   static readonly ContextSetRgbFillColorFn _contextSetRgbFillColor = Dlsym.Function<ContextSetRgbFillColorFn>(Lib, "CGContextSetRGBFillColor");
   static readonly ContextFillRectFn _contextFillRect = Dlsym.Function<ContextFillRectFn>(Lib, "CGContextFillRect");
   static readonly ContextScaleCtmFn _contextScaleCtm = Dlsym.Function<ContextScaleCtmFn>(Lib, "CGContextScaleCTM");
   static readonly ContextConcatCtmFn _contextConcatCtm = Dlsym.Function<ContextConcatCtmFn>(Lib, "CGContextConcatCTM");
   static readonly ContextSetInterpolationQualityFn _contextSetInterpolationQuality = Dlsym.Function<ContextSetInterpolationQualityFn>(Lib, "CGContextSetInterpolationQuality");
   static readonly ContextSetShouldAntialiasFn _contextSetShouldAntialias = Dlsym.Function<ContextSetShouldAntialiasFn>(Lib, "CGContextSetShouldAntialias");
   static readonly ContextDrawPdfPageFn _contextDrawPdfPage = Dlsym.Function<ContextDrawPdfPageFn>(Lib, "CGContextDrawPDFPage");
   static readonly DataProviderCreateWithDataFn _dataProviderCreateWithData = Dlsym.Function<DataProviderCreateWithDataFn>(Lib, "CGDataProviderCreateWithData");
   static readonly ImageCreateFn _imageCreate = Dlsym.Function<ImageCreateFn>(Lib, "CGImageCreate");


   /// <summary>
   /// The provider reads from the given CFData; the caller owns the returned provider and releases
   /// it with CGDataProviderRelease.
   /// </summary>
   public static nint CGDataProviderCreateWithCFData(nint data) => _dataProviderCreate(data);

   public static void CGDataProviderRelease(nint provider) => _dataProviderRelease(provider);


   /// <summary>
   /// Returns zero when the data is not a readable PDF; a nonzero document is released with
   /// CGPDFDocumentRelease.
   /// </summary>
   public static nint CGPDFDocumentCreateWithProvider(nint provider) => _pdfDocumentCreate(provider);

   public static void CGPDFDocumentRelease(nint document) => _pdfDocumentRelease(document);

   public static nint CGPDFDocumentGetNumberOfPages(nint document) => _pdfDocumentGetNumberOfPages(document);

   /// <summary>
   /// Page numbers start at 1, and an out-of-range number returns zero. The page belongs to the
   /// document, so it is not released and must not outlive the document.
   /// </summary>
   public static nint CGPDFDocumentGetPage(nint document, nint pageNumber) => _pdfDocumentGetPage(document, pageNumber);


   public static CGRect CGPDFPageGetBoxRect(nint page, int box) => _pdfPageGetBoxRect(page, box);

   /// <summary>
   /// Returns the page's own rotation in degrees, a multiple of 90.
   /// </summary>
   public static int CGPDFPageGetRotationAngle(nint page) => _pdfPageGetRotationAngle(page);

   /// <summary>
   /// Builds the transform that maps the chosen box into rect, applying rotate degrees, a multiple
   /// of 90, on top of the page's own rotation; with preserveAspectRatio the box keeps its
   /// proportions inside rect.
   /// </summary>
   public static CGAffineTransform CGPDFPageGetDrawingTransform(nint page, int box, CGRect rect, int rotate, bool preserveAspectRatio) =>
      _pdfPageGetDrawingTransform(page, box, rect, rotate, (byte)(preserveAspectRatio ? 1 : 0));


   public static nint CGColorSpaceCreateDeviceRGB() => _colorSpaceCreateDeviceRgb();

   public static void CGColorSpaceRelease(nint colorSpace) => _colorSpaceRelease(colorSpace);


   /// <summary>
   /// Passing zero for data lets CoreGraphics allocate the pixel buffer. bytesPerRow must cover
   /// width pixels: 100 pixels at 8 bits per component in either 32-bit layout above need at least
   /// 400 bytes. bitmapInfo takes one of the layout constants declared above.
   /// </summary>
   public static nint CGBitmapContextCreate(nint data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, nint colorSpace, uint bitmapInfo) =>
      _bitmapContextCreate(data, width, height, bitsPerComponent, bytesPerRow, colorSpace, bitmapInfo);

   public static nint CGBitmapContextCreateImage(nint context) => _bitmapContextCreateImage(context);

   public static void CGContextRelease(nint context) => _contextRelease(context);

   /// <summary>
   /// Components run from 0 to 1, so (1, 1, 1, 1) is opaque white.
   /// </summary>
   public static void CGContextSetRGBFillColor(nint context, double red, double green, double blue, double alpha) => _contextSetRgbFillColor(context, red, green, blue, alpha);

   public static void CGContextFillRect(nint context, CGRect rect) => _contextFillRect(context, rect);

   /// <summary>
   /// Scaling by (2, 2) makes one user-space unit cover two pixels in each direction, which doubles
   /// the resolution at which a following page draw renders.
   /// </summary>
   public static void CGContextScaleCTM(nint context, double sx, double sy) => _contextScaleCtm(context, sx, sy);

   /// <summary>
   /// Concatenation multiplies onto the current transform, so the order of ScaleCTM and ConcatCTM
   /// calls changes the result.
   /// </summary>
   public static void CGContextConcatCTM(nint context, CGAffineTransform transform) => _contextConcatCtm(context, transform);

   public static void CGContextSetInterpolationQuality(nint context, int quality) => _contextSetInterpolationQuality(context, quality);

   public static void CGContextSetShouldAntialias(nint context, bool shouldAntialias) => _contextSetShouldAntialias(context, (byte)(shouldAntialias ? 1 : 0));

   /// <summary>
   /// Drawing uses the context's current transform, interpolation and antialias settings, so those
   /// must be set before this call.
   /// </summary>
   public static void CGContextDrawPDFPage(nint context, nint page) => _contextDrawPdfPage(context, page);


   /// <summary>
   /// No info pointer or release callback is registered, so CoreGraphics never frees the memory at
   /// data; the caller must keep it allocated and unmoved for as long as the provider or any image
   /// made from it is in use.
   /// </summary>
   public static nint CGDataProviderCreateWithData(nint data, nint size) => _dataProviderCreateWithData(nint.Zero, data, size, nint.Zero);

   /// <summary>
   /// Fixes the decode array to none, interpolation to off and the rendering intent to the default.
   /// For the 32-bit layouts above, bitsPerComponent is 8 and bitsPerPixel is 32, and the provider
   /// must supply at least bytesPerRow times height bytes.
   /// </summary>
   public static nint CGImageCreate(nint width, nint height, nint bitsPerComponent, nint bitsPerPixel, nint bytesPerRow, nint colorSpace, uint bitmapInfo, nint provider) =>
      _imageCreate(width, height, bitsPerComponent, bitsPerPixel, bytesPerRow, colorSpace, bitmapInfo, provider, nint.Zero, 0, kCGRenderingIntentDefault);


   #region Delegates


   delegate nint BitmapContextCreateFn(nint data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, nint colorSpace, uint bitmapInfo);

   delegate nint BitmapContextCreateImageFn(nint context);

   delegate nint ColorSpaceCreateDeviceRgbFn();

   delegate void ContextConcatCtmFn(nint context, CGAffineTransform transform);

   delegate void ContextDrawPdfPageFn(nint context, nint page);

   delegate void ContextFillRectFn(nint context, CGRect rect);

   delegate void ContextScaleCtmFn(nint context, double sx, double sy);

   delegate void ContextSetInterpolationQualityFn(nint context, int quality);

   delegate void ContextSetRgbFillColorFn(nint context, double red, double green, double blue, double alpha);

   delegate void ContextSetShouldAntialiasFn(nint context, byte shouldAntialias);

   delegate nint DataProviderCreateWithCFDataFn(nint data);

   delegate nint DataProviderCreateWithDataFn(nint info, nint data, nint size, nint releaseData);

   /// <summary>
   /// decode is a pointer to an optional float array, and shouldInterpolate is the one-byte native
   /// Boolean.
   /// </summary>
   delegate nint ImageCreateFn(nint width, nint height, nint bitsPerComponent, nint bitsPerPixel, nint bytesPerRow, nint colorSpace, uint bitmapInfo, nint provider, nint decode, byte shouldInterpolate, int intent);

   delegate nint PdfDocumentCreateWithProviderFn(nint provider);

   delegate nint PdfDocumentGetNumberOfPagesFn(nint document);

   delegate nint PdfDocumentGetPageFn(nint document, nint pageNumber);

   delegate CGRect PdfPageGetBoxRectFn(nint page, int box);

   delegate CGAffineTransform PdfPageGetDrawingTransformFn(nint page, int box, CGRect rect, int rotate, byte preserveAspectRatio);

   delegate int PdfPageGetRotationAngleFn(nint page);

   delegate void ReleaseFn(nint obj);


   #endregion
}
