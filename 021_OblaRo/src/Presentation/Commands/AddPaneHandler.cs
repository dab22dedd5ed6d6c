/*
 * Adds one pane to a composition's pane container, working in normalized 0–1 stage fractions.
 * TryApply reads every pane's bounds, picks a new arrangement by the command's scope, grows the
 * container by one and writes the arrangement back, with the added pane at the last index. The
 * active-pane scope splits the reference pane in two, the all-panes scope first tries to keep a
 * uniform split and otherwise scales the existing panes to make room at the chosen edge, and any
 * other scope adds a centred floating pane. An out-of-range reference index, or a pane that would
 * end up narrower than MinPaneSize, makes the arrangement null and the command fails.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Geometry;
using static OblaRo.Graphics.Layout;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Commands;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<AddPaneCommand>) })]
public sealed class AddPaneHandler : ICompositionCommandHandler<AddPaneCommand>
{
    // Smallest allowed pane extent along the split axis, as a fraction of the stage (5%).
    private const float MinPaneSize = 0.05f;
    // Tolerance for treating two normalized coordinates as equal in Matches.
    private const float Epsilon = 0.001f;

    public bool TryApply(OblaRo.Graphics.Composition.Composition composition, AddPaneCommand command, [NotNullWhen(true)] out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        var builder = VisualBuilder.FromVisual(composition.Root, false);

        // With no container, or an empty one, there is nothing to split or to place beside, so the
        // command fails.
        if (builder.TryGetPaneContainer(out var container) is false || container.Children.Count is 0)
        {
            return false;
        }

        // Taken before EnsurePanes grows the container, so it is also the index of the added pane.
        int originalCount = container.Children.Count;

        // The cast to Anchored below relies on every child having an Anchored layout once this
        // call returns.
        PaneLayoutHelper.EnsureAnchoredPanes(container);

        // Corners are normalized 0-1 fractions, for every scope.
        var rects = container.Children
            .Select(p => ((Anchored)p.Layout).NormalizedBounds)
            .ToArray();

        // Any scope other than ActivePane and AllPanes falls to the floating arrangement.
        Extent[]? newRects = command.Scope switch
        {
            PaneAddScope.ActivePane => SplitReferencePane(rects, command),
            PaneAddScope.AllPanes => SqueezeAllPanes(rects, command),
            _ => AddFloatingPane(rects)
        };

        if (newRects is null)
        {
            return false;
        }

        container.EnsurePanes(originalCount + 1);

        // Runs originalCount + 1 times: each existing pane takes its recomputed rect and the new
        // pane takes the last one.
        for (int i = 0; i <= originalCount; i++)
        {
            container.Children[i].Layout = new Anchored(newRects[i]);
            container.Children[i].Geometry = LayoutBounds.Instance;
        }

        // The result carries the rebuilt root and clears IsPaneContentLocked.
        result = composition with { Root = builder.Build(), IsPaneContentLocked = false };
        return true;
    }

    private static Extent[] AddFloatingPane(Extent[] rects)
    {
        // Centered at 50% of each axis, half the stage, clear of the edges.
        var arrangement = new Extent[rects.Length + 1];
        rects.CopyTo(arrangement, 0);
        // X 0.25 and width 0.5 put the pane's centre at 0.5 and leave a quarter of the stage on
        // each side.
        arrangement[^1] = new Extent(0.25f, 0.25f, 0.5f, 0.5f);
        return arrangement;
    }

    private static Extent[]? SplitReferencePane(Extent[] rects, AddPaneCommand command)
    {
        if (command.ReferencePaneIndex < 0 || command.ReferencePaneIndex >= rects.Length)
        {
            return null;
        }

        var reference = rects[command.ReferencePaneIndex];
        float gap = PaneLayoutHelper.NormalizedGap(command.GapSize);
        // Example: a width of 0.5 and a gap of 0.02 give half = 0.24, so one pane spans X to
        // X+0.24 and the other starts at X+0.26.
        float half = ((command.Edge is PaneEdge.Right or PaneEdge.Left ? reference.Width : reference.Height) - gap) / 2f;
        if (half < MinPaneSize)
        {
            return null;
        }

        // The first value replaces the reference pane and the second becomes the new pane; for
        // Left and Above the reference pane moves to the far half so the new pane takes the named
        // edge.
        var (left, right) = command.Edge switch
        {
            PaneEdge.Right => (
                new Extent(reference.X, reference.Y, half, reference.Height),
                new Extent(reference.X + half + gap, reference.Y, half, reference.Height)),
            PaneEdge.Left => (
                new Extent(reference.X + half + gap, reference.Y, half, reference.Height),
                new Extent(reference.X, reference.Y, half, reference.Height)),
            PaneEdge.Below => (
                new Extent(reference.X, reference.Y, reference.Width, half),
                new Extent(reference.X, reference.Y + half + gap, reference.Width, half)),
            PaneEdge.Above => (
                new Extent(reference.X, reference.Y + half + gap, reference.Width, half),
                new Extent(reference.X, reference.Y, reference.Width, half)),
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };

        var arrangement = new Extent[rects.Length + 1];
        rects.CopyTo(arrangement, 0);
        arrangement[command.ReferencePaneIndex] = left;
        arrangement[^1] = right;
        return arrangement;
    }

    private static Extent[]? SqueezeAllPanes(Extent[] rects, AddPaneCommand command)
    {
        float gap = PaneLayoutHelper.NormalizedGap(command.GapSize);
        bool horizontal = command.Edge is PaneEdge.Right or PaneEdge.Left;

        if (TryUniformExtension(rects, command, horizontal) is { } uniform)
        {
            return uniform;
        }

        // Union of all panes, so squeezing works within the panes' shared bounds rather than the
        // whole stage.
        var bounds = new Extent(
            new Point(rects.Min(r => r.Left), rects.Min(r => r.Top)),
            new Point(rects.Max(r => r.Right), rects.Max(r => r.Bottom)));

        float totalSize = horizontal ? bounds.Width : bounds.Height;
        // Example: total 1, gap 0.02 and two panes give size (1 − 0.02) / 3 ≈ 0.327.
        float size = (totalSize - gap) / (rects.Length + 1);
        if (size < MinPaneSize)
        {
            return null;
        }

        // Continuing the example, scale ≈ 0.653, so the existing panes shrink to fill 0.653 and
        // the new pane starts after the gap at ≈ 0.673.
        float scale = (totalSize - gap - size) / totalSize;

        var arrangement = new Extent[rects.Length + 1];

        for (int i = 0; i < rects.Length; i++)
        {
            var r = rects[i];
            // Right and Below compress panes toward the bounds' start; Left and Above also shift
            // them past the new pane and the gap.
            arrangement[i] = command.Edge switch
            {
                PaneEdge.Right => new Extent(bounds.X + (r.X - bounds.X) * scale, r.Y, r.Width * scale, r.Height),
                PaneEdge.Left => new Extent(bounds.X + size + gap + (r.X - bounds.X) * scale, r.Y, r.Width * scale, r.Height),
                PaneEdge.Below => new Extent(r.X, bounds.Y + (r.Y - bounds.Y) * scale, r.Width, r.Height * scale),
                PaneEdge.Above => new Extent(r.X, bounds.Y + size + gap + (r.Y - bounds.Y) * scale, r.Width, r.Height * scale),
                _ => throw new ArgumentOutOfRangeException(nameof(command))
            };
        }

        // Index 'arrangement.Length - 1' is the pane added
        arrangement[^1] = command.Edge switch
        {
            PaneEdge.Right => new Extent(bounds.Right - size, bounds.Y, size, bounds.Height),
            PaneEdge.Left => new Extent(bounds.X, bounds.Y, size, bounds.Height),
            PaneEdge.Below => new Extent(bounds.X, bounds.Bottom - size, bounds.Width, size),
            PaneEdge.Above => new Extent(bounds.X, bounds.Y, bounds.Width, size),
            _ => throw new ArgumentOutOfRangeException(nameof(command))
        };

        return arrangement;
    }

    // If the current panes are on the default uniform split, arrange the
    // result as uniformly as possible.
    private static Extent[]? TryUniformExtension(Extent[] rects, AddPaneCommand command, bool horizontal)
    {
        // Adding on the left or right needs vertical splitters, so the panes sit side by side.
        var uniformAxis = horizontal ? SplitterOrientation.Vertical : SplitterOrientation.Horizontal;

        for (int i = 0; i < rects.Length; i++)
        {
            // Pane i must match uniform slot i, so the same rects listed in another order do not
            // count as uniform.
            var expected = PaneLayoutHelper.GetNormalizedRect(new UniformSplit(uniformAxis, i, rects.Length, command.GapSize));

            if (Matches(rects[i], expected) is false)
            {
                return null;
            }
        }

        int newCount = rects.Length + 1;
        // For Left or Above, existing panes move up one slot and the new pane takes slot 0;
        // otherwise it takes the last slot.
        bool invertOrder = command.Edge is PaneEdge.Left or PaneEdge.Above;

        var arrangement = new Extent[newCount];

        for (int i = 0; i < rects.Length; i++)
        {
            arrangement[i] = PaneLayoutHelper.GetNormalizedRect(
                new UniformSplit(uniformAxis, invertOrder ? i + 1 : i, newCount, command.GapSize));
        }

        arrangement[^1] = PaneLayoutHelper.GetNormalizedRect(
            new UniformSplit(uniformAxis, invertOrder ? 0 : newCount - 1, newCount, command.GapSize));

        return arrangement;
    }

    // Every component must lie within Epsilon; a single mismatch rejects the match.
    private static bool Matches(Extent a, Extent b) =>
        Math.Abs(a.X - b.X) < Epsilon &&
        Math.Abs(a.Y - b.Y) < Epsilon &&
        Math.Abs(a.Width - b.Width) < Epsilon &&
        Math.Abs(a.Height - b.Height) < Epsilon;
}
