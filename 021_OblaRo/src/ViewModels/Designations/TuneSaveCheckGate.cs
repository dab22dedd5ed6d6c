namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Coalesces concurrent saves of one music project onto the single live duplicate evaluation.
/// Every save that arrives while an evaluation is pending receives that same result. A save with
/// no wanted check and no pending evaluation neither starts one nor waits, and persists at once.
/// </summary>
internal sealed class TuneSaveCheckGate
{
    private readonly object _sync = new();
    private TaskCompletionSource<bool>? _pending;

    public async Task<bool> Run(bool wantsCheck, Func<Task<bool>> check)
    {
        var isOwner = false;
        TaskCompletionSource<bool>? pending;
        lock(_sync)
        {
            pending = _pending;
            if(pending == null && wantsCheck)
            {
                // RunContinuationsAsynchronously keeps waiter continuations from running inline
                // inside TrySetResult, which the owner calls from its finally block.
                pending = _pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                isOwner = true;
            }
        }

        if(pending == null)
        {
            return true;
        }

        // Non-owners ignore their own wantsCheck and share the owner's outcome.
        if(!isOwner)
        {
            return await pending.Task;
        }

        var result = false;
        try
        {
            result = await check();
            return result;
        }
        finally
        {
            // The slot is cleared before the result is set, so a save arriving after completion
            // starts a fresh evaluation instead of reusing a finished one.
            lock(_sync)
            {
                _pending = null;
            }

            // If the evaluation throws, every waiter receives false, so no waiting save is left hanging.
            pending.TrySetResult(result);
        }
    }
}
