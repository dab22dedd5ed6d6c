using OblaRo.Drawing;
using OblaRo.Spatial;
using OblaRo.Themes;

namespace OblaRo.Settings;

public interface IToolbarSettings
{
    /// <summary>
    /// Restores every toolbar setting below to its default value.
    /// </summary>
    void SetDefaults();

    /// <summary>
    /// Gets or sets the position for where the toolbar is placed.
    /// </summary>
    Side Position { get; set; }

    /// <summary>
    /// When true the toolbar floats rather than being docked at Position.
    /// </summary>
    bool IsFloating { get; set; }

    bool IsVisible { get; set; }

    /// <summary>
    /// The desired scale of workflow ribbon icons
    /// </summary>
    float UIScale { get; set; }
}
