using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// The paging decision for a linked media set whose shown parts are in flight — a
/// PagerMessage, the path that also clamps an unshown placeholder first. The diff
/// reconciles parts by position and would recreate each from index zero; the clock
/// hold that masks that cannot hold where no clock is armed, a frozen annotation, or
/// two‑plus audiovisual parts on screen at once — film, or stream beside still — so
/// those shapes rebuild with carried state rather than seek.
/// </summary>
internal static class LinkedSetPaging
{
  /// <summary>The shown carry after page-turning part <paramref name="activeIndex"/> to
  /// <paramref name="page"/> — or a fresh carry with no index where the turn cannot keep
  /// the other parts.</summary>
  public static (LinkedMediaCarry? Carry, int? Index) TurnPage(LinkedMediaCarry? shown, int? activeIndex, IChildMediaRecord page, bool isSplitScreen, bool isBlanked) =>
    shown is not null && CanKeepExistingParts(shown.Parts, activeIndex, page, isBlanked)
      ? (shown.WithPart(activeIndex.Value, page), activeIndex)
      : (new(page, isSplitScreen), null);

  /// <summary>Whether part <paramref name="activeIndex"/> can be page-turned to
  /// <paramref name="incoming"/> with every other part left untouched — not blanked, neither
  /// locked on screen, the active part in range of more than one part, and at most one
  /// audiovisual part left showing.</summary>
  public static bool CanKeepExistingParts(IReadOnlyList<IChildMediaRecord> parts, int? activeIndex, IChildMediaRecord incoming, bool isBlanked) =>
    !isBlanked
      && !IsLocked(parts)
      && !IsLocked([incoming])
      && activeIndex is { } active
      && active >= 0
      && active < parts.Count
      && parts.Count > 1
      && parts.Where((_, index) => index != active).Count(IsAudiovisual) + (IsAudiovisual(incoming) ? 1 : 0) <= 1;

  /// <summary>Whether any part's pane content is frozen onscreen.</summary>
  public static bool IsLocked(IEnumerable<IChildMediaRecord> parts) => parts.Any(p => p is IAnnotationRecord { Attributes.IsPaneContentLocked: true });

  /// <summary>
  /// A part counts as audiovisual only when its first-level media is Audiovisual; a part with no
  /// such media counts as still, so it never blocks a page turn.
  /// </summary>
  private static bool IsAudiovisual(IChildMediaRecord record) => record.FindL1Media() is Audiovisual;
}
