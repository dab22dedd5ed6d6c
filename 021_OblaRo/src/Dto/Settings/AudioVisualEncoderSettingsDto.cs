/*
 * Converts encoder settings to and from an XML-serializable form. The constructor snapshots the
 * selected profile name, each encoding profile, the hardware device and its name/value options,
 * and CopyTo writes them back onto an existing settings object. Members left null, such as
 * elements missing from the file, leave the destination's values unchanged.
 */
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Media.Timelines;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

/// <summary>
/// Represents the Design DTO for the <c>AudioVisualEncoderSettings</c> class (in Foundation).
/// </summary>
[XmlType("AudioVisualEncoderSettings")]
public class AudioVisualEncoderSettingsDto : CreateableDto<AudiovisualEncoderSettings>
{
  public AudioVisualEncoderSettingsDto() : base("AudiovisualEncoderSettings") { }

  public AudioVisualEncoderSettingsDto(AudiovisualEncoderSettings s) : base(s, "AudiovisualEncoderSettings")
  {
    SelectedProfile = s.SelectedProfileName;
    Profiles = s.Profiles.SelectToArray(p => new EncodingProfileDto(p));
    HardwareDevice = s.HardwareDevice;
    HardwareDeviceOptions = s.HardwareDeviceOptions.GetOptions().SelectToArray(o => new OptionDto<string>(o.Name, o.Value));
  }

  public override void CopyTo(AudiovisualEncoderSettings destination, bool deepCopy = false)
  {
    // Profiles are replaced only when at least one was stored, so an empty or missing array keeps
    // the destination's profiles. Entries that fail TryCreate are dropped: three stored with one
    // invalid yields two.
    if (Profiles is { Length: > 0 }) {
      var profiles = new List<EncodingProfile>(Profiles.Length);
      foreach (var dto in Profiles) {
        if (dto.TryCreate(out var profile))
          profiles.Add(profile);
      }
      destination.Profiles = profiles.AsReadOnlyArray();
    }
    if (SelectedProfile != null)
      destination.SelectedProfileName = SelectedProfile;
    if (HardwareDevice != null)
      destination.HardwareDevice = HardwareDevice;
    // The options are applied only when TryCreateEach reports success.
    if (OptionDto.TryCreateEach(HardwareDeviceOptions, out var options))
      destination.HardwareDeviceOptions.SetItems(options);
  }

  public string SelectedProfile { get; set; }

  [XmlArray("Profiles")]
  [XmlArrayItem("Profile")]
  public EncodingProfileDto[] Profiles { get; set; }

  public string HardwareDevice { get; set; }

  [XmlArray("HardwareDeviceOptions")]
  [XmlArrayItem("HardwareDeviceOption")]
  public OptionDto<string>[] HardwareDeviceOptions { get; set; }
}
