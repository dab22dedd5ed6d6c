/*
 * Plain data holder for a highlighter's id, color, optional group and description, with copy
 * routines into another settings object or into a Highlighter model.
 */
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Settings;

public class HighlighterSettings : SettingsBase<HighlighterSettings>, ICanCopyTo<Highlighter>
{
    public int Id { get; set; }
    public Color Color { get; set; }
    public HighlighterGroup? Group { get; set; }
    public string Description { get; set; } = null!;

    /// <summary>
    /// Nothing is reset; a new instance keeps its property initial values.
    /// </summary>
    public override void SetDefaults()
    {
    }

    public override HighlighterSettings CloneEmpty()
    {
        return new HighlighterSettings();
    }
    
    /// <summary>
    /// The nullable Group is unwrapped with GetValueOrDefault for the model, while the
    /// settings-to-settings copy below keeps it as is, null included.
    /// </summary>
    public virtual void CopyTo(Highlighter destination, bool deepCopy = false)
    {
        destination.Id = this.Id;
        destination.Color = this.Color;
        destination.Group = this.Group.GetValueOrDefault();
        destination.Description = this.Description;
    }

    public override void CopyTo(HighlighterSettings destination, bool deepCopy = false)
    {
        destination.Id   = this.Id;
        destination.Color   = this.Color;
        destination.Group   = this.Group;
        destination.Description = this.Description;
    }
}
