/*
 * Carries no values of its own: SetDefaults does nothing, and CloneEmpty returns a new instance.
 */
namespace OblaRo.Settings;

public class AudiovisualProbeSettings : SettingsBase<AudiovisualProbeSettings>
{
    public override AudiovisualProbeSettings CloneEmpty()
    {
        return new AudiovisualProbeSettings();
    }

    public override void SetDefaults()
    {
    }
}
