namespace OblaRo.Drawing.Annotations;

/// <summary>
/// A filled style intended to support styling exhibit stickers similar to callouts, but with corner radii and potentially drop shadows
/// </summary>
public class ExhibitStickerStyle : FilledStyle {
    /// <summary>
    /// Returns this type so clones stay exhibit sticker styles.
    /// </summary>
    public override Style CloneEmpty() => new ExhibitStickerStyle();
}
