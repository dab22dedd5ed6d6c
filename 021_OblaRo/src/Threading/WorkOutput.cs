/*
 * Result of a work delegate: Empty is one shared instance for delegates without a value,
 * WorkOutput<T> carries a value, and CreateTask wraps either in a completed task.
 */
using System.Threading.Tasks;

namespace OblaRo.Threading;

public class WorkOutput<T> : WorkOutput
{
	public WorkOutput(T value) => this.Value = value;
	public T Value { get; }
}

public class WorkOutput
{
	public static WorkOutput Empty { get; } = new();
	public static Task<WorkOutput> CreateTask() => Task.FromResult(Empty);
	public static Task<WorkOutput<TValue>> CreateTask<TValue>(TValue result) => Task.FromResult(Create(result));
	public static WorkOutput<TValue> Create<TValue>(TValue result) => new(result);
	public WorkOutput() { }
}
