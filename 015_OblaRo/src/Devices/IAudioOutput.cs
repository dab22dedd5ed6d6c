namespace OblaRo.Devices;

/// <summary>
/// A audio output device.
/// </summary>
public interface IAudioOutput
{
   /// <summary>
   /// The friendly display/device name.
   /// </summary>
   string DisplayName { get; }

   /// <summary>
   /// The endpoint's unique hardware id.
   /// </summary>
   string Id { get; }
}
