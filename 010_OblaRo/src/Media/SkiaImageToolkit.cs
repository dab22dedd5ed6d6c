/*
 * Image helpers built on Skia: CreateImage renders a solid-colour image and returns it PNG-encoded
 * in memory. Rasterizer exposes the image rasterizer, resolved lazily on first access. The
 * command, navigation and media services are kept as protected properties for derived types.
 */
using OblaRo.Commands;
using OblaRo.Graphics;
using OblaRo.Graphics.Rendering;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using System;
using System.IO;
using System.Numerics;
using System.Text;

namespace OblaRo.Media;

[ServiceRegistration(CreationPolicy.Transient, typeof(IImageToolkit))]
public class SkiaImageToolkit : ServiceBase, IImageToolkit
{
	public SkiaImageToolkit(
		ICommandManager commandManager,
		INavigationService navService,
		IMediaProvider mediaProvider,
		Lazy<IImageRasterizer> imageRasterizer,
		Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
	{
		_imageRasterizer = imageRasterizer;
		MediaProvider = mediaProvider;
		CommandManager = commandManager;
		NavigationService = navService;
	}

	/// <summary>
	/// Non-positive sides throw before any Skia allocation; for example, a 4x2 request yields a PNG
	/// stream whose decoded image is 4x2 of the fill colour.
	/// </summary>
	public Raster CreateImage(Color fillColor, SizeI resolution)
	{
		if (resolution.Width <= 0 || resolution.Height <= 0)
			throw new ArgumentOutOfRangeException(nameof(resolution));

		var info = new SKImageInfo(resolution.Width, resolution.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
		using var surface = SKSurface.Create(info);
		if (surface == null)
			throw new InvalidOperationException("Failed to create Skia surface.");

		// Fill solid color (premultiplied RGBA8888)
		var skColor = fillColor.ToSKColor();
		surface.Canvas.Clear(skColor);

		// Snapshot -> encode PNG
		surface.Canvas.Flush();
		using var image = surface.Snapshot();
		using var data = image.Encode(SKEncodedImageFormat.Png, 100); // quality ignored for PNG
		if (data == null)
			throw new InvalidOperationException("Failed to encode PNG.");

		// The stream is not disposed here: it belongs to the returned Raster and is rewound to 0
		// so readers start at the PNG header.
		var ms = new MemoryStream();
		data.SaveTo(ms);
		ms.Position = 0;

		return new Raster
		{
			Stream = ms,
			Resolution = resolution,
			Encoding = RasterEncoding.Png,
			PixelFormat = RasterPixelFormat.Rgba8888
		};
	}

	protected IMediaProvider MediaProvider { get; }
	protected ICommandManager CommandManager { get; }
	protected INavigationService NavigationService { get; }
	/// <summary>
	/// The rasterizer is created on the first read of this property, not when the toolkit is
	/// constructed.
	/// </summary>
	public IImageRasterizer Rasterizer => _imageRasterizer.Value;

	private readonly Lazy<IImageRasterizer> _imageRasterizer;
}
