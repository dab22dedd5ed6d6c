namespace OblaRo.Media;

/// <summary>
/// What a render parameter's data points at (mpv_render_param_type; the values are render.h's).
/// Invalid ends a parameter list.
/// </summary>
internal enum MpvRenderParamType
{
    Invalid = 0,
    ApiType = 1,
    OpenGlInitParams = 2,
    OpenGlFbo = 3,
    FlipY = 4,
    BlockForTargetTime = 12,
    SkipRendering = 13,
}
