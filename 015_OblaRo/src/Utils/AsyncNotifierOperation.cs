/*
 * Notifier operations that raise a single PropertyChanged or CollectionChanged handler through
 * AsyncNotifier.RaiseOnMainThread. Equivalence narrows the base handler check. Property operations
 * match when they name the same property, and collection operations match only when both are
 * Reset. The collection variant drops to asynchronous whenever forceAsync is set and goes
 * synchronous when the sender is notifying synchronously. The property variant passes
 * IsSynchronous through unchanged.
 */
using System.Collections.Specialized;
using System.ComponentModel;

namespace OblaRo.Utils;

public class PropertyChangedNotifierOperation : EventNotifierOperationBase<PropertyChangedEventArgs, PropertyChangedEventHandler>
{
	public PropertyChangedNotifierOperation(ISender sender, PropertyChangedEventHandler handler, PropertyChangedEventArgs e, bool isSynchronous)
		: base(sender, e, new[] { handler }, isSynchronous)
	{
	}

	public override string ToString()
	{
		return $"{{PropertyChanged: {EventArgs.PropertyName} ({Sender})}}";
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance)) return false;
		PropertyChangedNotifierOperation? operation = other as PropertyChangedNotifierOperation;
		if (operation == null) return false;
		if (EventArgs.PropertyName != operation.EventArgs.PropertyName) return false;
		return true;
	}

	protected override Task NotifyInternal(bool forceAsync)
	{
		return AsyncNotifier.RaiseOnMainThread(Handlers[0], Sender, EventArgs, IsSynchronous);
	}
}

public class CollectionChangedNotifierOperation : EventNotifierOperationBase<NotifyCollectionChangedEventArgs, NotifyCollectionChangedEventHandler>
{
	public CollectionChangedNotifierOperation(ISender sender, NotifyCollectionChangedEventHandler handler, NotifyCollectionChangedEventArgs e, bool isSynchronous)
		: base(sender, e, new[] { handler }, isSynchronous)
	{
	}

	public override string ToString()
	{
		return $"{{CollectionChanged: ({Sender})}}";
	}

	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (!base.IsEquivalent(other, tolerance)) return false;
		CollectionChangedNotifierOperation? operation = other as CollectionChangedNotifierOperation;
		if (operation == null) return false;
		if (operation.EventArgs.Action != EventArgs.Action) return false;
		// Any action other than Reset on either side makes the pair non-equivalent, even when both
		// actions are the same.
		if (operation.EventArgs.Action != NotifyCollectionChangedAction.Reset || EventArgs.Action != NotifyCollectionChangedAction.Reset) return false;
		return true;
	}

	protected override Task NotifyInternal(bool forceAsync)
	{
		// Example: forceAsync false, IsSynchronous false and the sender notifying synchronously
		// gives sync true; forceAsync true gives false whatever the other flags are.
		bool sync = forceAsync == false && (IsSynchronous || Sender.IsNotifyingSynchronously);
		return AsyncNotifier.RaiseOnMainThread(Handlers[0], Sender, EventArgs, sync);
	}

	public new ISender Sender => (ISender)base.Sender;
}
