namespace OblaRo.Views;

/// <summary>
/// A view that is a window of its own.
/// </summary>
public interface IWpfWindowView : IWpfView
{
    string? Identifier { get; }
}
