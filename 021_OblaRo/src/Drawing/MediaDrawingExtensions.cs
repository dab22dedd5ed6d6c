/*
 * Runs a caller's delegate on a MediaDrawing while holding a reference on the drawing and, when it
 * has one, on its Media. There are four overloads, for sync or async actions and functions. Each
 * takes the media reference first (awaited and cancellable), then the drawing reference, then runs
 * the delegate. Nested finally blocks release the drawing and then the media, so a throw or
 * cancellation after either reference is taken still releases it.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Threading;

namespace OblaRo.Drawing;

public static class MediaDrawingExtensions
{
    public static async Task DoWithReferences(this MediaDrawing d, Action<MediaDrawing> action, CancellationToken token = default)
    {
        // Media is read once, so the release at the end targets the same object even if d.Media
        // changes while the action runs.
        var media = d.Media;
        if (media != null)
        {
            token.ThrowIfCancellationRequested();
            // This is taken outside the try, so if it throws or is cancelled nothing is released
            // for it.
            await media.AddReference(token);
        }       
        
        // Note: These are ordered so that the removal of the first parameter executes first.
        try
        {
            d.AddReference(token);
            
            try
            {
                // A cancellation seen here still passes through both finally blocks, which drop
                // both references.
                token.ThrowIfCancellationRequested();
                action(d);
            }
            finally
            {
                d.RemoveReference();
            }
        }
        finally
        {
            if (media != null)
                await media.RemoveReference();
        }
    }
    
    public static async Task DoWithReferences(this MediaDrawing d, Func<MediaDrawing, Task> asyncAction, CancellationToken token = default)
    {
        var media = d.Media;
        if (media != null)
        {
            token.ThrowIfCancellationRequested();
            await media.AddReference(token);
        }       
        
        // Note: These are ordered so that the removal of the first parameter executes first.
        try
        {
            d.AddReference(token);
            
            try
            {
                token.ThrowIfCancellationRequested();
                // Awaited inside the try so the references stay held until the returned task
                // finishes, not just until it is created.
                await asyncAction(d);
            }
            finally
            {
                d.RemoveReference();
            }
        }
        finally
        {
            if (media != null)
                await media.RemoveReference();
        }
    }
    
    public static async Task<TResult> DoWithReferences<TResult>(this MediaDrawing d, Func<MediaDrawing, TResult> func, CancellationToken token = default)
    {
        var media = d.Media;
        if (media != null)
        {
            token.ThrowIfCancellationRequested();
            await media.AddReference(token);
        }       
        
        // Note: These are ordered so that the removal of the first parameter executes first.
        try
        {
            d.AddReference(token);
            
            try
            {
                token.ThrowIfCancellationRequested();
                // The result reaches the caller only after both finally blocks have run.
                return func(d);
            }
            finally
            {
                d.RemoveReference();
            }
        }
        finally
        {
            if (media != null)
                await media.RemoveReference();
        }
    }

    public static async Task<TResult> DoWithReferences<TResult>(this MediaDrawing d, Func<MediaDrawing, Task<TResult>> asyncFunc, CancellationToken token = default)
    {
        var media = d.Media;
        if (media != null)
        {
            token.ThrowIfCancellationRequested();
            await media.AddReference(token);
        }       
        
        // Note: These are ordered so that the removal of the first parameter executes first.
        try
        {
            d.AddReference(token);
            
            try
            {
                token.ThrowIfCancellationRequested();
                return await asyncFunc(d);
            }
            finally
            {
                d.RemoveReference();
            }
        }
        finally
        {
            if (media != null)
                await media.RemoveReference();
        }
    }
    
}
