/*
 * Five render pass names; values follow declaration order, starting at Shadows as zero.
 */
namespace OblaRo.Settings;

public enum ModelRenderPass
{
    Shadows,
    Reflections,
    Bloom,
    FullResolutionInMotion,
    AntiAliasingInMotion,
}
