namespace OblaRo.Graphics.Composition;

/// <summary>
/// One frame's bindings and leases; disposing it releases the leases.
/// </summary>
public interface IFrameContext : IFrameBindingContext, IDisposable
{
}
