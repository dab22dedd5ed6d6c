/*
 * Holds which optional columns a file browser shows, size, type, created date and modified date,
 * each as a flag whose setter goes through Notifier.SetProperty. A new instance shows size and
 * type and hides both dates, and CopyTo runs the base copy before pushing the four flags through
 * the destination's setters.
 */
namespace OblaRo.Settings;

public class FileBrowserSettings : Settings<FileBrowserSettings>
{
	public FileBrowserSettings()
		=> SetDefaults();

	private bool _isSizeColumnVisible;
	private bool _isTypeColumnVisible;
	private bool _isCreatedDateColumnVisible;
	private bool _isModifiedDateColumnVisible;

	public bool IsSizeColumnVisible
	{
		get => _isSizeColumnVisible;
		set => Notifier.SetProperty(ref _isSizeColumnVisible, value);
	}

	public bool IsTypeColumnVisible
	{
		get => _isTypeColumnVisible;
		set => Notifier.SetProperty(ref _isTypeColumnVisible, value);
	}

	public bool IsModifiedDateColumnVisible
	{
		get => _isModifiedDateColumnVisible;
		set => Notifier.SetProperty(ref _isModifiedDateColumnVisible, value);
	}

	public bool IsCreatedDateColumnVisible
	{
		get => _isCreatedDateColumnVisible;
		set => Notifier.SetProperty(ref _isCreatedDateColumnVisible, value);
	}

	public sealed override void SetDefaults()
	{
		this.IsSizeColumnVisible = true;
		this.IsTypeColumnVisible = true;
		this.IsCreatedDateColumnVisible = false;
		this.IsModifiedDateColumnVisible = false;
	}

	public override void CopyTo
	(
		FileBrowserSettings destination,
		bool deepCopy = false
	)
	{
		// The base copy runs first with the same deepCopy flag, then the four flags are written.
		base.CopyTo(destination, deepCopy);
		
		destination.IsSizeColumnVisible = this.IsSizeColumnVisible;
		destination.IsTypeColumnVisible = this.IsTypeColumnVisible;
		destination.IsModifiedDateColumnVisible = this.IsModifiedDateColumnVisible;
		destination.IsCreatedDateColumnVisible = this.IsCreatedDateColumnVisible;
	}
}
