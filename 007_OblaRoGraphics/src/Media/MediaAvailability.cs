namespace OblaRo.Graphics.Media;

/// <summary>Result of a cheap existence probe on a media source.</summary>
public enum MediaAvailability
{
	/// <summary>The source exists and can be opened.</summary>
	Available,
	/// <summary>The source is confirmed absent (file deleted, URI unreachable).</summary>
	Gone,
	/// <summary>The probe could not determine availability (no IMediaSourceProbe registered for the kind); caller treats as loadable.</summary>
	Unknown,
}
