/*
 * Settings that hold the list of seen item ids and the id of the last featured item. The
 * constructor resets both through SetDefaults. IsEquivalent compares both values, and CopyTo
 * copies both. Assignments to LastFeaturedItemId go through Notifier so listeners hear about the
 * change.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Settings;

public class ShowcaseSettings : Settings<ShowcaseSettings>
{
    public ObservableList<string> SeenItemIds { get; } = [];

    private string? _lastFeaturedItemId;

    public ShowcaseSettings()
    {
        // SetDefaults is sealed, so this call always runs the body below and never a derived
        // override.
        SetDefaults();
    }

    public sealed override void SetDefaults()
    {
        SeenItemIds.Clear();
        LastFeaturedItemId = null;
    }

    /// <summary>
    /// The tolerance argument is not used, since both compared values are ids.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not ShowcaseSettings settings)
            return false;

        if (!settings.SeenItemIds.SequenceEqual(SeenItemIds, false))
            return false;

        if (settings.LastFeaturedItemId != LastFeaturedItemId)
            return false;

        return true;
    }

    public override void CopyTo(ShowcaseSettings destination, bool deepCopy = false)
    {
        // This replaces the destination's items in place, so the destination keeps its own list
        // instance.
        destination.SeenItemIds.SetItems(SeenItemIds.ReadOnly);
        destination.LastFeaturedItemId = LastFeaturedItemId;
    }

    public string? LastFeaturedItemId
    {
        get => _lastFeaturedItemId;
        set => Notifier.SetProperty(ref _lastFeaturedItemId, value);
    }
}
