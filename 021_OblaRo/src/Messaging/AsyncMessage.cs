/*
 * Base for messages whose handlers reply with tasks that the sender can await together, optionally
 * tied to a cancellation token.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace OblaRo.Messaging;

public class AsyncMessage : CollectionRequestMessage<Task>
{
    protected readonly CancellationTokenSource _cancellationTokenSource;

    public AsyncMessage()
    {
    }

    public AsyncMessage(CancellationToken cancellationToken)
    {
        // A default token creates no linked source, so CancellationToken stays default and never
        // signals.
        if (cancellationToken != default)
        {
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }
    }

    public CancellationToken CancellationToken => _cancellationTokenSource?.Token ?? default;
}
