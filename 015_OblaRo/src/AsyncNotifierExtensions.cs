using System.Runtime.CompilerServices;

namespace OblaRo;

public static class AsyncNotifierExtensions
{
    /// <summary>
    /// The form of <see cref="AsyncNotifier.SetProperty{T}(ref T, T, out T, bool, string?)"/> for
    /// callers that hand the old value back through a variable passed by ref.
    /// </summary>
    public static bool SetProperty<T>(this AsyncNotifier notifier, ref T field, T newValue, ref T oldValue, bool suppressPropertyChanged = false, [CallerMemberName] string? propertyName = null)
        => notifier.SetProperty(ref field, newValue, out oldValue, suppressPropertyChanged, propertyName);
}
