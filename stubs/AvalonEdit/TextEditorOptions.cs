// Stand-in for AvalonEdit (not served here): editor options. IME support switches the input method
// of the text area; the plain text box makes no hyperlinks, so the two hyperlink options only keep
// their value.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ICSharpCode.AvalonEdit;

public class TextEditorOptions : INotifyPropertyChanged
{
	private bool _enableHyperlinks = true;
	private bool _enableEmailHyperlinks = true;
	private bool _enableImeSupport = true;

	public event PropertyChangedEventHandler? PropertyChanged;

	public bool EnableHyperlinks
	{
		get => _enableHyperlinks;
		set => Set(ref _enableHyperlinks, value);
	}

	public bool EnableEmailHyperlinks
	{
		get => _enableEmailHyperlinks;
		set => Set(ref _enableEmailHyperlinks, value);
	}

	public bool EnableImeSupport
	{
		get => _enableImeSupport;
		set => Set(ref _enableImeSupport, value);
	}

	private void Set(ref bool field, bool value, [CallerMemberName] string name = "")
	{
		if (field == value)
			return;

		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
