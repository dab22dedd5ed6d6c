using System.Collections.Immutable;
using OblaRo.Spatial;
using Matrix = OblaRo.Matrix;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// A <see cref="VisualPatch"/> paired with where its transition stands, for
/// applying a set evaluation reached against when part-way through a window.
/// </summary>
/// <param name="Patch">The patch itself.</param>
/// <param name="Progress">
/// Eased progress from the visual's current value to the patch's target, in
/// 0-1; 1 applies the target outright.
/// </param>
public readonly record struct PatchApplication(VisualPatch Patch, float Progress = 1f)
{
    /// <summary>The patch itself.</summary>
    public VisualPatch Patch { get; init; } = Patch;

    /// <summary>
    /// Eased progress from the visual's current value to the patch's target,
    /// in 0-1; 1 applies the target outright.
    /// </summary>
    public float Progress { get; init; } = Progress;
}

/// <summary>
/// Produces a style-resolved visual tree from a base tree and a set of
/// patches, without touching the base tree itself.
/// </summary>
/// <remarks>
/// Applying is a pure function of its inputs: the same base tree and patches
/// always produce an equivalent tree.
/// </remarks>
public static class VisualPatcher
{
    /// <summary>
    /// Applies the supplied patches in order, returning the patched tree.
    /// </summary>
    /// <remarks>
    /// A patch whose <see cref="VisualPatch.VisualId"/> is absent from the tree
    /// matches nothing.
    /// </remarks>
    /// <param name="root">The base tree to patch.</param>
    /// <param name="patches">Patches in the order to apply them.</param>
    /// <returns>The patched tree, or <paramref name="root"/> unchanged when
    /// <paramref name="patches"/> is empty.</returns>
    public static Visual Apply(Visual root, IReadOnlyList<VisualPatch> patches)
    {
        if (patches.Count == 0)
        {
            return root;
        }

        var applications = new PatchApplication[patches.Count];

        for (var i = 0; i < patches.Count; i++)
        {
            // Progress defaults to 1, so each patch applies its target outright.
            applications[i] = new PatchApplication(patches[i]);
        }

        return ApplyInternal(root, applications);
    }

    /// <summary>
    /// Applies the supplied patches in order, interpolating each from the
    /// visual's current value toward its target by the patch's progress.
    /// </summary>
    /// <remarks>
    /// The same pure function as
    /// <see cref="Apply(Visual,IReadOnlyList{VisualPatch})"/>, differing only
    /// in where each target lands.
    /// </remarks>
    /// <param name="root">The base tree to patch.</param>
    /// <param name="patches">Patches in the order to apply them, each with
    /// where its window stands.</param>
    /// <returns>The patched tree, or <paramref name="root"/> unchanged when
    /// <paramref name="patches"/> is empty.</returns>
    public static Visual Apply(Visual root, IReadOnlyList<PatchApplication> patches)
        => patches.Count == 0 ? root : ApplyInternal(root, patches);

    /// <summary>
    /// Every visual scans the whole patch list, and several patches may target one visual. Each
    /// later patch interpolates from the value the earlier ones left, so application order changes
    /// the result.
    /// </summary>
    private static Visual ApplyInternal(Visual visual, IReadOnlyList<PatchApplication> patches)
    {
        var patchedVisual = visual;

        for (var i = 0; i < patches.Count; i++)
        {
            var (patch, progress) = patches[i];

            // A patch whose id is not in the tree simply never matches here.
            if (patch.VisualId != patchedVisual.Id)
            {
                continue;
            }

            if (patch.Geometry is { } geometry)
            {
                patchedVisual = patchedVisual with { Geometry = Interpolate(patchedVisual.Geometry, geometry, progress) };
            }

            if (patch.Layout is { } layout)
            {
                patchedVisual = patchedVisual with { Layout = Interpolate(patchedVisual.Layout, layout, progress) };
            }

            if (patch.ClippingMask is { } mask)
            {
                patchedVisual = patchedVisual with { ClippingMask = Interpolate(patchedVisual.ClippingMask, mask, progress) };
            }

            // Visibility has no in-between value and flips as soon as the patch applies, whatever
            // its progress. Skipping an equal value keeps the instance unchanged, which the
            // parent's reference check relies on.
            if (patch.IsVisible is { } isVisible && patchedVisual.IsVisible != isVisible)
            {
                patchedVisual = patchedVisual with { IsVisible = isVisible };
            }

            if (patch.Opacity is { } opacity)
            {
                // Current 0.2, target 1 and progress 0.5 give 0.6. An equal result leaves the
                // instance untouched.
                var value = progress >= 1f ? opacity : patchedVisual.Opacity + ((opacity - patchedVisual.Opacity) * progress);

                if (patchedVisual.Opacity != value)
                {
                    patchedVisual = patchedVisual with { Opacity = value };
                }
            }

            if (patch.Reveal is { } reveal)
            {
                patchedVisual = patchedVisual with
                {
                    Style = patchedVisual.Style with { Reveal = Interpolate(patchedVisual.Style.Reveal, reveal, progress) },
                };
            }

            // A camera target only applies to a visual filled with content. On any other fill it
            // is ignored.
            if (patch.Camera is { } camera
                && patchedVisual.Style.Fill is Brush.Content content
                && Interpolate(content.Camera, camera, progress) is var newCamera
                && content.Camera != newCamera)
            {
                patchedVisual = patchedVisual with
                {
                    Style = patchedVisual.Style with { Fill = content with { Camera = newCamera } },
                };
            }
        }

        // Batched into one children array, built only once some child has
        // changed, so every changed child lands in the same copy.
        ImmutableArray<Visual>.Builder? updatedChildren = null;

        for (var i = 0; i < patchedVisual.Children.Length; i++)
        {
            var existingChild = patchedVisual.Children[i];
            var updatedChild  = ApplyInternal(existingChild, patches);

            // An unchanged subtree comes back as the same instance, so it stays shared with the
            // base tree and costs no copy.
            if (!ReferenceEquals(updatedChild, existingChild))
            {
                updatedChildren ??= patchedVisual.Children.ToBuilder();
                updatedChildren[i] = updatedChild;
            }
        }

        // When no patch matched anywhere in the subtree, the original instance is returned.
        return updatedChildren is not null
               ? patchedVisual with { Children = updatedChildren.ToImmutable() }
               : patchedVisual;
    }

    /// <summary>
    /// Resolves a geometry target's interpolation start.
    /// </summary>
    /// <remarks>
    /// The target is scaled and translated so that its bounds sit at the
    /// bounds interpolated from the current geometry's toward its own, so a
    /// tracked geometry glides rather than jumping to its target the moment it
    /// fires. A target without area, or a current geometry with empty bounds,
    /// is applied directly.
    /// </remarks>
    private static Geometry Interpolate(Geometry current, Geometry target, float progress)
    {
        if (progress >= 1f)
        {
            return target;
        }

        var from = current.Bounds;
        var to   = target.Bounds;

        // Without a positive target size there is no scale to derive, and
        // without current bounds nothing to start from.
        if (to.Width <= 0f || to.Height <= 0f || from.IsEmpty)
        {
            return target;
        }

        // Current bounds at x 0 width 100, target at x 200 width 50, progress 0.5: the bounds land
        // at x 100 width 75. The target is then scaled by 1.5 and shifted by 100 - 200 × 1.5 =
        // -200 on that axis.
        var bounds = Lerp(from, to, progress);

        return target.Transform(
            new ScaleTranslateMatrix(new Vector(bounds.Width / to.Width, bounds.Height / to.Height),
                                     new Vector(bounds.Left - (to.Left * (bounds.Width / to.Width)),
                                                bounds.Top - (to.Top * (bounds.Height / to.Height)))).ToMatrix());
    }

    /// <summary>
    /// Interpolates one target's camera framing, per component from the
    /// visual's current one rather than as a direct change, so a framing
    /// animates between the two. A visual without a camera starts from the
    /// default one.
    /// </summary>
    private static ModelCamera Interpolate(ModelCamera? current, ModelCamera target, float progress)
    {
        if (progress >= 1f)
        {
            return target;
        }

        // Each component is interpolated linearly and independently of the others.
        var from = current ?? ModelCamera.Default;

        return new ModelCamera(from.Yaw + ((target.Yaw - from.Yaw) * progress),
                               from.Pitch + ((target.Pitch - from.Pitch) * progress),
                               from.Distance + ((target.Distance - from.Distance) * progress),
                               from.PanX + ((target.PanX - from.PanX) * progress),
                               from.PanY + ((target.PanY - from.PanY) * progress));
    }

    private static Reveal Interpolate(Reveal current, Reveal target, float progress)
    {
        if (progress >= 1f)
        {
            return target;
        }

        // A reveal departing from one other than the target's shape or
        // direction - or from none at all - starts from the target
        // direction's resting value rather than from the old reveal's
        // progress, which measures something else.
        var from = current is not null && current.Shape == target.Shape && current.Invert == target.Invert
            ? current.Progress
            : (target.Invert ? 0f : 1f);

        // A target with a new shape, not inverted, at Progress 0 and halfway through starts from 1
        // and lands on 0.5.
        return target with { Progress = from + ((target.Progress - from) * progress) };
    }

    private static Layout Interpolate(Layout current, Layout target, float progress)
    {
        if (progress >= 1f)
        {
            return target;
        }

        // Anchored layouts interpolate their bounds and root-height offsets component by
        // component. The target's other members are taken as they are.
        if (current is Layout.Anchored && target is Layout.Anchored anchored)
        {
            var from = (Layout.Anchored) current;

            return anchored with
                   {
                       NormalizedBounds  = Lerp(from.NormalizedBounds, anchored.NormalizedBounds, progress),
                       RootHeightOffsets = new RootHeightTerms(from.RootHeightOffsets.X + ((anchored.RootHeightOffsets.X - from.RootHeightOffsets.X) * progress),
                                                               from.RootHeightOffsets.Y + ((anchored.RootHeightOffsets.Y - from.RootHeightOffsets.Y) * progress),
                                                               from.RootHeightOffsets.Width + ((anchored.RootHeightOffsets.Width - from.RootHeightOffsets.Width) * progress),
                                                               from.RootHeightOffsets.Height + ((anchored.RootHeightOffsets.Height - from.RootHeightOffsets.Height) * progress)),
                   };
        }

        // Interpolate by inverse dimensions, not by the fitted geometry's
        // coordinates, so content keeps its apparent scale across the track:
        // a body that changes the fit range from half of a reference design
        // to the whole of it passes through two thirds on the way.
        if (current is Layout.Fit fit && target is Layout.Fit fitTarget)
        {
            return fitTarget with { FitRange = new Viewport(LerpViewport(fit.FitRange.NormalizedViewBounds, fitTarget.FitRange.NormalizedViewBounds, progress)) };
        }

        // Layouts of differing kinds, or of kinds other than these two, switch to the target at
        // once.
        return target;
    }

    private static Extent LerpViewport(Extent from, Extent to, float t)
    {
        // A non-positive size has no inverse, so this falls back to a plain linear blend.
        if (from.Width <= 0f || from.Height <= 0f || to.Width <= 0f || to.Height <= 0f)
        {
            return Lerp(from, to, t);
        }

        // The inverse of each size moves linearly. Position is blended as X over Width and scaled
        // back by the blended size. From X 0.25 width 0.5 to X 0 width 1 at t 0.5, X over Width
        // goes from 0.5 to 0, giving 0.25. Width becomes 2/3, so X is 1/6.
        var scaleX = 1f / ((1f / from.Width) + ((1f / to.Width - 1f / from.Width) * t));
        var scaleY = 1f / ((1f / from.Height) + ((1f / to.Height - 1f / from.Height) * t));

        return new Extent(scaleX * ((from.X / from.Width) + ((to.X / to.Width - (from.X / from.Width)) * t)),
                          scaleY * ((from.Y / from.Height) + ((to.Y / to.Height - (from.Y / from.Height)) * t)),
                          scaleX,
                          scaleY);
    }

    private static Extent Lerp(Extent from, Extent to, float t)
        => new(from.X + ((to.X - from.X) * t),
               from.Y + ((to.Y - from.Y) * t),
               from.Width + ((to.Width - from.Width) * t),
               from.Height + ((to.Height - from.Height) * t));
}
