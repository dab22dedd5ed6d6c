namespace OblaRo.Dto.Settings
{
    using OblaRo.Settings;

    /// <summary>
    /// DTO containing application-level audiovisual settings.
    /// </summary>
    [System.Xml.Serialization.XmlType("AudioVisualProbeSettings")]
    public class AudioVisualProbeSettingsDto :
        CreateableDto<AudiovisualProbeSettings>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AudioVisualProbeSettingsDto() : base("AudiovisualProbeSettings") {}

        /// <summary>
        /// Constructor
        /// </summary>
        public AudioVisualProbeSettingsDto(AudiovisualProbeSettings s) : base(s) {}

        /// <inheritdoc/>
        public override void CopyTo(AudiovisualProbeSettings destination, bool deepCopy = false) {}
    }
}
