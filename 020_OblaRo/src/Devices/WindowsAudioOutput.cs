/*
 * Describes a Windows audio output by id and display name, and keeps a static cached output list
 * that Invalidate clears and AllAudioOutputs reads, returning an empty array when nothing is
 * cached.
 */
#nullable enable
using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.Devices;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IWindowsAudioOutput), typeof(IAudioOutput))]
public class WindowsAudioOutput : ObservableObject, IWindowsAudioOutput
{
	#region Fields
	private static IReadOnlyArray<IWindowsAudioOutput>? _outputs = null;
	#endregion

	#region Constructors
	public WindowsAudioOutput(string id, string? displayName = null)
	{
		this.Id = id;
		// A null display name falls back to the id.
		this.DisplayName = displayName ?? id;
	}
	#endregion
	
	#region Implementation of IWindowsAudioOutput
	public string Id { get; set; }
	public string DisplayName { get; set; }
	#endregion

	#region API
	public static void Invalidate()
	{
		_outputs = null;
	}
	
	public static IReadOnlyArray<IWindowsAudioOutput> AllAudioOutputs => _outputs ?? ReadOnlyArray<IWindowsAudioOutput>.Empty;
	#endregion
}
