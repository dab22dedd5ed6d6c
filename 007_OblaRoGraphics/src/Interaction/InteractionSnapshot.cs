/*
 * Holds one moment of interaction state (selection, hover targets, panes, pointer look and
 * position, portals, text editing, pane layout editing) as an immutable record. Equals is written
 * by hand so that every Visual-valued member is compared only by its Id, and Selected is compared
 * element by element in order. GetHashCode mixes a subset of those same members, so snapshots that
 * are equal always hash alike.
 */
using System.Collections.Immutable;


using OblaRo.Graphics.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Interaction
{
    /// <summary>
    /// Only the first seven positional values are required; every later one defaults to null.
    /// </summary>
    public sealed record InteractionSnapshot(
        ImmutableArray<Visual> Selected,
        Visual? Hovered,
        Visual? HoveredPane,
        Visual? ActivePane,
        Visual? HoveredMedia,
        PointerEffect PointerEffect,
        PointerAppearance PointerApperance,
        Point? PointerPosition = null,
        IndicatorAppearance? Indicator = null,
        Id<Visual>? SelectedPortal = null,
        Id<Visual>? HoveredPortal = null,
        Id<InteractionSource>? PointerOrigin = null,
        Id<InteractionSource>? SelectionOrigin = null,
        TextEditState? TextEdit = null,
        PaneIndicatorAppearance? ActivePaneBackground = null,
        Visual? PaneLayoutEdit = null,
        PointerWarp? PointerWarp = null,
        Visual? ActiveLinkedPane = null)
    {
        /// <summary>
        /// Both conditions must hold. Empty has no PointerPosition, so Empty.IsPointerVisible is
        /// false whatever its appearance kind.
        /// </summary>
        public bool IsPointerVisible => PointerApperance.Kind != PointerKind.None && PointerPosition.HasValue;
        /// <summary>
        /// A single shared instance with no selection, nothing hovered or active, no pointer
        /// effect, the default appearance and all optional members null.
        /// </summary>
        public static InteractionSnapshot Empty { get; } = new InteractionSnapshot(ImmutableArray<Visual>.Empty, null, null, null, null, PointerEffect.None.Instance, PointerAppearance.Default);

        /// <remarks>
        /// Because <see cref="Selected"/> uses <see cref="ImmutableArray{T}"/>, the default
        /// sequence equality operator (==) is marked as obsolete. Therefore, we manually
        /// deviate from the record pattern and compare only the <see cref="Visual.Id"/>.
        /// </remarks>
        public bool Equals(InteractionSnapshot? other)
        {
            if (other is null) return false;
            // Same reference means equal without walking the selection.
            if (object.ReferenceEquals(this, other)) return true;

            // Compare Selected
            if (Selected.Length != other.Selected.Length) return false;
            // Order counts, so a selection of [A, B] is not equal to one of [B, A], even with the
            // same Ids.
            for (int i = 0; i < Selected.Length; i++)
                if (Selected[i].Id != other.Selected[i].Id) return false;

            // Hovered
            if (Hovered?.Id != other.Hovered?.Id) return false;
            // Two absent visuals both yield a null Id and count as equal, while an absent visual
            // and a present one do not.
            if (HoveredPane?.Id != other.HoveredPane?.Id) return false;
            if (ActivePane?.Id != other.ActivePane?.Id) return false;
            if (HoveredMedia?.Id != other.HoveredMedia?.Id) return false;
            // The static object.Equals treats two nulls as equal before falling back to the
            // values' own Equals.
            if (!Equals(PointerEffect, other.PointerEffect)) return false;
            if (!Equals(PointerApperance, other.PointerApperance)) return false;
            if (PointerPosition != other.PointerPosition) return false;
            if (!Equals(Indicator, other.Indicator)) return false;
            if (SelectedPortal != other.SelectedPortal) return false;
            if (HoveredPortal != other.HoveredPortal) return false;
            if (PointerOrigin != other.PointerOrigin) return false;
            if (SelectionOrigin != other.SelectionOrigin) return false;
            if (!Equals(TextEdit, other.TextEdit)) return false;
            if (!Equals(ActivePaneBackground, other.ActivePaneBackground)) return false;
            if (PaneLayoutEdit?.Id != other.PaneLayoutEdit?.Id) return false;
            if (!Equals(PointerWarp, other.PointerWarp)) return false;
            if (ActiveLinkedPane?.Id != other.ActiveLinkedPane?.Id) return false;
            return true;
        }
        /// <remarks>
        /// This hash code implementation must be in sync with the equality semantics above.
        /// </remarks>
        public override int GetHashCode()
        {
            var hash = new System.HashCode();

            // Adding the length before the Ids keeps the hash order-sensitive, just as the
            // Selected comparison is.
            hash.Add(Selected.Length);
            foreach (var visual in Selected) hash.Add(visual.Id);

            // Indicator, the origins, TextEdit and ActivePaneBackground are left out of the hash.
            // Hashing fewer members than Equals compares still gives equal snapshots equal hashes.
            hash.Add(Hovered?.Id);
            hash.Add(HoveredPane?.Id);
            hash.Add(ActivePane?.Id);
            hash.Add(HoveredMedia?.Id);
            hash.Add(PointerEffect);
            hash.Add(PointerApperance);
            hash.Add(PointerPosition);
            hash.Add(SelectedPortal);
            hash.Add(HoveredPortal);
            hash.Add(PaneLayoutEdit?.Id);
            hash.Add(PointerWarp);
            hash.Add(ActiveLinkedPane?.Id);

            return hash.ToHashCode();
        }

    }
}
