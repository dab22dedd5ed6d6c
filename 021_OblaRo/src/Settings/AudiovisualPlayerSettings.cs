/*
 * Holds player settings: the chosen hardware decoder, video renderer and audio renderer, each
 * paired with its own option list. The constructor runs SetDefaults, which fills each list with a
 * single "Default" option and selects its value. CopyTo copies the three option lists before the
 * three selections. FillSerializableFields registers only the three selected values, not the
 * option lists, so after loading, the lists keep whatever SetDefaults or CopyTo last put in them.
 */
using OblaRo.Collections;
using OblaRo.Data;

namespace OblaRo.Settings;

public class AudiovisualPlayerSettings : SettingsBase<AudiovisualPlayerSettings>
{
    public Options<string> HardwareDecoderOptions { get; } = [];
    public Options<string> VideoRendererOptions { get; } = [];
    public Options<string> AudioRendererOptions { get; } = [];
    private string? _hardwareDecoder;
    private string? _videoRenderer;
    private string? _audioRenderer;

    public AudiovisualPlayerSettings()
    {
        SetDefaults();
    }

    public override void SetDefaults()
    {
        var hardware = new[] { Option.Create("Default", "default") };
        HardwareDecoderOptions.SetItems(hardware);
        // The selection is taken straight from the array just passed to the list, which gives
        // "default".
        HardwareDecoder = hardware[0].Value;
        var video = new[] { Option.Create("Default", "default") };
        VideoRendererOptions.SetItems(video);
        VideoRenderer = video[0].Value;
        var audio = new[] { Option.Create("Default", "default") };
        AudioRendererOptions.SetItems(audio);
        AudioRenderer = audio[0].Value;
    }

    public override AudiovisualPlayerSettings CloneEmpty()
    {
        return new AudiovisualPlayerSettings();
    }

    public override void CopyTo(AudiovisualPlayerSettings destination, bool deepCopy = false)
    {
        // The option lists are filled before the selections are copied, so the destination's lists
        // and values end up consistent.
        destination.HardwareDecoderOptions.SetItems(HardwareDecoderOptions.ReadOnly);
        destination.VideoRendererOptions.SetItems(VideoRendererOptions.ReadOnly);
        destination.AudioRendererOptions.SetItems(AudioRendererOptions.ReadOnly);
        destination.HardwareDecoder = HardwareDecoder;
        destination.VideoRenderer = VideoRenderer;
        destination.AudioRenderer = AudioRenderer;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        // Base fields are registered first. This type adds the two renderer names and the hardware decoder.
        fields.ForType<AudiovisualPlayerSettings>()
            .Add<string>(nameof(VideoRenderer), r => r.VideoRenderer, (r, v) => r.VideoRenderer = v)
            .Add<string>(nameof(AudioRenderer), r => r.AudioRenderer, (r, v) => r.AudioRenderer = v)
            .Add<string>(nameof(HardwareDecoder), r => r.HardwareDecoder, (r, v) => r.HardwareDecoder = v);
    }

    public string? HardwareDecoder
    {
        get => _hardwareDecoder;
        // The serializer registered above reads and writes through this property, so a loaded
        // value also goes through SetProperty.
        set => Notifier.SetProperty(ref _hardwareDecoder, value);
    }

    public string? VideoRenderer
    {
        get => _videoRenderer;
        set => Notifier.SetProperty(ref _videoRenderer, value);
    }

    public string? AudioRenderer
    {
        get => _audioRenderer;
        set => Notifier.SetProperty(ref _audioRenderer, value);
    }
}
