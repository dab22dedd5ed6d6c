namespace OblaRo;

public static class AsyncEventHandlerExtensions
{
    /// <summary>
    /// Runs every handler of the event, each on its target's dispatcher when it has one, and
    /// completes when all of them have; an event with no handlers completes at once.
    /// </summary>
    public static Task InvokeAsync(this AsyncEventHandler? handler, object? sender, EventArgs e)
        => handler is null
            ? Task.CompletedTask
            : handler.GetInvocationList().Cast<AsyncEventHandler>().ToArray().ToAction(sender, e)();
}
