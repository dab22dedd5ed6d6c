/*
 * Exercises the change-reporting collections, weak event subscriptions, a timed lock and async
 * reference counting. Each fact builds its own objects, so no state is shared between them.
 */
using OblaRo.Collections;
using OblaRo.Collections.Specialized;

namespace OblaRo.Tests.Foundation;

public class CollectionsTests
{
    [Fact]
    public void ObservableListReportsAddedAndRemovedItemsBeforeReturning()
    {
        var list = new ObservableList<string>();
        list.Add("a");
        var seen = new List<CollectionChangeEventArgs<string>>();
        // The handler is attached after the first Add, so the only change it records is the one
        // from SetItems.
        list.ItemsChanging += (_, e) => seen.Add(e);

        list.SetItems(new[] { "b", "c" }.AsReadOnlyArray());

        // The whole replacement arrives as one event, with b and c added and a removed, and it has
        // been raised by the time SetItems returns.
        var change = Assert.Single(seen);
        Assert.Equal(["b", "c"], change.Added);
        Assert.Equal(["a"], change.Removed);
        Assert.Equal(["b", "c"], list.ReadOnly);
    }

    [Fact]
    public void AnItemAddedAndRemovedInOneBatchLeavesNoChange()
    {
        // An add and a remove of the same item at index 0 cancel each other, so the batch reports
        // a count of zero and nothing added.
        var changes = new CollectionChanges<string>([ItemChange.Add("x", 0), ItemChange.Remove("x", 0)]);

        Assert.Equal(0, changes.Count);
        Assert.Empty(changes.Added);
    }

    [Fact]
    public void ABuilderTakesAnItemSetReplacedOrOverwrittenAndSkipsOnlyAnEqualOne()
    {
        var builder = new ReadOnlyArrayBuilder<string>(["a", "b", "c"]);

        builder[0] = "x";
        Assert.True(builder.ReplaceRange(1, 1, ["y"]));
        builder.OverwriteRange(2, new[] { "z" }.AsReadOnlyArray());
        // Putting x back into the slot that already holds it reports false. The indexer,
        // ReplaceRange and OverwriteRange each changed one slot, so all three new items show up in
        // Added.
        Assert.False(builder.ReplaceRange(0, 1, ["x"]));

        Assert.Equal(["x", "y", "z"], builder.ToReadOnly(out var changes));
        Assert.Equal(["x", "y", "z"], changes.Added);
    }

    [Fact]
    public void OptionsForwardSelectionThroughTheWeakSubscription()
    {
        var options = new Options<int>();
        var option = Option.Create("One", 1);
        options.SynchronizeNotificationsPermanently();
        option.SynchronizeNotificationsPermanently();
        options.Add(option);
        var selected = new List<Option<int>>();
        options.ItemSelectedChanged += (_, e) => selected.Add(e.Item);

        // With both sides synchronized, the selection event is raised inside the IsSelected
        // setter, which lets the assert that follows see it.
        option.IsSelected = true;

        Assert.Equal([option], selected);
    }

    [Fact]
    public void ADisposedWeakSubscriptionStopsForwarding()
    {
        var option = Option.Create("One", 1);
        option.SynchronizeNotificationsPermanently();
        var count = 0;
        EventHandler handler = (_, _) => count++;
        var subscription = option.WeakSubscribe(nameof(option.SelectedChanged), handler);

        option.IsSelected = true;
        subscription.Dispose();
        // The subscription is disposed before this second change, so count stays at the 1 recorded
        // for the first one.
        option.IsSelected = false;

        Assert.Equal(1, count);
    }

    [Fact]
    public async Task ATimedLockGivesUpWhileAnotherThreadHoldsIt()
    {
        var target = new object();
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The holder signals held once it is inside the lock and keeps the lock until release is
        // set.
        var holder = Task.Run(() =>
        {
            using (TimedLocker.Lock(target))
            {
                held.Set();
                release.Wait();
            }
        });
        held.Wait();

        // With the lock held on the other task, a 50 ms attempt gives up and throws
        // LockTimeoutException.
        Assert.Throws<LockTimeoutException>(() => TimedLocker.Lock(target, 50, true));

        release.Set();
        await holder;
        // Once the holder has left, the same 50 ms attempt succeeds.
        using (TimedLocker.Lock(target, 50, true)) { }
    }

    /// <summary>
    /// The same item added twice while its first reference is still being set up is held once:
    /// the second add waits for the setup, and removing the item releases every reference it took.
    /// </summary>
    [Fact]
    public async Task AReferenceHoldingListHoldsAnItemAddedTwiceDuringSetupOnce()
    {
        var setup = new TaskCompletionSource();
        // The setup returns the pending task, so the first reference stays in setup until
        // SetResult runs.
        var item = new ReferenceCounterAsync(_ => setup.Task, null);
        var list = new AsyncReferenceHoldingList<ReferenceCounterAsync>();

        var first = list.Add(item);
        var second = list.Add(item);
        Assert.False(second.IsCompleted);
        setup.SetResult();

        Assert.True(await first);
        // The first add reports true because it took the reference, and the second reports false
        // because the item was already held.
        Assert.False(await second);
        await list.Remove(item);
        // Removing the item releases every reference it took, so no reference is left to hold.
        Assert.False(item.TryHoldReferenceIfAny(out _));
    }

    /// <summary>
    /// A reference added while the last one is being torn down waits for the teardown and then
    /// sets the resources up again.
    /// </summary>
    [Fact]
    public async Task AReferenceAddedDuringTeardownSetsUpAgain()
    {
        var setups = 0;
        var teardown = new TaskCompletionSource();
        var counter = new ReferenceCounterAsync(_ => { setups++; return Task.CompletedTask; }, () => teardown.Task);
        await counter.AddReference();

        var removing = counter.RemoveReference();
        // This reference is requested while the teardown of the last one is still waiting on its
        // task.
        var adding = counter.AddReference();
        teardown.SetResult();
        await removing;
        await adding;

        // Setup runs twice, once for the first reference and once again after the teardown ends,
        // and the counter is still held at the end.
        Assert.Equal(2, setups);
        Assert.True(counter.TryHoldReferenceIfAny(out _));
    }

    [Fact]
    public void GuardNamesTheFailedExpression()
    {
        var ex = Assert.Throws<AssertionFailureException>(() => Guard.IsTrue(1 > 2));

        // The exception carries the text of the failed expression.
        Assert.Contains("1 > 2", ex.Assertion);
    }
}
