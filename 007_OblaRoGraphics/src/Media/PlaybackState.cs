namespace OblaRo.Graphics.Media;

public enum PlaybackState
{
    Unloaded,
    Loading,
    /// <summary>Loaded, decoding ahead of the frames it shows.</summary>
    Prebuffering,
    Paused,
    Playing,
}
