/*
 * Nine anchor positions on a three-by-three grid, plus None.
 */
namespace OblaRo.Settings;

public enum AnchorPoint
{
    None,
    TopLeft,
    TopCenter,
    TopRight,
    MidLeft,
    MidCenter,
    MidRight,
    BotLeft,
    BotCenter,
    BotRight,
}
