using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// The app's keyboard hook: while bound, a key pressed in any of its windows runs the command whose hotkey it is
/// (the highest priority one that can run), or is offered through <see cref="HotkeyUnhandled"/>. During a capture
/// the typed text is collected instead, until Enter ends it or Esc cancels it.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IKeyHookService))]
public class WpfKeyHookService : ObservableObject, IKeyHookService
{
	private static bool _isRegistered;
	private readonly Lazy<ICommandManager> _commandManager;
	private bool _isBound, _isCapturing, _isCapturingForPresentation;
	private string _captured, _captureLabel, _capturePlaceholder;
	private KeyHookCaptureComplete _callback;
	private KeyHookCaptureOptions _options;

	public WpfKeyHookService(Lazy<ICommandManager> commandManager) => _commandManager = commandManager;

	public event EventHandler<HotkeyEventArgs> HotkeyUnhandled;

	public void Bind()
	{
		_isBound = true;
		if (_isRegistered)
			return;
		_isRegistered = true;
		// Class handlers can't be removed: Unbind only stops this service from acting on them.
		EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler((s, e) => HandleKeyDown(s, e)));
		EventManager.RegisterClassHandler(typeof(Window), TextCompositionManager.PreviewTextInputEvent,
			new TextCompositionEventHandler((_, e) => HandleTextInput(e)));
	}

	public void Unbind() => _isBound = false;

	public void BeginCapture(KeyHookCaptureComplete callback, KeyHookCaptureOptions options = null)
	{
		// A capture still running is cancelled first, so its callback is not left waiting.
		if (IsCapturing)
			CancelCapture();
		_options = options ?? new KeyHookCaptureOptions();
		_callback = callback;
		Captured = _options.InitialValue ?? string.Empty;
		CaptureLabel = _options.Caption;
		CapturePlaceholder = _options.Placeholder;
		IsCapturingForPresentation = !_options.HideFeedbackInPresentation;
		IsCapturing = true;
	}

	public string EndCapture()
	{
		var captured = Captured;
		Complete(captured);
		return captured;
	}

	public void CancelCapture() => Complete(null);

	private void Complete(string capture)
	{
		if (!IsCapturing)
			return;
		var callback = _callback;
		_callback = null;
		IsCapturing = IsCapturingForPresentation = false;
		Captured = string.Empty;
		callback?.Invoke(capture);
	}

	private void HandleKeyDown(object sender, KeyEventArgs e)
	{
		if (!_isBound || e.Handled)
			return;

		if (IsCapturing)
		{
			switch (e.Key)
			{
				case Key.Escape: CancelCapture(); break;
				case Key.Enter: EndCapture(); break;
				case Key.Back: Captured = Captured.Length > 0 ? Captured[..^1] : Captured; break;
				default: return;
			}
			e.Handled = true;
			return;
		}

		// Keys typed into a text field stay there unless they carry Ctrl or Alt.
		if (Keyboard.FocusedElement is TextBoxBase or PasswordBox && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) == 0)
			return;

		if (_commandManager.Value is not WpfCommandManager manager || manager.CreateHotkey(e) is not { IsValid: true } hotkey)
			return;

		foreach (var command in manager.Commands.All.Where(c => c.Hotkey is { IsNone: false } h && h.IsEquivalent(hotkey)).OrderByDescending(c => c.Priority))
		{
			if (command is ICommand<IHotkey> hotkeyCommand ? !hotkeyCommand.CanExecute(hotkey) : !command.CanExecute())
				continue;
			(command is ICommand<IHotkey> withHotkey ? withHotkey.Execute(hotkey) : command.Execute()).HandleFaulted();
			e.Handled = true;
			return;
		}

		var source = (Keyboard.FocusedElement as FrameworkElement)?.DataContext as IViewModel ?? (sender as FrameworkElement)?.DataContext as IViewModel;
		var args = new HotkeyEventArgs(hotkey, source);
		HotkeyUnhandled?.Invoke(this, args);
		e.Handled = args.IsHandled;
	}

	private void HandleTextInput(TextCompositionEventArgs e)
	{
		if (!_isBound || !IsCapturing || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
			return;
		var captured = Captured + e.Text;
		if (_options.Filter?.IsMatch(captured) != false)
			Captured = captured;
		e.Handled = true;
	}

	public string Captured { get => _captured; private set => SetProperty(ref _captured, value); }

	public string CaptureLabel { get => _captureLabel; private set => SetProperty(ref _captureLabel, value); }

	public string CapturePlaceholder { get => _capturePlaceholder; private set => SetProperty(ref _capturePlaceholder, value); }

	public bool IsCapturing { get => _isCapturing; private set => SetProperty(ref _isCapturing, value); }

	public bool IsCapturingForPresentation { get => _isCapturingForPresentation; private set => SetProperty(ref _isCapturingForPresentation, value); }
}
