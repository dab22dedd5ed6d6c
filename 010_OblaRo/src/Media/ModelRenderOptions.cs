/*
 * Stores the current model pass flags; each set publishes a fresh immutable holder by volatile
 * write, so other threads read a whole flags value.
 */
using OblaRo.Graphics;

namespace OblaRo.Media;

[OblaRo.ServiceRegistration(OblaRo.CreationPolicy.Singleton, typeof(IModelRenderOptions))]
public sealed class ModelRenderOptions : IModelRenderOptions
{
    public ModelPassFlags Passes
    {
        get => System.Threading.Volatile.Read(ref _passes).Value;
        set => System.Threading.Volatile.Write(ref _passes, new Holder(value));
    }
    /// <summary>
    /// Starts at the default flags, so a read before any set finds a holder.
    /// </summary>
    private Holder _passes = new(ModelPassFlags.Default);
    private sealed class Holder { public readonly ModelPassFlags Value; public Holder(ModelPassFlags v) { Value = v; } }
}
