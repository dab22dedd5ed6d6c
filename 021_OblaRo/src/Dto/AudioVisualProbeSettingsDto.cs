/*
 * Carries audiovisual probe settings in a form XML can serialize. The constructor reads the
 * FFprobe executable path only when the source settings are FFprobeSettings. CopyTo writes that
 * path back only onto an FFprobeSettings destination. Other kinds of probe settings pass through
 * with nothing of their own copied.
 */
using OblaRo.Settings;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Dto
{
    [XmlType("AudioVisualProbeSettings")]
    public class AudioVisualProbeSettingsDto : CreateableDto<AudiovisualProbeSettings>
    {
        #region Constructors

        public AudioVisualProbeSettingsDto() : base("AudiovisualProbeSettings")
        {
        }

        public AudioVisualProbeSettingsDto(AudiovisualProbeSettings s) : base(s)
        {
            if (s is FFprobeSettings ffprobeSettings)
            {
                FFprobePath = ffprobeSettings.FFprobePath;
            }
        }

        #endregion
        #region Methods

        public override void CopyTo(AudiovisualProbeSettings destination, bool deepCopy = false)
        {
            if (destination is FFprobeSettings ffprobeSettings)
            {
                // A null path leaves the destination's existing path in place rather than clearing
                // it.
                if (FFprobePath is not null)
                {
                    ffprobeSettings.FFprobePath = FFprobePath;
                }
            }
        }

        #endregion
        #region Properties

        public string? FFprobePath { get; set; }

        #endregion
    }
}
