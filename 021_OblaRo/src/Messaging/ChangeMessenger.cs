using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Messaging;

/// <summary>
/// Dispatches change messages for model records to the recipients registered for those records.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IChangeMessenger))]
public class ChangeMessenger : ServiceBase, IChangeMessenger {

    #region -- Members --

    /// <summary>
    /// Registrations keyed by message type, then by record key. Every access goes through SyncLock,
    /// and PruneDead removes a key once its list is empty.
    /// </summary>
    private readonly Dictionary<Type, Dictionary<RecordKey, List<IChangeRegistration>>> _registrationsByMessageType = [];

    #endregion

    #region -- Constructors --

    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeMessenger"/> class.
    /// </summary>
    public ChangeMessenger(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) { }

    #endregion

    /// <inheritdoc />
    public void Send<TMessage>(TMessage message, RecordKey key) where TMessage : Message {

        var registrations = GetRegistrations<TMessage>(key);

        foreach (var reg in registrations) {
            // Not awaited, so Send can return before handlers finish; faults go to HandleFaulted
            // instead of the caller.
            reg.Invoke(message, CancellationToken.None).HandleFaulted();
        }

    }

    /// <inheritdoc />
    public Task SendChangedAsync(IReadOnlyArray<IRecord> records) {

        return TaskHelper.InvokeOnThreadPool(async () => {

            // Unique set of records
            var uniqueRecords = records.DistinctByEquivalence().ToDictionary(r => r.RecordKey);

            // Get the registrations for the before and after messages
            IReadOnlyArray<IChangeRegistration> beforeRegs = ReadOnlyArray<IChangeRegistration>.Empty;
            IReadOnlyArray<IChangeRegistration> afterRegs = ReadOnlyArray<IChangeRegistration>.Empty;
            var messageTypeBefore = typeof(RecordChangingDataMessage);
            var messageTypeAfter = typeof(RecordChangedDataMessage);
            // Both lists are read under one lock so the changing and changed sets come from the
            // same state of the dictionary.
            using (TimedLocker.Lock(SyncLock, true)) {
                beforeRegs = GetRegistrationsForKeys(messageTypeBefore, uniqueRecords.Keys);
                afterRegs = GetRegistrationsForKeys(messageTypeAfter, uniqueRecords.Keys); ;
            }

            // Send the messages
            foreach (var reg in beforeRegs) {
                // Each registration was fetched by one of uniqueRecords' keys, so this lookup
                // finds its record.
                var message = new RecordChangingDataMessage(uniqueRecords[reg.Key]);
                // Awaited one at a time, so every changing message is delivered before any changed
                // message. A throwing handler stops the rest and faults the returned task.
                await reg.Invoke(message, CancellationToken.None);
            }

            // One message instance with no record is shared by all changed recipients.
            var changeMessage = new RecordChangedDataMessage();
            foreach (var reg in afterRegs) {
                await reg.Invoke(changeMessage, CancellationToken.None);
            }

        });

    }

    /// <inheritdoc />
    public void SendDeleted(IReadOnlyArray<RecordKey> recordKeys) {

        // Get the matching registrations based off the record key
        var pendingRecordKeySet = recordKeys.ToHashSet();
        IReadOnlyArray<IChangeRegistration> registrations;
        using (TimedLocker.Lock(SyncLock, true)) {
            registrations = GetRegistrationsForKeys(typeof(RecordDeletedDataMessage), pendingRecordKeySet);
        }

        // Send the RecordDeletedDataMessage to every registered recipient
        foreach (var reg in registrations) {
            // Fire-and-forget, so the registrations below are cleared without waiting for these
            // handlers.
            reg.Invoke(new RecordDeletedDataMessage(), CancellationToken.None).HandleFaulted();
        }

        // In all cases, clear registrations that may exist for that record key now that it's no longer valid
        using (TimedLocker.Lock(SyncLock, true)) {
            // Clears the keys under every message type, not only the deleted message type.
            foreach (var messageType in _registrationsByMessageType.Values) {
                foreach (var key in pendingRecordKeySet) messageType.Remove(key);
            }
        }
    }

    /// <inheritdoc />
    public Task SendAsync<TMessage>(TMessage message, RecordKey key) where TMessage : class {

        return TaskHelper.InvokeOnThreadPool(async () => {

            // Get the registrations based on the consumer and key
            // We perform this synchronously to ensure we don't have a race
            // conditon where a new notification object comes in in the middle
            // of asynchronously sending the specified notification
            var registrations = GetRegistrations<TMessage>(key);

            // Send registered notifications
            foreach (var reg in registrations) {
                await reg.Invoke(message, CancellationToken.None);
            }

        });

    }

    /// <inheritdoc />
    public bool IsRegistered<TMessage>(object recipient, RecordKey key) where TMessage : class {
        var registrationsForMessageAndKey = GetRegistrations<TMessage>(recipient, key);
        // Dead registrations were already pruned, so they are not counted.
        return registrationsForMessageAndKey.Count > 0;
    }

    /// <inheritdoc />
    public void Register(IReadOnlyArray<IChangeRegistration> registrations) {

        // Kick each batch of registrations to its own message type
        foreach (var batch in registrations.Batch(1000)) {
            var regsByMessageType = batch.GroupBy(c => c.MessageType);
            foreach (var regsForType in regsByMessageType) {
                // The lock is taken per message type within each batch of 1000, so other callers
                // can get it between groups during a large registration.
                using (TimedLocker.Lock(SyncLock, true)) {

                    // Get key mapped registrations for the message type
                    var regsForKeys = GetRegistrationListsByKey(regsForType.Key);

                    // Add each registration by its key
                    foreach (var reg in regsForType) {
                        var regsByKey = GetRegistrationList(reg.Key, regsForKeys);
                        regsByKey.Add(reg);
                    }

                }
            }
        }

    }

    /// <inheritdoc />
    public void Register(IChangeRegistration registration) {
        using (TimedLocker.Lock(SyncLock, true)) {
            var regsForKeys = GetRegistrationListsByKey(registration.MessageType);
            var regsForKey = GetRegistrationList(registration.Key, regsForKeys);
            regsForKey.Add(registration);
        }
    }

    /// <inheritdoc />
    public void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records) {

        var registrations = new List<IChangeRegistration>();
        foreach (var rec in records) {
            var regs = rec.GetChangeRegistrations(this);
            registrations.AddRange(regs);
        }
        // Collected first so every record's registrations go through the batched Register in one
        // call.
        Register(registrations.AsReadOnlyArray());

    }

    /// <inheritdoc />
    public void UnregisterAll() {
        using (TimedLocker.Lock(SyncLock, true)) {
            // Until something registers again, every send finds no recipients.
            _registrationsByMessageType.Clear();
        }
    }


    #region -- Private Methods --

    /// <summary>
    /// Creates and stores an empty list on first use. The caller must hold SyncLock.
    /// </summary>
    private List<IChangeRegistration> GetRegistrationList(RecordKey key, Dictionary<RecordKey, List<IChangeRegistration>> registrationsByKey) {
        if (registrationsByKey.ContainsKey(key)) {
            return registrationsByKey[key];
        }
        else {
            var registrations = new List<IChangeRegistration>();
            registrationsByKey.Add(key, registrations);
            return registrations;
        }
    }

    /// <summary>
    /// Creates and stores the per-key map on first use. The caller must hold SyncLock.
    /// </summary>
    private Dictionary<RecordKey, List<IChangeRegistration>> GetRegistrationListsByKey(Type messageType) {
        if (_registrationsByMessageType.ContainsKey(messageType)) {
            return _registrationsByMessageType[messageType];
        }
        else {
            var regByKey = new Dictionary<RecordKey, List<IChangeRegistration>>();
            _registrationsByMessageType.Add(messageType, regByKey);
            return regByKey;
        }
    }

    private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(object recipient, RecordKey recordKey) {
        return GetRegistrations(recipient, typeof(TMessage), recordKey);
    }

    private IReadOnlyArray<IChangeRegistration> GetRegistrations(object recipient, Type messageType, RecordKey recordKey) {
        var registrationsForMessageKey = GetRegistrations(messageType, recordKey);
        // Object == here compares references, so only this exact recipient instance matches.
        var registrationsForConsumer = registrationsForMessageKey.Where(r => r.Recipient == recipient);
        return registrationsForConsumer.ToReadOnly();
    }

    private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(RecordKey recordKey) {
        return GetRegistrations(typeof(TMessage), recordKey);
    }

    /// <summary>
    /// Takes SyncLock itself and prunes dead registrations for the key, so callers never see
    /// collected recipients.
    /// </summary>
    private IReadOnlyArray<IChangeRegistration> GetRegistrations(Type messageType, RecordKey recordKey) {
        using (TimedLocker.Lock(SyncLock, true)) {
            if (_registrationsByMessageType.TryGetValue(messageType, out var registrationsByKey)
                && PruneDead(registrationsByKey, recordKey) is { } reg) {
                return reg.ToReadOnly();
            }
        }
        return ReadOnlyArray<IChangeRegistration>.Empty;
    }

    /// <summary>
    /// Takes no lock but can modify the dictionary through PruneDead, so callers must hold
    /// SyncLock.
    /// </summary>
    private IReadOnlyArray<IChangeRegistration> GetRegistrationsForKeys(Type messageType, IEnumerable<RecordKey> recordKeys) {
        if (!_registrationsByMessageType.TryGetValue(messageType, out var registrationsByKey)) {
            return ReadOnlyArray<IChangeRegistration>.Empty;
        }
        var regsForKeys = new List<IChangeRegistration>();
        foreach (var recordKey in recordKeys) {
            // Keys whose registrations are all dead are dropped from the map as a side effect.
            if (PruneDead(registrationsByKey, recordKey) is { } regs) {
                regsForKeys.AddRange(regs);
            }
        }
        return regsForKeys.AsReadOnlyArray();
    }

    /// <summary>
    /// Drops any weakly-held registrations in the list at <paramref name="key"/> whose recipient has been
    /// collected. Returns the (possibly updated) list at <paramref name="key"/>, or <c>null</c> if the key
    /// has no list at all or the list is (or becomes) empty — in which case the key is dropped as well so
    /// the dictionary doesn't retain stale empty entries.
    /// </summary>
    private static List<IChangeRegistration>? PruneDead(
        Dictionary<RecordKey, List<IChangeRegistration>> regsByKey,
        RecordKey key) {

        if (!regsByKey.TryGetValue(key, out var regs)) {
            return null;
        }
        // Registrations whose recipients have been collected report IsAlive as false.
        regs.RemoveAll(r => !r.IsAlive);
        if (regs.Count == 0) {
            regsByKey.Remove(key);
            return null;
        }
        return regs;
    }

    #endregion

}
