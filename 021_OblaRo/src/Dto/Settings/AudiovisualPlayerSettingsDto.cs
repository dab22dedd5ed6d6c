namespace OblaRo.Dto.Settings
{
    using OblaRo.Extensions;
    using OblaRo.Settings;

    /// <summary>
    /// DTO containing application-level audiovisual settings.
    /// </summary>
    [System.Xml.Serialization.XmlType("AudioVisualPlayerSettings")]
    public class AudioVisualPlayerSettingsDto : CreateableDto<AudiovisualPlayerSettings>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AudioVisualPlayerSettingsDto() : base("AudiovisualPlayerSettings") {}

        /// <summary>
        /// Constructor
        /// </summary>
        public AudioVisualPlayerSettingsDto(AudiovisualPlayerSettings s) : base(s, "AudiovisualPlayerSettings")
        {
            // The player settings are copied as a renderer name plus its list of (name, value)
            // options, so a restored file can offer the same choices even when they are not
            // present at load time.
            VideoRenderer = s.VideoRenderer;
            VideoRendererOptions = s.VideoRendererOptions
                .GetOptions()
                .SelectToArray(o => new OptionDto<string>(o.Name, o.Value));

            AudioRenderer = s.AudioRenderer;
            AudioRendererOptions = s.AudioRendererOptions
                .GetOptions()
                .SelectToArray(o => new OptionDto<string>(o.Name, o.Value));

            HardwareDecoder = s.HardwareDecoder;
            HardwareDecoderOptions = s.HardwareDecoderOptions
                .GetOptions()
                .SelectToArray(o => new OptionDto<string>(o.Name, o.Value));
        }

        /// <inheritdoc/>
        public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
        {
            // A null name means the element was absent from the saved file, so the live value is
            // kept rather than cleared.
            if (HardwareDecoder != null)
                destination.HardwareDecoder = HardwareDecoder;

            // Options are replaced as a whole list, and only when every element converts;
            // otherwise the live list is left untouched.
            if (OptionDto.TryCreateEach(HardwareDecoderOptions, out var opts))
                destination.HardwareDecoderOptions.SetItems(opts);

            if (AudioRenderer != null)
                destination.AudioRenderer = AudioRenderer;

            if (OptionDto.TryCreateEach<string>(AudioRendererOptions, out opts))
                destination.AudioRendererOptions.SetItems(opts);

            if (VideoRenderer != null)
                destination.VideoRenderer = VideoRenderer;

            if (OptionDto.TryCreateEach<string>(VideoRendererOptions, out opts))
                destination.VideoRendererOptions.SetItems(opts);
        }

        /// <summary>
        /// Requested audio output, "default" by default
        /// </summary>
        public string AudioOutput { get; set; }

        /// <summary>
        /// Requested video renderer, "default" by default
        /// </summary>
        public string VideoRenderer { get; set; }

        /// <summary>
        /// Requested audio renderer, "default" by default
        /// </summary>
        public string AudioRenderer { get; set; }

        /// <summary>
        /// Requested hardware decoder (av1, vpx, x264, x265, etc.), "default" by default
        /// </summary>
        public string HardwareDecoder { get; set; }

        /// <summary>
        /// List of hardware decoders avaiable
        /// </summary>
        [System.Xml.Serialization.XmlArray("HardwareDecoderOptions")]
        [System.Xml.Serialization.XmlArrayItem("HardwareDecoderOption")]
        public OptionDto<string>[] HardwareDecoderOptions { get; set; }

        /// <summary>
        /// List of supported video renderers
        /// </summary>
        [System.Xml.Serialization.XmlArray("VideoRendererOptions")]
        [System.Xml.Serialization.XmlArrayItem("VideoRendererOption")]
        public OptionDto<string>[] VideoRendererOptions { get; set; }

        /// <summary>
        /// List of supported audio renderers
        /// </summary>
        [System.Xml.Serialization.XmlArray("AudioRendererOptions")]
        [System.Xml.Serialization.XmlArrayItem("AudioRendererOption")]
        public OptionDto<string>[] AudioRendererOptions { get; set; }
    }
}
