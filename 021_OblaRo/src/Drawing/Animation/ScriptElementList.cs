/*
 * Schedules timed elements onto canvas containers. The list keeps one layer per ElementContainer,
 * created on first use, and forwards each call to the layer for that target. A layer keeps its
 * elements sorted by begin time and treats the last one that has begun at the current position as
 * active. Switching the active element loads the new one, adds its content to the target, drops
 * the old content after a short delay and unloads the old element, optionally prefetching the
 * next.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Drawing.Animation;

public class ScriptElementList(ScriptCanvas owner) : ObservableObject
{
    public ScriptCanvas Owner { get; } = owner;

    protected IndexedList<ScriptElementLayer> Layers { get; } = [];

    public IReadOnlyArray<ScriptElement> GetAllElements(ElementContainer target) => GetLayer(target).Elements.ReadOnly;


    public IReadOnlyDictionary<ElementContainer, IReadOnlyArray<ScriptElement>> GetAllElements()
    {
        return Layers.ToDictionary(l => l.Target, l => l.Elements.ReadOnly);
    }


    public Task SetAllElements(ElementContainer target, IReadOnlyArray<ScriptElement> elements)
    {
        return GetLayer(target).SetElements(elements);
    }


    /// <summary>
    /// Layers are filled one after another, each awaited before the next.
    /// </summary>
    public async Task SetAllElements(IReadOnlyDictionary<ElementContainer, IReadOnlyArray<ScriptElement>> elements)
    {
        foreach (KeyValuePair<ElementContainer, IReadOnlyArray<ScriptElement>> pair in elements)
            await GetLayer(pair.Key).SetElements(pair.Value);
    }


    /// <summary>
    /// Moves every layer to the position and returns true if any layer's active element changed;
    /// layers that move only slightly backward keep their state.
    /// </summary>
    public bool SetPosition(TimeSpan position)
    {
        bool updated = false;

        using (TimedLocker.Lock(SyncLock, true, nameof(SetPosition)))
        {
            foreach (ScriptElementLayer layer in Layers)
            {
                ScriptElement? previous = layer.ActiveElement;

                layer.Position = position;

                if (previous != layer.ActiveElement)
                    updated = true;
            }
        }

        return updated;
    }


    /// <summary>
    /// Unsubscribes from each layer and awaits its clearing before dropping them all, so later
    /// calls through GetLayer start with fresh layers.
    /// </summary>
    public async Task Clear()
    {
        using (TimedLocker.Lock(SyncLock, true, nameof(Clear)))
        {
            foreach (ScriptElementLayer layer in Layers)
            {
                layer.ActiveElementVisibleChagned -= I_ActiveElementVisibleChagned;
                await layer.Clear();
            }

            Layers.Clear();
        }
    }


    public Task Add(ElementContainer target, ScriptElement element) => GetLayer(target).Add(element);
    public Task Remove(ElementContainer target, ScriptElement element, bool doNotRemoveIfActive = false) => GetLayer(target).Remove(element, doNotRemoveIfActive);
    public Task Remove(ElementContainer target, IReadOnlyArray<ScriptElement> elements, bool doNotRemoveIfActive = false) => GetLayer(target).Remove(elements, doNotRemoveIfActive);
    public Task Remove(ElementContainer target, Func<ScriptElement, bool> predicate, bool doNotRemoveIfActive = false) => GetLayer(target).Remove(predicate, doNotRemoveIfActive);
    public Task<CanvasChange> ReplaceActive(ElementContainer target, Func<TimeSpan, ScriptElement?> factory) => GetLayer(target).ReplaceActive(factory);

    public void SetActiveContentVisible(ElementContainer target, bool visible) => GetLayer(target).SetActiveContentVisible(visible);
    public ScriptElement? GetActiveElement(ElementContainer target) => GetLayer(target).ActiveElement;
    public bool IsActiveContentVisible(ElementContainer target) => GetLayer(target).IsActiveContentVisible;


    private ScriptElementLayer GetLayer(ElementContainer target)
    {
        // The first lookup runs without the lock on the read-only view; it is repeated under the
        // lock so two callers missing the same target cannot both add a layer for it.
        ScriptElementLayer? existing = Layers.ReadOnly.FirstOrDefault(l => l.Target == target);

        if (existing is null)
        {
            using (TimedLocker.Lock(SyncLock, true, nameof(GetLayer)))
            {
                existing = Layers.FirstOrDefault(l => l.Target == target);

                if (existing is null)
                {
                    existing = new ScriptElementLayer(target, this);
                    existing.ActiveElementVisibleChagned += I_ActiveElementVisibleChagned;
                    Layers.Add(existing);
                }
            }
        }

        return existing;
    }


    public event EventHandler? ActiveElementChanged;


    private void I_ActiveElementVisibleChagned(object? sender, EventArgs e) => Notifier.RaiseEvent(ActiveElementChanged, false);
}

public class ScriptElementLayer : ObservableObject
{
    private TimeSpan _position;

    public ScriptElementLayer(ElementContainer target, ScriptElementList owner)
    {
        Owner = owner;
        Target = target;
        // Elements stay ordered by Begin, with ties broken by content Id; FindActive and
        // GetNextElement depend on this order.
        Elements.Sorter = Compare;
    }

    public ElementContainer Target { get; }
    public ScriptElementList Owner { get; }

    /// <summary>
    /// Holds the loaded elements: the active one and any prefetched next one; every removal path
    /// also removes from here.
    /// </summary>
    protected AsyncReferenceHoldingList<ScriptElement> LoadedElements { get; } = new();

    public IndexedList<ScriptElement> Elements { get; } = [];


    /// <summary>
    /// Returns false when there is no active content. Showing the content also shows the target
    /// container, while hiding it leaves the container as it is.
    /// </summary>
    public bool SetActiveContentVisible(bool visible)
    {
        CanvasDrawing? content = ActiveElement?.Content;

        if (content is null)
            return false;

        if (visible)
        {
            Target.IsVisible = true;
        }

        content.IsVisible = visible;
        return true;
    }


    public async Task Clear()
    {
        Task switchToNone;

        using (TimedLocker.Lock(SyncLock, true, nameof(Clear)))
        {
            Elements.Clear();

            // The switch to no active element takes the active content off and gives its
            // reference back; it is awaited, so none of it runs after the layer is cleared.
            switchToNone = SetActiveElement(null);
        }

        await switchToNone;

        await LoadedElements.Clear();
    }

    public Task Add(ScriptElement element)
    {
        using (TimedLocker.Lock(SyncLock, true, nameof(Add)))
        {
            Elements.Add(element);

            UpdateActive();
        }

        return Task.CompletedTask;
    }


    /// <summary>
    /// Appends to the existing elements rather than replacing them; the sorter places each one by
    /// begin time.
    /// </summary>
    public Task SetElements(IReadOnlyArray<ScriptElement> elements)
    {
        using (TimedLocker.Lock(SyncLock, true, nameof(SetElements)))
        {
            Elements.AddRange(elements);

            UpdateActive();
        }

        return Task.CompletedTask;
    }


    public Task Remove(ScriptElement element, bool doNotRemoveIfActive = false)
    {
        return Remove(element.AsReadOnlyArrayOfWhereNotNull(), doNotRemoveIfActive);
    }


    /// <summary>
    /// The elements to remove are chosen and taken off under the lock, and their loaded state is
    /// dropped outside it. If the active element is among them, UpdateActive picks a new active
    /// one, which may be none.
    /// </summary>
    public async Task Remove(Func<ScriptElement, bool> predicate, bool doNotRemoveIfActive = false)
    {
        Guard.IsNotNull(predicate, nameof(predicate));

        IReadOnlyArray<ScriptElement> removing = ReadOnlyArray<ScriptElement>.Empty;

        using (TimedLocker.Lock(SyncLock, true, nameof(Remove)))
        {
            removing = Elements.Where(predicate).ToReadOnly();

            // With the flag set the active element survives; for example, a predicate matching
            // every element leaves just the active one.
            if (doNotRemoveIfActive && removing.Contains(ActiveElement))
                removing = removing.Where(e => e != ActiveElement).ToReadOnly();

            if (removing.Count == 0)
                return;

            Elements.RemoveEach(removing);

            UpdateActive();
        }

        foreach (ScriptElement element in removing)
            await LoadedElements.Remove(element);
    }


    public async Task Remove(IReadOnlyArray<ScriptElement> elements, bool doNotRemoveIfActive = false)
    {
        Guard.IsNotNull(elements, nameof(elements));

        using (TimedLocker.Lock(SyncLock, true, nameof(Remove)))
        {
            // Same filtering as the predicate overload: the active element is kept when the flag
            // is set, and an empty set returns early.
            if (doNotRemoveIfActive && elements.Contains(ActiveElement))
                elements = elements.Where(e => e != ActiveElement).ToReadOnly();

            if (elements.Count == 0)
                return;

            Elements.RemoveEach(elements);

            UpdateActive();
        }

        foreach (ScriptElement element in elements)
            await LoadedElements.Remove(element);
    }


    public async Task RemoveActive()
    {
        ScriptElement? active = ActiveElement;

        if (active is not null)
        {
            await Remove(active);
        }
    }


    /// <summary>
    /// Replaces the active element with the factory's result and returns a CanvasChange built from
    /// canvas state captured beforehand. The factory receives the active element's begin time, or
    /// zero when none is active, so the replacement can take the same slot. A null result leaves
    /// the elements unchanged.
    /// </summary>
    public async Task<CanvasChange> ReplaceActive(Func<TimeSpan, ScriptElement?> factory)
    {
        ScriptElement? removed = null;

        ScriptCanvas canvas = Owner.Owner;
        // Text visibility and the three layouts are captured before any change, so the
        // CanvasChange holds the earlier state.
        bool wasTextVisible = canvas.TextElementContainer.IsVisible;
        IDataObject wasMediaLayout = canvas.MediaLayout.ToDataObject();
        IDataObject wasTextLayout = canvas.TextLayout.ToDataObject();
        IDataObject wasVideoLayout = canvas.VideoLayout.ToDataObject();

        ScriptElement? added;

        using (TimedLocker.Lock(SyncLock, true, nameof(ReplaceActive)))
        {
            ScriptElement? active = ActiveElement;
            TimeSpan begin = active?.Begin ?? TimeSpan.Zero;

            added = factory(begin);

            if (added is not null)
            {
                if (active is not null)
                {
                    Elements.Remove(active);
                    removed = active;
                }

                // Example: the active element begins at 5 s and the factory returns one beginning
                // at 5 s. The old one is removed, and the new one sorts into its place and becomes
                // active in UpdateActive.
                Elements.Add(added);
            }

            UpdateActive();
        }

        if (removed is not null)
            await LoadedElements.Remove(removed);

        return CanvasChange.Create(canvas, added, removed, wasTextVisible, wasMediaLayout, wasVideoLayout, wasTextLayout);
    }


    /// <summary>
    /// Returns null when nothing is active or the active element is the last one.
    /// </summary>
    public ScriptElement? GetNextElement()
    {
        using (TimedLocker.Lock(SyncLock, true, nameof(GetNextElement)))
        {
            ScriptElement? active = ActiveElement;

            if (active is not null)
            {
                int index = Elements.IndexOf(active);

                if (index >= 0 && index < Elements.Count - 1)
                    return Elements[index + 1];
            }
        }

        return null;
    }


    /// <summary>
    /// Recomputes the active element from Position and starts the switch without awaiting it;
    /// returns whether the active element differed.
    /// </summary>
    private bool UpdateActive()
    {
        TimeSpan time = Position;
        IndexedList<ScriptElement> elements = Elements;

        int activeIndex = FindActive(time);
        ScriptElement? previousActive = ActiveElement;
        ScriptElement? newActive = activeIndex < 0 || activeIndex >= elements.Count ? null : elements[activeIndex];

        if (previousActive != newActive)
        {
            SetActiveElement(newActive).HandleFaulted();
            return true;
        }

        return false;
    }


    /// <summary>
    /// ActiveElement changes only after the new element is loaded, so switches can overlap; each
    /// one checks under the lock whether another switch won in the meantime.
    /// </summary>
    private async Task SetActiveElement(ScriptElement? active)
    {
        ScriptElement? previous = ActiveElement;

        if (active == previous)
            return;

        // Load new active element's content to get it to update visibility before adding it to visual tree
        bool loadedMedia = active is not null && await LoadedElements.Add(active);

        bool doNotUpdate = false;

        using (TimedLocker.Lock(SyncLock, true, nameof(SetActiveElement)))
        {
            // Another switch changed ActiveElement during the load, so this one gives up and
            // removes the element it loaded.
            if (previous != ActiveElement)
                doNotUpdate = true;
            else
                ActiveElement = active;
        }

        if (doNotUpdate)
        {
            if (active is not null)
                await LoadedElements.Remove(active);

            return;
        }

        CanvasDrawing? activeContent = active?.Content;
        CanvasDrawing? previousContent = previous?.Content;

        if (activeContent != previousContent)
        {
            if (previousContent is not null)
                previousContent.IsRemoving = true;

            if (activeContent is not null)
            {
                Target.Children.Add(activeContent);
                activeContent.VisibleChanged += ActiveContent_VisibleChanged;
            }

            if (previousContent is not null)
            {
                Guard.ReferencesAreNotEqual(activeContent, previousContent, nameof(activeContent), nameof(previousContent));

                previousContent.VisibleChanged -= ActiveContent_VisibleChanged;

                // The old content stays in the target's children for 100 ms after the new content
                // is added. It is left in place if it has become the active content again by then,
                // and a failing removal is ignored.
                Task.Run(async () =>
                {
                    await Task.Delay(100);

                    if (previousContent != ActiveElement?.Content)
                    {
                        try
                        {
                            Target.Children.Remove(previousContent);
                        }
                        catch (InvalidOperationException) { }
                    }
                }).HandleFaulted();
            }
        }

        // The previous element is unloaded only after its content has been swapped out.
        if (previous is not null)
            await LoadedElements.Remove(previous);

        // With prefetching on, after the configured delay the next element is loaded if this
        // element is still active, so its content is ready when its begin time comes.
        if (Owner.Owner.DesignationSettings.PrefetchDesignationMedia)
        {
            Task.Run(async () =>
            {
                await Task.Delay(Owner.Owner.DesignationSettings.PrefetchDelay);

                if (active != ActiveElement)
                    return;

                ScriptElement? next = GetNextElement();

                if (next is not null)
                    await LoadedElements.Add(next);
            }).HandleFaulted();
        }
    }


    /// <summary>
    /// Scans the sorted list from the end for the last element that has begun. Example: begin times
    /// 0 s, 5 s and 10 s with a time of 7 s give index 1, and a time before 0 s gives -1, meaning
    /// no active element.
    /// </summary>
    private int FindActive(TimeSpan time)
    {
        IndexedList<ScriptElement> elements = Elements;

        for (int i = elements.Count - 1; i >= 0; --i)
        {
            if (elements[i].Begin <= time)
                return i;
        }

        return -1;
    }


    private static int Compare(ScriptElement x, ScriptElement y)
    {
        int comparison = TimeSpan.Compare(x.Begin, y.Begin);

        if (comparison != 0)
            return comparison;

        // Equal begin times fall back to content Id, and Comparer<int?> puts a missing Id first.
        return Comparer<int?>.Default.Compare(x.Content?.Id, y.Content?.Id);
    }


    private void ActiveContent_VisibleChanged(object? sender, EventArgs e) => Notifier.RaiseEvent(ActiveElementVisibleChagned, false);


    public event EventHandler? ActiveElementVisibleChagned;

    /// <summary>
    /// Small backward moves are ignored. With _position at 10000 ms, 9950 ms gives -50 and is
    /// dropped, 9900 ms gives -100 and is applied, and any forward move is applied.
    /// </summary>
    public TimeSpan Position
    {
        get => _position;
        set
        {
            if (((int)(value.TotalMilliseconds - _position.TotalMilliseconds)).IsBetween(-80, 0))
                return;

            _position = value;
            UpdateActive();
        }
    }

    public ScriptElement? ActiveElement { get; private set; }

    /// <summary>
    /// True only when the canvas, the target and the active content are all visible; false when
    /// there is no active content.
    /// </summary>
    public bool IsActiveContentVisible => Owner.Owner.IsVisible && Target.IsVisible && (ActiveElement?.Content?.IsVisible ?? false);
}
