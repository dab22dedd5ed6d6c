/*
 * Keeps a drawing's child list in step with its annotations. Each collection change is filtered to
 * Annotation items and mirrored as clones between media drawings and annotated annotations that
 * sync with media. The same change removes and adds media effects on the closest drawing that can
 * hold them, and the Annotation children are then cached in the Annotations list. Add can also
 * place a new child above every arranged child by z-index, under the SyncRoot lock.
 */
using OblaRo.Drawing.Effects;

namespace OblaRo.Drawing.Annotations;

public class AnnotationList : DrawingChildList
{
    /// <summary>
    /// Snapshot of the Annotation children, rebuilt at the end of each collection change, so while
    /// a change is being handled it still holds the previous set.
    /// </summary>
    private ObservableList<Annotation> AnnotationsInternal { get; } = new();

    public AnnotationList(AnnotatedDrawing owner) : base(owner)
    {
        Guard.IsNotNull(owner);
    }

    /// <summary>
    /// With arrangeToTop the z-index is chosen and the item added inside one lock, so no other add
    /// can take the same top slot in between. For example, a highest arranged z-index of 4 gives
    /// the item 5, and no arranged children gives 1.
    /// </summary>
    public void Add(CanvasDrawing item, bool arrangeToTop)
    {
        if ( !arrangeToTop ) {
            Add(item);
            return;
        }

        using ( TimedLocker.Lock(SyncRoot) ) {  
            int highestZIndex = 0;
            if ( !TryGetArrangedZIndexRange(out _, out highestZIndex) ) {
                // No arranged children, start at 0
                highestZIndex = 0;
            }

            highestZIndex = highestZIndex.ConstrainedAdd(1);
            item.ZIndex = highestZIndex;
            Add(item);
        }
    }

    protected override void OnCollectionChangedOverride(ICollectionChanges<CanvasDrawing> changes)
    {
        base.OnCollectionChangedOverride(changes);

        var added   = changes.Added.ToReadOnlyWhereOfType<Annotation>();
        var removed = changes.Removed.ToReadOnlyWhereOfType<Annotation>();
        SyncAnnotations(added, removed);

        // Effects are removed by owner id before the added annotations' effects are appended, so
        // this change's removal cannot strip effects it has just added.
        var removedIds = removed.SelectToReadOnly(r => r.Id);
        RemoveMediaEffects(removedIds);
        AddMediaEffects(added);

        AnnotationsInternal.SetItems(ReadOnly.ToReadOnlyWhereOfType<Annotation>());
    }

    private void AddMediaEffects(IReadOnlyArray<Annotation> added)
    {
        if ( added.Count == 0 )
            return;

        var media = FindMedia(forMediaEffects: true);
        if ( media == null )
            return;

        var mediaEffects = added.SelectMany(a => a.MediaEffects).ToReadOnly();
        media.Effects.AddRange(mediaEffects);
    }
    
    /// <summary>
    /// Removes every effect whose OwnerId matches a removed annotation's Id; effects with no
    /// OwnerId are kept.
    /// </summary>
    private void RemoveMediaEffects(IReadOnlyArray<int> removedIds)
    {
        if ( removedIds.Count == 0 )
            return;
        
        var media = FindMedia(forMediaEffects: true);
        if ( media == null )
            return;
        
        media.Effects.RemoveAll(e => e.OwnerId.HasValue && removedIds.Contains(e.OwnerId.Value));
    }

    private void SyncAnnotations(IReadOnlyArray<Annotation> added, IReadOnlyArray<Annotation> removed)
    {
        if ( added.Count == 0 && removed.Count == 0 )
            return;

        // Add/Remove changes to child annotations which might be synced with media
        //  - When the owner is Media, add/remove annotations to AnnotatedAnnotation children
        //  - When the owner is AnnotatedAnnotation, add/remove annotations
        //  - When the owner is an annotation drawing attached to an AnnotatedAnnotation, add/remove annotations
        if ( Owner is MediaDrawing ) {
            // A newly added annotated annotation gets its whole child set replaced by clones of
            // every eligible annotation now in this list.
            foreach ( var aac in added.OfType<AnnotatedAnnotation>().Where(a => a.IsSyncingAnnotationsWithMedia) ) {
                var clones = ReadOnly.OfType<Annotation>().Where(a => aac.CanHaveAnnotation(a)).SelectClonesToReadOnly(false);
                aac.Children.SetItems(clones);
            }
            
            // Annotations still holds the snapshot from before this change, so here only annotated
            // annotations that were already present are updated incrementally.
            foreach ( var aac in Annotations.OfType<AnnotatedAnnotation>().Where(a => a.IsSyncingAnnotationsWithMedia) ) {
                var clones = added.Where(a => aac.CanHaveAnnotation(a)).SelectClonesToReadOnly(false);
                aac.Children.AddRange(clones);
                aac.Children.RemoveRange(removed.SelectToReadOnly(r => r.Id));
            }
            return;
        }

        if ( Owner is AnnotatedAnnotation { IsSyncingAnnotationsWithMedia: true } ) {
            var media = FindMedia(forMediaEffects: false);
            if ( media != null ) {
                var clones = added.Where(a => media.CanHaveAnnotation(a)).SelectClonesToReadOnly(false);
                media.Children.AddRange(clones);
                media.Children.RemoveRange(removed.SelectToReadOnly(r => r.Id));
            }
        }

        if ( Owner is AnnotationDrawing ad ) {
            // Owner is an annotation drawing attached to an AnnotatedAnnotation that syncs with media.
            // In this case, sync annotation changes to the parent media.
            if ( ad.Owner is AnnotatedAnnotation { IsSyncingAnnotationsWithMedia: true } ) {
                var media = FindMedia(forMediaEffects: false);
                if ( media != null ) {
                    var clones = added.Where(a => media.CanHaveAnnotation(a)).SelectClonesToReadOnly(false);
                    media.Children.AddRange(clones);
                    media.Children.RemoveRange(removed.SelectToReadOnly(r => r.Id));
                }
            }
        }
    }

    /// <summary>
    /// Tries, in order: the owner if it is a MediaDrawing; for effects only, an owning or ancestor
    /// AnnotationDrawing filled with a MediaBrush; a MediaDrawing that is the parent of the owning
    /// annotation drawing's own owner; then the first MediaDrawing ancestor. Returns null when
    /// there is no owner or no match.
    /// </summary>
    private AnnotatedDrawing? FindMedia(bool forMediaEffects)
    {
        var media = Owner as AnnotatedDrawing;
        if ( media is MediaDrawing )
            return media;

        if ( forMediaEffects ) {
            // When looking for media to add effects to, we may also want to look through annotation drawings
            // attached to media or other annotations with a MediaBrush fill.
            if ( Owner is AnnotationDrawing ad && ad.GetFill() is MediaBrush )
                return ad;

            var mediaAnnotation = Owner?.FindAncestors<AnnotationDrawing>(dr => dr.GetFill() is MediaBrush).FirstOrDefault();
            if ( mediaAnnotation != null )
                return mediaAnnotation;
        }

        media = (Owner as AnnotationDrawing)?.Owner.Parent as MediaDrawing;
        if ( media != null )
            return media;
        return Owner == null ? null : Owner.FindAncestors<MediaDrawing>().FirstOrDefault();
    }

    public IReadOnlyObservableList<Annotation> Annotations => AnnotationsInternal;
}
