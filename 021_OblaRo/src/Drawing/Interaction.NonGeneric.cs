namespace OblaRo.Drawing;

/// <summary>
/// Represents and manages a user-driven gesture or interaction with a canvas,
/// such as mouse, touch, pointer, keyboard, dragging, or resizing, including its lifecycle and result handling.
/// </summary>
public class Interaction
{
	/// <summary>
	/// Context and callback are stored before OnBegin runs, so overrides can already use
	/// CanvasContext.
	/// </summary>
	public void Begin(ICanvasContext canvasContext, Action<bool> endedCallback)
	{
		CanvasContext = canvasContext;
		_endedCallback = endedCallback;
		IsActive = true;
		OnBegin();
	}

	public void Cancel()
	{
		IsActive = false;
		OnCancel();
		// Cancel reports false and End reports true; the callback is cleared afterwards, so it
		// fires at most once per Begin.
		_endedCallback?.Invoke(false);
		_endedCallback = null;
		CanvasContext = null;
	}

	public CanvasChange End()
	{
		IsActive = false;
		var result = OnEnd();
		_endedCallback?.Invoke(true);
		_endedCallback = null;
		// OnEnded runs after the callback but while CanvasContext is still set; the context is
		// cleared last.
		OnEnded();
		CanvasContext = null;
		return result;
	}

	protected virtual void OnBegin()
	{
	}

	protected virtual void OnCancel()
	{
	}

	protected virtual CanvasChange OnEnd()
	{
		return CanvasChange.None;
	}

	protected virtual void OnEnded()
	{
	}

	private Action<bool> _endedCallback;

	protected ICanvasContext CanvasContext { get; private set; }

	public bool IsActive { get; private set; }
}
