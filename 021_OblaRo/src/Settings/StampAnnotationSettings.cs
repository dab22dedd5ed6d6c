/*
 * Holds the settings for stamp annotations: an editable catalog of stamp definitions, the selected
 * stamp id and its path, a size, and a list of recently used stamp ids shown through a fixed set
 * of slots. Any edit to the catalog raises CollectionChanged, which rebuilds the selectable
 * options, resolves the current selection again against the new catalog, and prunes recent ids
 * that no longer match. Every path that changes the selection goes through ApplySelection: the
 * StampId setter, a stamp option, SetDefaults and catalog edits. An id that is not found falls
 * back to the first catalog entry. A use is recorded only for an explicit StampId set that
 * resolves to exactly the requested id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using Path = OblaRo.Graphics.Geometry.Path;
using Colors = OblaRo.Drawing.Colors;
using OblaRo.Presentation.Stamps;

namespace OblaRo.Settings;

public class StampAnnotationSettings : FilledAnnotationSettings
{
    public const int RecentStampCount = 3;

    public ObservableList<StampDefinition> Stamps { get; } = new();

    public ObservableList<string> RecentStampIds { get; } = new();

    public Options<StampDefinition> StampOptions { get; } = new();

    public Options<float> SizeOptions { get; } = new();

    private string _stampId = BuiltInStamps.Default.Id;

    private Path _stamp = BuiltInStamps.Default.Path;

    private float _size;

    public StampAnnotationSettings()
    {
        // There is one slot per RecentStampCount entry, and RefreshRecentSlots fills them by
        // index.
        this.RecentStampSlots = new RecentStampSlot[] { new(this), new(this), new(this) };

        Stamps.SetItems(BuiltInStamps.All.ToArray());
        // The handlers are attached after the built-in stamps are loaded, so that load does not
        // reach HandleCatalogChanged; the next line builds the options explicitly instead.
        Stamps.CollectionChanged += this.HandleCatalogChanged;
        RecentStampIds.CollectionChanged += (_, _) => RefreshRecentSlots();
        RebuildStampOptions();

        // Each size option sets Size to its value and counts as selected when Size is equivalent
        // to that value.
        SizeOptions.SetItems(new[]
        {
            new Option<float>(8, v => Size = v, v => Size.IsEquivalent(v)),
            new Option<float>(16, v => Size = v, v => Size.IsEquivalent(v)),
            new Option<float>(24, v => Size = v, v => Size.IsEquivalent(v)),
            new Option<float>(36, v => Size = v, v => Size.IsEquivalent(v)),
            new Option<float>(50, v => Size = v, v => Size.IsEquivalent(v)),
            new Option<float>(75, v => Size = v, v => Size.IsEquivalent(v)),
            new Option<float>(100, v => Size = v, v => Size.IsEquivalent(v))
        }.AsReadOnlyArray());
    }

    public override void SetDefaults()
    {
        base.SetDefaults();
        // recordUse is false so that resetting does not push the default stamp into the recent
        // list, which is cleared next anyway.
        this.ApplySelection(BuiltInStamps.Default.Id, recordUse: false);
        this.RecentStampIds.Clear();
        this.Size = 24;
        this.FillColor = Colors.Red;
    }

    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);

        if (destination is StampAnnotationSettings stampSettings)
        {
            // The catalog is copied before StampId so the id resolves against the destination's
            // new catalog. Setting StampId records a use in the destination, but the next step
            // overwrites the recent ids so they match the source.
            stampSettings.Stamps.SetItems(this.Stamps.ReadOnly);
            stampSettings.Size = Size;
            stampSettings.StampId = StampId;
            stampSettings.RecentStampIds.SetItems(this.RecentStampIds.ReadOnly);
        }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance))
        {
            return false;
        }

        if (other is not StampAnnotationSettings stampSettings)
        {
            return false;
        }

        return this.StampId == stampSettings.StampId
            && this.Size.IsEquivalent(stampSettings.Size, tolerance)
            && this.Stamps.ReadOnly.SequenceEqual(stampSettings.Stamps.ReadOnly)
            && this.RecentStampIds.ReadOnly.SequenceEqual(stampSettings.RecentStampIds.ReadOnly, false);
    }

    /// <summary>The current stamp catalog.</summary>
    public IReadOnlyList<StampDefinition> AvailableStamps => this.Stamps.ReadOnly;

    /// <summary>The stamp with the given <paramref name="id"/>, or <see langword="null"/> if not found.</summary>
    public StampDefinition FindStamp(string id)
        => id == null ? null : this.Stamps.ReadOnly.FirstOrDefault(s => s.Id == id);

    /// <summary>Restore the built-in catalog (replacing any edits).</summary>
    public void ResetStampsToDefaults() => this.Stamps.SetItems(BuiltInStamps.All.ToArray());

    /// <summary>Replace the catalog entry whose id matches <paramref name="replacement"/>'s (no-op if not present).</summary>
    public void ReplaceStamp(StampDefinition replacement)
    {
        // Assigning by index raises CollectionChanged, so the options, the selection and the
        // recent slots are refreshed.
        var index = this.IndexOfStamp(replacement.Id);
        if (index >= 0)
        {
            this.Stamps[index] = replacement;
        }
    }

    /// <summary>Insert <paramref name="stamp"/> immediately after <paramref name="after"/> (or at the end if <paramref name="after"/> is <see langword="null"/> / absent).</summary>
    public void InsertStampAfter(StampDefinition stamp, StampDefinition after)
    {
        // A null or absent anchor gives index -1, which appends the stamp.
        var index = after == null ? -1 : this.IndexOfStamp(after.Id);
        if (index < 0)
        {
            this.Stamps.Add(stamp);
        }
        else
        {
            this.Stamps.Insert(index + 1, stamp);
        }
    }

    /// <summary>Remove the stamp with the given id. Returns <see langword="false"/> if not present.</summary>
    public bool RemoveStamp(string id)
    {
        var index = this.IndexOfStamp(id);
        if (index < 0)
        {
            return false;
        }

        this.Stamps.RemoveAt(index);
        return true;
    }

    /// <summary>Move the stamp with the given id by <paramref name="delta"/> positions (clamped). Returns <see langword="false"/> if not present or unchanged.</summary>
    public bool MoveStamp(string id, int delta)
    {
        var index = this.IndexOfStamp(id);
        if (index < 0)
        {
            return false;
        }

        // Example: with 5 stamps, index 1 and delta -3 gives -2, which is clamped to 0; index 0
        // and delta -1 clamps to 0, equals index, and returns false.
        var target = System.Math.Clamp(index + delta, 0, this.Stamps.Count - 1);
        if (target == index)
        {
            return false;
        }

        // Insert uses an index into the list after removal. With 5 items, moving index 1 to target
        // 4 leaves 4 items, and inserting at 4 appends, so the stamp ends at position 4.
        var stamp = this.Stamps[index];
        this.Stamps.RemoveAt(index);
        this.Stamps.Insert(target, stamp);
        return true;
    }

    private int IndexOfStamp(string id)
    {
        // A linear scan that returns the first match by string equality, so only the first of any
        // duplicate ids is ever found.
        var catalog = this.Stamps.ReadOnly;
        for (var i = 0; i < catalog.Count; i++)
        {
            if (catalog[i].Id == id)
            {
                return i;
            }
        }

        return -1;
    }

    private void HandleCatalogChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Options are rebuilt first so that the IsSelected notifications raised in ApplySelection
        // reach the new option objects.
        this.RebuildStampOptions();

        // Re-resolve against the edited catalog so the current stamp follows a rename/removal.
        this.ApplySelection(_stampId, recordUse: false);

        // Drop any remembered rows that no longer exist in the catalog.
        var pruned = this.RecentStampIds.ReadOnly.Where(id => this.FindStamp(id) != null).ToArray();
        // When nothing was pruned, the recent ids stay the same, so the slots are refreshed
        // directly to pick up replaced or renamed definitions.
        if (pruned.Length != this.RecentStampIds.Count)
        {
            this.RecentStampIds.SetItems(pruned);
        }
        else
        {
            RefreshRecentSlots();
        }
    }

    // MARK: Recently-used stamps

    public RecentStampSlot[] RecentStampSlots { get; }

    public bool HasRecentStamps => this.RecentStampSlots[0].IsVisible;

    private void RecordUse(string id)
    {
        // The id is already the most recent one, so nothing changes and no notification is raised.
        if (this.RecentStampIds.Count > 0 && this.RecentStampIds.ReadOnly[0] == id)
        {
            return;
        }

        // Moves the id to the front and keeps at most RecentStampCount ids. Example: [B, A, C]
        // used with A gives [A, B, C]; used with D gives [D, B, A].
        var updated = new[] { id }
            .Concat(this.RecentStampIds.ReadOnly.Where(x => x != id).Take(RecentStampCount - 1))
            .ToArray();
        this.RecentStampIds.SetItems(updated);
    }

    private void RefreshRecentSlots()
    {
        // Ids with no catalog match are skipped, so the remaining stamps fill the slots from the
        // start.
        var stamps = this.RecentStampIds.ReadOnly
            .Select(this.FindStamp)
            .Where(s => s != null)
            .Take(RecentStampCount)
            .ToList();

        for (var i = 0; i < this.RecentStampSlots.Length; i++)
        {
            // Slots beyond the resolved stamps are cleared to null.
            this.RecentStampSlots[i].Stamp = i < stamps.Count ? stamps[i] : null;
        }

        OnPropertyChanged(nameof(HasRecentStamps));
    }

    // MARK: Selection & options

    private void RebuildStampOptions()
    {
        var stampOptions = new List<Option<StampDefinition>>();
        foreach (var stamp in this.Stamps.ReadOnly)
        {
            stampOptions.Add(this.CreateOption(stamp));
        }

        this.StampOptions.SetItems(stampOptions.ToArray().ToReadOnly());
    }

    private Option<StampDefinition> CreateOption(StampDefinition stamp)
    {
        // The option's select action ignores null, and the option counts as selected when its id
        // equals StampId.
        return new Option<StampDefinition>(
            stamp.Name,
            stamp,
            v => { if (v != null) StampId = v.Id; },
            v => v != null && StampId == v.Id
        );
    }

    public string StampId
    {
        get => _stampId;
        // Assigning here counts as a use, unlike the internal calls that pass recordUse false.
        set => this.ApplySelection(value, recordUse: true);
    }

    /// <summary>The currently selected stamp definition, or <see langword="null"/> if the catalog is empty.</summary>
    public StampDefinition SelectedStamp => this.FindStamp(_stampId) ?? this.AvailableStamps.FirstOrDefault();

    public Path Stamp
    {
        get => _stamp;
        private set => this.Notifier.SetProperty(ref _stamp, value, nameof(Stamp));
    }

    private void ApplySelection(string requestedId, bool recordUse)
    {
        // An unknown or null id falls back to the first catalog entry, and resolves to null only
        // when the catalog is empty.
        var resolved = this.FindStamp(requestedId) ?? this.AvailableStamps.FirstOrDefault();

        // With an empty catalog, the requested id is kept, or the default id when the requested id
        // is null or empty. Example: requesting "x" keeps "x" while Stamp becomes null.
        var newId = resolved?.Id ?? (string.IsNullOrEmpty(requestedId) ? BuiltInStamps.Default.Id : requestedId);
        var wasSelectedChanged = this.Notifier.SetProperty(ref _stampId, newId, nameof(StampId));

        // Stamp is updated even when the id is unchanged, so a replaced definition's new path is
        // applied.
        this.Stamp = resolved?.Path;

        if (wasSelectedChanged)
        {
            OnPropertyChanged(nameof(SelectedStamp));
        }

        // Every option is notified because the previously selected one and the new one may both
        // change.
        foreach (var option in this.StampOptions.ReadOnly)
        {
            option?.RaiseIsSelectedPropertyChanged();
        }

        // A fallback selection is never recorded; only an exact match of the requested id counts
        // as a use.
        if (recordUse && resolved != null && resolved.Id == requestedId)
        {
            this.RecordUse(resolved.Id);
        }

        // Slots are notified on every call, because the selected stamp may now match a different
        // slot.
        foreach (var slot in this.RecentStampSlots)
        {
            slot.RaiseSelectionChanged();
        }
    }

    public float Size
    {
        get => _size;
        set => this.Notifier.SetProperty(ref _size, value, nameof(Size));
    }
}
