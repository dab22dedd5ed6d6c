/*
 * Builds a callout across two parents. The source and an optional veil are stacked on the media
 * visual. The connector, source overlay and popup share one offset on the layer whose key head is
 * "overlays". That offset comes from the next free popup slot, so the new callout sits above the
 * callouts already there. Fails when either parent is missing.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>Create a callout — the source and the veil go on the media; the popup, the wire and the source highlight ride the overlays layer.</summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<CreateCalloutCommand>) })]
public sealed class CreateCalloutHandler : ICompositionCommandHandler<CreateCalloutCommand>
{
  public bool TryApply
  (
    Composition composition,
    CreateCalloutCommand command,
    [NotNullWhen(true)] out Composition? result
  )
  {
    result = default;
    var builder = VisualBuilder.FromVisual(composition.Root);
    var media = builder.FindVisual(command.Media);
    var overlays = builder.FindFirstVisual(v => v.Key.Head == "overlays");
    if (media is null || overlays is null) return false;

    var source = VisualBuilder.FromVisual(command.Source);
    source.ZIndex = ZIndexBands.NextInBand(media.Children, 800000);
    media.AddChild(source);

    if (command.Veil is { } veil)
    {
      // earlier veils are hidden, not removed, so only the newest veil shows.
      foreach (var stale in media.Children.Where(c => c.IsCalloutVeil())) stale.IsVisible = false;
      var above = VisualBuilder.FromVisual(veil);
      above.ZIndex = ZIndexBands.NextInBand(media.Children, 900000);
      media.AddChild(above);
    }

    // offset within the popup band; if NextInBand returns 500003, band is 3 and the wire, overlay
    // and popup get 100003, 300003 and 500003.
    var band = ZIndexBands.NextInBand(overlays.Children, 500000) - 500000;
    if (command.Connector is { } connector)
    {
      var wire = VisualBuilder.FromVisual(connector);
      wire.ZIndex = 100000 + band;
      overlays.AddChild(wire);
    }
    if (command.SourceOverlay is { } highlight)
    {
      var glow = VisualBuilder.FromVisual(highlight);
      glow.ZIndex = 300000 + band;
      overlays.AddChild(glow);
    }
    var popup = VisualBuilder.FromVisual(command.Popup);
    popup.ZIndex = 500000 + band;
    overlays.AddChild(popup);

    result = composition with { Root = builder.Build() };
    return true;
  }
}
