/*
 * Holds media panes and overlays as exactly two fixed children: a MediaPaneContainer that owns the
 * panes and the active pane, then an OverlayContainer. Split-screen state is not stored.
 * SplitScreenMode derives it from the layouts of Panes.ActivePanes. SetSplitScreenMode and
 * ReverseSplitPanes rebuild the pane list with at most two panes carrying a matching split layout,
 * or one full-layout pane. SetSplitScreenMode returns CanvasChange records of layout replacements
 * and removed panes. Each of these pane rearrangements does nothing while Panes has locked
 * content. Active-pane navigation cycles through the active panes, and the pane container's change
 * event is re-raised as ActivePaneChanged.
 */
using OblaRo.Collections;
using OblaRo.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OblaRo.Drawing
{
    public class MediaContainer : DrawingContainer
    {
        public MediaContainer(ICanvasContext canvasContext) :
            base(canvasContext)
        {
            AutoGenerateMask = false;
            Mask = null;
            ZIndex = -1;
            _ = Children;
            OverlayContainer = new OverlayContainer(this);
            PaneContainer = new MediaPaneContainer(this);
            Children.SetItems(new CanvasDrawing[] { PaneContainer, OverlayContainer }.AsReadOnlyArray());
            PaneContainer.ActivePaneChanged += PaneContainer_ActivePaneChanged;
        }
        public event EventHandler ActivePaneChanged;
        public void RefreshPaneStyle()
        {
            PaneContainer.UpdateStyle();
        }
        /// <summary>
        /// Wraps around: with three active panes and the third active, (2 + 1) % 3 = 0 selects the
        /// first.
        /// </summary>
        public void SetNextPaneActive()
        {
            OblaRo.Collections.IReadOnlyArray<MediaPane> activePanes = Panes.ActivePanes;
            if (activePanes.Count == 0)
            {
                return;
            }
            int nextIndex = (activePanes.IndexOfEquivalent(ActivePane) + 1) %
                activePanes.Count;
            PaneContainer.ActivePane = activePanes[nextIndex];
        }
        /// <summary>
        /// An index of 0 or below is moved to Count so that subtracting one wraps to the last pane,
        /// e.g. three panes with the first active gives (3 - 1) % 3 = 2; with the third active it
        /// gives 1.
        /// </summary>
        public void SetPreviousPaneActive()
        {
            OblaRo.Collections.IReadOnlyArray<MediaPane> activePanes = Panes.ActivePanes;
            if (activePanes.Count == 0)
            {
                return;
            }
            int previousIndex = activePanes.IndexOfEquivalent(ActivePane);
            if (previousIndex <= 0)
            {
                previousIndex = activePanes.Count;
            }
            int prevIndex = (previousIndex - 1) %
                activePanes.Count;
            PaneContainer.ActivePane = activePanes[prevIndex];
        }
        /// <summary>
        /// Keeps the first two active panes in reverse order for the current split mode. It forces
        /// the matching split layout on each and pads with new panes to two before resetting the
        /// pane list. Layout replacements are not recorded here. In NotSplit mode nothing changes,
        /// but true is still returned; false means only that the panes are locked.
        /// </summary>
        public bool ReverseSplitPanes()
        {
            if (Panes.HasLockedContent)
            {
                return false;
            }
            OblaRo.Collections.IReadOnlyArray<MediaPane> activePanes = ActivePanes;
            List<MediaPane> horizontalPanes;
            List<MediaPane> verticalPanes;
            switch (SplitScreenMode)
            {
                case SplitScreenMode.SplitHorizontal:
                    horizontalPanes = new List<MediaPane>(
                        activePanes.Take(2).Reverse());
                    foreach (MediaPane pane in horizontalPanes)
                    {
                        if (pane.Layout is not SplitHorizontalLayout)
                        {
                            pane.Layout = new SplitHorizontalLayout();
                        }
                    }
                    while (horizontalPanes.Count < 2)
                    {
                        horizontalPanes.Add(new MediaPane()
                        {
                            Layout = new SplitHorizontalLayout(),
                        });
                    }
                    Panes.ResetPanes(horizontalPanes.AsReadOnlyArray());
                    break;
                case SplitScreenMode.SplitVertical:
                    verticalPanes = new List<MediaPane>(
                        activePanes.Take(2).Reverse());
                    foreach (MediaPane pane in verticalPanes)
                    {
                        if (pane.Layout is not SplitVerticalLayout)
                        {
                            pane.Layout = new SplitVerticalLayout();
                        }
                    }
                    while (verticalPanes.Count < 2)
                    {
                        verticalPanes.Add(new MediaPane()
                        {
                            Layout = new SplitVerticalLayout(),
                        });
                    }
                    Panes.ResetPanes(verticalPanes.AsReadOnlyArray());
                    break;
            }
            return true;
        }
        /// <summary>
        /// For a split mode, the first two active panes are kept and padded with new panes to
        /// exactly two. Each replaced layout is recorded as a layout change. The change from
        /// ResetPanes is appended, and all of them are combined into one CanvasChange.
        /// </summary>
        public CanvasChange SetSplitScreenMode(SplitScreenMode splitScreenMode)
        {
            if (Panes.HasLockedContent)
            {
                return CanvasChange.None;
            }
            OblaRo.Collections.IReadOnlyArray<MediaPane> activePanes = ActivePanes;
            List<CanvasChange> changes = new();
            switch (splitScreenMode)
            {
                case SplitScreenMode.SplitHorizontal:
                    List<MediaPane> horizontalPanes =
                        new(activePanes.Take(2));
                    foreach (MediaPane pane in horizontalPanes)
                    {
                        if (pane.Layout is not SplitHorizontalLayout)
                        {
                            // Serialized before the replacement so the change record carries the
                            // layout as it was.
                            IDataObject previous = pane.Layout.ToDataObject();
                            pane.Layout = new SplitHorizontalLayout();
                            changes.Add(CanvasChange.CreateLayoutChange(
                                pane,
                                previous));
                        }
                    }
                    while (horizontalPanes.Count < 2)
                    {
                        horizontalPanes.Add(new MediaPane()
                        {
                            Layout = new SplitHorizontalLayout(),
                        });
                    }
                    CanvasChange horizontalRemovedPanes =
                        Panes.ResetPanes(horizontalPanes.AsReadOnlyArray());
                    changes.Add(horizontalRemovedPanes);
                    return CanvasChange.Create(changes);
                case SplitScreenMode.SplitVertical:
                    List<MediaPane> verticalPanes =
                        new(activePanes.Take(2));
                    foreach (MediaPane pane in verticalPanes)
                    {
                        if (pane.Layout is not SplitVerticalLayout)
                        {
                            IDataObject previous = pane.Layout.ToDataObject();
                            pane.Layout = new SplitVerticalLayout();
                            changes.Add(CanvasChange.CreateLayoutChange(
                                pane,
                                previous));
                        }
                    }
                    while (verticalPanes.Count < 2)
                    {
                        verticalPanes.Add(new MediaPane()
                        {
                            Layout = new SplitVerticalLayout(),
                        });
                    }
                    CanvasChange verticalRemovedPanes =
                        Panes.ResetPanes(verticalPanes.AsReadOnlyArray());
                    changes.Add(verticalRemovedPanes);
                    return CanvasChange.Create(changes);
                // Picks the pane to keep in this order: the active pane if it shows media, else
                // the first active pane with media, else the active pane even without media, else
                // a new full-layout pane.
                case SplitScreenMode.NotSplit:
                    MediaPane paneToKeep = ActivePane;
                    if (paneToKeep?.ActiveMedia is null)
                    {
                        paneToKeep = activePanes.FirstOrDefault(
                            a => a.ActiveMedia is not null) ?? paneToKeep;
                    }
                    paneToKeep ??= new MediaPane()
                    {
                        Layout = new FullLayout(),
                    };
                    if (paneToKeep.Layout is not FullLayout)
                    {
                        IDataObject previous = paneToKeep.Layout.ToDataObject();
                        paneToKeep.Layout = new FullLayout();
                        changes.Add(CanvasChange.CreateLayoutChange(
                            paneToKeep,
                            previous));
                    }
                    CanvasChange removedPanes = Panes.ResetPanes(ReadOnlyArray.AsReadOnlyArrayOf(paneToKeep));
                    changes.Add(removedPanes);
                    return CanvasChange.Create(changes);
                // An unknown mode goes to Guard.Throw; CanvasChange.None is returned after it.
                default:
                    Guard.Throw(new ArgumentOutOfRangeException(
                        "Unknown split screen mode."));
                    return CanvasChange.None;
            }
        }
        /// <summary>
        /// Under SyncLock, requesting the mode already in force switches to NotSplit, and
        /// requesting NotSplit when not split does nothing. Example: in SplitVertical, toggling
        /// SplitVertical gives NotSplit, while toggling SplitHorizontal gives SplitHorizontal.
        /// </summary>
        public CanvasChange ToggleSplitScreen(SplitScreenMode splitScreenMode)
        {
            if (Panes.HasLockedContent)
            {
                return CanvasChange.None;
            }
            using (TimedLocker.Lock(SyncLock))
            {
                if (SplitScreenMode == splitScreenMode)
                {
                    if (splitScreenMode == SplitScreenMode.NotSplit)
                    {
                        return CanvasChange.None;
                    }
                    splitScreenMode = SplitScreenMode.NotSplit;
                }
                return SetSplitScreenMode(splitScreenMode);
            }
        }
        /// <summary>
        /// Only a pane currently in ActivePanes can become active; null or any other pane returns
        /// false and leaves the active pane unchanged.
        /// </summary>
        public bool TrySetActivePane(MediaPane selected)
        {
            if (selected is null)
            {
                return false;
            }
            if (!Panes.ActivePanes.Contains(selected))
            {
                return false;
            }
            PaneContainer.ActivePane = selected;
            return true;
        }
        public override CanvasDrawing CloneEmpty()
        {
            return new MediaContainer(CanvasContext);
        }
        /// <summary>
        /// The base copy always excludes children. Panes are then cloned into the target's Panes,
        /// deeply when deepCopy is set, replacing what was there. Overlays are not copied by this
        /// method.
        /// </summary>
        public override void CopyTo(CanvasDrawing destination,
            bool doNotIncludeChildren,
            bool doNotCopyMedia,
            bool copyPlatformInstanceReference,
            bool deepCopy)
        {
            Guard.IsNotNull(destination, nameof(destination));
            base.CopyTo(
                destination,
                doNotIncludeChildren: true,
                doNotCopyMedia: doNotCopyMedia,
                copyPlatformInstanceReference: copyPlatformInstanceReference,
                deepCopy: deepCopy);
            Guard.IsNotNull(destination, nameof(destination));
            if (!doNotIncludeChildren)
            {
                if (destination is MediaContainer target)
                {
                    target.Panes.SetItems(
                        Panes.ReadOnly.SelectClonesToReadOnly(deepCopy));
                }
            }
        }
        protected override Layout CreateDefaultLayout()
        {
            // A scaled fit. When the canvas settings have an aspect, the fit range is set to
            // aspect ratio times canvas height, e.g. ratio 1.5 with CanvasHeight 1000 gives
            // 1500x1000.
            FitLayout fit = new()
            {
                Fit = Fit.Scaled,
                HorizontalAlign = HorizontalAlign.Fit,
                VerticalAlign = VerticalAlign.Fit
            };
            OblaRo.Spatial.Aspect canvasAspect = CanvasContext.Settings.Aspect;
            if (!canvasAspect.IsEmpty)
            {
                float maxHeight = CanvasContext.Settings.CanvasHeight;
                float width = canvasAspect.Ratio * maxHeight;
                fit.FitRange.FullSize = new OblaRo.Spatial.Size(width,
                    maxHeight);
            }
            return fit;
        }
        protected override void OnFirstReferenceAdded(CancellationToken token)
        {
            base.OnFirstReferenceAdded(token);
        }
        protected override void OnLastReferenceRemoved()
        {
            base.OnLastReferenceRemoved();
        }
        /// <summary>
        /// Forwards the pane container's active-pane change as this container's ActivePaneChanged
        /// through the Notifier.
        /// </summary>
        private void PaneContainer_ActivePaneChanged(object sender, EventArgs e)
        {
            Notifier.RaiseEvent(ActivePaneChanged, true);
        }
        protected MediaPaneContainer PaneContainer { get; }
        protected OverlayContainer OverlayContainer { get; }
        /// <summary>
        /// Exactly one active pane means NotSplit. Two or more panes that all have split layouts of
        /// the same orientation map Vertical to SplitHorizontal and Horizontal to SplitVertical.
        /// Every other case falls to NotSplit, including zero panes, mixed layouts and mixed
        /// orientations.
        /// </summary>
        public SplitScreenMode SplitScreenMode
        {
            get
            {
                OblaRo.Collections.IReadOnlyArray<Layout> allLayouts =
                    ActivePanes.SelectToReadOnly(r => r.Layout);
                if (allLayouts.Count == 1)
                {
                    return SplitScreenMode.NotSplit;
                }
                OblaRo.Collections.IReadOnlyArray<SplitLayout> allSplitLayouts =
                    allLayouts.ToReadOnlyWhereOfType<SplitLayout>();
                if (allSplitLayouts.Count > 1 &&
                    allSplitLayouts.Count == allLayouts.Count)
                {
                    StackOrientation orientation = allSplitLayouts[0].Orientation;
                    if (allSplitLayouts.All(s => s.Orientation == orientation))
                    {
                        switch (orientation)
                        {
                            case StackOrientation.Vertical:
                                return SplitScreenMode.SplitHorizontal;
                            case StackOrientation.Horizontal:
                                return SplitScreenMode.SplitVertical;
                        }
                    }
                }
                return SplitScreenMode.NotSplit;
            }
        }
        public MediaPane ActivePane
        {
            get
            {
                return PaneContainer.ActivePane;
            }
        }
        public OblaRo.Collections.IReadOnlyArray<MediaPane> ActivePanes
        {
            get
            {
                return Panes.ActivePanes;
            }
        }
        /// <summary>
        /// The panes are the pane container's children, so edits here go straight to that
        /// container.
        /// </summary>
        public MediaPaneList Panes
        {
            get
            {
                return PaneContainer.Children;
            }
        }
        public DrawingChildList Overlays
        {
            get
            {
                return OverlayContainer.Children;
            }
        }
        public ILayoutTransforms OverlayTransforms
        {
            get
            {
                return OverlayContainer.Transforms;
            }
        }
        public ICanvasContext CanvasContext
        {
            get
            {
                return base.CanvasContext;
            }
        }
    }
}
