namespace OblaRo.Graphics.Media;

/// <summary>
/// Distinguishes a clean "source is absent" from "source exists but failed to decode".
/// </summary>
public enum MediaFaultKind
{
	/// <summary>The source is confirmed absent (file deleted, URI unreachable).</summary>
	Missing,
	/// <summary>The source exists but failed to decode (corrupt container, unsupported codec, decoder fault).</summary>
	LoadFailed,
}
