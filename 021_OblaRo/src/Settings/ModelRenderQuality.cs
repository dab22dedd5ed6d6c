/*
 * Render quality choices; Automatic is zero, so it is the default value.
 */
namespace OblaRo.Settings;

public enum ModelRenderQuality
{
    Automatic,
    Quality,
    Performance,
    Custom,
}
