/*
 * Adds WPF brush support to audiovisual media by casting the base player to a WPF player and
 * passing brush requests to it. Cloning also carries over the live cue range, the cue restriction
 * and the playback position.
 */
using System.Windows.Media;
using OblaRo.Commands;
using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Registered under both the WPF interface and the general interface.
/// </summary>
[ServiceRegistration(typeof(IWpfAudiovisualMedia), typeof(IAudiovisualMedia))]
public class WpfAudioVisualMedia : AudiovisualMedia, IWpfAudiovisualMedia
{
    #region Private Properties

    /// <summary>
    /// A null base player gives null here. A player of a different type throws
    /// InvalidCastException.
    /// </summary>
    protected IWpfAudiovisualPlayer Player => (IWpfAudiovisualPlayer)base.Player;

    #endregion Private Properties

    #region Constructors

    public WpfAudioVisualMedia(IAudiovisualParameters parameters, ICommandManager commandManager, IMediaContext mediaContext)
        : base(parameters, commandManager, mediaContext) { }

    #endregion Constructors

    #region IWpfMedia Implementation

    /// <summary>
    /// Returns null when no player is attached.
    /// </summary>
    public TileBrush? ToWpfBrush(MediaBrush source) => Player?.ToWpfBrush(source);

    #endregion IWpfMedia Implementation

    #region ICanClone<IAudiovisualMedia> Implementation

    /// <summary>
    /// Parameters are cloned shallowly. The current cue range, restriction flag and position then
    /// overwrite the cloned values, so the copy starts where this media is now.
    /// </summary>
    public override IAudiovisualMedia Clone(bool deepCopy = false)
    {
        var parameters = (AudiovisualParameters)Parameters.Clone(false);
        parameters.CueRange = CueRange;
        parameters.IsPositionRestrictedToCueRange = IsPositionRestrictedToCueRange;
        parameters.Position = Position;
        return new WpfAudioVisualMedia(parameters, CommandManager, MediaContext);
    }

    #endregion ICanClone<IAudiovisualMedia> Implementation
}
