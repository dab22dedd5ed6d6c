using System.ComponentModel;

namespace OblaRo.Drawing;

/// <summary>
/// A drawing object shown through a platform instance; see <see cref="PlatformObject{TSelf}"/>.
/// </summary>
public interface IPlatformBase<TSelf> : ICanClone<TSelf>, IEquivalence, INotifyPropertyChanged
    where TSelf : PlatformObject<TSelf>
{
    event EventHandler? Changed;

    TSelf CloneEmpty();

    void CopyTo(TSelf destination, bool copyPlatformInstanceReference, bool deepCopy = false);

    bool TryGetPlatformInstance<T>([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? instance, Func<TSelf, object?, T?>? factory = null)
        where T : class;

    void InvalidatePlatformInstance(bool delay = false);
}
