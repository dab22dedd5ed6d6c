/*
 * Describes one registration of a recipient's handler for a message type and record key, invoked
 * asynchronously with a message and token, and IComparable lets registrations be ordered.
 */
using OblaRo.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Messaging
{
    public interface IChangeRegistration : IComparable
    {
        Task Invoke(object message, CancellationToken token);

        object Recipient { get; }

        Delegate Handler { get; }

        bool IsAlive { get; }

        RecordKey Key { get; }

        Type MessageType { get; }
    }
}
