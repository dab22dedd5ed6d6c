/*
 * Wraps a work delegate's input. Empty serves input-less delegates, and typed adapters read Value
 * by casting to WorkInput<T>.
 */
namespace OblaRo.Threading;

public class WorkInput<T>
:
	WorkInput
{
	public WorkInput(T value) => this.Value = value;
	public T Value { get; }
}

public abstract class WorkInput
{
	public static WorkInput Empty { get; } = new EmptyWorkInput();
	protected WorkInput() { }
	public static WorkInput<T> Create<T>(T value) => new(value);
	private class EmptyWorkInput : WorkInput;
}
