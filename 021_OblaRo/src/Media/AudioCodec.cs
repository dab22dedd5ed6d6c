namespace OblaRo.Media;

/// <summary>
/// An audio coding format. Several names stand for one format (for example <see cref="AAC"/> and
/// <see cref="Aac"/>); they share its value.
/// </summary>
public enum AudioCodec
{
    Unknown,
    Auto,
    AAC,
    FDK_AAC,
    MP2,
    MP3,
    Opus,
    Flac,
    /// <summary>16-bit little-endian PCM.</summary>
    PCM16,
    PCM_24BitLittleEndian,
    /// <summary>Windows Media Audio 2.</summary>
    WMA,
    WindowsMediaAudioPro,
    ProRes,

    Aac = AAC,
    Mp2 = MP2,
    Mp3 = MP3,
    PCM = PCM16,
    Pcm = PCM16,
    PcmS16LE = PCM16,
    PcmS16Le = PCM16,
    Wma = WMA,
    WmaV2 = WMA,
    Wmav2 = WMA,
    WindowsMedia2 = WMA,
    WindowsMediaAudio = WMA,
    Win7 = WMA,
    WmaPro = WindowsMediaAudioPro,
}
