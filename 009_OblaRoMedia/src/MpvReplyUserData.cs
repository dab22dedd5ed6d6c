namespace OblaRo.Media;

/// <summary>
/// Well-known values for <c>MpvEvent.ReplyUserData</c>
/// used to identify observed properties in
/// <c>MpvEventId.PropertyChange</c> events.
/// </summary>
public static class MpvReplyUserData
{
    /// <summary>Playback position in seconds.</summary>
    public const ulong TimePos = 2001;

    /// <summary>Media duration in seconds.</summary>
    public const ulong Duration = 2002;

    /// <summary>Pause state flag.</summary>
    public const ulong Pause = 2003;

    /// <summary>End-of-file flag.</summary>
    public const ulong EofReached = 2004;
}
