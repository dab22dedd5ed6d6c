using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Text;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Presentation.Composition;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Builds presentation compositions. These helpers keep a composition's media consistent after a
/// command has changed its panes.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPresentationComposer))]
public partial class PresentationComposer : IPresentationComposer
{
    private readonly ICompositionCommandHandlerResolver _handlers;
    private readonly ITextMeasurer _textMeasurer;
    private readonly IOblaRoContext _oblaRoContext;
    private readonly Lazy<IMediaContext> _mediaContext;

    /// <summary>
    /// Without a platform text measurer, text is measured by estimate.
    /// </summary>
    public PresentationComposer(ICompositionCommandHandlerResolver handlers, IOblaRoContext oblaRoContext, Lazy<IMediaContext> mediaContext,
        ITextMeasurer? textMeasurer = null)
    {
        _handlers = handlers;
        _textMeasurer = textMeasurer ?? EstimatedTextMeasurer.Instance;
        _oblaRoContext = oblaRoContext;
        _mediaContext = mediaContext;
    }

    /// <summary>
    /// Applies <paramref name="command"/> through the handler registered for its type; false, with
    /// a null result, when the handler does not apply it. A command type with no handler throws.
    /// </summary>
    public bool TryApply<TCommand>(Composition composition, TCommand command, [NotNullWhen(true)] out Composition? result)
        where TCommand : CompositionCommand
        => _handlers.Resolve<TCommand>().TryApply(composition, command, out result);

    /// <summary>
    /// The key of the media whose clock drives the cue: the first time-based media in the tree, a
    /// node before its children. Linked documents keep clocks of their own and outgoing transition
    /// visuals are leaving, so neither is searched. Null when there is no time-based media.
    /// </summary>
    public static SemanticKey? ComputeMediaClockDriver(VisualBuilder root)
    {
        if (root.IsLinkedDocument() || SceneTransitions.IsOutgoing(root.Key))
            return null;

        if (root.Key.TryGetMediaDescriptor(out var media) && media.IsTimeBased())
            return root.Key;

        foreach (var child in root.Children)
        {
            if (ComputeMediaClockDriver(child) is { } driver)
                return driver;
        }

        return null;
    }

    /// <summary>
    /// Gives each time-based media in <paramref name="pane"/> an instance that no other media of the
    /// same descriptor uses, so the pane plays its own session instead of sharing one with another
    /// pane showing the same media. Media whose instance is already unique keep it.
    /// </summary>
    public static void AssignUniqueMediaInstances(VisualBuilder root, VisualBuilder pane)
    {
        var inPane = new List<VisualBuilder>();
        Collect(pane, inPane);
        if (inPane.Count == 0)
            return;

        var elsewhere = new List<VisualBuilder>();
        Collect(root, elsewhere);
        elsewhere.RemoveAll(v => inPane.Contains(v));

        foreach (var visual in inPane)
        {
            var descriptor = visual.Key.GetMediaDescriptor();
            var instance = visual.Key.GetMediaInstance();
            var taken = elsewhere
                .Where(v => v.Key.GetMediaDescriptor() == descriptor)
                .Select(v => v.Key.GetMediaInstance())
                .ToHashSet();

            if (taken.Contains(instance))
            {
                // The smallest free number: with "1" and "2" taken by other panes this is "3".
                var next = 1;
                while (taken.Contains(next.ToStringInvariant()))
                    next++;
                instance = next.ToStringInvariant();
                visual.Key = SemanticKeys.Media(descriptor, instance);
            }

            // Later media of this pane must not share the instance just given either.
            elsewhere.Add(visual);
        }
    }

    /// <summary>
    /// The layout of the content beside a split-screen link's video, for the designation settings;
    /// null when the video leaves no such area.
    /// </summary>
    public static Layout.Anchored? GetLinkSplitLayout(DesignationSettings settings) =>
        DesignationLayouts.LinkSplitLayout(settings);

    private static void Collect(VisualBuilder visual, List<VisualBuilder> media)
    {
        if (visual.IsMedia() && visual.Key.TryGetMediaDescriptor(out var descriptor) && descriptor.IsTimeBased())
            media.Add(visual);

        foreach (var child in visual.Children)
            Collect(child, media);
    }
}
