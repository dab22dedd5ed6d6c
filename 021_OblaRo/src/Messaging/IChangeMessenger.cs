/*
 * Messaging contract keyed by RecordKey. Callers register IChangeRegistration entries, singly or
 * as an array, or whole record arrays for change notifications. They then send typed messages or
 * changed and deleted notices. SendChangedAsync takes records, while SendDeleted takes only keys.
 */
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Messaging;

public interface IChangeMessenger
{
    void Send<TMessage>(TMessage message, RecordKey key) where TMessage : Message;
    Task SendAsync<TMessage>(TMessage message, RecordKey key) where TMessage : class;
    Task SendChangedAsync(IReadOnlyArray<IRecord> records);
    void SendDeleted(IReadOnlyArray<RecordKey> recordKeys);

    bool IsRegistered<TMessage>(object recipient, RecordKey key) where TMessage : class;
    void Register(IChangeRegistration registration);
    void Register(IReadOnlyArray<IChangeRegistration> registrations);
    void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records);
    void UnregisterAll();
}
