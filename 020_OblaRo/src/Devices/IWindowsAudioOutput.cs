namespace OblaRo.Devices;

/// <summary>
/// An audio output device of the Windows system.
/// </summary>
public interface IWindowsAudioOutput : IAudioOutput
{
}
