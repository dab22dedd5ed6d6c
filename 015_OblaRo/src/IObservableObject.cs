namespace OblaRo;

/// <summary>
/// An object whose property change notifications can be suspended or synchronized, as
/// <see cref="ObservableObject"/> provides.
/// </summary>
public interface IObservableObject : INotify
{
}
