/*
 * Routes messages to change registrations held in a dictionary keyed by message type plus record
 * key. Register and RegisterForChangeNotifications fill the dictionary under SyncLock. Each send
 * method reads a snapshot of matching registrations while holding the lock, then invokes them
 * after releasing it, so handlers can register without deadlocking. The Send and SendDeleted
 * methods do not wait for handlers. SendAsync and SendChangedAsync await each handler in turn on
 * the thread pool.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;

#nullable enable

namespace OblaRo.Messaging;

/// <summary>  Defines a messenger for change registration handlers  </summary>
public class OldChangeMessenger : ServiceBase, IChangeMessenger
{
	/// <summary>
	/// Each key maps to every registration for that message type and record, duplicates included.
	/// Guard all access with SyncLock.
	/// </summary>
	private readonly Dictionary<ChangeRegistrationKey, List<IChangeRegistration>> _registrations = new Dictionary<ChangeRegistrationKey, List<IChangeRegistration>>();

	public OldChangeMessenger(System.Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
	{
	}

	/// <summary>  Sends a message  </summary>
	public void Send<TMessage>(TMessage message, RecordKey key) where TMessage : Message
	{
		IReadOnlyArray<IChangeRegistration> registrations = GetRegistrations<TMessage>(key);
		foreach (IChangeRegistration registration in registrations)
		{
			// Handlers are not awaited. Their failures go to HandleFaulted with the view-model
			// aspect, and Send returns before async handlers finish.
			registration.Invoke(message, CancellationToken.None).HandleFaulted(LogAspect.ViewModel);
		}
	}

	/// <summary>  Sends a record change message  </summary>
	public Task SendChangedAsync(IReadOnlyArray<IRecord> records)
	{
		return TaskHelper.InvokeOnThreadPool(async () => {
			// The map lets each changing message carry the record it names. A duplicate key that
			// survives the distinct step makes ToDictionary throw.
			Dictionary<RecordKey, IRecord> recordsByKey = records.DistinctByEquivalence().ToDictionary(r => r.RecordKey);

			Type changingMessageType = typeof(RecordChangingDataMessage);
			Type changedMessageType = typeof(RecordChangedDataMessage);

			IReadOnlyArray<IChangeRegistration> changingRegistrations;
			IReadOnlyArray<IChangeRegistration> changedRegistrations;
			// Both sets are gathered under one lock, so they reflect the same state of the
			// dictionary.
			using (TimedLocker locker = TimedLocker.Lock(SyncLock))
			{
				changingRegistrations = _registrations.Where(r => recordsByKey.Keys.Contains(r.Key.RecordKey) && r.Key.MessageType == changingMessageType).SelectMany(r => r.Value).ToReadOnly();
				changedRegistrations = _registrations.Where(r => recordsByKey.Keys.Contains(r.Key.RecordKey) && r.Key.MessageType == changedMessageType).SelectMany(r => r.Value).ToReadOnly();
			}

			// All changing handlers finish before any changed handler runs. A faulting handler
			// ends the loop and faults the returned task.
			foreach (IChangeRegistration registration in changingRegistrations)
			{
				if (!recordsByKey.ContainsKey(registration.Key))
				{
					continue;
				}
				var message = new RecordChangingDataMessage(recordsByKey[registration.Key]);
				await registration.Invoke(message, CancellationToken.None);
			}

			// fire the change notifications
			var msg = new RecordChangedDataMessage();

			// Every changed handler receives the same message instance, which carries no record.
			foreach (IChangeRegistration registration in changedRegistrations)
			{
				if (!recordsByKey.ContainsKey(registration.Key))
				{
					continue;
				}
				await registration.Invoke(msg, CancellationToken.None);
			}
		});
	}

	/// <summary>  Sends a record deleted message  </summary>
	public void SendDeleted(IReadOnlyArray<RecordKey> recordKeys)
	{
		Type messageType = typeof(RecordDeletedDataMessage);

		IReadOnlyArray<IChangeRegistration> registrations;
		// A registration list is taken under the lock and invoked after release. Deletions are
		// reported without waiting, as in Send.
		using (TimedLocker locker = TimedLocker.Lock(SyncLock))
		{
			registrations = _registrations.Where(r => recordKeys.Contains(r.Key.RecordKey) && r.Key.MessageType == messageType).SelectMany(r => r.Value).ToReadOnly();
		}

		var msg = new RecordDeletedDataMessage();

		foreach (IChangeRegistration registration in registrations)
		{
			registration.Invoke(msg, CancellationToken.None).HandleFaulted(LogAspect.ViewModel);
		}
	}

	/// <summary>  Sends a message  </summary>
	public Task SendAsync<TMessage>(TMessage message, RecordKey key) where TMessage : class
	{
		// Handlers run one after another. The first failure stops the rest and faults the returned
		// task.
		return TaskHelper.InvokeOnThreadPool(async () => {
			IReadOnlyArray<IChangeRegistration> registrations = GetRegistrations<TMessage>(key);
			foreach (IChangeRegistration registration in registrations)
			{
				await registration.Invoke(message, CancellationToken.None);
			}
		});
	}

	/// <summary>  Checks if a registration exists for the specified message type and recipient  </summary>
	public bool IsRegistered<TMessage>(object recipient, RecordKey key) where TMessage : class
	{
		// Recipients are compared by reference. A collected recipient reads as null and never
		// matches.
		return GetRegistrations<TMessage>(recipient, key).Count > 0;
	}

	public void Register(IReadOnlyArray<IChangeRegistration> registrations)
	{
		using (TimedLocker locker = TimedLocker.Lock(SyncLock))
		{
			foreach (IChangeRegistration registration in registrations)
			{
				var registrationKey = new ChangeRegistrationKey(registration);
				// The list is created the first time a key is seen. Adding the same registration
				// twice makes it fire twice.
				if (!_registrations.ContainsKey(registrationKey))
				{
					_registrations.Add(registrationKey, new List<IChangeRegistration>());
				}
				_registrations[registrationKey].Add(registration);
			}
		}
	}

	/// <summary>  Registers a new change registration  </summary>
	public void Register(IChangeRegistration registration)
	{
		using TimedLocker locker = TimedLocker.Lock(SyncLock);
		var key = new ChangeRegistrationKey(registration);
		if (!_registrations.ContainsKey(key))
		{
			_registrations.Add(key, new List<IChangeRegistration>());
		}
		_registrations[key].Add(registration);
	}

	/// <summary>  Registers records with change notifications  </summary>
	public void RegisterForChangeNotifications(IReadOnlyArray<IRecord> records)
	{
		// register with the change messenger
		List<IChangeRegistration> registrations = new List<IChangeRegistration>();

		foreach (IRecord record in records)
		{
			IReadOnlyArray<ChangeRegistration> rs = record.GetChangeRegistrations(this);
			registrations.AddRange(rs);
		}

		// All registrations from every record go in under a single lock.
		Register(registrations.AsReadOnlyArray());
	}

	public void UnregisterAll()
	{
		using TimedLocker locker = TimedLocker.Lock(SyncLock);
		// Clears every registration at once. Recipients are not informed.
		_registrations.Clear();
	}

	private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(object recipient, RecordKey recordKey)
	{
		return GetRegistrations(recipient, typeof(TMessage), recordKey);
	}

	private IReadOnlyArray<IChangeRegistration> GetRegistrations(object recipient, Type messageType, RecordKey recordKey)
	{
		IReadOnlyArray<IChangeRegistration> registrations = GetRegistrations(messageType, recordKey);
		// This filter runs after the inner lock is released, on the returned list.
		return registrations.Where(r => r.Recipient == recipient).ToReadOnly();
	}

	private IReadOnlyArray<IChangeRegistration> GetRegistrations<TMessage>(RecordKey recordKey)
	{
		return GetRegistrations(typeof(TMessage), recordKey);
	}

	private IReadOnlyArray<IChangeRegistration> GetRegistrations(Type messageType, RecordKey recordKey)
	{
		using TimedLocker locker = TimedLocker.Lock(SyncLock);
		// A miss returns the shared empty array rather than creating a list.
		var key = new ChangeRegistrationKey(messageType, recordKey);
		if (!_registrations.ContainsKey(key))
		{
			return ReadOnlyArray<IChangeRegistration>.Empty;
		}
		return _registrations[key].ToReadOnly();
	}

	/// <summary>
	/// Two keys are equal when both the message type and the record key match, so one recipient's
	/// registrations share a list with every other recipient's for that record and type.
	/// </summary>
	private readonly struct ChangeRegistrationKey : IEquatable<ChangeRegistrationKey>
	{
		public readonly Type MessageType;
		public readonly RecordKey RecordKey;

		public ChangeRegistrationKey(IChangeRegistration registration) : this(registration.MessageType, registration.Key)
		{
		}

		public ChangeRegistrationKey(Type messageType, RecordKey recordKey)
		{
			MessageType = messageType;
			RecordKey = recordKey;
		}

		/// <summary>  Indicates whether the current object is equal to another object of the same type  </summary>
		public bool Equals(ChangeRegistrationKey other)
		{
			// Overload resolution picks the static typed Equals below, not object.Equals.
			return Equals(this, other);
		}

		/// <summary>  Returns a value indicating whether this instance is equal to a specified object  </summary>
		public override bool Equals(object? other)
		{
			return other is ChangeRegistrationKey key && Equals(this, key);
		}

		/// <summary>  Returns the hash code for this instance  </summary>
		public override int GetHashCode()
		{
			// With type hash 1 and record hash 2, this gives (391 + 1) * 23 + 2 = 9018. Overflow
			// wraps in the default unchecked context.
			return (17 * 23 + MessageType.GetHashCode()) * 23 + RecordKey.GetHashCode();
		}

		public static bool Equals(ChangeRegistrationKey left, ChangeRegistrationKey right)
		{
			// Type identity uses ==, and record keys use RecordKey's own == operator.
			return left.MessageType == right.MessageType && left.RecordKey == right.RecordKey;
		}

		public static bool operator ==(ChangeRegistrationKey left, ChangeRegistrationKey right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(ChangeRegistrationKey left, ChangeRegistrationKey right)
		{
			return !Equals(left, right);
		}
	}
}
