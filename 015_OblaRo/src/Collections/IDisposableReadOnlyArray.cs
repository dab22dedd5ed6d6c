namespace OblaRo.Collections;

/// <summary>
/// A read-only array that disposes its items when disposed.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public interface IDisposableReadOnlyArray<out T> : IReadOnlyArray<T>, IDisposable
    where T : IDisposable
{
}
