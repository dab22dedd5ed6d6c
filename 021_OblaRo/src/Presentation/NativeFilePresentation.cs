using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Commands;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Presentation;

internal static class NativeFilePresentation
{
  public static bool TryClearViewer(IPresentationContext presentation)
  {
    // While on air the viewer is left alone; false tells the caller nothing was cleared.
    if (presentation.IsPresentingOnAir) {
      return false;
    }

    presentation.StopViewerPlaylist();
    // The playlist is stopped before the empty composition is attached.
    presentation.ViewerHost.Attach(Graphics.Composition.Composition.Empty, AttachMode.Default);
    return true;
  }

  /// <summary>
  /// True when a native file's *prompt* visual was replaced by a non-prompt (media)
  /// untrack target, read off the media visuals in the composition.
  /// </summary>
  public static bool IsPromptReplacedBy(Graphics.Composition.Composition composition)
  {
    return composition.Root.FindVisuals(v => v.IsMedia()).Count > 0;
  }

  /// <summary>
  /// OFF AIR only: blanks the presentation displays when the prompt is removed.
  /// </summary>
  public static async Task BlankDisplays(IPresentationContext presentation)
  {
    if (!presentation.IsPresentingOffAir) {
      return;
    }

    // Without the feature, blanking is left to the presentation content.
    if (!Globals.HasFeature_Obsidian) {
      await presentation.PresentationContent.Blank();
      return;
    }

    var host = presentation.PresentationHost;
    var composition = host.State.Composition;
    // Nothing to hide when there is no composition, it is empty, or its root is already hidden.
    if (composition is null || composition == Graphics.Composition.Composition.Empty || !composition.Root.IsVisible) {
      return;
    }

    // The host is only updated if the command applied; the pause follows the hidden attach.
    if (presentation.Composer.TryApply(composition, new SetRootVisibilityCommand(false), out var hidden)) {
      host.Attach(hidden, AttachMode.Default);
      host.Post(new PauseMessage());
    }
  }
}
