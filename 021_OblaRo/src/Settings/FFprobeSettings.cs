/*
 * Probe settings that hold the path to an ffprobe executable. The constructor calls SetDefaults,
 * which builds that path for the current architecture. CopyTo passes the path on after the base
 * copy, but only into another FFprobeSettings.
 */
using System.Collections.Generic;

using OblaRo.IO;
using OblaRo.Media;

namespace OblaRo.Settings;

public class FFprobeSettings : AudiovisualProbeSettings
{
    public FFprobeSettings()
    {
        SetDefaults();
    }

    /// <inheritdoc />
    public override AudiovisualProbeSettings CloneEmpty()
        => new FFprobeSettings();

    /// <inheritdoc />
    public override void CopyTo(AudiovisualProbeSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        if (destination is FFprobeSettings ffprobeSettings)
            ffprobeSettings.FFprobePath = FFprobePath;
    }

    #region Defaults

    /// <inheritdoc />
    public sealed override void SetDefaults()
    {
        // Unlike the other settings, this does not call base.SetDefaults, so a reset changes only
        // the path, for example "./Libraries/ffmpeg-X/ffprobe" for an architecture name X.
        FFprobePath = "./Libraries/ffmpeg-" + Globals.Platform.Runtime.GetArchitectureName(asIdentifier: true) + "/ffprobe";
    }

    #endregion

    #region Properties

    private string _ffprobePath;
    public string FFprobePath
    {
        get => _ffprobePath;
        set => Notifier.SetProperty(ref _ffprobePath, value);
    }

    #endregion
}
