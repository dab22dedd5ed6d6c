using OblaRo.Media;

namespace OblaRo.Services.TextRecognition;

/// <summary>
/// Text recogniser used when no platform provider is available.
/// </summary>
/// <remarks>
/// Reports itself unavailable and recognises nothing, returning an empty result sized to the
/// raster it was given.
/// </remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOcrEngine))]
public sealed class NullOcrEngine : IOcrEngine
{
	/// <inheritdoc/>
	public bool IsAvailable => false;

	/// <inheritdoc/>
	public string UnavailableReason => "No text recognition engine is available on this platform.";

	/// <inheritdoc/>
	public OcrResult Recognize(Raster raster, CancellationToken ct) => new([], raster.Resolution.Width, raster.Resolution.Height);
}
