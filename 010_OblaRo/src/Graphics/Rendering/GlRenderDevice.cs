/*
 * Creates the Skia GPU context for a GL context lazily, on that context's dispatcher thread, and
 * remembers the first creation error so every later call rethrows it instead of retrying. The
 * retired-resource list it owns flushes and synchronously submits that Skia context, once one
 * exists, before releasing anything.
 */
using System.Runtime.ExceptionServices;
using SkiaSharp;
using OblaRo.Logging;
using OblaRo.Threading;

namespace OblaRo.Graphics.Rendering;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IGlRenderDevice))]
public sealed class GlRenderDevice : Disposable, IGlRenderDevice
{
    /// <summary>
    /// Volatile, so the lock-free checks in EnsureInitialized and IsInitialized on other threads
    /// see the values written on the dispatcher thread.
    /// </summary>
    private volatile GRContext _grContext;
    private volatile Exception _failure;

    /// <summary>
    /// Sitoo laitteen annettuun GL-kontekstiin. Skia-konteksti luodaan vasta, kun sitä ensimmäisen kerran tarvitaan.
    /// </summary>
    public GlRenderDevice(IGlContext glContext)
    {
        GlContext = glContext;

        // Before a batch is released, pending Skia work is flushed and Submit(true) waits for the
        // GPU, so nothing still in use gets disposed. With no Skia context yet, there is nothing
        // to wait for.
        Retired = new RetiredResources(glContext.Dispatcher, () =>
        {
            var ctx = _grContext;

            if (ctx != null)
            {
                ctx.Flush();
                ctx.Submit(true);
            }
        });
    }

    /// <summary>
    /// Luo Skia-kontekstin kontekstin dispatcher-säikeellä, ellei se ole jo olemassa. Idempotentti.
    /// </summary>
    public void EnsureInitialized()
    {
        if (_grContext != null)
            return;

        var failure = _failure;

        // ExceptionDispatchInfo rethrows the stored exception with its original stack trace.
        if (failure != null)
            ExceptionDispatchInfo.Throw(failure);

        // The cheap checks above run on any thread; creation itself is handed to the dispatcher
        // thread.
        GlContext.Dispatcher.InvokeChecked(InitializeOnDispatcherThread);
    }

    private void InitializeOnDispatcherThread()
    {
        // These checks repeat because another call may have created the context, or failed, after
        // the caller's own check.
        if (_grContext != null)
            return;

        var failure = _failure;
        if (failure != null) ExceptionDispatchInfo.Throw(failure);

        try
        {
            GlContext.EnsureInitialized();

            // GLES uses Skia's ANGLE interface with functions looked up through the context;
            // desktop GL uses Skia's default loader for the current context.
            var glInterface = GlContext.IsGles
                ? GRGlInterface.CreateAngle(name => GlContext.GetProcAddress(name))
                : GRGlInterface.Create();

            if (glInterface == null || !glInterface.Validate())
                throw new InvalidOperationException("Could not create a valid Skia OpenGL interface.");

            _grContext = GRContext.CreateGl(glInterface) ?? throw new InvalidOperationException("Could not create Skia GRContext.");
        }
        catch (Exception e)
        {
            // Stored before rethrowing, so every later EnsureInitialized fails with this same
            // exception.
            _failure = e;

            // Logged here only when the GL context reports no initialization failure of its own.
            if (GlContext.InitializationFailure == null)
                Log.Handle(e, LogAspect.Graphics, true);

            throw;
        }
    }


    /// <summary>
    /// Luo GPU-kehyspuskurin. Kutsuttava kontekstin dispatcher-säikeellä.
    /// </summary>
    public GlFramebufferTarget CreateFramebuffer(int width, int height)
    {
        // Checked before EnsureInitialized, so a wrong-thread call throws even when the Skia
        // context already exists.
        if (!GlContext.Dispatcher.IsSynchronized)
            throw new InvalidOperationException("SkiaGlContext.CreateFramebuffer must be called on the context's dispatcher thread.");

        EnsureInitialized();
        return new GlFramebufferTarget(this, width, height, false);
    }

    /// <summary>
    /// Aluskonteksti, jota Skia jakaa.
    /// </summary>
    public IGlContext GlContext { get; }

    /// <summary>
    /// Skia-konteksti; luodaan tarvittaessa.
    /// </summary>
    public GRContext GrContext
    {
        // Can throw the stored creation failure rather than return null.
        get
        {
            EnsureInitialized();
            return _grContext;
        }
    }

    /// <summary>
    /// Ilmaisee, onko Skia-konteksti luotu. Ei valmista sitä.
    /// </summary>
    public bool IsInitialized => _grContext != null;

    /// <summary>
    /// Vapautettavat resurssit, jotka hävitetään kontekstin dispatcher-säikeellä.
    /// </summary>
    public RetiredResources Retired { get; }
}
